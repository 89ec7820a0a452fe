/*
 * Holds the data types for one recorded service call and its payload files, plus a helper that
 * turns a time filter option into a label and a start instant. CallEntry carries per-call metadata
 * and derives its status text and color code from HasError alone. CallFiles maps its non-empty
 * contents to file names. TimeFilterHelper resolves each TimeFilterOption against the local clock
 * at the moment it is called.
 */
using System;
using System.Collections.Generic;

namespace ValdaTro
{
    /// <summary>
    /// Reprezentuje záznam o jednom volaní služby
    /// </summary>
    public class CallEntry
    {
        public string Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string HproCard { get; set; }
        public string ServiceName { get; set; }
        public bool HasError { get; set; }
        public string ErrorText { get; set; }
        public string FolderPath { get; set; }
        public int DurationMs { get; set; }
        public string PatientId { get; set; }
        /// <summary>
        /// Starts true, so a new entry counts as matching until filtering code sets it to false.
        /// </summary>
        public bool MatchesFilter { get; set; } = true;

        /// <summary>
        /// Vráti textovú reprezentáciu stavu
        /// </summary>
        public string GetStatusText()
        {
            // HasError alone decides both this text and the color from GetStatusColor, so the two
            // always agree; ErrorText plays no part.
            return HasError ? "CHYBA" : "OK";
        }

        /// <summary>
        /// Vráti farbu stavu
        /// </summary>
        public string GetStatusColor()
        {
            // Returns a hex color string; the error value is the same one LogEntry.GetLevelColor
            // uses for Error and Fatal.
            return HasError ? "#dc3545" : "#28a745";
        }

        /// <summary>
        /// Vráti skrátený názov služby (posledná časť)
        /// </summary>
        public string GetShortServiceName()
        {
            return ServiceNameUtils.GetShortServiceName(ServiceName);
        }
    }

    /// <summary>
    /// Reprezentuje súbory jedného volania
    /// </summary>
    public class CallFiles
    {
        public string RequestRaw { get; set; }
        public string RequestMessage { get; set; }
        public string Response { get; set; }
        public string ErrorResponse { get; set; }
        public string Exception { get; set; }
        public string Timing { get; set; }

        /// <summary>
        /// Vráti dictionary so všetkými súbormi
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            // Keys are file names. Null or empty properties are left out, so a CallFiles with
            // nothing set yields an empty dictionary and callers can iterate the result without
            // checking for missing parts.
            var dict = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(RequestRaw)) dict["0.xml"] = RequestRaw;
            if (!string.IsNullOrEmpty(RequestMessage)) dict["00.xml"] = RequestMessage;
            if (!string.IsNullOrEmpty(Response)) dict["1.xml"] = Response;
            if (!string.IsNullOrEmpty(ErrorResponse)) dict["2.txt"] = ErrorResponse;
            if (!string.IsNullOrEmpty(Exception)) dict["2ex.txt"] = Exception;
            if (!string.IsNullOrEmpty(Timing)) dict["timing.txt"] = Timing;
            return dict;
        }
    }

    /// <summary>
    /// Helper pre časové filtre
    /// </summary>
    public static class TimeFilterHelper
    {
        /// <summary>
        /// Vráti textový názov filtra
        /// </summary>
        public static string GetDisplayName(TimeFilterOption option)
        {
            switch (option)
            {
                case TimeFilterOption.LastHour: return "Posledná hodina";
                case TimeFilterOption.Last3Hours: return "Posledné 3 hodiny";
                case TimeFilterOption.Today: return "Dnes";
                case TimeFilterOption.SinceYesterday: return "Od včera";
                case TimeFilterOption.LastWeek: return "Posledný týždeň";
                case TimeFilterOption.OneMonth: return "Posledný mesiac";
                case TimeFilterOption.TwoYears: return "Posledné 2 roky";
                case TimeFilterOption.All: return "Všetko";
                // Any value not listed, such as an integer cast to the enum outside its defined
                // names, falls back to the enum's own name or number.
                default: return option.ToString();
            }
        }

        /// <summary>
        /// Vráti dátum začiatku pre daný filter
        /// </summary>
        public static DateTime GetStartDate(TimeFilterOption option)
        {
            // Local time is read once, so every case is measured from the same instant. At 14:30,
            // LastHour gives 13:30 today, Today gives 00:00 today and SinceYesterday gives 00:00
            // on the day before.
            var now = DateTime.Now;
            switch (option)
            {
                case TimeFilterOption.LastHour: return now.AddHours(-1);
                case TimeFilterOption.Last3Hours: return now.AddHours(-3);
                case TimeFilterOption.Today: return now.Date;
                case TimeFilterOption.SinceYesterday: return now.Date.AddDays(-1);
                case TimeFilterOption.LastWeek: return now.AddDays(-7);
                // AddMonths clamps to the last valid day when the earlier month is shorter.
                case TimeFilterOption.OneMonth: return now.AddMonths(-1);
                case TimeFilterOption.TwoYears: return now.AddYears(-2);
                // MinValue is the earliest DateTime, so a comparison of the form timestamp >=
                // start holds for every value.
                case TimeFilterOption.All: return DateTime.MinValue;
                default: return DateTime.MinValue;
            }
        }
    }
}
