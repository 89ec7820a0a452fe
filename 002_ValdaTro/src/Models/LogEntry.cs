/*
 * Models one parsed log line, maps level names to LogSeverity, and maps LogSeverity to a hex
 * display color used by whoever renders the entry.
 */
using System;

namespace ValdaTro
{

    /// <summary>
    /// Reprezentuje jeden log záznam z NLog
    /// </summary>
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public LogSeverity Level { get; set; }
        public string Module { get; set; }
        public string Message { get; set; }
        public string FullText { get; set; }
        public int LineNumber { get; set; }
        /// <summary>
        /// Starts true, so each entry counts as matching until filtering code clears it.
        /// </summary>
        public bool MatchesFilter { get; set; } = true;

        /// <summary>
        /// Parsuje string na LogSeverity
        /// </summary>
        public static LogSeverity ParseLevel(string levelStr)
        {
            // Matching ignores case through ToUpperInvariant. Null, empty or unrecognized text
            // such as WARNING falls to Info rather than failing.
            switch (levelStr?.ToUpperInvariant())
            {
                case "TRACE": return LogSeverity.Trace;
                case "DEBUG": return LogSeverity.Debug;
                case "INFO": return LogSeverity.Info;
                case "WARN": return LogSeverity.Warn;
                case "ERROR": return LogSeverity.Error;
                case "FATAL": return LogSeverity.Fatal;
                default: return LogSeverity.Info;
            }
        }

        /// <summary>
        /// Vráti farbu podľa severity
        /// </summary>
        public string GetLevelColor()
        {
            // Info and any other value not listed take the default color.
            switch (Level)
            {
                case LogSeverity.Error:
                case LogSeverity.Fatal:
                    return "#dc3545"; // Bootstrap danger red
                case LogSeverity.Warn:
                    return "#e6a700"; // Bootstrap warning orange
                case LogSeverity.Trace:
                case LogSeverity.Debug:
                    return "#6c757d"; // Bootstrap secondary gray
                default:
                    return "#212529"; // Default black
            }
        }
    }
}
