using OpenMcdf;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace PelleVik.PlagiatSearch.Core
{
    /// <summary>
    /// Word 97-2003 documents: the main text is read through the piece table (the Clx in the table
    /// stream) of the compound file.
    /// </summary>
    public static class DOCReader
    {
        /// <summary>
        /// The plain text of the document's main part. Formatting is not kept, whatever
        /// keepFormatting says.
        /// </summary>
        public static string ConvertToUTF8(byte[] data, bool keepFormatting)
        {
            using (RootStorage root = RootStorage.Open(new MemoryStream(data), StorageModeFlags.None))
            {
                byte[] wordDoc = _ReadStream(root, "WordDocument");
                // FIB: bit 9 of the flags chooses 1Table or 0Table, ccpText is the main text's
                // length in characters, fcClx/lcbClx locate the piece table.
                bool table1 = (BitConverter.ToUInt16(wordDoc, 0x000A) & 0x0200) != 0;
                int ccpText = BitConverter.ToInt32(wordDoc, 0x004C);
                int fcClx = BitConverter.ToInt32(wordDoc, 0x01A2);
                int lcbClx = BitConverter.ToInt32(wordDoc, 0x01A6);
                byte[] table = _ReadStream(root, table1 ? "1Table" : "0Table");

                int pos = fcClx;
                // Prc entries (0x01) hold property modifiers and are skipped; the Pcdt (0x02) follows.
                while (table[pos] == 0x01)
                {
                    pos += 3 + BitConverter.ToInt16(table, pos + 1);
                }

                int lcb = BitConverter.ToInt32(table, pos + 1);
                int plc = pos + 5;
                int n = (lcb - 4) / 12;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < n && sb.Length < ccpText; i++)
                {
                    int cpStart = BitConverter.ToInt32(table, plc + i * 4);
                    int cpEnd = BitConverter.ToInt32(table, plc + (i + 1) * 4);
                    uint fc = BitConverter.ToUInt32(table, plc + (n + 1) * 4 + i * 8 + 2);
                    int count = Math.Min(cpEnd - cpStart, ccpText - sb.Length);
                    if ((fc & 0x40000000) != 0)
                    {
                        sb.Append(Encoding.GetEncoding(1252).GetString(wordDoc, (int)(fc & 0x3FFFFFFF) / 2, count));
                    }
                    else
                    {
                        sb.Append(Encoding.Unicode.GetString(wordDoc, (int)fc, count * 2));
                    }
                }

                // Field codes (between 0x13 and 0x14) are dropped, paragraph and cell marks become
                // line breaks, other control characters go.
                string text = Regex.Replace(sb.ToString(), "\u0013[^\u0013\u0014\u0015]*\u0014?", "");
                text = Regex.Replace(text, "[\r\u0007\u000B\u000C]", "\n");
                return Regex.Replace(text, "[\u0000-\u0008\u000E-\u001F]", "").Trim();
            }
        }

        private static byte[] _ReadStream(RootStorage root, string name)
        {
            using (CfbStream stream = root.OpenStream(name))
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    public static class DOCXReader
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        public static string ConvertToUTF8(byte[] data, bool keepFormatting)
        {
            XDocument doc = ZipXml.Load(data, "word/document.xml");
            return ZipXml.Paragraphs(doc.Descendants(W + "p"), e =>
                e.Name == W + "t" ? e.Value : e.Name == W + "tab" ? "\t" : e.Name == W + "br" ? "\n" : null);
        }
    }

    public static class ODTReader
    {
        private static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

        public static string ConvertToUTF8(byte[] data)
        {
            XDocument doc = ZipXml.Load(data, "content.xml");
            return ZipXml.Paragraphs(doc.Descendants().Where(e => (e.Name == T + "p" || e.Name == T + "h") && !e.Ancestors(T + "p").Any()), e =>
                e.Name == T + "s" ? " " : e.Name == T + "tab" ? "\t" : e.Name == T + "line-break" ? "\n" : null);
        }
    }

    /// <summary>
    /// The XML parts of zipped documents (Docx, Odt): each paragraph on its own line.
    /// </summary>
    internal static class ZipXml
    {
        public static XDocument Load(byte[] data, string part)
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
            using (Stream stream = zip.GetEntry(part).Open())
            {
                return XDocument.Load(stream);
            }
        }

        /// <summary>
        /// special gives the text of an element that stands for a character (tab, break, text
        /// run) or null; other elements are entered, and their bare text nodes taken.
        /// </summary>
        public static string Paragraphs(System.Collections.Generic.IEnumerable<XElement> paragraphs, Func<XElement, string> special)
        {
            StringBuilder sb = new StringBuilder();
            foreach (XElement p in paragraphs)
            {
                _Append(sb, p, special);
                sb.Append('\n');
            }

            return sb.ToString().Trim();
        }

        private static void _Append(StringBuilder sb, XElement element, Func<XElement, string> special)
        {
            foreach (XNode node in element.Nodes())
            {
                XElement child = node as XElement;
                if (child == null)
                {
                    sb.Append(node is XText ? ((XText)node).Value : "");
                    continue;
                }

                string text = special(child);
                if (text != null)
                {
                    sb.Append(text);
                }
                else
                {
                    _Append(sb, child, special);
                }
            }
        }
    }

    public static class PDFReader
    {
        public static string ConvertToUTF8(byte[] data)
        {
            using (PdfDocument doc = PdfDocument.Open(data))
            {
                StringBuilder sb = new StringBuilder();
                foreach (Page page in doc.GetPages())
                {
                    sb.AppendLine(ContentOrderTextExtractor.GetText(page));
                }

                return sb.ToString().Trim();
            }
        }
    }

    public static class RTFReader
    {
        public static string ConvertToUTF8(byte[] data)
        {
            // The {\info} group holds only metadata; dates of zero in it (as some writers leave
            // them) would make the parser fail, so it is dropped first.
            string rtf = Regex.Replace(Encoding.GetEncoding(1252).GetString(data), @"\{\\info(\{[^{}]*\}|[^{}])*\}", "");
            return Utility.HtmlToText(RtfPipe.Rtf.ToHtml(rtf));
        }
    }
}
