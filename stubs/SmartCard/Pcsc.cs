// Stand-in for pcsc-sharp (namespaces PCSC, PCSC.Exceptions, PCSC.Monitoring): readers and card events come from the
// simulated-card file (CardFile); the monitors poll it, so editing the file is attaching a reader or inserting a card.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SimulatedCards;

namespace PCSC
{
    public enum SCardScope
    {
        User = 0,
        Terminal = 1,
        System = 2
    }

    [Flags]
    public enum SCRState
    {
        Unaware = 0x0000,
        Empty = 0x0010,
        Present = 0x0020
    }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
    }

    public interface IContextFactory
    {
        ISCardContext Establish(SCardScope scope);
    }

    public sealed class ContextFactory : IContextFactory
    {
        public static readonly IContextFactory Instance = new ContextFactory();

        public ISCardContext Establish(SCardScope scope) => new SCardContext();

        private sealed class SCardContext : ISCardContext
        {
            public string[] GetReaders() => CardFile.Readers().Select(r => r.Name).ToArray();
            public void Dispose() { }
        }
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(string message) : base(message) { }
    }

    public class NoServiceException : PCSCException
    {
        public NoServiceException(string message) : base(message) { }
    }
}

namespace PCSC.Monitoring
{
    using PCSC.Exceptions;

    public delegate void DeviceChangeEvent(object sender, DeviceChangeEventArgs e);
    public delegate void DeviceMonitorExceptionEvent(object sender, DeviceMonitorExceptionEventArgs args);
    public delegate void CardInsertedEvent(object sender, CardStatusEventArgs e);
    public delegate void CardRemovedEvent(object sender, CardStatusEventArgs e);
    public delegate void CardInitializedEvent(object sender, CardStatusEventArgs e);
    public delegate void MonitorExceptionEvent(object sender, PCSCException exception);

    public class DeviceChangeEventArgs : EventArgs
    {
        public IEnumerable<string> AttachedReaders { get; }
        public IEnumerable<string> DetachedReaders { get; }

        public DeviceChangeEventArgs(IEnumerable<string> attachedReaders, IEnumerable<string> detachedReaders)
        {
            AttachedReaders = attachedReaders;
            DetachedReaders = detachedReaders;
        }
    }

    public class DeviceMonitorExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; }

        public DeviceMonitorExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }

    public class CardStatusEventArgs : EventArgs
    {
        public string ReaderName { get; }
        public byte[] Atr { get; }
        public SCRState State { get; }

        public CardStatusEventArgs(string readerName, byte[] atr, SCRState state)
        {
            ReaderName = readerName;
            Atr = atr;
            State = state;
        }
    }

    public interface IDeviceMonitor : IDisposable
    {
        event DeviceChangeEvent StatusChanged;
        event DeviceMonitorExceptionEvent MonitorException;
        void Start();
        void Cancel();
    }

    public interface ISCardMonitor : IDisposable
    {
        event CardInsertedEvent CardInserted;
        event CardRemovedEvent CardRemoved;
        event CardInitializedEvent Initialized;
        event MonitorExceptionEvent MonitorException;
        void Start(string[] readerNames);
        void Cancel();
    }

    public sealed class DeviceMonitorFactory
    {
        public static readonly DeviceMonitorFactory Instance = new DeviceMonitorFactory();

        public IDeviceMonitor Create(SCardScope scope) => new DeviceMonitor();
    }

    public sealed class MonitorFactory
    {
        public static readonly MonitorFactory Instance = new MonitorFactory();

        public ISCardMonitor Create(SCardScope scope) => new SCardMonitor();
    }

    /// <summary>Opakovane číta súbor simulovaných kariet a ohlási zmenu.</summary>
    internal abstract class FilePoller : IDisposable
    {
        private const int PollIntervalMs = 200;
        private volatile bool _cancelled;
        private Thread _thread;

        protected void StartPolling()
        {
            _thread = new Thread(() =>
            {
                while (!_cancelled)
                {
                    List<ReaderEntry> readers = null;
                    try { readers = CardFile.Readers(); }
                    catch (Exception) { /* súbor sa práve zapisuje */ }
                    if (readers != null && !_cancelled) Poll(readers);
                    Thread.Sleep(PollIntervalMs);
                }
            }) { IsBackground = true, Name = GetType().Name };
            _thread.Start();
        }

        protected abstract void Poll(List<ReaderEntry> readers);

        public void Cancel() => _cancelled = true;

        public void Dispose() => Cancel();
    }

    internal sealed class DeviceMonitor : FilePoller, IDeviceMonitor
    {
        private HashSet<string> _known;

        public event DeviceChangeEvent StatusChanged;
        public event DeviceMonitorExceptionEvent MonitorException;

        public void Start()
        {
            _known = new HashSet<string>(CardFile.Readers().Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
            StartPolling();
        }

        protected override void Poll(List<ReaderEntry> readers)
        {
            var now = new HashSet<string>(readers.Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
            var attached = now.Where(r => !_known.Contains(r)).ToList();
            var detached = _known.Where(r => !now.Contains(r)).ToList();
            _known = now;
            if (attached.Count > 0 || detached.Count > 0)
                StatusChanged?.Invoke(this, new DeviceChangeEventArgs(attached, detached));
        }
    }

    internal sealed class SCardMonitor : FilePoller, ISCardMonitor
    {
        private string[] _readers;
        private Dictionary<string, CardEntry> _cards;

        public event CardInsertedEvent CardInserted;
        public event CardRemovedEvent CardRemoved;
        public event CardInitializedEvent Initialized;
        public event MonitorExceptionEvent MonitorException;

        public void Start(string[] readerNames)
        {
            _readers = readerNames;
            StartPolling();
        }

        protected override void Poll(List<ReaderEntry> readers)
        {
            var cards = _readers.ToDictionary(r => r,
                r => readers.FirstOrDefault(e => string.Equals(e.Name, r, StringComparison.OrdinalIgnoreCase))?.Card);
            var first = _cards == null;
            foreach (var reader in _readers)
            {
                var card = cards[reader];
                if (first)
                {
                    Initialized?.Invoke(this, Args(reader, card));
                    continue;
                }
                var old = _cards[reader];
                if (old?.Key == card?.Key) continue;
                if (old != null) CardRemoved?.Invoke(this, Args(reader, null));
                if (card != null) CardInserted?.Invoke(this, Args(reader, card));
            }
            _cards = cards;
        }

        private static CardStatusEventArgs Args(string reader, CardEntry card) =>
            card == null
                ? new CardStatusEventArgs(reader, new byte[0], SCRState.Empty)
                : new CardStatusEventArgs(reader, card.AtrBytes(), SCRState.Present);
    }
}
