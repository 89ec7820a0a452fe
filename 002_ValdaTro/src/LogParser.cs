/*
 * Reads application log files into LogEntry objects, marks them against time and severity filters,
 * and renders them as a colored HTML page. Both parse methods scan the file line by line. A line
 * matching the header pattern starts a new entry, and following non-blank lines that do not match
 * are folded into that entry's Message and FullText, so stack traces stay with their header.
 * ApplyFilters sets each entry's MatchesFilter flag, and GenerateHtml reads that flag to either
 * dim or omit the entry. GetMainLogPath and GetAllLogFiles locate the files under the user's
 * application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValdaTro
{
    /// <summary>
    /// Parser pre log súbory TalvatixEZdravie
    /// Formát: 2025-12-11 15:54:42.757|INFO|Modul|Sprava
    /// </summary>
    public class LogParser
    {
        /// <summary>
        /// Reports missing files and read failures from the parse methods.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Group 1 is the timestamp and must have a fractional-seconds part. Group 2 is the level
        /// word, group 3 the module up to the next pipe, and group 4 the rest of the line,
        /// including any further pipes. Example: "2025-12-11 08:00:01.5|ERROR|Db|a|b" gives module
        /// "Db" and message "a|b". A line without the fraction does not match and is treated as
        /// continuation text.
        /// </summary>
        private static readonly Regex LogLineRegex = new Regex(
            @"^(\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}\.\d+)\|(\w+)\|([^|]+)\|(.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Prečíta a parsuje log súbor
        /// </summary>
        public List<LogEntry> ParseLogFile(string filePath)
        {
            // Returned empty when the file is missing.
            var entries = new List<LogEntry>();

            if (!File.Exists(filePath))
            {
                logger.Warn($"Log súbor neexistuje: {filePath}");
                return entries;
            }

            try
            {
                // FileShare.ReadWrite lets the log be opened even while another process holds it
                // open for writing, and the reader decodes it as UTF-8.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, Encoding.UTF8))
                {
                    string line;
                    int lineNumber = 0;
                    // The entry being built is held back until the next header or the end of file,
                    // because only then is it known that no more continuation lines follow.
                    LogEntry currentEntry = null;
                    StringBuilder multilineBuffer = null;

                    while ((line = reader.ReadLine()) != null)
                    {
                        // Line numbers are 1-based and count every physical line, including blank
                        // and continuation lines, so an entry's LineNumber points at its header
                        // line.
                        lineNumber++;
                        var match = LogLineRegex.Match(line);

                        // A matching line always closes the previous entry and starts a new one.
                        // Anything else is either continuation text for the current entry or is
                        // discarded.
                        if (match.Success)
                        {
                            // Ulož predchádzajúci entry
                            if (currentEntry != null)
                            {
                                if (multilineBuffer != null)
                                {
                                    // The buffer starts with Message and grows only by
                                    // continuation lines, so cutting off the first Message.Length
                                    // characters leaves just the appended part for FullText.
                                    // Example: Message "Fail" followed by the line "  at X" gives
                                    // the buffer "Fail" + newline + "  at X". FullText gains
                                    // newline + "  at X", and Message becomes the whole buffer.
                                    currentEntry.FullText += multilineBuffer.ToString().Substring(currentEntry.Message.Length);
                                    currentEntry.Message = multilineBuffer.ToString();
                                }
                                entries.Add(currentEntry);
                            }

                            // Vytvor nový entry
                            currentEntry = new LogEntry
                            {
                                LineNumber = lineNumber
                            };

                            // Parsuj timestamp
                            if (DateTime.TryParse(match.Groups[1].Value, out DateTime timestamp))
                            {
                                // If the timestamp text does not parse, Timestamp is left
                                // unassigned and the entry is still kept.
                                currentEntry.Timestamp = timestamp;
                            }

                            // Parsuj level
                            currentEntry.Level = LogEntry.ParseLevel(match.Groups[2].Value);

                            // Modul
                            currentEntry.Module = match.Groups[3].Value;

                            // Správa
                            currentEntry.Message = match.Groups[4].Value;
                            // FullText starts as the raw header line; continuation text is added
                            // to it only when the entry is finalized.
                            currentEntry.FullText = line;

                            // Začni multiline buffer pre prípadný pokračujúci text
                            multilineBuffer = new StringBuilder(currentEntry.Message);
                        }
                        else if (currentEntry != null && !string.IsNullOrWhiteSpace(line))
                        {
                            // Pokračovací riadok (stack trace, JSON, atď.)
                            multilineBuffer.AppendLine();
                            // Each continuation line is preceded by Environment.NewLine from
                            // AppendLine above. Blank lines, and lines that come before the first
                            // header, never reach this point and are lost.
                            multilineBuffer.Append(line);
                        }
                    }

                    // Ulož posledný entry
                    if (currentEntry != null)
                    {
                        // The last entry has no following header to trigger its save, so it is
                        // finalized here in the same way after the loop.
                        if (multilineBuffer != null)
                        {
                            currentEntry.FullText += multilineBuffer.ToString().Substring(currentEntry.Message.Length);
                            currentEntry.Message = multilineBuffer.ToString();
                        }
                        entries.Add(currentEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error is logged, not rethrown. The caller receives the entries completed
                // before the failure, without the one still in progress.
                logger.Error(ex, $"Chyba pri parsovaní log súboru: {filePath}");
            }

            return entries;
        }

        /// <summary>
        /// Parsuje log súbor a vráti len entries pre konkrétny dátum
        /// </summary>
        /// <param name="filePath">Cesta k log súboru</param>
        /// <param name="date">Dátum pre filtrovanie</param>
        public List<LogEntry> ParseLogFileForDate(string filePath, DateTime date)
        {
            var entries = new List<LogEntry>();
            // Header lines are compared against this key. Only the date part of the argument
            // matters, and its time of day is ignored.
            var targetDateString = date.ToString("yyyy-MM-dd");

            if (!File.Exists(filePath))
            {
                logger.Warn($"Log súbor neexistuje: {filePath}");
                return entries;
            }

            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, Encoding.UTF8))
                {
                    string line;
                    int lineNumber = 0;
                    LogEntry currentEntry = null;
                    StringBuilder multilineBuffer = null;
                    // Records whether the latest header belonged to the target date. The
                    // continuation branch and both save steps check it, so text under an excluded
                    // header is dropped together with that header.
                    bool isCurrentEntryForTargetDate = false;

                    while ((line = reader.ReadLine()) != null)
                    {
                        lineNumber++;
                        var match = LogLineRegex.Match(line);

                        if (match.Success)
                        {
                            // Uloz predchadzajuci entry ak patri cielovy datum
                            if (currentEntry != null && isCurrentEntryForTargetDate)
                            {
                                if (multilineBuffer != null)
                                {
                                    currentEntry.FullText += multilineBuffer.ToString().Substring(currentEntry.Message.Length);
                                    currentEntry.Message = multilineBuffer.ToString();
                                }
                                entries.Add(currentEntry);
                            }

                            // Skontroluj ci tento riadok je pre cielovy datum
                            isCurrentEntryForTargetDate = line.StartsWith(targetDateString);

                            // The test is a plain text prefix on the raw line, which works because
                            // the header pattern requires the line to start with the date.
                            // Example: the target "2025-12-11" keeps "2025-12-11 00:00:01.0|..."
                            // but skips "2025-12-10 23:59:59.9|..." along with its continuation
                            // lines.
                            if (isCurrentEntryForTargetDate)
                            {
                                // Vytvor novy entry
                                currentEntry = new LogEntry
                                {
                                    LineNumber = lineNumber
                                };

                                // Parsuj timestamp
                                if (DateTime.TryParse(match.Groups[1].Value, out DateTime timestamp))
                                {
                                    currentEntry.Timestamp = timestamp;
                                }

                                // Parsuj level
                                currentEntry.Level = LogEntry.ParseLevel(match.Groups[2].Value);

                                // Modul
                                currentEntry.Module = match.Groups[3].Value;

                                // Sprava
                                currentEntry.Message = match.Groups[4].Value;
                                currentEntry.FullText = line;

                                // Zacni multiline buffer pre pripadny pokracujuci text
                                multilineBuffer = new StringBuilder(currentEntry.Message);
                            }
                            else
                            {
                                // Preskoc tento riadok (nie je pre cielovy datum)
                                currentEntry = null;
                                multilineBuffer = null;
                            }
                        }
                        else if (currentEntry != null && isCurrentEntryForTargetDate && !string.IsNullOrWhiteSpace(line))
                        {
                            // Pokracovaci riadok (stack trace, JSON, atd.)
                            multilineBuffer.AppendLine();
                            multilineBuffer.Append(line);
                        }
                    }

                    // Uloz posledny entry ak patri cielovy datum
                    if (currentEntry != null && isCurrentEntryForTargetDate)
                    {
                        // The last target-date entry is finalized here, since no later header
                        // triggers its save.
                        if (multilineBuffer != null)
                        {
                            currentEntry.FullText += multilineBuffer.ToString().Substring(currentEntry.Message.Length);
                            currentEntry.Message = multilineBuffer.ToString();
                        }
                        entries.Add(currentEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Chyba pri parsovaní log súboru pre dátum {targetDateString}: {filePath}");
            }

            return entries;
        }

        /// <summary>
        /// Vráti cestu k hlavnému log súboru
        /// </summary>
        public static string GetMainLogPath()
        {
            // Builds the path to log.txt in the TalvatixEZdravie folder under the current user's
            // application data folder; the file does not have to exist.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TalvatixEZdravie",
                "log.txt");
        }

        /// <summary>
        /// Vráti zoznam všetkých log súborov
        /// </summary>
        public static List<string> GetAllLogFiles()
        {
            // The main log comes first when present, followed by the *.log files of the logs
            // subfolder in whatever order Directory.GetFiles returns them. Missing locations are
            // skipped, so the list can be empty.
            var files = new List<string>();

            // Hlavný log
            var mainLog = GetMainLogPath();
            if (File.Exists(mainLog))
            {
                files.Add(mainLog);
            }

            // Rotated logs v logs/
            var logsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TalvatixEZdravie",
                "logs");

            if (Directory.Exists(logsDir))
            {
                files.AddRange(Directory.GetFiles(logsDir, "*.log"));
            }

            return files;
        }

        /// <summary>
        /// Aplikuje časové filtre a označí záznamy
        /// </summary>
        public static void ApplyFilters(
            List<LogEntry> entries,
            TimeFilterOption timeFilter,
            LogSeverity minLevel)
        {
            // Every entry's MatchesFilter is overwritten, so flags from an earlier call do not
            // carry over.
            var startDate = TimeFilterHelper.GetStartDate(timeFilter);

            foreach (var entry in entries)
            {
                bool matchesTime = entry.Timestamp >= startDate;
                // Compares enum values, so entries at minLevel or at any level with a higher value
                // pass.
                bool matchesLevel = entry.Level >= minLevel;
                entry.MatchesFilter = matchesTime && matchesLevel;
            }
        }

        /// <summary>
        /// Generuje HTML pre WebBrowser control s farbami
        /// </summary>
        public static string GenerateHtml(List<LogEntry> entries, bool showAllWithDimming = true)
        {
            // Produces a standalone page with inline CSS. The level names used as classes below
            // must match the .error, .warn, .info and .debug rules defined here.
            var sb = new StringBuilder();
            sb.Append(@"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
body {
    font-family: 'Consolas', 'Courier New', monospace;
    font-size: 11px;
    margin: 0;
    padding: 10px;
    background-color: #f5f5f5;
    color: #333333;
}
.entry {
    padding: 4px 8px;
    margin: 2px 0;
    border-left: 3px solid #ccc;
    background-color: #ffffff;
    white-space: pre-wrap;
    word-wrap: break-word;
}
.entry.dimmed {
    opacity: 0.3;
    background-color: #fafafa;
    border-left-color: #e0e0e0 !important;
    color: #999;
}
.entry.dimmed .timestamp,
.entry.dimmed .level,
.entry.dimmed .module,
.entry.dimmed .message { color: #bbb; }
.entry.error { border-left-color: #dc3545; background-color: #fff5f5; }
.entry.warn { border-left-color: #ffc107; background-color: #fffdf5; }
.entry.info { border-left-color: #0d6efd; background-color: #f5f9ff; }
.entry.debug { border-left-color: #6c757d; background-color: #f8f9fa; }
.timestamp { color: #28a745; }
.level { font-weight: bold; }
.level.error { color: #dc3545; }
.level.warn { color: #e6a700; }
.level.info { color: #0d6efd; }
.level.debug { color: #6c757d; }
.module { color: #856404; }
.message { color: #333; }
.stacktrace { color: #666; font-size: 10px; margin-left: 20px; }
</style>
</head>
<body>
");

            // Reverse order - najnovšie hore
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                // Walks the list backwards, so entries later in the list are drawn at the top.
                var entry = entries[i];

                // Skip if should hide non-matching
                if (!showAllWithDimming && !entry.MatchesFilter)
                    continue;

                // Only error, warn, info and debug have CSS rules; any other level name renders
                // with the default gray border.
                string levelClass = entry.Level.ToString().ToLower();
                // With dimming on, non-matching entries still render, but the dimmed class fades
                // them to 30% opacity.
                string dimmedClass = entry.MatchesFilter ? "" : " dimmed";

                // Rozdelenie správy na hlavný text a stack trace
                var messageLines = System.Net.WebUtility.HtmlEncode(entry.Message)
                    .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                // Encoding happens before splitting, so characters such as < and & in the message
                // show as text. Splitting on both '\n' and '\r' with empty parts removed treats
                // "\r\n" as one break and drops blank lines. Example: "Fail\r\n  at X" gives
                // "Fail" as the main text and one stack-trace line, "  at X".
                string mainMessage = messageLines.Length > 0 ? messageLines[0] : "";
                bool hasStackTrace = messageLines.Length > 1;

                // The module is HTML-encoded here, the message lines already were, and the
                // timestamp prints to the millisecond.
                sb.Append($@"<div class='entry {levelClass}{dimmedClass}'>
<span class='timestamp'>{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}</span>
<span class='level {levelClass}'>{entry.Level.ToString().ToUpper()}</span>
<span class='module'>[{System.Net.WebUtility.HtmlEncode(entry.Module)}]</span>
<span class='message'>{mainMessage}</span>");

                // The stack-trace block appears only when the message had more than one non-empty
                // line.
                if (hasStackTrace)
                {
                    sb.Append("<div class='stacktrace'>");
                    for (int lineIdx = 1; lineIdx < messageLines.Length; lineIdx++)
                    {
                        sb.Append(messageLines[lineIdx]);
                        // Lines are joined by "\n" with no trailing break. The block inherits
                        // pre-wrap from .entry, so the breaks are visible.
                        if (lineIdx < messageLines.Length - 1)
                            sb.Append("\n");
                    }
                    sb.Append("</div>");
                }

                // Closes the entry div opened above, after the optional stack-trace block.
                sb.AppendLine("</div>");
            }

            sb.Append(@"
</body>
</html>");

            return sb.ToString();
        }
    }
}
