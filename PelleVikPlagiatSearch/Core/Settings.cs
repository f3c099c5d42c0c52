using MySqlConnector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace PelleVik.PlagiatSearch.Core
{
    /// <summary>
    /// The values the jobs read, kept in one file in the user's application data folder.
    /// </summary>
    public class Settings
    {
        public string SearchUrl = "";
        public string SiteUrl = "";
        public string UpdateUrl = "";
        public string MySqlConnectionString = "";
        public string MySqlQuery = "SELECT name, text FROM texts";

        public static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelleVik", "PlagiatSearch", "settings.xml"); }
        }

        /// <summary>
        /// The saved settings, or the defaults when there is no file.
        /// </summary>
        public static Settings Load(string path)
        {
            if (!File.Exists(path))
            {
                return new Settings();
            }

            using (FileStream fs = File.OpenRead(path))
            {
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(fs);
            }
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream fs = File.Create(path))
            {
                new XmlSerializer(typeof(Settings)).Serialize(fs, this);
            }
        }
    }

    public static class MySqlTexts
    {
        /// <summary>
        /// Runs the user's SELECT query as it is; each row is named by its first column, and its
        /// other columns make its text.
        /// </summary>
        public static List<KeyValuePair<string, string>> Load(string connectionString, string query)
        {
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                using (MySqlCommand command = new MySqlCommand(query, connection))
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string text = string.Join(" ", Enumerable.Range(1, reader.FieldCount - 1).Select(i => Convert.ToString(reader.GetValue(i))));
                        rows.Add(new KeyValuePair<string, string>(Convert.ToString(reader.GetValue(0)), text));
                    }
                }
            }

            return rows;
        }
    }

    public static class SeoAnalyzer
    {
        public const int TopWords = 10;

        /// <summary>
        /// Words, characters with and without spaces, unique words and the most frequent words with
        /// their share, as an HTML node for the journal.
        /// </summary>
        public static string Analyze(string text)
        {
            List<string> words = TextChecker.SplitWords(text).Select(w => w.Word.ToLowerInvariant()).ToList();
            var groups = words.GroupBy(w => w).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).ToList();
            StringBuilder sb = new StringBuilder("<p><b>SEO-анализ текста</b></p><ul>");
            sb.Append("<li>Слов: " + words.Count + "</li>");
            sb.Append("<li>Символов с пробелами: " + text.Length + "</li>");
            sb.Append("<li>Символов без пробелов: " + text.Count(c => !char.IsWhiteSpace(c)) + "</li>");
            sb.Append("<li>Уникальных слов: " + groups.Count + "</li></ul><p>Частые слова:</p><ol>");
            foreach (var g in groups.Take(TopWords))
            {
                sb.Append("<li>" + Utility.HtmlEncode(g.Key) + " — " + g.Count() + " (" + (100.0 * g.Count() / words.Count).ToString("0.#") + "%)</li>");
            }

            return sb.Append("</ol>").ToString();
        }
    }

    /// <summary>
    /// The search system's request to pass its protection (a captcha page). The checks here do
    /// not raise it; the window's AutoShieldDelegate takes it.
    /// </summary>
    public class AutoShieldEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The outcome of an update check: whether a newer version is there and, if so, how to start
    /// the updater on the files already downloaded.
    /// </summary>
    public class CheckUpdateEventArgs : EventArgs
    {
        public const string UpdaterExeName = "PelleVikPlagiatSearchUpdater.exe";

        public bool UpdateAvailable;
        public Version NewVersion;
        public string UpdaterPath;
        public string UpdaterArguments;

        /// <summary>
        /// Reads the manifest at the URL (first line the version, then FILE|RELPATH a line, FILE
        /// beside the manifest). When it is newer than current, downloads the files into a new
        /// temp folder and sets the updater's arguments for this process.
        /// </summary>
        public static CheckUpdateEventArgs Check(string updateUrl, Version current, string programDir, int processId)
        {
            Uri manifestUri = new Uri(updateUrl);
            string[] lines = Utility.DownloadString(manifestUri.AbsoluteUri, 30000).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            CheckUpdateEventArgs e = new CheckUpdateEventArgs();
            e.NewVersion = new Version(lines[0].Trim());
            e.UpdateAvailable = e.NewVersion > current;
            if (!e.UpdateAvailable)
            {
                return e;
            }

            string tempDir = Path.Combine(Path.GetTempPath(), "PlagiatSearchUpdate_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            StringBuilder args = new StringBuilder("\\id " + processId + " \\t \"" + tempDir + "\" \\a");
            foreach (string line in lines.Skip(1))
            {
                string[] parts = line.Trim().Split('|');
                string tempName = Path.GetFileName(parts[0]);
                File.WriteAllBytes(Path.Combine(tempDir, tempName), Utility.DownloadData(new Uri(manifestUri, parts[0]).AbsoluteUri, 30000));
                args.Append(" \"" + tempName + "|" + parts[1] + "\"");
            }

            e.UpdaterPath = Path.Combine(programDir, UpdaterExeName);
            e.UpdaterArguments = args.ToString();
            return e;
        }
    }

    /// <summary>
    /// The synonyms dictionary: a plain text file, "word,syn1,syn2" a line. The one shipped beside
    /// the program is loaded on first use; Load replaces it with another file.
    /// </summary>
    public static class Synonyms
    {
        public const string DefaultFileName = "synonyms.txt";
        private static Dictionary<string, string[]> _Words;

        public static void Load(string path)
        {
            Dictionary<string, string[]> words = new Dictionary<string, string[]>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string[] parts = line.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
                if (parts.Length > 1)
                {
                    words[parts[0].ToLowerInvariant()] = parts.Skip(1).ToArray();
                }
            }

            _Words = words;
        }

        /// <summary>
        /// Synonyms of the word in any case; none when the dictionary has no such word.
        /// </summary>
        public static string[] Find(string word)
        {
            if (_Words == null)
            {
                Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultFileName));
            }

            string[] synonyms;
            return _Words.TryGetValue(word.Trim().ToLowerInvariant(), out synonyms) ? synonyms : new string[0];
        }
    }
}
