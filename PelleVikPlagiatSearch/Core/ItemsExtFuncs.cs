/*
 * Holds the settings and event-argument types for SEO-service and captcha handling, a per-service
 * cookie store, and a download statistics collector. The cookie store keeps one cookie string per
 * SEO service in a shared dictionary, guarded by a lock on that dictionary. DownloadStatistics
 * tracks two groups of counters by download outcome: usual pages and search-system pages. It also
 * tracks forbidden search-system responses per search system type. CalculateTrustLevel turns these
 * counters into a trust level of 0 or 1, plus a localized reason and advice text.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics;
using PelleVik.PlagiatSearch.Core.Properties;
using System.Windows.Forms;

namespace PelleVik.PlagiatSearch.Core
{
    public class SeoServiceLogEventArgs : ServiceLogEventArgs
    {
        private SeoServiceName _SeoServiceName;

        public SeoServiceLogEventArgs(string message,
            EventLogEntryType eventLogEntryType,
            SeoServiceName seoServiceName) : base(message, eventLogEntryType)
        {
            _SeoServiceName = seoServiceName;
        }

        public SeoServiceName SeoServiceName
        {
            get
            {
                return _SeoServiceName;
            }
        }
    }

    public class SeoCalculatorSettings
    {
        public bool ShowCaptcha = true;
        public bool UseAntigate = false;
        public string AntigateKey = "";
        public int QueryInterval = 2000;                       
    }

    public class ImageFinderSettings
    {       
        public int QueryInterval = 2000;
    }

    public class SeoCalculatorAutoShieldEventArgs : AutoShieldEventArgs
    {
        private SeoServiceName _SiteName;

        public SeoCalculatorAutoShieldEventArgs(SearchSystem ss, string captchaPageUrl, string ssPage, CookiesSetter cookiesSetter, SeoServiceName siteName)
            : base(ss, captchaPageUrl, ssPage, cookiesSetter)
        {
            _SiteName = siteName;
        }

        public SeoServiceName SiteName
        {
            get
            {
                return _SiteName;
            }
        }
    }

    public class SeoCalculatorCookiesSetter : CookiesSetter
    {
        /// <summary>
        /// Keeps the caller's dictionary reference without copying it, so outside changes to it
        /// show up here and the reverse.
        /// </summary>
        private Dictionary<SeoServiceName, string> _Cookies;

        public SeoCalculatorCookiesSetter(Dictionary<SeoServiceName, string> cookies)
        {
            _Cookies = cookies;
        }

        public void SetCookies(SeoServiceName siteName, string cookies)
        {
            // Locks on the dictionary itself, so calls from several download threads update one
            // service's entry one at a time.
            lock (_Cookies)
            {
                // Only site names already in the dictionary are updated; cookies for an unknown
                // service are ignored, so keys must be added before construction.
                if (_Cookies.ContainsKey(siteName))
                {
                    // Merges the new header into that service's stored string and replaces the
                    // stored value with the result.
                    _Cookies[siteName] = Utility.AddCookiesFromSetCookieHeader(_Cookies[siteName], cookies);
                }
            }
        }

        public string GetCookies(SeoServiceName siteName)
        {
            lock (_Cookies)
            {
                if (_Cookies.ContainsKey(siteName))
                {
                    return _Cookies[siteName];
                }
            }

            // An unknown service yields an empty string rather than null.
            return "";
        }

        /// <summary>
        /// Counts service entries, not individual cookies, and reads without the lock.
        /// </summary>
        public override int NumCookies
        {
            get
            {
                if (_Cookies == null)
                {
                    return 0;
                }

                return _Cookies.Count;
            }
        }
    }

    public class DownloadStatistics
    {
        private Dictionary<PageDownloadError, int> _NumDownloadedSearchSystemPages;
        private Dictionary<PageDownloadError, int> _NumDownloadedPages;
        private Dictionary<SearchSystemType, int> _NumForbiddenSearchSystemPages;

        /// <summary>
        /// Seeds every outcome key and every search system type with zero, so the getters below can
        /// index directly without a missing-key exception.
        /// </summary>
        public DownloadStatistics()
        {
            _NumDownloadedSearchSystemPages = new Dictionary<PageDownloadError, int>(4);
            _NumDownloadedPages = new Dictionary<PageDownloadError, int>(4);
            _NumForbiddenSearchSystemPages = new Dictionary<SearchSystemType, int>(SearchSystem.AllSearchSystemTypes.Length);

            _NumDownloadedSearchSystemPages[PageDownloadError.None] = 0;
            _NumDownloadedSearchSystemPages[PageDownloadError.ExpectedError] = 0;
            _NumDownloadedSearchSystemPages[PageDownloadError.UnexpectedError] = 0;
            _NumDownloadedSearchSystemPages[PageDownloadError.TimeoutExceed] = 0;

            _NumDownloadedPages[PageDownloadError.None] = 0;
            _NumDownloadedPages[PageDownloadError.ExpectedError] = 0;
            _NumDownloadedPages[PageDownloadError.UnexpectedError] = 0;
            _NumDownloadedPages[PageDownloadError.TimeoutExceed] = 0;

            foreach (SearchSystemType type in SearchSystem.AllSearchSystemTypes)
            {
                _NumForbiddenSearchSystemPages[type] = 0;
            }
        }

        /// <summary>
        /// Yields 1 when the results look reliable and 0 otherwise, both as the out value and as
        /// the return value. It checks the conditions in order, and only the first one that matches
        /// sets the reason and advice.
        /// </summary>
        public double CalculateTrustLevel(out double trustLevel, out string reason, out string advice, double uniqueness, PageFormat format)
        {
            trustLevel = 1;
            reason = advice = "";

            // At 60 percent uniqueness or below, the statistics are not examined and trust stays 1
            // with an empty reason.
            if (uniqueness <= 60)
            {
                trustLevel = 1;
                return trustLevel;
            }
            
            // Successful downloads of both kinds minus all forbidden counts; this is the
            // denominator for the error share below.
            double nonForbiddenSSPages = TotalDownloadsPages - ForbiddenPages;

            // Picks the line break and arrow markup for the output format, so the same advice text
            // renders in HTML or plain text.
            string lb = format == PageFormat.Html ? "<br>" : "\n\n";
            string arrow = format == PageFormat.Html ? "&#8592" : "<-";
            string strStatisticsAdvice = String.Format(Resources.StrCheckYourInternetConnectionAndSettings, lb, lb, arrow, arrow);

            // TotalPages counts failures as well, so zero means no download was even attempted.
            if (TotalPages <= 0)
            {
                trustLevel = 0;
                reason = Resources.StrNonePagesWereDownloaded;
                advice = strStatisticsAdvice;
                return trustLevel;
            }

            if (nonForbiddenSSPages <= 0 && (SearchSystemTimeoutExceedPages > 0 || UsualTimeoutExceedPages > 0))
            {
                trustLevel = 0;
                reason = Resources.StrNonePagesWereDownloadedDueToTimeout;
                advice = strStatisticsAdvice;
                return trustLevel;
            }

            // Each share below is set to 0 when its denominator is 0, which prevents division by
            // zero.
            double usualTimeoutPart = 0;
            double ssTimeoutPart = 0;

            {
                double number = UsualPages;
                // For example, 4 timeouts out of 10 usual pages gives 0.4.
                usualTimeoutPart = number <= 0 ? 0 : UsualTimeoutExceedPages / number;
            }

            {
                double number = SearchSystemPages;
                ssTimeoutPart = number <= 0 ? 0 : SearchSystemTimeoutExceedPages / number;
            }

            double forbidenPart = 0;

            {
                double number = SearchSystemPages;
                forbidenPart = number <= 0 ? 0 : ForbiddenPages / number;
            }

            // For example, 3 error pages against 5 non-forbidden successes gives 0.6, which
            // triggers the error branch below.
            double errorPart = nonForbiddenSSPages <= 0 ? 0 : ErrorPages / nonForbiddenSSPages;
          

            // The usual-page limit uses >= and the search-system limit uses >. So 0.4 usual
            // timeouts trips this branch, but 0.2 search-system timeouts does not.
            if (usualTimeoutPart >= 0.40 || ssTimeoutPart > 0.20)
            {
                trustLevel = 0;
                // The extra warning text is added only when search-system timeouts caused the
                // failure.
                string part3 = ssTimeoutPart > 0.20 ? " " + Resources.StrBadConnectionWarningPart3 : "";
                // Reports the search-system share if it exceeded its limit, otherwise the usual
                // share, truncated to a whole percent. For example, 0.257 becomes 25.
                reason = String.Format(Resources.StrBadConnectionWarningPart1 + " ", part3, ssTimeoutPart > 0.20 ? (int)(ssTimeoutPart * 100) : (int)(usualTimeoutPart * 100));
                advice = strStatisticsAdvice;
            }
            else if (errorPart > 0.40)
            {
                trustLevel = 0;
                reason = String.Format(Resources.StrTooManyNotDownloadedPagesDueToErrors + " ", (int)(errorPart * 100));
                advice = strStatisticsAdvice;
            }
            else if (forbidenPart > 0.40)
            {
                trustLevel = 0;
                reason = String.Format(Resources.StrBadConnectionWarningPart2 + " ", (int)(forbidenPart * 100));
                // Forbidden responses get no connection advice, unlike the other failure cases.
                advice = "";
            }
            else if (nonForbiddenSSPages <= 0)
            {
                trustLevel = 0;
                reason = Resources.StrNonePagesWereDownloaded;
                advice = strStatisticsAdvice;
            }

            // If no condition matched, trust stays 1 and reason and advice stay empty.
            return trustLevel;
        }

        /// <summary>
        /// Returns the live dictionary, so callers that change counts through it directly affect
        /// every total below.
        /// </summary>
        public Dictionary<PageDownloadError, int> NumDownloadedSearchSystemPages
        {
            get
            {
                return _NumDownloadedSearchSystemPages;
            }
        }

        public Dictionary<PageDownloadError, int> NumDownloadedPages
        {
            get
            {
                return _NumDownloadedPages;
            }
        }

        public Dictionary<SearchSystemType, int> NumForbiddenSearchSystemPages
        {
            get
            {
                return _NumForbiddenSearchSystemPages;
            }
        }

        /// <summary>
        /// Sums the forbidden counts over all search system types.
        /// </summary>
        public int ForbiddenPages
        {
            get
            {
                int total = 0;

                foreach (var item in _NumForbiddenSearchSystemPages)
                {
                    total += item.Value;
                }

                return total;
            }
        }

        /// <summary>
        /// Counts only successful downloads, of both usual and search-system pages.
        /// </summary>
        public int TotalDownloadsPages
        {
            get
            {
                return _NumDownloadedPages[PageDownloadError.None] + NumDownloadedSearchSystemPages[PageDownloadError.None];
            }
        }

        /// <summary>
        /// Adds every outcome, including errors and timeouts, across both groups.
        /// </summary>
        public int TotalPages
        {
            get
            {
                int total = 0;

                foreach (var item in _NumDownloadedPages)
                {
                    total += item.Value;
                }

                foreach (var item in NumDownloadedSearchSystemPages)
                {
                    total += item.Value;
                }

                return total;
            }
        }

        /// <summary>
        /// Counts expected and unexpected errors from both groups; timeouts are not included.
        /// </summary>
        public int ErrorPages
        {
            get
            {
                return _NumDownloadedPages[PageDownloadError.ExpectedError] + _NumDownloadedPages[PageDownloadError.UnexpectedError]
                    + NumDownloadedSearchSystemPages[PageDownloadError.ExpectedError] + NumDownloadedSearchSystemPages[PageDownloadError.UnexpectedError];
            }
        }

        public int TotalTimeoutExceedPages
        {
            get
            {
                return _NumDownloadedPages[PageDownloadError.TimeoutExceed] + NumDownloadedSearchSystemPages[PageDownloadError.TimeoutExceed];
            }
        }

        public int UsualDownloadsPages
        {
            get
            {
                return _NumDownloadedPages[PageDownloadError.None];
            }
        }

        /// <summary>
        /// Counts every outcome for usual pages; this is the denominator for the usual timeout
        /// share.
        /// </summary>
        public int UsualPages
        {
            get
            {
                int total = 0;

                foreach (var item in _NumDownloadedPages)
                {
                    total += item.Value;
                }

                return total;
            }
        }

        public int UsualTimeoutExceedPages
        {
            get
            {
                return _NumDownloadedPages[PageDownloadError.TimeoutExceed];
            }
        }       

        public int SearchSystemDownloadsPages
        {
            get
            {
                return NumDownloadedSearchSystemPages[PageDownloadError.None];
            }
        }

        /// <summary>
        /// Counts every outcome for search-system pages; this is the denominator for both the
        /// search-system timeout share and the forbidden share.
        /// </summary>
        public int SearchSystemPages
        {
            get
            {
                int total = 0;

                foreach (var item in NumDownloadedSearchSystemPages)
                {
                    total += item.Value;
                }

                return total;
            }
        }

        public int SearchSystemTimeoutExceedPages
        {
            get
            {
                return NumDownloadedSearchSystemPages[PageDownloadError.TimeoutExceed];
            }
        }       
    }
}
