/*
 * Measures how much of a text also appears in other texts by comparing overlapping runs of
 * lowercased words, called shingles. Check takes evenly spaced word fragments and sends each to
 * the search system in SearchUrl. It then downloads the pages the results link to and turns them
 * into text. Compare takes named texts directly instead. Both end in Match, which marks shared
 * shingles on the checked text and on every source, then computes the percents. Stop may be called
 * from another thread; a stopped run still matches whatever it had collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PelleVik.PlagiatSearch.Core
{
    /// <summary>
    /// Rewrite has no constants of its own: ShingleLength and QueryCount fall through to the
    /// Standard values for it, and Match sorts the words inside each shingle so reordered words
    /// still match.
    /// </summary>
    public enum CheckMode
    {
        Standard,
        Express,
        Deep,
        Rewrite
    }

    /// <summary>
    /// How a journal node is shown.
    /// </summary>
    public enum HtmlNodeType
    {
        Message,
        Warning,
        Error,
        Result
    }

    /// <summary>
    /// A word's place in a text.
    /// </summary>
    public class MappingInfo
    {
        /// <summary>
        /// Start and Length are the character offset and count of the word in the text it was split
        /// from, so Text.Substring(Start, Length) equals Word.
        /// </summary>
        public int Start;
        public int Length;
        public string Word;
    }

    /// <summary>
    /// A text, its words and which of them are matched.
    /// </summary>
    public class TextHighlightInfo
    {
        public const string MatchStyle = "BACKGROUND-COLOR: rgb(255,255,0)";

        public string Text;
        public List<MappingInfo> Words;
        /// <summary>
        /// Parallel to Words: Marked[i] tells whether Words[i] belongs to at least one shared
        /// shingle; all flags start false and _MarkShared sets them.
        /// </summary>
        public bool[] Marked;

        public TextHighlightInfo(string text)
        {
            Text = text;
            // Splitting once here gives Words, Marked and the shingles built from Words the same
            // word indexes.
            Words = TextChecker.SplitWords(text);
            Marked = new bool[Words.Count];
        }

        /// <summary>
        /// The text as HTML, each matched word in a span with the match style.
        /// </summary>
        public string ToHtml()
        {
            StringBuilder sb = new StringBuilder();
            int pos = 0;
            // Words come in ascending Start order from the regex, so pos only moves forward;
            // unmarked words pass out as part of the gap text before the next marked word.
            for (int i = 0; i < Words.Count; i++)
            {
                if (!Marked[i])
                {
                    continue;
                }

                // Text from the previous marked word, or the start, up to this one; two adjacent
                // marked words get separate spans with the separator between them left unstyled.
                sb.Append(_Encode(Text.Substring(pos, Words[i].Start - pos)));
                sb.Append("<span style=\"" + MatchStyle + "\">" + _Encode(Words[i].Word) + "</span>");
                pos = Words[i].Start + Words[i].Length;
            }

            // Whatever follows the last marked word; with nothing marked this is the whole text.
            return sb.Append(_Encode(Text.Substring(pos))).ToString();
        }

        private static string _Encode(string text)
        {
            // Encoding runs before the <br> replacement so the inserted tags are not escaped; \r
            // is dropped so \r\n yields a single break.
            return Utility.HtmlEncode(text).Replace("\r", "").Replace("\n", "<br>");
        }
    }

    public class CheckSource
    {
        public string Name;
        public double Percent;
        public TextHighlightInfo Highlight;
    }

    public class CheckResult
    {
        /// <summary>
        /// Share of the text's shingles found in no source, in percent.
        /// </summary>
        public double Uniqueness;
        public TextHighlightInfo Text;
        /// <summary>
        /// Sources that share at least one shingle with the text, the largest share first.
        /// </summary>
        public List<CheckSource> Sources = new List<CheckSource>();

        public string SummaryHtml()
        {
            // "0.#" keeps at most one decimal: 66.666 shows as 66.7 and 50 as 50.
            StringBuilder sb = new StringBuilder("<p><b>Уникальность текста: " + Uniqueness.ToString("0.#") + "%</b></p>");
            if (Sources.Count > 0)
            {
                sb.Append("<p>Источники:</p><ol>");
                foreach (CheckSource source in Sources)
                {
                    string name = Utility.HtmlEncode(source.Name);
                    sb.Append("<li><a href=\"" + name + "\">" + name + "</a> — " + source.Percent.ToString("0.#") + "%</li>");
                }

                sb.Append("</ol>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// The report as one HTML page: uniqueness, sources with percents and the marked text.
        /// </summary>
        public string ReportHtml()
        {
            return "<html><head><meta charset=\"utf-8\"><title>Отчет о проверке</title></head><body><h1>Отчет о проверке уникальности</h1>" +
                   SummaryHtml() + "<h2>Текст</h2><p>" + Text.ToHtml() + "</p></body></html>";
        }
    }

    /// <summary>
    /// The check engine: splits the text into word shingles, finds sources through the search
    /// system or takes given texts, and marks the shingles that a source holds too.
    /// </summary>
    public class TextChecker
    {
        public const int QueryWords = 8;
        /// <summary>
        /// Shingle lengths in words per mode; a shorter shingle lets shorter shared phrases count
        /// as matches.
        /// </summary>
        public const int StandardShingle = 4;
        public const int ExpressShingle = 5;
        public const int DeepShingle = 3;
        /// <summary>
        /// Fragments Check sends per mode, before equal fragments are merged.
        /// </summary>
        public const int StandardQueries = 6;
        public const int ExpressQueries = 3;
        public const int DeepQueries = 12;

        /// <summary>
        /// The search system's address, {0} standing for the URL-encoded query.
        /// </summary>
        public string SearchUrl = "";
        public List<string> IgnoredDomains = new List<string>();
        public int Timeout = 15000;
        /// <summary>
        /// Both callbacks default to empty delegates so they can be called without null checks; Log
        /// receives HTML, so callers encode plain text first.
        /// </summary>
        public Action<string, HtmlNodeType> Log = delegate { };
        public Action<int> Progress = delegate { };
        /// <summary>
        /// Set by Stop, possibly from another thread, hence volatile; reset when Check or Compare
        /// starts, so an instance can run again after a stop.
        /// </summary>
        private volatile bool _Stopped;

        public void Stop()
        {
            _Stopped = true;
        }

        public static int ShingleLength(CheckMode mode)
        {
            return mode == CheckMode.Express ? ExpressShingle : mode == CheckMode.Deep ? DeepShingle : StandardShingle;
        }

        public static int QueryCount(CheckMode mode)
        {
            return mode == CheckMode.Express ? ExpressQueries : mode == CheckMode.Deep ? DeepQueries : StandardQueries;
        }

        public static List<MappingInfo> SplitWords(string text)
        {
            // Words are maximal runs of Unicode letters and digits; anything else, including
            // underscores and apostrophes, separates them, so "don't" gives "don" and "t".
            return Regex.Matches(text, @"[\p{L}\p{N}]+").Cast<Match>()
                        .Select(m => new MappingInfo { Start = m.Index, Length = m.Length, Word = m.Value }).ToList();
        }

        /// <summary>
        /// Checks the text against the pages that the search system finds for its fragments.
        /// </summary>
        public CheckResult Check(string text, CheckMode mode)
        {
            if (string.IsNullOrEmpty(SearchUrl))
            {
                throw new InvalidOperationException("Не задан адрес поисковой системы в настройках");
            }

            _Stopped = false;
            List<MappingInfo> words = SplitWords(text);
            List<string> fragments = new List<string>();
            int count = QueryCount(mode);
            for (int j = 0; j < count && words.Count > 0; j++)
            {
                // Starts are spread evenly up to the last full window. Example: 40 words and 6
                // queries give max(0, 32) = 32 and j*32/5 = 0, 6, 12, 19, 25, 32. With 8 words or
                // fewer every start is 0, so Contains keeps one fragment; the count == 1 test
                // avoids dividing by zero.
                int start = count == 1 ? 0 : j * Math.Max(0, words.Count - QueryWords) / (count - 1);
                string fragment = string.Join(" ", words.Skip(start).Take(QueryWords).Select(w => w.Word));
                if (!fragments.Contains(fragment))
                {
                    fragments.Add(fragment);
                }
            }

            // An empty query gives the search system's own address, whose host and port are used
            // below to drop links that point back to it.
            Uri searchUri = new Uri(string.Format(SearchUrl, ""));
            Dictionary<string, string> sources = new Dictionary<string, string>();
            for (int q = 0; q < fragments.Count && !_Stopped; q++)
            {
                // Reported before each query: 3 fragments give 0, 33 and 66, then 100 after the
                // loop.
                Progress(100 * q / fragments.Count);
                Uri queryUri = new Uri(string.Format(SearchUrl, Uri.EscapeDataString(fragments[q])));
                Log("Запрос " + (q + 1) + " из " + fragments.Count + ": " + Utility.HtmlEncode(fragments[q]), HtmlNodeType.Message);
                string page = _Download(queryUri.AbsoluteUri);
                if (page == null)
                {
                    continue;
                }

                // The character class excludes '#', so an href value that contains one does not
                // match and is not followed.
                foreach (Match m in Regex.Matches(page, @"href\s*=\s*[""']([^""'#]+)[""']", RegexOptions.IgnoreCase))
                {
                    Uri link;
                    // Links are entity-decoded, then resolved against the query URL so relative
                    // ones become absolute. Skipped are non-http(s) schemes, links to the search
                    // system itself, ignored hosts and URLs already downloaded; _Stopped is tested
                    // per link so Stop takes effect mid-page.
                    if (_Stopped || !Uri.TryCreate(queryUri, WebUtility.HtmlDecode(m.Groups[1].Value), out link) || !link.Scheme.StartsWith("http") ||
                        (link.Host == searchUri.Host && link.Port == searchUri.Port) || _IsIgnored(link.Host) || sources.ContainsKey(link.AbsoluteUri))
                    {
                        continue;
                    }

                    string html = _Download(link.AbsoluteUri);
                    if (html != null)
                    {
                        Log("Источник: <a href=\"" + Utility.HtmlEncode(link.AbsoluteUri) + "\">" + Utility.HtmlEncode(link.AbsoluteUri) + "</a>", HtmlNodeType.Message);
                        // Keyed by absolute URL, so a page that several queries find is downloaded
                        // once; failed downloads are not stored and may be tried again if linked
                        // later.
                        sources[link.AbsoluteUri] = Utility.HtmlToText(html);
                    }
                }
            }

            if (_Stopped)
            {
                Log("Проверка остановлена", HtmlNodeType.Warning);
            }

            Progress(100);
            // Runs after a stop too, so the result covers the pages gathered so far.
            return Match(text, sources, mode);
        }

        /// <summary>
        /// Downloads the page at the URL and checks its text, its own domain ignored.
        /// </summary>
        public CheckResult CheckSite(string url, CheckMode mode)
        {
            Uri uri = new Uri(url);
            // Errors from this download are not caught here and reach the caller.
            string text = Utility.HtmlToText(Utility.DownloadString(uri.AbsoluteUri, Timeout));
            // The page's own host is ignored only during this call; finally removes one copy, so a
            // host that was already listed stays listed.
            IgnoredDomains.Add(uri.Host);
            try
            {
                return Check(text, mode);
            }
            finally
            {
                IgnoredDomains.Remove(uri.Host);
            }
        }

        /// <summary>
        /// Compares the text with given named texts (documents, database rows), with no search.
        /// </summary>
        public CheckResult Compare(string text, IEnumerable<KeyValuePair<string, string>> namedTexts, CheckMode mode)
        {
            _Stopped = false;
            Dictionary<string, string> sources = new Dictionary<string, string>();
            // namedTexts may be produced lazily; breaking on a stop means later items are never
            // pulled, and Match runs on those collected.
            foreach (KeyValuePair<string, string> item in namedTexts)
            {
                if (_Stopped)
                {
                    Log("Сравнение остановлено", HtmlNodeType.Warning);
                    break;
                }

                Log("Сравнение с: " + Utility.HtmlEncode(item.Key), HtmlNodeType.Message);
                // A repeated name overwrites the earlier text.
                sources[item.Key] = item.Value;
            }

            return Match(text, sources, mode);
        }

        private bool _IsIgnored(string host)
        {
            // An entry matches the exact host and any host ending in a dot plus the entry, not a
            // host that merely ends in the same letters.
            return IgnoredDomains.Any(d => d.Length > 0 && (host == d || host.EndsWith("." + d)));
        }

        private string _Download(string url)
        {
            try
            {
                // Any failure is logged as an error and returned as null, so one bad page does not
                // end a check.
                return Utility.DownloadString(url, Timeout);
            }
            catch (Exception err)
            {
                Log("Ошибка загрузки " + Utility.HtmlEncode(url) + ": " + Utility.HtmlEncode(err.Message), HtmlNodeType.Error);
                return null;
            }
        }

        private static List<string> _Shingles(List<MappingInfo> words, int length, bool anyOrder)
        {
            List<string> shingles = new List<string>();
            // Shingle i covers words i to i + length - 1, so n words give n - length + 1 shingles:
            // 10 words with length 4 give 7.
            for (int i = 0; i + length <= words.Count; i++)
            {
                IEnumerable<string> shingle = words.Skip(i).Take(length).Select(w => w.Word.ToLowerInvariant());
                // Lowercased so case never blocks a match; in Rewrite mode the words are sorted
                // ordinally, so "b a c" and "c b a" both become "a b c".
                shingles.Add(string.Join(" ", anyOrder ? shingle.OrderBy(w => w, StringComparer.Ordinal) : shingle));
            }

            return shingles;
        }

        /// <summary>
        /// Marks the words of the shingles that the other text holds too, and gives their indexes.
        /// </summary>
        private static List<int> _MarkShared(List<string> shingles, HashSet<string> other, bool[] marked, int length)
        {
            List<int> shared = new List<int>();
            for (int i = 0; i < shingles.Count; i++)
            {
                if (other.Contains(shingles[i]))
                {
                    shared.Add(i);
                    // Shingle indexes equal word indexes, so this stays inside marked as long as
                    // shingles and marked come from the same word list.
                    for (int k = i; k < i + length; k++)
                    {
                        marked[k] = true;
                    }
                }
            }

            return shared;
        }

        /// <summary>
        /// Marks the text's shingles that each source holds; uniqueness is the share of shingles
        /// found in no source.
        /// </summary>
        public static CheckResult Match(string text, Dictionary<string, string> sources, CheckMode mode)
        {
            CheckResult result = new CheckResult();
            result.Text = new TextHighlightInfo(text);
            // A text shorter than the mode's length becomes one shingle of all its words: 3 words
            // in Standard mode give length 3. Sources use the same length so both sides compare
            // alike.
            int length = Math.Min(ShingleLength(mode), result.Text.Words.Count);
            bool anyOrder = mode == CheckMode.Rewrite;
            List<string> shingles = _Shingles(result.Text.Words, length, anyOrder);
            // The list keeps duplicates for counting; the set only serves lookups when marking the
            // source side.
            HashSet<string> textSet = new HashSet<string>(shingles);
            HashSet<int> found = new HashSet<int>();
            foreach (KeyValuePair<string, string> item in sources)
            {
                CheckSource source = new CheckSource { Name = item.Key, Highlight = new TextHighlightInfo(item.Value) };
                List<string> sourceShingles = _Shingles(source.Highlight.Words, length, anyOrder);
                List<int> shared = _MarkShared(shingles, new HashSet<string>(sourceShingles), result.Text.Marked, length);
                // Marks the source's own words against all of the checked text's shingles.
                _MarkShared(sourceShingles, textSet, source.Highlight.Marked, length);
                // A union, so a shingle held by several sources lowers uniqueness only once.
                found.UnionWith(shared);
                if (shared.Count > 0)
                {
                    // Example: 20 shingles, 5 of them in this source, give 25%; sources sharing
                    // nothing are left out.
                    source.Percent = 100.0 * shared.Count / shingles.Count;
                    result.Sources.Add(source);
                }
            }

            result.Sources.Sort((a, b) => b.Percent.CompareTo(a.Percent));
            // Example: 20 shingles, 7 of them found in some source, give 100 * 13 / 20 = 65%.
            result.Uniqueness = shingles.Count == 0 ? 100 : 100.0 * (shingles.Count - found.Count) / shingles.Count;
            return result;
        }
    }
}
