using System;
using System.Collections.Generic;

namespace ValdaTro
{
    /// <summary>
    /// Jeden záznam zo stats.csv
    /// </summary>
    public class StatsRecord
    {
        /// <summary>
        /// Časová značka volania
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Názov služby (napr. CenaRLPLight_v3.0, UPVSZzapis_v3.2)
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Či nastala chyba
        /// </summary>
        public bool HasError { get; set; }

        /// <summary>
        /// Celkový čas v milisekundách
        /// </summary>
        public int TotalMs { get; set; }

        /// <summary>
        /// Dĺžka requestu v bajtoch
        /// </summary>
        public int RequestLen { get; set; }

        /// <summary>
        /// Dĺžka response v bajtoch
        /// </summary>
        public int ResponseLen { get; set; }

        /// <summary>
        /// Podrobné timing metriky
        /// </summary>
        public Dictionary<string, int> Timings { get; set; }

        /// <summary>
        /// Jedinečný identifikátor správy (Message ID)
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Filter state
        /// </summary>
        public bool MatchesFilter { get; set; } = true;

        public StatsRecord()
        {
            // Timings is never null after construction, so the parser can write into it without a
            // check.
            Timings = new Dictionary<string, int>();
        }

        /// <summary>
        /// Skratený názov služby pre zobrazenie
        /// </summary>
        public string GetShortServiceName()
        {
            return ServiceNameUtils.GetShortServiceName(ServiceName);
        }

        /// <summary>
        /// Formátovaný čas
        /// </summary>
        public string GetFormattedDuration()
        {
            // 999 gives "999 ms", 1500 gives "1.5 s" and 90000 gives "1.5 min". F1 uses the
            // current culture's decimal separator.
            if (TotalMs < 1000)
                return $"{TotalMs} ms";
            else if (TotalMs < 60000)
                return $"{TotalMs / 1000.0:F1} s";
            else
                return $"{TotalMs / 60000.0:F1} min";
        }

        /// <summary>
        /// Farba statusu podľa chyby
        /// </summary>
        public string GetStatusColor()
        {
            return HasError ? "#dc3545" : "#28a745";
        }
    }

    /// <summary>
    /// Štatistiky pre jednu báziskovú službu
    /// </summary>
    public class ServiceStats
    {
        public string ServiceName { get; set; }
        public int TotalCalls { get; set; }
        public int ErrorCount { get; set; }
        public int AvgMs { get; set; }
        public int MaxMs { get; set; }
        public int MinMs { get; set; }
        /// <summary>
        /// Totals are long so that summing many int lengths does not overflow.
        /// </summary>
        public long TotalRequestBytes { get; set; }
        public long AvgRequestBytes { get; set; }
        public long MinRequestBytes { get; set; }
        public long MaxRequestBytes { get; set; }
        public long TotalResponseBytes { get; set; }
        public long AvgResponseBytes { get; set; }
        public long MinResponseBytes { get; set; }
        public long MaxResponseBytes { get; set; }

        /// <summary>
        /// Percento chýb
        /// </summary>
        public double ErrorPercentage => TotalCalls > 0 ? (ErrorCount * 100.0 / TotalCalls) : 0;

        /// <summary>
        /// Počet úspešných volaní
        /// </summary>
        public int SuccessCount => TotalCalls - ErrorCount;

        /// <summary>
        /// Skratený názov služby pre zobrazenie
        /// </summary>
        public string GetShortServiceName()
        {
            return ServiceNameUtils.GetShortServiceName(ServiceName);
        }

        /// <summary>
        /// Farba podľa úspešnosti
        /// </summary>
        public string GetErrorRateClass()
        {
            // The tests are strict: exactly 10% is "medium" and exactly 5% is "low". With zero
            // calls the rate is 0, so the class is "low".
            if (ErrorPercentage > 10) return "high";
            if (ErrorPercentage > 5) return "medium";
            return "low";
        }

        /// <summary>
        /// Formátovaný avg čas
        /// </summary>
        public string GetFormattedAvg()
        {
            // There is no minute step here, so 90000 ms shows as "90.0 s".
            if (AvgMs < 1000)
                return $"{AvgMs} ms";
            return $"{AvgMs / 1000.0:F1} s";
        }

        /// <summary>
        /// Formátovaný max čas
        /// </summary>
        public string GetFormattedMax()
        {
            if (MaxMs < 1000)
                return $"{MaxMs} ms";
            return $"{MaxMs / 1000.0:F1} s";
        }
    }

    /// <summary>
    /// Časový filter pre štatistiky
    /// </summary>
    public enum StatsTimeFilter
    {
        Today,
        Last7Days,
        Last30Days,
        All
    }

    /// <summary>
    /// Helper pre StatsTimeFilter
    /// </summary>
    public static class StatsTimeFilterHelper
    {
        public static string GetDisplayName(StatsTimeFilter filter)
        {
            switch (filter)
            {
                case StatsTimeFilter.Today:
                    return "Dnes";
                case StatsTimeFilter.Last7Days:
                    return "Posledných 7 dní";
                case StatsTimeFilter.Last30Days:
                    return "Posledných 30 dní";
                case StatsTimeFilter.All:
                    return "Všetko";
                default:
                    // A value outside the named members shows as its number.
                    return filter.ToString();
            }
        }

        /// <summary>
        /// Start dates are local midnight. If now is 15:00, Last7Days starts seven days back at
        /// 00:00, so the range is today's partial day plus seven full days. All returns
        /// DateTime.MinValue, so every timestamp passes the &gt;= test.
        /// </summary>
        public static DateTime GetStartDate(StatsTimeFilter filter)
        {
            var now = DateTime.Now;
            switch (filter)
            {
                case StatsTimeFilter.Today:
                    return now.Date;
                case StatsTimeFilter.Last7Days:
                    return now.Date.AddDays(-7);
                case StatsTimeFilter.Last30Days:
                    return now.Date.AddDays(-30);
                case StatsTimeFilter.All:
                default:
                    return DateTime.MinValue;
            }
        }
    }
}
