using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PelleVik.PlagiatSearch.Core
{
    /// <summary>
    /// Document types that the worker can turn into plain text.
    /// </summary>
    public enum FileType
    {
        Doc,
        Docx,
        Pdf,
        Odt,
        Rtf
    }

    public enum ImageFinderFormat
    {
        Unknown,
        Jpeg,
        Png,
        Gif,
        Bmp,
        Tiff,
        Icon
    }

    public static class Utility
    {
        private static readonly object _LogSync = new object();

        /// <summary>
        /// The program's log folder in the user's local application data, ending with a separator.
        /// </summary>
        public static string GetLogDirectory()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleVik", "PlagiatSearch", "Logs");
            Directory.CreateDirectory(dir);
            return dir + Path.DirectorySeparatorChar;
        }

        public static void AppendMessageToLogFile(string path, string message)
        {
            lock (_LogSync)
            {
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + message + Environment.NewLine);
            }
        }

        public static void AppendExceptionToLogFile(string path, Exception err)
        {
            AppendMessageToLogFile(path, err.ToString());
        }

        /// <summary>
        /// Plain text of an HTML page: scripts and styles dropped, block ends as line breaks,
        /// entities decoded, runs of spaces collapsed.
        /// </summary>
        public static string HtmlToText(string html)
        {
            string text = Regex.Replace(html, @"<(script|style|head)[\s>].*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|/p|/div|/h\d|/li|/tr|/title)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]*>", " "));
            text = Regex.Replace(text, @"[ \t\r\f\u00A0]+", " ");
            return Regex.Replace(text, @" ?\n[ \n]*", "\n").Trim();
        }

        /// <summary>
        /// Escapes the characters that HTML reserves and leaves the rest as it is (Mono's encoder
        /// would turn every Cyrillic letter into an entity).
        /// </summary>
        public static string HtmlEncode(string text)
        {
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Downloads a page or a file (http, https or file URL) within the timeout.
        /// </summary>
        public static byte[] DownloadData(string url, int timeout)
        {
            string charset;
            return _Download(url, timeout, out charset);
        }

        /// <summary>
        /// Downloads a page as text, in the charset that the server names, else in UTF-8.
        /// </summary>
        public static string DownloadString(string url, int timeout)
        {
            string charset;
            byte[] data = _Download(url, timeout, out charset);
            return (charset == null ? Encoding.UTF8 : Encoding.GetEncoding(charset)).GetString(data);
        }

        private static byte[] _Download(string url, int timeout, out string charset)
        {
            WebRequest request = WebRequest.Create(url);
            request.Timeout = timeout;
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                Match m = Regex.Match(response.ContentType ?? "", @"charset=([\w-]+)", RegexOptions.IgnoreCase);
                charset = m.Success ? m.Groups[1].Value : null;
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static ImageFinderFormat ImageFormatToImageFinderFormat(ImageFormat format, out string ext)
        {
            ImageFormat[] formats = { ImageFormat.Jpeg, ImageFormat.Png, ImageFormat.Gif, ImageFormat.Bmp, ImageFormat.Tiff, ImageFormat.Icon };
            string[] exts = { ".jpg", ".png", ".gif", ".bmp", ".tif", ".ico" };
            for (int i = 0; i < formats.Length; i++)
            {
                if (formats[i].Guid == format.Guid)
                {
                    ext = exts[i];
                    return (ImageFinderFormat)(i + 1);
                }
            }

            ext = "";
            return ImageFinderFormat.Unknown;
        }
    }

    public static class ConvertEx
    {
        public static Bitmap BytesToBitmap(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                return new Bitmap(ms);
            }
        }
    }

    /// <summary>
    /// A Windows job object that ends the processes put into it when its last handle closes.
    /// Where there are no job objects (Mono on Linux) it does nothing.
    /// </summary>
    public class Job
    {
        private const int JobObjectExtendedLimitInformation = 9;
        private const int JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;
        private IntPtr _Handle;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

        [DllImport("kernel32.dll")]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, int length);

        [DllImport("kernel32.dll")]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        public Job()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            _Handle = CreateJobObject(IntPtr.Zero, null);
            // JOBOBJECT_EXTENDED_LIMIT_INFORMATION: LimitFlags lies after two 64-bit fields.
            int length = IntPtr.Size == 8 ? 144 : 112;
            IntPtr info = Marshal.AllocHGlobal(length);
            for (int i = 0; i < length; i++)
            {
                Marshal.WriteByte(info, i, 0);
            }

            Marshal.WriteInt32(info, 16, JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE);
            SetInformationJobObject(_Handle, JobObjectExtendedLimitInformation, info, length);
            Marshal.FreeHGlobal(info);
        }

        public bool AddProcess(IntPtr processHandle)
        {
            if (_Handle == IntPtr.Zero)
            {
                return false;
            }

            return AssignProcessToJobObject(_Handle, processHandle);
        }
    }
}
