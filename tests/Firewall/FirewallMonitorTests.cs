using System.Collections.Generic;
using System.Threading;
using GalsaNia.Firewall;
using ValdaTro.Firewall;
using Xunit;

namespace Tests.Firewall
{
    public class FirewallMonitorTests
    {
        /// <summary>
        /// The three refreshes share one monitor, so their order matters: the first sets the
        /// baseline, the second changes the state and the third repeats it. ResultChanged fires on
        /// every refresh, not only on a change, which is why three events are expected.
        /// </summary>
        [Fact]
        public void RefreshAsync_RaisesTransitionsWithBalloonOnlyForNews()
        {
            var net = new FakeNetwork();
            var events = new List<TransitionEventArgs>();
            using (var monitor = new FirewallMonitor(net.Diagnostics(), null, null))
            {
                monitor.ResultChanged += (s, e) => events.Add(e);

                monitor.RefreshAsync(CancellationToken.None).Wait();   // first run, all good: no balloon
                // Removing the rule is the only change between runs, so only the second result
                // differs from the one before it.
                net.Rule = null;
                monitor.RefreshAsync(CancellationToken.None).Wait();   // rule gone: balloon
                monitor.RefreshAsync(CancellationToken.None).Wait();   // unchanged: no balloon

                Assert.Equal(3, events.Count);
                Assert.True(events[0].IsFirstRun);
                Assert.Null(events[0].Previous);
                Assert.False(events[0].ShouldShowBalloon);
                Assert.False(events[1].IsFirstRun);
                Assert.Equal(Recommendation.Ok, events[1].Previous.Recommendation);
                Assert.True(events[1].ShouldShowBalloon);
                Assert.False(events[2].ShouldShowBalloon);
                // LastResult is the same instance as the last event's Current.
                Assert.Same(events[2].Current, monitor.LastResult);
            }
        }

        /// <summary>
        /// A problem found on the very first run does raise a balloon, and
        /// AppIdentityAlreadyAccepted never does, even right after MissingRule.
        /// </summary>
        [Fact]
        public void ShouldShowBalloon_FirstRunProblemYes_AcceptedIdentityNever()
        {
            var missing = new DiagnosticsResult { Recommendation = Recommendation.MissingRule };
            var accepted = new DiagnosticsResult { Recommendation = Recommendation.AppIdentityAlreadyAccepted };
            Assert.True(FirewallMonitor.ShouldShowBalloon(null, missing, true));
            Assert.False(FirewallMonitor.ShouldShowBalloon(null, accepted, true));
            Assert.False(FirewallMonitor.ShouldShowBalloon(missing, accepted, false));
        }
    }
}
