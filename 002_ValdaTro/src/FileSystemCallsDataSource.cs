using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValdaTro
{
    /// <summary>
    /// Číta zaznamenané volania NCZI zo stromu %APPDATA%\TalvatixEZdravie\calls\YYYY-MM\DD\{volanie}\
    /// aj zo dní zbalených do YYYY-MM\DD.zip (PurgeNcziLogs, položky {volanie}/{súbor}).
    /// Priečinok volania: {služba}_{HHmmss}_{doplnok}, napr. sumar_101500_8001011234 (InfoForm).
    /// Chyba = volanie má súbor začínajúci na "2" (2.txt, 2ex.txt), text chyby = jeho prvý riadok.
    /// timing.txt: riadky kľúč=hodnota, total = trvanie v ms, hpro = karta zdravotníckeho pracovníka.
    /// Id volania: YYYY-MM/DD/{volanie}.
    /// </summary>
    public class FileSystemCallsDataSource : ICallsDataSource
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The lazy group takes the text before the first "_" plus six digits that is followed by
        /// "_" or the end. Example: sumar_101500_8001011234 gives service "sumar" at 10:15:00.
        /// </summary>
        private static readonly Regex CallFolderRegex = new Regex(@"^(.+?)_(\d{6})(?:_|$)", RegexOptions.Compiled);
        private const string TimingFile = "timing.txt";

        private static readonly Dictionary<string, string> FileDescriptions = new Dictionary<string, string>
        {
            ["0.xml"] = "Požiadavka",
            ["00.xml"] = "Odoslaná správa",
            ["1.xml"] = "Odpoveď",
            ["2.txt"] = "Chybová odpoveď",
            ["2ex.txt"] = "Výnimka",
            [TimingFile] = "Časovanie"
        };

        private List<CallEntry> _lastCalls;

        /// <summary>
        /// Vráti cestu ku koreňu volaní
        /// </summary>
        public static string GetCallsPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TalvatixEZdravie",
                "calls");
        }

        public IEnumerable<string> GetServiceNames()
        {
            // Reuses the result of the last GetCalls. If GetCalls has not run yet, every recorded
            // day is scanned.
            return (_lastCalls ?? GetCalls(DateTime.MinValue, DateTime.MaxValue))
                .Select(c => c.ServiceName).Distinct().OrderBy(s => s).ToList();
        }

        public IEnumerable<CallEntry> GetCalls(DateTime since, DateTime until)
        {
            var calls = new List<CallEntry>();
            var root = GetCallsPath();

            if (Directory.Exists(root))
            {
                foreach (var monthDir in Directory.GetDirectories(root))
                {
                    // Month folders must read as yyyy-MM. A month is skipped only when it lies
                    // wholly before since or wholly after until.
                    if (!DateTime.TryParseExact(Path.GetFileName(monthDir) + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var month) || month.AddMonths(1) <= since || month > until)
                        continue;

                    // Dni: priečinky DD a zbalené DD.zip
                    foreach (var dayPath in Directory.GetDirectories(monthDir).Concat(Directory.GetFiles(monthDir, "*.zip")))
                    {
                        // The day comes from a folder name or a zip name without ".zip". It must
                        // be a valid day of that month, e.g. 1 to 28 for February 2025.
                        if (!int.TryParse(Path.GetFileNameWithoutExtension(dayPath), out var d) || d < 1 || d > DateTime.DaysInMonth(month.Year, month.Month))
                            continue;

                        var day = month.AddDays(d - 1);
                        if (day.AddDays(1) <= since || day > until)
                            continue;

                        // An unreadable day is logged and skipped, so the other days still load.
                        try
                        {
                            calls.AddRange(ReadDay(dayPath, day));
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Chyba pri čítaní volaní: {dayPath}");
                        }
                    }
                }
            }

            // The folder and zip checks above cover whole days. The exact since and until bounds
            // (both inclusive) apply here to the call times, and the newest call comes first.
            _lastCalls = calls.Where(c => c.Timestamp >= since && c.Timestamp <= until).OrderByDescending(c => c.Timestamp).ToList();
            return _lastCalls;
        }

        public List<CallFileInfo> GetCallFileInfos(string callId)
        {
            var infos = new List<CallFileInfo>();
            try
            {
                if (TryGetCallDirectory(callId, out var dir, out var zipPath, out var folder))
                {
                    infos.AddRange(new DirectoryInfo(dir).GetFiles().Select(f => CreateFileInfo(f.Name, f.Length)));
                }
                else if (File.Exists(zipPath))
                {
                    using (var zip = ZipFile.OpenRead(zipPath))
                    {
                        infos.AddRange(GetZipCallFiles(zip).Where(f => f.Folder == folder).Select(f => CreateFileInfo(f.File, f.Entry.Length)));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Chyba pri čítaní súborov volania {callId}");
            }
            // Ordinal order lists 0.xml, 00.xml, 1.xml, 2.txt, 2ex.txt, timing.txt.
            return infos.OrderBy(f => f.FileName, StringComparer.Ordinal).ToList();
        }

        public string GetSingleCallFile(string callId, string fileName)
        {
            try
            {
                // A call folder on disk takes precedence over the zip of its day.
                if (TryGetCallDirectory(callId, out var dir, out var zipPath, out var folder))
                {
                    var path = Path.Combine(dir, fileName);
                    if (!File.Exists(path))
                        return null;
                    // FileShare.ReadWrite lets a call folder still being written be read.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        return ReadText(fs);
                }
                if (File.Exists(zipPath))
                {
                    using (var zip = ZipFile.OpenRead(zipPath))
                    {
                        var file = GetZipCallFiles(zip).FirstOrDefault(f => f.Folder == folder && f.File == fileName);
                        if (file.Entry != null)
                        {
                            using (var stream = file.Entry.Open())
                                return ReadText(stream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Chyba pri čítaní súboru {fileName} volania {callId}");
            }
            // Null means the file, the call or the id was not found, or reading failed.
            return null;
        }

        private List<CallEntry> ReadDay(string dayPath, DateTime day)
        {
            var entries = new List<CallEntry>();
            // Prefix of every call Id for this day, e.g. "2025-12/11/".
            string dayId = day.ToString("yyyy-MM", CultureInfo.InvariantCulture) + "/" + day.ToString("dd", CultureInfo.InvariantCulture) + "/";

            if (Directory.Exists(dayPath))
            {
                foreach (var callDir in Directory.GetDirectories(dayPath))
                {
                    var folder = Path.GetFileName(callDir);
                    var files = Directory.GetFiles(callDir).Select(Path.GetFileName).ToList();
                    entries.Add(CreateEntry(dayId + folder, day, folder, callDir, files, name =>
                    {
                        using (var fs = new FileStream(Path.Combine(callDir, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            return ReadText(fs);
                    }));
                }
            }
            else
            {
                // Zbalený deň: súbory volaní nie sú na disku, FolderPath je cesta, kde boli
                using (var zip = ZipFile.OpenRead(dayPath))
                {
                    foreach (var call in GetZipCallFiles(zip).GroupBy(f => f.Folder))
                    {
                        // Two entries with the same name in one call make ToDictionary throw.
                        // GetCalls then logs the error and drops the whole day.
                        var files = call.ToDictionary(f => f.File, f => f.Entry);
                        // Example: ...\2025-12\11.zip with call sumar_101500 gives
                        // ...\2025-12\11\sumar_101500.
                        var folderPath = Path.Combine(Path.ChangeExtension(dayPath, null), call.Key);
                        entries.Add(CreateEntry(dayId + call.Key, day, call.Key, folderPath, files.Keys.ToList(), name =>
                        {
                            using (var stream = files[name].Open())
                                return ReadText(stream);
                        }));
                    }
                }
            }
            return entries;
        }

        private static CallEntry CreateEntry(string id, DateTime day, string folder, string folderPath, List<string> files, Func<string, string> read)
        {
            var entry = new CallEntry
            {
                Id = id,
                Timestamp = day,
                ServiceName = folder,
                FolderPath = folderPath
            };

            var match = CallFolderRegex.Match(folder);
            // If the name does not match, or the six digits are not a valid time (e.g. 256000),
            // ServiceName stays the whole folder name and the time stays midnight of the day.
            if (match.Success && DateTime.TryParseExact(match.Groups[2].Value, "HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var time))
            {
                entry.ServiceName = match.Groups[1].Value;
                entry.Timestamp = day + time.TimeOfDay;
            }

            // Ordinal order puts "2.txt" before "2ex.txt" because '.' sorts before 'e', so the
            // error response wins when both files exist.
            var errorFile = files.Where(f => f.StartsWith("2")).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            entry.HasError = errorFile != null;
            if (entry.HasError)
            {
                // Only the first non-empty line is kept. An empty error file leaves ErrorText
                // null, but HasError stays true.
                entry.ErrorText = read(errorFile).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
            }

            if (files.Contains(TimingFile))
            {
                foreach (var line in read(TimingFile).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Splitting at the first '=' only lets a value itself contain '='.
                    var keyValue = line.Split(new[] { '=' }, 2);
                    if (keyValue.Length != 2) continue;
                    var key = keyValue[0].Trim();
                    // A total that is not a whole number or does not fit in int leaves DurationMs
                    // unset.
                    if (key == "total" && int.TryParse(keyValue[1].Trim(), out int totalMs))
                        entry.DurationMs = totalMs;
                    else if (key == "hpro")
                        entry.HproCard = keyValue[1].Trim();
                }
            }

            return entry;
        }

        private static CallFileInfo CreateFileInfo(string fileName, long size)
        {
            return new CallFileInfo
            {
                FileName = fileName,
                DisplayName = fileName,
                Description = FileDescriptions.TryGetValue(fileName, out var description) ? description : "",
                Size = size
            };
        }

        // Id: YYYY-MM/DD/{volanie} → priečinok volania, alebo zip jeho dňa a meno priečinka v ňom
        private static bool TryGetCallDirectory(string callId, out string dir, out string zipPath, out string folder)
        {
            // A null id or one without exactly three parts gives false, with all outputs null.
            var parts = (callId ?? "").Split('/');
            dir = zipPath = folder = null;
            if (parts.Length != 3)
                return false;

            folder = parts[2];
            dir = Path.Combine(GetCallsPath(), parts[0], parts[1], folder);
            zipPath = Path.Combine(GetCallsPath(), parts[0], parts[1] + ".zip");
            // False with a zipPath set means the caller must look up the folder inside that zip.
            return Directory.Exists(dir);
        }

        // Položky zbaleného dňa: {volanie}/{súbor}
        private static IEnumerable<(string Folder, string File, ZipArchiveEntry Entry)> GetZipCallFiles(ZipArchive zip)
        {
            foreach (var entry in zip.Entries)
            {
                var parts = entry.FullName.Split('/', '\\');
                // Skips folder entries ("name/" leaves an empty file part), files at the root, and
                // deeper nesting. Both '/' and '\' count as separators.
                if (parts.Length == 2 && parts[0] != "" && parts[1] != "")
                    yield return (parts[0], parts[1], entry);
            }
        }

        private static string ReadText(Stream stream)
        {
            // Disposing the reader also closes the stream passed in.
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
