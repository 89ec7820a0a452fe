using Newtonsoft.Json;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaNia.Firewall
{
    /// <summary>
    /// Wraps the talvatix-cmd.exe elevation flow for fw-setup --reset. Uses Process.Start
    /// directly with UseShellExecute=true + Verb="runas"; exit code 1223 is mapped to
    /// <see cref="SetupReason.UacDenied"/>.
    /// </summary>
    public sealed class FirewallSetup
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>Minimum talvatix-cmd version we'll trust the existing JSON contract to.</summary>
        public static readonly Version MinTalvatixCmdVersion = new Version(1, 5, 0);

        private readonly string _talvatixCmdPath;
        private readonly string _ezsExePath;
        private readonly bool _testSkipElevation;

        /// <param name="talvatixCmdPath">Absolute path to talvatix-cmd.exe.</param>
        /// <param name="ezsExePath">Absolute path passed as --ezs-path.</param>
        /// <param name="testSkipElevation">True for integration tests running without UAC.</param>
        public FirewallSetup(string talvatixCmdPath, string ezsExePath, bool testSkipElevation = false)
        {
            _talvatixCmdPath = talvatixCmdPath;
            _ezsExePath = ezsExePath;
            _testSkipElevation = testSkipElevation;
        }

        /// <summary>
        /// Runs <c>talvatix-cmd fw-setup --json --reset --ezs-path …</c> with UAC elevation.
        /// Cancellation stops waiting for the child.
        /// </summary>
        public async Task<SetupOutcome> ApplyResetAsync(CancellationToken ct)
        {
            if (!File.Exists(_talvatixCmdPath))
                return new SetupOutcome { Reason = SetupReason.TalvatixCmdNotFound };

            // GetTempFileName creates an empty file, so File.Exists later doesn't prove the child
            // wrote any output.
            var jsonOut = Path.GetTempFileName();
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = _talvatixCmdPath,
                    Arguments = $"fw-setup --json --json-out \"{jsonOut}\" --ezs-path \"{_ezsExePath}\" --reset",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };

                // Redirection needs UseShellExecute=false, which rules out the runas verb. Only
                // this test path can capture stderr.
                if (_testSkipElevation)
                {
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError = true;
                }
                else
                {
                    // Verb=runas with shell execute makes Windows show the UAC prompt.
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                }

                string stderrTail = null;
                int exit;
                using (var p = Process.Start(psi))
                {
                    Task<string> stderrTask = null;
                    if (_testSkipElevation)
                    {
                        stderrTask = p.StandardError.ReadToEndAsync();
                        _ = p.StandardOutput.ReadToEndAsync(); // drained so a chatty child never blocks on a full pipe
                    }

                    // Polls every 100 ms so cancellation is noticed. Cancelling stops only the
                    // wait, not the child, and comes back as a ProcessFailed outcome through the
                    // general catch.
                    await Task.Run(() => { while (!p.WaitForExit(100)) ct.ThrowIfCancellationRequested(); }, ct).ConfigureAwait(false);
                    exit = p.ExitCode;

                    if (stderrTask != null)
                    {
                        try { stderrTail = await stderrTask.ConfigureAwait(false); }
                        catch { /* stream may have closed on cancel */ }
                    }
                }

                // ProcessExitedCleanly is true whenever an exit code was read, whatever its value.
                var outcome = new SetupOutcome
                {
                    ProcessExitedCleanly = true,
                    ExitCode = exit,
                    // 1223 = ERROR_CANCELLED — user dismissed the UAC prompt without
                    // clicking Yes. Other non-zero codes mean the elevated child ran
                    // and reported a failure.
                    UserCancelledUac = exit == 1223,
                    Reason = exit == 1223 ? SetupReason.UacDenied
                           : exit == 0    ? SetupReason.Ok
                           : SetupReason.ProcessFailed,
                    RawStderrTail = stderrTail,
                };

                // Skipped on UAC denial because the child never ran.
                if (!outcome.UserCancelledUac && File.Exists(jsonOut))
                {
                    try
                    {
                        var raw = File.ReadAllText(jsonOut);
                        outcome.Json = JsonConvert.DeserializeObject<TalvatixCmdJsonResult>(raw);
                    }
                    catch (Exception jex)
                    {
                        _log.Warn(jex, "FirewallSetup: failed to parse JSON output");
                        // A parse failure only replaces Ok; an earlier failure reason is kept.
                        if (outcome.Reason == SetupReason.Ok) outcome.Reason = SetupReason.JsonParseFailed;
                    }
                }

                // errors[] says what failed; the elevated run has no stderr to show.
                var errors = outcome.Json?.Errors;
                // On any non-Ok reason, errors[] replaces stderr. Each line is "rule: message", or
                // just the message when Rule is empty.
                if (outcome.Reason != SetupReason.Ok && errors != null && errors.Count > 0)
                    outcome.RawStderrTail = string.Join(Environment.NewLine,
                        errors.Select(e => string.IsNullOrEmpty(e.Rule) ? e.Message : e.Rule + ": " + e.Message));

                // Fallback text, for example "talvatix-cmd exit code 5".
                if (outcome.Reason == SetupReason.ProcessFailed && string.IsNullOrEmpty(outcome.RawStderrTail))
                    outcome.RawStderrTail = $"talvatix-cmd exit code {exit}";

                return outcome;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return new SetupOutcome { UserCancelledUac = true, Reason = SetupReason.UacDenied };
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 2)
            {
                // ERROR_FILE_NOT_FOUND — talvatix-cmd.exe could not be started.
                return new SetupOutcome { Reason = SetupReason.TalvatixCmdNotFound };
            }
            catch (Exception ex)
            {
                _log.Error(ex, "FirewallSetup.ApplyResetAsync");
                return new SetupOutcome { ProcessExitedCleanly = false, Reason = SetupReason.ProcessFailed, RawStderrTail = ex.Message };
            }
            finally
            {
                // Runs on every path after the temp file was created. The early return above
                // happens before it exists.
                try { File.Delete(jsonOut); } catch { }
            }
        }

        /// <summary>
        /// Reads &lt;--version&gt; from talvatix-cmd.exe. Returns null if talvatix-cmd is unreachable
        /// or the output cannot be parsed as a Version.
        /// </summary>
        public async Task<Version> GetTalvatixCmdVersionAsync(CancellationToken ct)
        {
            if (!File.Exists(_talvatixCmdPath)) return null;
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = _talvatixCmdPath,
                    Arguments = "--version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using (var p = Process.Start(psi))
                {
                    // Reading starts before the wait, so a full output pipe can't stall the child.
                    var outTask = p.StandardOutput.ReadToEndAsync();
                    await Task.Run(() => { while (!p.WaitForExit(100)) ct.ThrowIfCancellationRequested(); }, ct).ConfigureAwait(false);
                    var output = await outTask.ConfigureAwait(false);
                    // Take the first token that parses as a Version.
                    foreach (var tok in output.Split(new[] { ' ', '\n', '\r', 'v' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (Version.TryParse(tok, out var v)) return v;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "GetTalvatixCmdVersionAsync");
                return null;
            }
        }

        /// <summary>
        /// Locates talvatix-cmd.exe in the standard probing order. Returns null if not found.
        /// </summary>
        public static string DiscoverTalvatixCmdPath()
        {
            // The environment override wins but is ignored when its file doesn't exist.
            var devEnv = Environment.GetEnvironmentVariable("TALVATIX_CMD_DEV_PATH");
            if (!string.IsNullOrEmpty(devEnv) && File.Exists(devEnv)) return devEnv;

            // Probing order: application folder, then Program Files (x86), then Program Files.
            var bases = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talvatix-cmd.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TalvatixMD", "talvatix-cmd.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TalvatixMD", "talvatix-cmd.exe"),
            };
            foreach (var b in bases) if (File.Exists(b)) return b;

            // `where.exe` walk of PATH — last-ditch fallback.
            try
            {
                var psi = new ProcessStartInfo("where.exe", "talvatix-cmd.exe")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                using (var p = Process.Start(psi))
                {
                    var line = p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode == 0)
                    {
                        // where.exe prints one match per line. The first is used, and Trim removes
                        // the trailing '\r'.
                        var first = line.Split('\n')[0].Trim();
                        if (File.Exists(first)) return first;
                    }
                }
            }
            catch { /* where.exe unavailable — not fatal */ }

            return null;
        }
    }
}
