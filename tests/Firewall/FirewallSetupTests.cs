using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GalsaNia.Firewall;
using Xunit;

namespace Tests.Firewall
{
    // FirewallSetup runs the talvatix-cmd stand-in (stubs/talvatix-cmd, copied next to the tests).
    public class FirewallSetupTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory, which
        /// Dispose deletes recursively.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ezs-fwsetup-" + Guid.NewGuid().ToString("N"));
        private readonly string _cmd = FirewallSetup.DiscoverTalvatixCmdPath();

        public FirewallSetupTests()
        {
            Directory.CreateDirectory(_dir);
            // TALVATIX_CMD_RULES points the command's rule file into this test's directory, so
            // rules written by one test never reach another. It is process-wide, so Dispose clears
            // it.
            Environment.SetEnvironmentVariable("TALVATIX_CMD_RULES", Path.Combine(_dir, "rules.json"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TALVATIX_CMD_RULES", null);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// testSkipElevation lets ApplyResetAsync run the command directly, and .Result blocks
        /// until the outcome is mapped.
        /// </summary>
        private SetupOutcome Apply(string ezsPath, string cmd = null)
            => new FirewallSetup(cmd ?? _cmd, ezsPath, testSkipElevation: true).ApplyResetAsync(CancellationToken.None).Result;

        [Fact]
        public void ApplyFix_RunsFwSetupAndRefreshes()
        {
            var exe = Path.Combine(_dir, "eZdravieServer.exe");
            File.WriteAllText(exe, "");
            var net = new FakeNetwork();
            using (var monitor = new FirewallMonitor(net.Diagnostics(), new FirewallSetup(_cmd, exe, true), null))
            {
                var outcome = monitor.ApplyFixAsync(CancellationToken.None).Result;

                Assert.Equal(SetupReason.Ok, outcome.Reason);
                Assert.Equal(0, outcome.ExitCode);
                Assert.Equal("fw-setup", outcome.Json.Command);
                Assert.Equal(exe, outcome.Json.EzsPath);
                Assert.Equal("add", outcome.Json.Actions[0].Kind);
                Assert.Equal(exe, outcome.Json.RulesAfter[0].Program);
                Assert.NotNull(monitor.LastResult);   // refreshed after the fix
            }
            // --reset replaces the rule it finds
            var again = Apply(exe);
            // The second apply starts from the rule file left by the first, so it finds exactly
            // one rule and replaces it: remove, then add.
            Assert.Single(again.Json.RulesBefore);
            Assert.Equal(new[] { "remove", "add" }, again.Json.Actions.ConvertAll(a => a.Kind));
            Assert.True(new FirewallSetup(_cmd, exe).GetTalvatixCmdVersionAsync(CancellationToken.None).Result >= FirewallSetup.MinTalvatixCmdVersion);
        }

        [Fact]
        public void ApplyReset_MapsExitCodesAndShowsTheJsonErrors()
        {
            // A missing exe makes the command exit with 2. That maps to ProcessFailed, the same
            // code appears in the JSON errors, and the path shows up in the stderr tail.
            var failed = Apply(Path.Combine(_dir, "missing.exe"));
            Assert.Equal(SetupReason.ProcessFailed, failed.Reason);
            Assert.Equal(2, failed.ExitCode);
            Assert.Equal(2, failed.Json.Errors[0].ExitCode);
            Assert.Contains("missing.exe", failed.RawStderrTail);

            Assert.Equal(SetupReason.TalvatixCmdNotFound, Apply("x", Path.Combine(_dir, "talvatix-cmd.exe")).Reason);

            // cancellation stops waiting for a child that does not end
            string hangs = Path.Combine(_dir, "hangs.sh");
            // exec makes sleep the child process itself. The token cancels after 300 ms, and
            // Wait(10000) must return true, long before the 20 s sleep would end.
            File.WriteAllText(hangs, "#!/bin/sh\nexec sleep 20\n");
            // chmod and the /bin/sh script need a Unix-like host.
            Process.Start("chmod", "+x " + hangs).WaitForExit();
            Assert.True(new FirewallSetup(hangs, "x", testSkipElevation: true).ApplyResetAsync(new CancellationTokenSource(300).Token).Wait(10000));
        }
    }
}
