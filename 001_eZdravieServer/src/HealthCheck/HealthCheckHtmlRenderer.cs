using System.Collections.Generic;
using System.Net;
using System.Text;
using eZdravieServer.Ui;

namespace eZdravieServer.HealthCheck
{
    // Health-check rows for the Info form: severity glyph and colour, label, detail and the
    // optional action link (ezs://… is handled by the form's Navigating handler).
    public static class HealthCheckHtmlRenderer
    {
        /// <summary>
        /// Label, detail, URL and link text are all HTML-encoded, including the href attribute. An
        /// empty sequence yields a table with no rows.
        /// </summary>
        public static string Render(IEnumerable<HealthCheckResult> results)
        {
            var sb = new StringBuilder();
            sb.Append("<table class='kv'><colgroup><col class='kv-k'/><col class='kv-v'/></colgroup>");
            int idx = 0;
            foreach (var r in results)
            {
                // The pre-increment numbers the first row 1, so rows 2, 4, 6… get the 'alt' class.
                sb.Append(++idx % 2 == 0 ? "<tr class='alt'>" : "<tr>");
                sb.Append("<th>").Append(WebUtility.HtmlEncode(r.Label)).Append("</th><td>");
                sb.Append("<span style='color:").Append(CssColor(r.Severity)).Append(";font-weight:600'>")
                  .Append(Glyph(r.Severity)).Append("</span> ")
                  .Append(WebUtility.HtmlEncode(r.Detail));
                if (!string.IsNullOrEmpty(r.ActionUrl))
                {
                    sb.Append(" &nbsp;·&nbsp; <a href=\"").Append(WebUtility.HtmlEncode(r.ActionUrl)).Append("\">")
                      .Append(WebUtility.HtmlEncode(string.IsNullOrEmpty(r.ActionLabel) ? r.ActionUrl : r.ActionLabel))
                      .Append("</a>");
                }
                sb.Append("</td></tr>");
            }
            sb.Append("</table>");
            return sb.ToString();
        }

        private static string CssColor(HealthCheckSeverity s)
        {
            switch (s)
            {
                case HealthCheckSeverity.Ok:    return "#1F883D";
                case HealthCheckSeverity.Info:  return "#0969DA";
                case HealthCheckSeverity.Warn:  return "#9A6700";
                case HealthCheckSeverity.Error: return "#CF222E";
                // An unknown severity gets grey text here, but Glyph falls back to the error
                // glyph.
                default: return "#57606A";
            }
        }

        private static string Glyph(HealthCheckSeverity s)
        {
            switch (s)
            {
                case HealthCheckSeverity.Ok:    return UiTheme.GlyphOk;
                case HealthCheckSeverity.Info:  return UiTheme.GlyphInfo;
                case HealthCheckSeverity.Warn:  return UiTheme.GlyphWarn;
                default:                        return UiTheme.GlyphError;
            }
        }
    }
}
