using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using ValdaTro.SmartCardMonitoring;
using Xunit;

namespace Tests.Crypto
{
    [Collection("SimulatedCards")]
    public sealed class SmartCardMonitorTests
    {
        private readonly SimulatedCardsFixture _cards;

        public SmartCardMonitorTests(SimulatedCardsFixture cards)
        {
            _cards = cards;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls for up to 300 × 100 ms, about 30 s. The final assert re-evaluates the
            // condition, so a timeout fails the test instead of passing silently.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void SnapshotFollowsReadersAndCardsWhenTheFileChanges()
        {
            // This class has no constructor reset, so each test writes the card state it starts
            // from.
            _cards.Write(hpro: true, eid: false);
            // Transition fires off the test thread, hence the concurrent queue.
            var transitions = new ConcurrentQueue<SmartCardTransition>();
            using (var monitor = new SmartCardMonitorService())
            {
                monitor.Transition += (s, t) => transitions.Enqueue(t);
                monitor.Start();
                WaitFor(() => monitor.GetSnapshot().HproInserted);
                var snapshot = monitor.GetSnapshot();
                Assert.Equal((SimulatedCardsFixture.HproId, SimulatedCardsFixture.HproReader), (snapshot.HproId, snapshot.HproReader));
                // Both readers are listed, including the eID reader with no card in it.
                Assert.Equal(2, snapshot.Readers.Count);

                _cards.Write(hpro: false, eid: true, extraReader: true);
                // The wait covers both the extra reader and its card-less entry, so the snapshot
                // is not read mid-update.
                WaitFor(() => monitor.GetSnapshot().Readers.Count == 3 && monitor.GetSnapshot().Readers.Any(r => r.UnknownCard));
                snapshot = monitor.GetSnapshot();
                Assert.False(snapshot.HproInserted);
                Assert.Equal("čítačka pre eID", snapshot.Readers.Single(r => r.Reader == SimulatedCardsFixture.EidReader).Note);
                Assert.Contains(transitions, t => t.Type == SmartCardTransition.Kind.CardRemoved && t.Reader == SimulatedCardsFixture.HproReader);
                Assert.Contains(transitions, t => t.Type == SmartCardTransition.Kind.ReaderAdded);
                Assert.Contains(transitions, t => t.Type == SmartCardTransition.Kind.CardInserted && t.Reader == SimulatedCardsFixture.EidReader);

                // Dropping the extra reader must raise ReaderRemoved; the HPRO swap is seen as a
                // new ID.
                _cards.Write(hpro: false, eid: false, otherHpro: true);
                WaitFor(() => monitor.GetSnapshot().HproId == "20987654");
                Assert.Contains(transitions, t => t.Type == SmartCardTransition.Kind.ReaderRemoved);
            }
        }

        [Fact]
        public void HproCardWithAHyphenInItsOu_IsRecognized()
        {
            // A prefixed ID such as "SK-10234567" must still be reported as the bare HproId.
            _cards.Write(hpro: true, eid: false, hproId: "SK-10234567");
            using (var monitor = new SmartCardMonitorService())
            {
                monitor.Start();
                WaitFor(() => monitor.GetSnapshot().HproInserted);
                Assert.Equal(SimulatedCardsFixture.HproId, monitor.GetSnapshot().HproId);
            }
        }
    }
}
