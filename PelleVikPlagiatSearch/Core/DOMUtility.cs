using System.Windows.Forms;

namespace PelleVik.PlagiatSearch.Core
{
    public static class DOMUtility
    {
        /// <summary>
        /// The element's offset from the top of the document: its own top offset summed up the
        /// chain of its offset parents.
        /// </summary>
        public static int GetAbsoluteOffsetY(HtmlElement element)
        {
            int y = 0;
            for (HtmlElement e = element; e != null; e = e.OffsetParent)
            {
                y += e.OffsetRectangle.Top;
            }

            return y;
        }
    }
}
