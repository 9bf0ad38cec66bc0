using System.Text;
using System.Windows.Forms;

namespace EnterpriseDT.Util
{
    /// <summary>
    /// Puts text on the clipboard as both HTML and plain text, so that rich editors paste the
    /// HTML and everything else the plain text.
    /// </summary>
    public static class ClipboardHelper
    {
        private const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        private const string Prefix = "<html><body>\r\n<!--StartFragment-->";
        private const string Suffix = "<!--EndFragment-->\r\n</body></html>";

        public static void CopyToClipboard(string html, string plainText)
        {
            DataObject data = new DataObject();
            data.SetData(DataFormats.Html, ToClipboardHtml(html));
            data.SetData(DataFormats.Text, plainText);
            data.SetData(DataFormats.UnicodeText, plainText);
            Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// Wraps an HTML fragment in the clipboard's HTML format, whose header gives the byte
        /// offsets (UTF-8) of the document and the fragment.
        /// </summary>
        private static string ToClipboardHtml(string fragment)
        {
            Encoding utf8 = Encoding.UTF8;
            int headerLength = string.Format(Header, 0, 0, 0, 0).Length;
            int startFragment = headerLength + utf8.GetByteCount(Prefix);
            int endFragment = startFragment + utf8.GetByteCount(fragment);
            int endHtml = endFragment + utf8.GetByteCount(Suffix);
            return string.Format(Header, headerLength, endHtml, startFragment, endFragment) + Prefix + fragment + Suffix;
        }
    }
}
