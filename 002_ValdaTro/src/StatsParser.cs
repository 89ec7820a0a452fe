/*
 * Loads call statistics from a comma-separated stats file, marks records with time and service
 * filters, and aggregates the marked records into per-service and overall figures. ParseStatsFile
 * turns each line into a StatsRecord through ParseLine and skips lines that do not fit the
 * expected layout. The filter methods only set each record's MatchesFilter flag, and
 * CalculateServiceStats and GetOverallStats count only flagged records, so filters must be applied
 * before aggregating. Records start with the flag set, so unfiltered input counts in full.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValdaTro
{
    /// <summary>
    /// Parser pre stats.csv
    /// Formát CSV: Timestamp, ServiceName, HasError, TotalMs, RequestLen, ResponseLen, Timings..., MessageId
    /// Príklad: 20260122T095339,UPVSZzapis_v3.2,0,4230,0,923,prepare=42,sendreceive=2779,MessageId
    /// </summary>
    public class StatsParser
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Získa cestu k stats.csv súboru
        /// </summary>
        public static string GetStatsFilePath()
        {
            // Path to stats.csv in the TalvatixEZdravie folder under the user's application data
            // folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TalvatixEZdravie",
                "stats.csv");
        }

        /// <summary>
        /// Prečíta a parsuje stats.csv súbor
        /// </summary>
        /// <param name="filePath">Voliteľná vlastná cesta k súboru</param>
        /// <returns>Zoznam všetkých záznamov</returns>
        public List<StatsRecord> ParseStatsFile(string filePath = null)
        {
            // Only null falls back to the default path. An empty string is kept and ends in the
            // not-found branch, because File.Exists returns false for it.
            filePath = filePath ?? GetStatsFilePath();
            var records = new List<StatsRecord>();

            if (!File.Exists(filePath))
            {
                logger.Debug($"Stats file not found: {filePath}");
                return records;
            }

            try
            {
                // FileShare.ReadWrite allows reading while another process still holds the file
                // open for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, Encoding.UTF8))
                {
                    string line;
                    int lineNumber = 0;

                    while ((line = reader.ReadLine()) != null)
                    {
                        lineNumber++;
                        var record = ParseLine(line, lineNumber);
                        // Blank or malformed lines come back as null and are dropped without
                        // stopping the read.
                        if (record != null)
                        {
                            records.Add(record);
                        }
                    }
                }

                logger.Debug($"Parsed {records.Count} records from stats.csv");
            }
            catch (Exception ex)
            {
                // Read errors are logged, and the records parsed up to that point are returned.
                logger.Error(ex, $"Error parsing stats file: {filePath}");
            }

            return records;
        }

        /// <summary>
        /// Formát: Timestamp,ServiceName,HasError,TotalMs,RequestLen,ResponseLen,[timing]...,MessageId
        /// Príklad: 20260122T095339,UPVSZzapis_v3.2,0,4230,0,923,prepare=42,sendreceive=2779,MessageId
        /// </summary>
        private StatsRecord ParseLine(string line, int lineNumber)
        {
            if (string.IsNullOrWhiteSpace(line))
                return null;

            // Fields are split on every comma with no quote handling; columns are identified
            // purely by position.
            var parts = line.Split(',');
            // Minimum: timestamp, service, hasError, totalMs, reqLen, respLen, messageId = 7
            if (parts.Length < 7)
            {
                // Seven is the smallest layout: six fixed columns plus the trailing MessageId,
                // with no timing fields.
                logger.Trace($"Invalid line {lineNumber}: too few columns ({parts.Length})");
                return null;
            }

            try
            {
                // Only the timestamp is strict. A line is dropped unless field 0 is exactly a
                // four-digit year, month, day, a literal T, then hours, minutes and seconds under
                // the invariant culture.
                var record = new StatsRecord();

                // 0. Timestamp (formát: yyyyMMddTHHmmss)
                if (!DateTime.TryParseExact(parts[0], "yyyyMMddTHHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime timestamp))
                {
                    logger.Trace($"Invalid timestamp on line {lineNumber}: {parts[0]}");
                    return null;
                }
                record.Timestamp = timestamp;

                // 1. Service name
                record.ServiceName = parts[1];

                // 2. HasError (0 = success, 1 = error)
                record.HasError = parts[2] == "1";

                // 3. TotalMs
                int.TryParse(parts[3], out int totalMs);
                // HasError above is true only for the exact text "1"; any other value counts as
                // success. TryParse leaves 0 on failure, so a non-numeric TotalMs, RequestLen or
                // ResponseLen is stored as 0 instead of rejecting the line.
                record.TotalMs = totalMs;

                // 4. RequestLen
                int.TryParse(parts[4], out int reqLen);
                record.RequestLen = reqLen;

                // 5. ResponseLen
                int.TryParse(parts[5], out int respLen);
                record.ResponseLen = respLen;

                // Posledný part je MessageId
                record.MessageId = parts[parts.Length - 1];

                // Parts 6 až n-2 sú timing key=value
                for (int i = 6; i < parts.Length - 1; i++)
                {
                    // Everything from index 6 up to the last field is read as timings. Example
                    // with nine fields: indices 6 and 7 give "prepare"=42 and "sendreceive"=2779,
                    // and index 8 is the MessageId. With exactly seven fields the loop does not
                    // run.
                    var keyValue = parts[i].Split('=');
                    if (keyValue.Length == 2 && int.TryParse(keyValue[1], out int timing))
                    {
                        // Fields without exactly one '=' or with a non-integer value are ignored,
                        // and a repeated key keeps its last value.
                        record.Timings[keyValue[0]] = timing;
                    }
                }

                return record;
            }
            catch (Exception ex)
            {
                logger.Trace(ex, $"Error parsing line {lineNumber}");
                return null;
            }
        }

        /// <summary>
        /// Vypočíta agregované štatistiky pre každú bázisovú službu
        /// </summary>
        public List<ServiceStats> CalculateServiceStats(IEnumerable<StatsRecord> records)
        {
            // Only flagged records count. The empty check returns before any Average call, which
            // would throw on an empty sequence.
            var filtered = records.Where(r => r.MatchesFilter).ToList();

            if (!filtered.Any())
                return new List<ServiceStats>();

            // Group by service name
            var grouped = filtered.GroupBy(r => r.ServiceName);

            // Produces one ServiceStats per distinct ServiceName, ordered by call count
            // descending. The casts truncate the averages: times of 100, 250 and 251 ms average
            // 200.33, stored as 200. Byte totals are summed as long so the sum of many int lengths
            // cannot overflow.
            var stats = grouped.Select(g => new ServiceStats
            {
                ServiceName = g.Key,
                TotalCalls = g.Count(),
                ErrorCount = g.Count(r => r.HasError),
                AvgMs = (int)g.Average(r => r.TotalMs),
                MaxMs = g.Max(r => r.TotalMs),
                MinMs = g.Min(r => r.TotalMs),
                TotalRequestBytes = g.Sum(r => (long)r.RequestLen),
                AvgRequestBytes = (long)g.Average(r => r.RequestLen),
                MinRequestBytes = g.Min(r => r.RequestLen),
                MaxRequestBytes = g.Max(r => r.RequestLen),
                TotalResponseBytes = g.Sum(r => (long)r.ResponseLen),
                AvgResponseBytes = (long)g.Average(r => r.ResponseLen),
                MinResponseBytes = g.Min(r => r.ResponseLen),
                MaxResponseBytes = g.Max(r => r.ResponseLen)
            }).OrderByDescending(s => s.TotalCalls).ToList();

            return stats;
        }

        /// <summary>
        /// Vráti unikátne názvy služieb zo záznamov
        /// </summary>
        public IEnumerable<string> GetServiceNames(IEnumerable<StatsRecord> records)
        {
            // Null and empty names are excluded, duplicates collapse, and the result is sorted
            // with the default string comparer.
            return records.Select(r => r.ServiceName).Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s);
        }

        /// <summary>
        /// Aplikuje časový filter na záznamy
        /// </summary>
        public void ApplyTimeFilter(IEnumerable<StatsRecord> records, StatsTimeFilter filter)
        {
            var startDate = StatsTimeFilterHelper.GetStartDate(filter);

            foreach (var record in records)
            {
                bool matchesTime = record.Timestamp >= startDate;
                // Overwrites the flag from the time check alone, which clears any earlier service
                // filter. For both filters, this must run before ApplyServiceFilter.
                record.MatchesFilter = matchesTime;
            }
        }

        /// <summary>
        /// Aplikuje filter na názov služby
        /// </summary>
        public void ApplyServiceFilter(IEnumerable<StatsRecord> records, string serviceName)
        {
            foreach (var record in records)
            {
                if (!string.IsNullOrEmpty(serviceName))
                {
                    bool matchesService = record.ServiceName == serviceName;
                    // Combines with the existing flag by AND, so it can only narrow the selection.
                    // A null or empty name leaves every flag unchanged.
                    record.MatchesFilter = record.MatchesFilter && matchesService;
                }
                // If no filter, all match
            }
        }

        /// <summary>
        /// Aplikuje oba filtre naraz
        /// </summary>
        public void ApplyFilters(IEnumerable<StatsRecord> records, StatsTimeFilter timeFilter, string serviceFilter)
        {
            var startDate = StatsTimeFilterHelper.GetStartDate(timeFilter);

            foreach (var record in records)
            {
                bool matchesTime = record.Timestamp >= startDate;
                bool matchesService = string.IsNullOrEmpty(serviceFilter) || record.ServiceName == serviceFilter;
                // Applies both checks in one pass and overwrites the flag. A null or empty service
                // filter matches every service.
                record.MatchesFilter = matchesTime && matchesService;
            }
        }

        /// <summary>
        /// Vráti celkové štatistiky naprieč všetkými službami
        /// </summary>
        public ServiceStats GetOverallStats(IEnumerable<StatsRecord> records)
        {
            var filtered = records.Where(r => r.MatchesFilter).ToList();

            // With nothing flagged, every figure stays at its default 0, so ErrorPercentage also
            // reports 0.
            if (!filtered.Any())
                return new ServiceStats { ServiceName = "Celkom", TotalCalls = 0 };

            // Same aggregates as CalculateServiceStats, computed over all flagged records at once
            // under the label "Celkom".
            return new ServiceStats
            {
                ServiceName = "Celkom",
                TotalCalls = filtered.Count,
                ErrorCount = filtered.Count(r => r.HasError),
                AvgMs = (int)filtered.Average(r => r.TotalMs),
                MaxMs = filtered.Max(r => r.TotalMs),
                MinMs = filtered.Min(r => r.TotalMs),
                TotalRequestBytes = filtered.Sum(r => (long)r.RequestLen),
                AvgRequestBytes = (long)filtered.Average(r => r.RequestLen),
                MinRequestBytes = filtered.Min(r => r.RequestLen),
                MaxRequestBytes = filtered.Max(r => r.RequestLen),
                TotalResponseBytes = filtered.Sum(r => (long)r.ResponseLen),
                AvgResponseBytes = (long)filtered.Average(r => r.ResponseLen),
                MinResponseBytes = filtered.Min(r => r.ResponseLen),
                MaxResponseBytes = filtered.Max(r => r.ResponseLen)
            };
        }
    }
}
