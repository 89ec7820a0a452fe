/*
 * Turns a PatientSummaryData object into one HTML fragment: a style block, then a series of
 * sections. BuildHtml writes everything into one StringBuilder in a fixed order: warnings,
 * personal data, contact data, a two-column grid for insurance and contract doctor, allergies,
 * serious diagnoses, then optional vitals, medical devices, contact persons, emergency text and a
 * load timestamp. Text fields from the data go through Escape, and date strings go through
 * FormatDate before escaping. FormatAdresa builds the combined address line, and GetZavaznostClass
 * picks each allergy's tag colour. The class keeps no state, and each call builds a new string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ValdaTro;

namespace eZdravieServer
{
    public static class PatientSummaryHtmlBuilder
    {
        /// <summary>
        /// Inlined at the top of every fragment so the output needs no external stylesheet. The
        /// class names defined here (label, value, section, empty, error-box, grid, grid-item,
        /// tag-*, timestamp) are the ones BuildHtml writes into its markup, so renaming one means
        /// changing both places.
        /// </summary>
        private static string GetStyles()
        {
            return @"
            <style>
                body { font-family: Segoe UI, Arial, sans-serif; font-size: 13px; margin: 10px; }
                h2 { color: #2c3e50; border-bottom: 2px solid #3498db; padding-bottom: 5px; margin-top: 0; margin-bottom: 10px; }
                h3 { color: #34495e; margin-top: 0; margin-bottom: 6px; font-size: 14px; }
                h4 { color: #7f8c8d; margin-top: 8px; margin-bottom: 4px; font-size: 13px; }
                table { border-collapse: collapse; width: 100%; margin-bottom: 0; }
                th, td { border: 1px solid #ddd; padding: 5px 8px; text-align: left; }
                th { background-color: #3498db; color: white; font-weight: normal; }
                tr:nth-child(even) { background-color: #f9f9f9; }
                tr:hover { background-color: #f5f5f5; }
                .label { font-weight: bold; color: #555; width: 160px; }
                .value { color: #333; }
                .section { margin-bottom: 10px; padding: 10px; background: #fff; border-radius: 4px; box-shadow: 0 1px 2px rgba(0,0,0,0.08); }
                .warning { color: #e74c3c; font-weight: bold; }
                .success { color: #27ae60; }
                .info { color: #3498db; }
                .empty { color: #95a5a6; font-style: italic; margin: 5px 0; }
                .error-box { background-color: #fce4e4; border: 1px solid #e74c3c; padding: 8px; border-radius: 4px; margin-bottom: 10px; }
                .grid { display: flex; flex-wrap: wrap; gap: 10px; }
                .grid-item { flex: 1; min-width: 280px; }
                .tag { display: inline-block; padding: 2px 6px; border-radius: 3px; font-size: 11px; margin-right: 4px; }
                .tag-danger { background-color: #e74c3c; color: white; }
                .tag-warning { background-color: #f39c12; color: white; }
                .tag-info { background-color: #3498db; color: white; }
                .tag-success { background-color: #27ae60; color: white; }
                .timestamp { font-size: 11px; color: #95a5a6; margin-top: 10px; text-align: right; }
            </style>";
        }

        /// <summary>
        /// Null and empty both become "", so callers can pass optional fields without null checks.
        /// Any other text is HTML-encoded so that markup characters in the data show as text; for
        /// example "A &amp; B" becomes "A &amp;amp; B".
        /// </summary>
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            return System.Net.WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Normalizes a date string to dd.MM.yyyy and drops any time part. Null or empty gives "".
        /// Anything no parse attempt accepts comes back unchanged. The result is not encoded here,
        /// so callers still wrap it in Escape.
        /// </summary>
        private static string FormatDate(string dateStr)
        {
            if (string.IsNullOrEmpty(dateStr))
                return "";

            DateTime date;
            // TryParse uses the current culture, so how an ambiguous day/month order is read
            // depends on the server's culture settings. Input it accepts never reaches the exact
            // formats below.
            if (DateTime.TryParse(dateStr, out date))
            {
                return date.ToString("dd.MM.yyyy");
            }
            
            // Fallback for compact forms the general parse rejects. For example, an eight-digit
            // string with no separators only matches the yyyyMMdd pattern. InvariantCulture keeps
            // this step independent of server settings.
            if (DateTime.TryParseExact(dateStr, new[] { "yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd" }, 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None, out date))
            {
                return date.ToString("dd.MM.yyyy");
            }
            
            // The raw text is shown instead of being dropped, so a malformed date still appears in
            // the table.
            return dateStr;
        }

        /// <summary>
        /// A null argument yields a short red heading instead of an exception. The collections
        /// (Chyby, Alergie, Diagnozy, VitalneHodnoty, ZdravotnePomocky, KontaktneOsoby) are read
        /// through .Count with no null check, so callers must supply them non-null, even when
        /// empty.
        /// </summary>
        public static string BuildHtml(PatientSummaryData data)
        {
            if (data == null)
                return "<h3 style='color: red;'>Žiadne dáta na zobrazenie</h3>";

            var sb = new StringBuilder();

            sb.AppendLine(GetStyles());
            sb.AppendLine("<h2>Pacientsky sumár</h2>");

            // The warnings box is emitted only when there is at least one message, and each
            // message sits on its own line.
            if (data.Chyby.Count > 0)
            {
                sb.AppendLine("<div class='error-box'>");
                sb.AppendLine("<strong>Upozornenia:</strong><br/>");
                foreach (var chyba in data.Chyby)
                {
                    sb.AppendLine("<span class='warning'>• " + Escape(chyba) + "</span><br/>");
                }
                sb.AppendLine("</div>");
            }

            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h3>Osobné údaje</h3>");
            sb.AppendLine("<table>");
            // The row appears if either name part is present. A missing part becomes an empty
            // string, so the cell then has a stray leading or trailing space.
            if (!string.IsNullOrEmpty(data.Meno) || !string.IsNullOrEmpty(data.Priezvisko))
                sb.AppendLine($"<tr><td class='label'>Meno a priezvisko</td><td class='value'><strong>{Escape(data.Meno ?? "")} {Escape(data.Priezvisko ?? "")}</strong></td></tr>");
            if (!string.IsNullOrEmpty(data.RodneCislo))
                sb.AppendLine($"<tr><td class='label'>Rodné číslo</td><td class='value'>{Escape(data.RodneCislo)}</td></tr>");
            if (!string.IsNullOrEmpty(data.JruzId))
                sb.AppendLine($"<tr><td class='label'>JRUZ ID</td><td class='value'>{Escape(data.JruzId)}</td></tr>");
            if (!string.IsNullOrEmpty(data.DatumNarodenia))
                sb.AppendLine($"<tr><td class='label'>Dátum narodenia</td><td class='value'>{Escape(FormatDate(data.DatumNarodenia))}</td></tr>");
            if (!string.IsNullOrEmpty(data.MiestoNarodenia))
                sb.AppendLine($"<tr><td class='label'>Miesto narodenia</td><td class='value'>{Escape(data.MiestoNarodenia)}</td></tr>");
            if (!string.IsNullOrEmpty(data.Pohlavie))
                sb.AppendLine($"<tr><td class='label'>Pohlavie</td><td class='value'>{Escape(data.Pohlavie)}</td></tr>");
            if (!string.IsNullOrEmpty(data.RodinnyStav))
                sb.AppendLine($"<tr><td class='label'>Rodinný stav</td><td class='value'>{Escape(data.RodinnyStav)}</td></tr>");
            if (!string.IsNullOrEmpty(data.Narodnost))
                sb.AppendLine($"<tr><td class='label'>Národnosť</td><td class='value'>{Escape(data.Narodnost)}</td></tr>");
            // The blood group is shown as a red tag rather than plain text, so it stands out in
            // the table.
            if (!string.IsNullOrEmpty(data.KrvnaSkupina))
                sb.AppendLine($"<tr><td class='label'>Krvná skupina</td><td class='value'><span class='tag tag-danger'>{Escape(data.KrvnaSkupina)}</span></td></tr>");
            sb.AppendLine("</table>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h3>Kontaktné údaje</h3>");
            sb.AppendLine("<table>");
            // Computed once and reused both for the row and for the all-empty check below.
            var adresa = FormatAdresa(data);
            if (!string.IsNullOrEmpty(adresa))
                sb.AppendLine($"<tr><td class='label'>Adresa</td><td class='value'>{Escape(adresa)}</td></tr>");
            if (!string.IsNullOrEmpty(data.Telefon))
                sb.AppendLine($"<tr><td class='label'>Telefón</td><td class='value'>{Escape(data.Telefon)}</td></tr>");
            if (!string.IsNullOrEmpty(data.Email))
                sb.AppendLine($"<tr><td class='label'>Email</td><td class='value'>{Escape(data.Email)}</td></tr>");
            // The placeholder row appears only when address, phone and email are all empty, so the
            // contact table is never rendered with no rows.
            if (string.IsNullOrEmpty(adresa) && string.IsNullOrEmpty(data.Telefon) && string.IsNullOrEmpty(data.Email))
                sb.AppendLine("<tr><td colspan='2' class='empty'>Žiadne kontaktné údaje</td></tr>");
            sb.AppendLine("</table>");
            sb.AppendLine("</div>");

            // Holds the insurance and doctor sections side by side. With min-width 280px per item,
            // they wrap onto separate rows in narrow views.
            sb.AppendLine("<div class='grid'>");

            sb.AppendLine("<div class='grid-item section'>");
            sb.AppendLine("<h3>Zdravotné poistenie</h3>");
            // Insurance details are shown only when the insurer code is present. If the name is
            // null, the code is shown in its place; an empty but non-null name is not replaced by
            // the code.
            if (data.Poistenie != null && !string.IsNullOrEmpty(data.Poistenie.KodPoistovne))
            {
                sb.AppendLine("<table>");
                sb.AppendLine($"<tr><td class='label'>Poisťovňa</td><td class='value'>{Escape(data.Poistenie.NazovPoistovne ?? data.Poistenie.KodPoistovne)}</td></tr>");
                if (!string.IsNullOrEmpty(data.Poistenie.PlatnostOd))
                    sb.AppendLine($"<tr><td class='label'>Platnosť od</td><td class='value'>{Escape(FormatDate(data.Poistenie.PlatnostOd))}</td></tr>");
                sb.AppendLine("</table>");
            }
            else
            {
                sb.AppendLine("<p class='empty'>Informácie o poistení nie sú dostupné</p>");
            }
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='grid-item section'>");
            sb.AppendLine("<h3>Zmluvný lekár</h3>");
            // The doctor table depends on IdZPr being present; name and start date are added only
            // when non-empty.
            if (data.ZmluvnyLekar != null && !string.IsNullOrEmpty(data.ZmluvnyLekar.IdZPr))
            {
                sb.AppendLine("<table>");
                sb.AppendLine($"<tr><td class='label'>ID lekára</td><td class='value'>{Escape(data.ZmluvnyLekar.IdZPr)}</td></tr>");
                if (!string.IsNullOrEmpty(data.ZmluvnyLekar.Meno))
                    sb.AppendLine($"<tr><td class='label'>Meno</td><td class='value'>{Escape(data.ZmluvnyLekar.Meno)}</td></tr>");
                if (!string.IsNullOrEmpty(data.ZmluvnyLekar.PlatnostOd))
                    sb.AppendLine($"<tr><td class='label'>Platnosť od</td><td class='value'>{Escape(FormatDate(data.ZmluvnyLekar.PlatnostOd))}</td></tr>");
                sb.AppendLine("</table>");
            }
            else
            {
                sb.AppendLine("<p class='empty'>Informácie o zmluvnom lekárovi nie sú dostupné</p>");
            }
            sb.AppendLine("</div>");

            // Closes the grid wrapper opened before the insurance section.
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h3>Alergie a varovania</h3>");
            // Unlike vitals, devices and contact persons, the allergy and diagnosis sections are
            // always rendered and show a placeholder line when empty.
            if (data.Alergie.Count > 0)
            {
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>Názov</th><th>Typ</th><th>Závažnosť</th><th>Reakcia</th></tr>");
                foreach (var alergia in data.Alergie)
                {
                    // Maps free-text severity to a coloured tag class. The class comes from a
                    // fixed set of values, so it goes into the attribute without escaping.
                    var zavaznostClass = GetZavaznostClass(alergia.Zavaznost);
                    sb.AppendLine("<tr>");
                    sb.AppendLine($"<td><strong>{Escape(alergia.Nazov)}</strong></td>");
                    sb.AppendLine($"<td>{Escape(alergia.Typ)}</td>");
                    sb.AppendLine($"<td><span class='tag {zavaznostClass}'>{Escape(alergia.Zavaznost)}</span></td>");
                    sb.AppendLine($"<td>{Escape(alergia.Reakcia)}</td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine("</table>");
            }
            else
            {
                sb.AppendLine("<p class='empty'>Žiadne záznamy o alergiách</p>");
            }
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='section'>");
            sb.AppendLine("<h3>Závažné diagnózy</h3>");
            if (data.Diagnozy.Count > 0)
            {
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>Kód</th><th>Názov</th><th>Dátum zistenia</th><th>Stav</th></tr>");
                foreach (var diag in data.Diagnozy)
                {
                    // Active diagnoses get a red "Aktívna" tag and inactive ones a blue tag. Both
                    // the class and the label are constants, so neither needs escaping.
                    var stavClass = diag.JeAktivna ? "tag-danger" : "tag-info";
                    var stavText = diag.JeAktivna ? "Aktívna" : "Neaktívna";
                    sb.AppendLine("<tr>");
                    sb.AppendLine($"<td><strong>{Escape(diag.Kod)}</strong></td>");
                    sb.AppendLine($"<td>{Escape(diag.Nazov)}</td>");
                    sb.AppendLine($"<td>{Escape(FormatDate(diag.DatumZistenia))}</td>");
                    sb.AppendLine($"<td><span class='tag {stavClass}'>{stavText}</span></td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine("</table>");
            }
            else
            {
                sb.AppendLine("<p class='empty'>Žiadne záznamy o závažných diagnózach</p>");
            }
            sb.AppendLine("</div>");

            // This section and the two after it are left out entirely when their lists are empty.
            if (data.VitalneHodnoty.Count > 0)
            {
                sb.AppendLine("<div class='section'>");
                sb.AppendLine("<h3>Vitálne hodnoty</h3>");
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>Typ</th><th>Hodnota</th><th>Jednotka</th><th>Dátum merania</th></tr>");
                foreach (var v in data.VitalneHodnoty)
                {
                    sb.AppendLine("<tr>");
                    sb.AppendLine($"<td>{Escape(v.Typ)}</td>");
                    sb.AppendLine($"<td><strong>{Escape(v.Hodnota)}</strong></td>");
                    sb.AppendLine($"<td>{Escape(v.Jednotka)}</td>");
                    sb.AppendLine($"<td>{Escape(FormatDate(v.DatumMerania))}</td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine("</table>");
                sb.AppendLine("</div>");
            }

            if (data.ZdravotnePomocky.Count > 0)
            {
                sb.AppendLine("<div class='section'>");
                sb.AppendLine("<h3>Zdravotné pomôcky</h3>");
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>Názov</th><th>Typ</th><th>Dátum nasadenia</th></tr>");
                foreach (var p in data.ZdravotnePomocky)
                {
                    sb.AppendLine("<tr>");
                    sb.AppendLine($"<td><strong>{Escape(p.Nazov)}</strong></td>");
                    sb.AppendLine($"<td>{Escape(p.Typ)}</td>");
                    sb.AppendLine($"<td>{Escape(FormatDate(p.DatumNasadenia))}</td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine("</table>");
                sb.AppendLine("</div>");
            }

            if (data.KontaktneOsoby.Count > 0)
            {
                sb.AppendLine("<div class='section'>");
                sb.AppendLine("<h3>Kontaktné osoby</h3>");
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>Meno</th><th>Vzťah</th><th>Telefón</th><th>Email</th></tr>");
                foreach (var k in data.KontaktneOsoby)
                {
                    sb.AppendLine("<tr>");
                    // First and last name are escaped separately and joined with a space, so a
                    // missing part leaves just the other one.
                    sb.AppendLine($"<td><strong>{Escape(k.Meno)} {Escape(k.Priezvisko)}</strong></td>");
                    sb.AppendLine($"<td>{Escape(k.Vztah)}</td>");
                    sb.AppendLine($"<td>{Escape(k.Telefon)}</td>");
                    sb.AppendLine($"<td>{Escape(k.Email)}</td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine("</table>");
                sb.AppendLine("</div>");
            }

            if (!string.IsNullOrEmpty(data.EmergentneUdaje))
            {
                sb.AppendLine("<div class='section'>");
                sb.AppendLine("<h3>Emergentné údaje (EDS)</h3>");
                // pre-wrap keeps the line breaks and spacing of the emergency text but still wraps
                // long lines. font-family: inherit stops the browser's monospace default for pre.
                sb.AppendLine("<pre style='white-space: pre-wrap; font-family: inherit;'>" + Escape(data.EmergentneUdaje) + "</pre>");
                sb.AppendLine("</div>");
            }

            // The format specifier is applied inside the interpolation, so this value does not
            // pass through Escape.
            sb.AppendLine($"<div class='timestamp'>Údaje načítané: {data.DatumNacitania:dd.MM.yyyy HH:mm:ss}</div>");

            return sb.ToString();
        }

        /// <summary>
        /// Each field is trimmed first, so whitespace-only values count as missing and are skipped.
        /// Postal code and city form a single part joined by a space, and the outer Trim removes
        /// that space when one side is absent. Example: street "S", code "P", city "M", no country
        /// gives "S, P M"; city "M" alone gives "M".
        /// </summary>
        private static string FormatAdresa(PatientSummaryData data)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(data.AdresaUlica?.Trim()))
                parts.Add(data.AdresaUlica.Trim());
            if (!string.IsNullOrEmpty(data.AdresaPsc?.Trim()) || !string.IsNullOrEmpty(data.AdresaMesto?.Trim()))
                parts.Add(((data.AdresaPsc?.Trim() ?? "") + " " + (data.AdresaMesto?.Trim() ?? "")).Trim());
            if (!string.IsNullOrEmpty(data.AdresaKrajina?.Trim()))
                parts.Add(data.AdresaKrajina.Trim());
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Matches lowercase substrings in a fixed order, so the first group that matches wins.
        /// Example: "Stredne závažná" contains both "stredn" and "závažn", and because the danger
        /// stems are checked first it gets tag-danger. Null, empty or unmatched severity falls back
        /// to tag-info.
        /// </summary>
        private static string GetZavaznostClass(string zavaznost)
        {
            if (string.IsNullOrEmpty(zavaznost))
                return "tag-info";
            
            // ToLower follows the current culture, and the stems below are lowercase with
            // diacritics, so input must carry the same accented letters to match.
            var lower = zavaznost.ToLower();
            if (lower.Contains("vysok") || lower.Contains("ťažk") || lower.Contains("závažn"))
                return "tag-danger";
            if (lower.Contains("stredn") || lower.Contains("mier"))
                return "tag-warning";
            return "tag-info";
        }
    }
}
