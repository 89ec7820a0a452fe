using System.Net;
using System.Text.RegularExpressions;

namespace eZdravieServer.Ui
{
    /// <summary>
    /// HTML-encoduje text a diagnostické hlášky (alarm, Timeout, error,
    /// exception, ...) zvýrazní triedou "warn".
    /// </summary>
    internal static class WarnTextHighlighter
    {
        private static readonly Regex HighlightPattern = new Regex(
            @"(alarm|Timeout|error|exception|chyb|failed|busy|warning)",
            RegexOptions.Compiled);

        public static string ToHtml(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            string safe = WebUtility.HtmlEncode(text);
            return HighlightPattern.Replace(safe, "<span class=\"warn\">$1</span>");
        }
    }
}
