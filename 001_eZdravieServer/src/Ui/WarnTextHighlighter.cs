using System;
using System.Net;
using System.Text.RegularExpressions;

namespace eZdravieServer.Ui
{
    // Renders the known card-reader error messages as a red highlighted span in the log feed:
    //   - "HPRO nenájdená"
    //   - "nezasunutá"
    // and the diagnostic words (alarm, Timeout, error, exception, ...).
    public static class WarnTextHighlighter
    {
        private static readonly Regex HighlightPattern = new Regex(
            @"(alarm|Timeout|error|exception|chyb|failed|busy|warning)",
            RegexOptions.Compiled);

        // Tokens are placeholders that survive HTML-encode and then get rewritten to <span> tags.
        // The placeholders use characters that WebUtility.HtmlEncode leaves untouched.
        private const string OPEN = "@@WARN_O@@";
        private const string CLOSE = "@@WARN_C@@";

        // Returns log text with the known-error tokens wrapped in our placeholders, then HTML-encoded
        // so the log content cannot smuggle markup, then the placeholders replaced with span tags.
        public static string ToHtml(string plainText)
        {
            // Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(plainText)) return plainText;

            // The two phrases are marked before encoding. HtmlEncode turns their accented letters
            // into numeric entities, while the ASCII placeholders pass through unchanged.
            var encoded = WebUtility
                .HtmlEncode(plainText
                    .Replace("HPRO nenájdená", OPEN + "HPRO nenájdená" + CLOSE)
                    .Replace("nezasunutá", OPEN + "nezasunutá" + CLOSE));
            // The regex runs on encoded text. Its words are plain ASCII, so encoding leaves them
            // intact. Matching is case-sensitive, so "Error" is not highlighted.
            return HighlightPattern.Replace(encoded, "<span class='warn'>$1</span>")
                .Replace(OPEN, "<span class='warn'>")
                .Replace(CLOSE, "</span>");
        }
    }
}
