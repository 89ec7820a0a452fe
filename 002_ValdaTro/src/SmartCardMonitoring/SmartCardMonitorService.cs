using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BspConsulting.Security.SmartCards;
using LazyCache;
using NLog;
using PCSC;
using PCSC.Exceptions;
using PCSC.Monitoring;

namespace ValdaTro.SmartCardMonitoring
{
    /// <summary>
    /// Singleton, plne event-driven monitor stavu smart karet držaný bežiacim
    /// procesom. PC/SC notifikuje o zmene čítačky a karty cez <see cref="DeviceMonitor"/>
    /// a cez per-reader <see cref="SCardMonitor"/> — nikdy nepolkluje.
    ///
    /// Per-reader tabuľka odpovedá na otázky "koľko čítačiek je pripojených, v ktorej
    /// je karta a akú má HPrO ID".
    /// </summary>
    public sealed class SmartCardMonitorService : IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly IContextFactory CtxFactory = ContextFactory.Instance;

        /// <summary>
        /// HPrO subjekt — zdravotnícky pracovník.
        /// </summary>
        private static readonly Regex HproSubjectRegex = new Regex(
            "^.*OU=[a-z,A-Z,0-9,\\-,_, \"]+,\\sOU=Zdravotnicky\\spracovnik,\\sO=NCZI,\\sC=SK$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Five attempts give at most four 500 ms pauses, i.e. 2 s of waiting per resolve.
        /// </summary>
        private const int CertReadMaxAttempts = 5;
        private const int CertReadBackoffMs = 500;

        // ===== State =======================================================

        private readonly object _gate = new object();
        /// <summary>
        /// Keys ignore case, so events that spell a reader name in different casing reach the same
        /// entry.
        /// </summary>
        private readonly Dictionary<string, ReaderState> _byReader =
            new Dictionary<string, ReaderState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sekvenčné číslo zmeny stavu per reader. Enrichment task uloží výsledok iba
        /// ak je jeho seq stále aktuálne — inak je superseded (napr. rýchle
        /// vloženie/vytiahnutie karty).
        /// </summary>
        private readonly Dictionary<string, long> _seqByReader =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An empty string means no monitor error.
        /// </summary>
        private string _monitorError = "";

        private readonly object _monitorGate = new object();

        private int _consecutiveFailures;

        // ===== Monitors ==================================================

        private ISCardMonitor _scMonitor;
        private IDeviceMonitor _deviceMonitor;

        private CancellationTokenSource _runCts;
        private CancellationTokenSource _retryCts;
        private Task _supervisor;

        /// <summary>
        /// Posledná spustená inštancia.
        /// </summary>
        public static SmartCardMonitorService Instance { get; private set; }

        public void Start()
        {
            // A second Start while running does nothing.
            if (_runCts != null) return;
            _runCts = new CancellationTokenSource();
            Instance = this;
            _supervisor = Task.Run(() => SuperviseAsync(_runCts.Token));
            Log.Info("SmartCardMonitorService started");
        }

        public void Dispose()
        {
            // Dispose before Start, or a second Dispose, does nothing. Afterwards _runCts is null,
            // so Start can run again.
            if (_runCts == null) return;
            if (Instance == this) Instance = null;
            try { _runCts.Cancel(); } catch { }
            try { _retryCts?.Cancel(); } catch { }
            // The monitors are detached before waiting, so no new events arrive while the
            // supervisor exits.
            try { DetachMonitors(); } catch { }
            // This waits at most 2 s and continues whether or not the supervisor has finished.
            try { _supervisor?.Wait(TimeSpan.FromSeconds(2)); } catch { }
            _runCts.Dispose();
            _runCts = null;
            Log.Info("SmartCardMonitorService stopped");
        }

        /// <summary>
        /// Lock-only snapshot per-reader tabuľky. Lock trvá iba kým sa skopíruje
        /// dictionary — caller dostane vlastnú kópiu zoznamu, takže jeho spracovanie
        /// nezdržiava PC/SC event threads.
        /// </summary>
        public SmartCardSnapshot GetSnapshot()
        {
            lock (_gate)
            {
                // The caller gets its own list. The ReaderState items are immutable, so sharing
                // them is fine.
                var readers = _byReader.Values.OrderBy(r => r.Reader, StringComparer.OrdinalIgnoreCase).ToList();
                // When several readers hold HPrO cards, the first one by case-insensitive name is
                // reported.
                var first = readers.FirstOrDefault(r => r.IsHpro);
                return new SmartCardSnapshot(
                    snapshotAt: DateTimeOffset.UtcNow,
                    readers: readers,
                    hproInserted: first != null,
                    hproId: first?.HproId,
                    hproAtr: first?.Atr,
                    hproReader: first?.Reader,
                    error: _monitorError);
            }
        }

        /// <summary>
        /// Udalosť pre GUI — každá zmena stavu (reader add/remove, card insert/remove,
        /// HPrO resolve, monitor error) sa publishuje synchrónne z volajúceho thread-u
        /// (často PC/SC reaction thread). Subscribe handler musí byť non-blocking
        /// (napr. post na UI thread), inak zasekne SCardMonitor.
        /// </summary>
        public event EventHandler<SmartCardTransition> Transition;

        // ===== Supervisor ================================================

        private async Task SuperviseAsync(CancellationToken ct)
        {
            // Na úspech attach-u supervisor jednoducho čaká na ct — monitory bežia
            // sami na reaction thread-och. Náhle PC/SC padnutie reaguje ich vlastný
            // exception handler cez _retryCts.Cancel() nižšie.
            //
            // Backoff na failure attach-u: 1,2,4,8,15,30 s a ďalej cap na 30 — pri
            // bezchybnom behu sa nevolá nič.
            var delays = new[] { 1, 2, 4, 8, 15, 30 };
            while (!ct.IsCancellationRequested)
            {
                _retryCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var retryToken = _retryCts.Token;
                try
                {
                    AttachMonitors();
                    _consecutiveFailures = 0;
                    // A successful attach clears the error shown in snapshots.
                    SetMonitorError("");

                    // This waits until shutdown or until a monitor exception handler cancels
                    // _retryCts. After such a cancel, _consecutiveFailures is 0, so the loop
                    // detaches and re-attaches at once with no backoff.
                    try { await Task.Delay(Timeout.Infinite, retryToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) { /* warm exit */ }
                }
                catch (Exception ex)
                {
                    // The counter is reset only by a successful attach. The first four failures
                    // log at Warn, and from the fifth on they log at Error.
                    _consecutiveFailures++;
                    // Prvé zlyhania sú bežné pri reštarte služby PC/SC — až od 5-teho
                    // pokusu sa loguje ako Error.
                    if (_consecutiveFailures >= 5)
                        Log.Error(ex, "SmartCardMonitorService attach failed (attempt {0})", _consecutiveFailures);
                    else
                        Log.Warn(ex, "SmartCardMonitorService attach failed (attempt {0})", _consecutiveFailures);
                    SetMonitorError(ex.Message);
                }
                finally
                {
                    // This runs after both success and failure. A DeviceMonitor that started
                    // before AttachMonitors threw is therefore disposed before the next attempt.
                    DetachMonitors();
                    _retryCts.Dispose();
                    _retryCts = null;
                }

                // On shutdown the loop leaves before any backoff delay.
                if (ct.IsCancellationRequested) break;

                if (_consecutiveFailures > 0)
                {
                    // The failure count picks the delay. For example, failure 1 waits 1 s, failure
                    // 3 waits 4 s, and failure 6 or later waits 30 s.
                    var delay = delays[Math.Min(_consecutiveFailures - 1, delays.Length - 1)];
                    try { await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }

            DetachMonitors();
        }

        private void AttachMonitors()
        {
            // 1) DeviceMonitor — sleduje pripojenie/odpojenie čítačiek v reálnom čase
            var dm = DeviceMonitorFactory.Instance.Create(SCardScope.System);
            // Handlers are attached before Start so that no early event is lost.
            dm.StatusChanged += OnDeviceStatusChanged;
            dm.MonitorException += OnDeviceMonitorException;
            // The monitor is stored before Start so that DetachMonitors can reach and dispose it
            // even if Start or a later step throws.
            lock (_monitorGate) { _deviceMonitor = dm; }
            dm.Start();

            // 2) Initial: keď sú už nejaké čítačky zapojené, zaseeduj ich do _byReader
            //    a nahoď SCardMonitor. Bez initial seed-u by per-reader tabuľka bola
            //    prázdna až do prvého StatusChanged eventu.
            var current = GetReaderNamesOrEmpty();
            SeedReaderEntries(current);
            // Having no readers still counts as a successful attach. No SCardMonitor is started,
            // and the next DeviceMonitor attach event starts one.
            if (current.Length == 0)
            {
                Log.Info("No smartcard readers detected — waiting for DeviceMonitor to announce one");
                return;
            }
            StartSCardMonitor(current);
        }

        private void SeedReaderEntries(string[] readerNames)
        {
            lock (_gate)
            {
                foreach (var r in readerNames)
                {
                    if (!_byReader.ContainsKey(r))
                        _byReader[r] = EmptyReaderState(r);
                }
            }
        }

        /// <summary>
        /// An empty state keeps the reader listed with no card, no ATR and an empty ProbeError.
        /// </summary>
        private static ReaderState EmptyReaderState(string reader) =>
            new ReaderState(reader, false, null, null, null, false, null, null, "");

        private void StartSCardMonitor(string[] readerNames)
        {
            var sc = MonitorFactory.Instance.Create(SCardScope.System);
            sc.CardInserted += OnCardInserted;
            sc.CardRemoved += OnCardRemoved;
            sc.Initialized += OnCardInitialized;
            sc.MonitorException += OnSCardMonitorException;
            ISCardMonitor oldSc;
            lock (_monitorGate)
            {
                oldSc = _scMonitor;
                _scMonitor = sc;
            }
            // Re-arm: predošlý SCardMonitor sa uvoľní až po tom čo je nový zaregistrovaný.
            DisposeScMonitor(oldSc);
            // The monitor is started only after it is stored and the previous one is disposed.
            sc.Start(readerNames);
            Log.Info("Attached SCardMonitor to {0} reader(s): {1}",
                readerNames.Length, string.Join(", ", readerNames));
        }

        private void DetachMonitors()
        {
            ISCardMonitor sc;
            IDeviceMonitor dm;
            lock (_monitorGate)
            {
                sc = _scMonitor; _scMonitor = null;
                dm = _deviceMonitor; _deviceMonitor = null;
            }
            DisposeScMonitor(sc);
            DisposeDeviceMonitor(dm);
        }

        private void DisposeScMonitor(ISCardMonitor scMonitor)
        {
            if (scMonitor == null) return;
            try
            {
                // Handlers are removed first so that events raised during Cancel or Dispose never
                // reach this service.
                scMonitor.CardInserted -= OnCardInserted;
                scMonitor.CardRemoved -= OnCardRemoved;
                scMonitor.Initialized -= OnCardInitialized;
                scMonitor.MonitorException -= OnSCardMonitorException;
                // A failing Cancel must not prevent Dispose.
                try { scMonitor.Cancel(); } catch { }
                scMonitor.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "SCardMonitor detach error (ignored)");
            }
        }

        private void DisposeDeviceMonitor(IDeviceMonitor deviceMonitor)
        {
            if (deviceMonitor == null) return;
            try
            {
                deviceMonitor.StatusChanged -= OnDeviceStatusChanged;
                deviceMonitor.MonitorException -= OnDeviceMonitorException;
                try { deviceMonitor.Cancel(); } catch { }
                deviceMonitor.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "DeviceMonitor detach error (ignored)");
            }
        }

        private static string[] GetReaderNamesOrEmpty()
        {
            try
            {
                // The context is released right after listing. A missing PC/SC service or any
                // PC/SC error is treated as no readers, not as an attach failure.
                using (var context = CtxFactory.Establish(SCardScope.System))
                    return context.GetReaders() ?? Array.Empty<string>();
            }
            catch (NoServiceException) { return Array.Empty<string>(); }
            catch (PCSCException ex)
            {
                Log.Debug(ex, "GetReaders() returned PCSC error — treating as no readers");
                return Array.Empty<string>();
            }
        }

        // ===== Events =====================================================

        private void OnDeviceStatusChanged(object sender, DeviceChangeEventArgs args)
        {
            var attached = args.AttachedReaders?.ToArray() ?? Array.Empty<string>();
            var detached = args.DetachedReaders?.ToArray() ?? Array.Empty<string>();
            // Events that change no reader are ignored, so the SCardMonitor is not rebuilt for
            // nothing.
            if (attached.Length == 0 && detached.Length == 0) return;

            Log.Info("Reader device change: attached=[{0}] detached=[{1}]",
                string.Join(",", attached), string.Join(",", detached));

            // Detached readers lose both their table entry and their seq. Any in-flight resolve
            // for them is then discarded by the guard.
            foreach (var d in detached)
            {
                DeleteReaderEntry(d);
                EmitTransition(SmartCardTransition.Kind.ReaderRemoved, d, null, null, "USB detach");
            }
            foreach (var a in attached)
                EmitTransition(SmartCardTransition.Kind.ReaderAdded, a, null, null, "USB attach");

            // Reader-set sa zmenila → znovu postav SCardMonitor s plným novým zoznamom.
            try
            {
                // The full reader list is read again instead of applying only the attached names.
                // The SCardMonitor watches a fixed list, so it is rebuilt with every current
                // reader.
                var current = GetReaderNamesOrEmpty();
                SeedReaderEntries(current);
                if (current.Length > 0) StartSCardMonitor(current);
                else
                {
                    ISCardMonitor oldSc;
                    lock (_monitorGate) { oldSc = _scMonitor; _scMonitor = null; }
                    DisposeScMonitor(oldSc);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Rebuilding SCardMonitor after device change failed");
            }
        }

        private void OnDeviceMonitorException(object sender, DeviceMonitorExceptionEventArgs args)
        {
            Log.Warn(args.Exception, "PC/SC device monitor exception — supervisor will retry");
            SetMonitorError(args.Exception?.Message);
            // Cancelling the retry token wakes the supervisor, which detaches and re-attaches both
            // monitors.
            try { _retryCts?.Cancel(); } catch { }
        }

        private void OnSCardMonitorException(object sender, PCSCException ex)
        {
            Log.Warn(ex, "PC/SC monitor exception — supervisor will retry");
            SetMonitorError(ex.Message);
            // This handler follows the same rule: record the error, then let the supervisor
            // rebuild.
            try { _retryCts?.Cancel(); } catch { }
        }

        private void OnCardInserted(object sender, CardStatusEventArgs args)
        {
            HandleCardPresent(args, "inserted");
        }

        private void OnCardInitialized(object sender, CardStatusEventArgs args)
        {
            // Initialized prichádza pri prvom čítaní stavu — napr. ak bola karta vložená
            // pred attach-om monitora, CardInserted nepríde. Bez tohto by initial scan
            // pri štarte služby nevidel kartu, ktorá už je v čítačke.
            if ((args.State & SCRState.Present) != 0)
                HandleCardPresent(args, "initialized");
            else
                HandleCardAbsent(args);
        }

        private void OnCardRemoved(object sender, CardStatusEventArgs args)
        {
            HandleCardAbsent(args);
        }

        // ===== Card state handlers ========================================

        private void HandleCardPresent(CardStatusEventArgs args, string reason)
        {
            // Events without a reader name share the "(unknown)" key for both seq and state.
            var reader = args.ReaderName ?? "(unknown)";
            // The ATR is written as hex without dashes, so bytes 3B 8F become "3B8F". A null ATR
            // becomes "".
            var atr = BitConverter.ToString(args.Atr ?? Array.Empty<byte>()).Replace("-", "");

            // Bez sync čítania z PC/SC thread-u; čítanie certifikátu beží
            // v background Task-u.
            var seq = BumpSeq(reader);
            // The resolve can take several seconds: up to 5 reads with four 500 ms pauses, plus
            // the store fallback. Running it off the PC/SC event thread keeps card events flowing.
            System.Threading.Tasks.Task.Run(() => ResolveCardAndPublish(reader, atr, reason, seq));
        }

        private void HandleCardAbsent(CardStatusEventArgs args)
        {
            var reader = args.ReaderName ?? "(unknown)";
            // The seq is bumped even when no card was recorded. This also cancels a resolve that
            // has not written yet.
            BumpSeq(reader);   // in-flight resolve pre tento slot dostane superseded
            if (ClearCardInReader(reader))
                EmitTransition(SmartCardTransition.Kind.CardRemoved, reader, null, null, "card removed");
        }

        /// <summary>
        /// Inkrementuj a vráť seq pre daný reader. Volá sa pri každej card zmene
        /// (insert/initialized/remove), aby enrichment task vedel či je jeho výsledok
        /// stále na mieste.
        /// </summary>
        private long BumpSeq(string reader)
        {
            lock (_gate)
            {
                // A missing entry counts as 0, so the first bump returns 1. No valid seq is ever
                // 0, which is what the superseded guard below relies on.
                long cur = _seqByReader.TryGetValue(reader, out var s) ? s : 0;
                var next = cur + 1;
                _seqByReader[reader] = next;
                return next;
            }
        }

        private bool ClearCardInReader(string reader)
        {
            bool wasCard;
            lock (_gate)
            {
                wasCard = _byReader.TryGetValue(reader, out var state) && state.CardPresent;
                // The state is only replaced when the reader is already in the table. A removal
                // event for a detached or unknown reader therefore never creates an entry.
                if (state != null) _byReader[reader] = EmptyReaderState(reader);   // reader ostáva, karta ide; odpojená čítačka sa nevracia
            }
            if (wasCard) Log.Info("smartcard removed: reader='{0}'", reader);
            return wasCard;
        }

        /// <summary>
        /// Background Task: prečíta certifikáty z karty (s opakovaním), určí či ide
        /// o HPrO kartu a jej ID, uloží stav ak nebol medzičasom prekonaný a publikuje
        /// transition.
        /// </summary>
        private void ResolveCardAndPublish(string reader, string atr, string reason, long seq)
        {
            string subject = null;
            string hproId = null;
            string cardName = null;
            string probeError = "";
            string note = null;
            bool isHpro = false;
            bool unknownCard = false;

            try
            {
                var manager = SmartCardManager.GetManager();

                // Retry loop pre cert read: karta môže vrátiť prázdne pole certifikátov
                // alebo čítanie zlyhá. Ak nevyjde ani jeden pokus, nasleduje fallback
                // cez CertificatesDll.CertificatesHelper na Personal certificate store.
                for (int attempt = 1; attempt <= CertReadMaxAttempts; attempt++)
                {
                    string certReadError = null;
                    try
                    {
                        using (var card = manager.GetCard(reader))
                        {
                            // A null card reads as not introduced and counts as an empty attempt.
                            bool introduced = card != null && card.IsIntroduced;
                            X509SmartCardCertificate2[] certs = null;
                            if (introduced)
                            {
                                try { certs = card.GetAvailableCertificates(); }
                                catch (Exception certEx) { certReadError = "GetAvailableCertificates: " + certEx.Message; }
                            }
                            // Both a null and an empty certificate array count as a failed attempt
                            // and are retried.
                            if (certs != null && certs.Length > 0)
                            {
                                cardName = card.Names != null && card.Names.Length > 0
                                    ? card.Names[0] : null;
                                subject = certs[0].Subject ?? "";
                                // Only the first certificate's subject decides whether the card is
                                // HPrO; other certificates are not checked.
                                if (HproSubjectRegex.IsMatch(subject))
                                {
                                    isHpro = true;
                                    // HPRO_ID = číslice z prvej časti subjektu pred prvou „,".
                                    var ou = subject.Split(',')[0];
                                    // The ID is every digit in the first comma-separated part,
                                    // e.g. "CN=X 0123" gives "0123". If neither this nor the
                                    // fallback finds digits, hproId stays "" rather than null.
                                    hproId = Regex.Replace(ou, "[^0-9]", "");
                                    // Fallback: prvá časť subjektu s aspoň 4 číslicami.
                                    if (string.IsNullOrEmpty(hproId))
                                    {
                                        foreach (var part in subject.Split(','))
                                        {
                                            var digits = Regex.Replace(part, "[^0-9]", "");
                                            if (digits.Length >= 4) { hproId = digits; break; }
                                        }
                                    }
                                }
                                probeError = "";
                                Log.Info("cert read ok on attempt {0}/{1}: reader='{2}' introduced={3} certs={4}",
                                    attempt, CertReadMaxAttempts, reader, introduced,
                                    certs.Length);
                                break;   // success — exit retry loop
                            }
                            else
                            {
                                probeError = certReadError ?? "no certificates read";
                                Log.Info("cert read attempt {0}/{1} empty: reader='{2}' card={3} introduced={4} certs={5} err='{6}'",
                                    attempt, CertReadMaxAttempts, reader,
                                    card != null, introduced,
                                    certs?.Length.ToString() ?? "null",
                                    certReadError ?? "");
                            }
                        }
                    }
                    catch (UnknownSmartCardException unknownEx)
                    {
                        // Nepodporovaný typ karty — nemá zmysel retryovať.
                        unknownCard = true;
                        // An unsupported card ends the retries at once. It also skips the store
                        // fallback, because unknownCard is set.
                        note = reader.StartsWith("REINER SCT", StringComparison.OrdinalIgnoreCase)
                            ? "čítačka pre eID"
                            : unknownEx.Message;
                        break;
                    }
                    catch (Exception ex)
                    {
                        probeError = ex.Message;
                        Log.Info("cert read attempt {0}/{1} threw: reader='{2}' ex={3}",
                            attempt, CertReadMaxAttempts, reader, ex.GetType().Name + ": " + ex.Message);
                    }

                    // Nie success + nie terminal → retry ak ostávajú pokusy.
                    if (attempt < CertReadMaxAttempts) Thread.Sleep(CertReadBackoffMs);
                }

                // Všetky pokusy vyčerpané a subject je stále null — fallback na
                // Personal cert store.
                if (subject == null && !unknownCard)
                {
                    // subject is still null only when no attempt returned certificates.
                    Log.Warn("cert read gave up after {0} attempts for reader '{1}' via BspConsulting — trying Windows X509Store fallback",
                        CertReadMaxAttempts, reader);
                    // The fallback searches the user's Personal store, not the card in this
                    // reader. Whatever it finds is stored under this reader.
                    TryResolveViaX509Store(ref subject, ref hproId, ref isHpro, ref cardName);
                }
            }
            catch (Exception ex)
            {
                // This also catches failures from GetManager and the fallback. The card is still
                // stored as present, with the message in ProbeError.
                probeError = ex.Message;
                Log.Warn(ex, "Cert resolution failed for reader '{0}'", reader);
            }

            // CardPresent is true even when resolution failed. ProbeError, UnknownCard and Note
            // carry the outcome, and a missing ATR is stored as null.
            var newState = new ReaderState(
                reader,
                true,
                string.IsNullOrEmpty(atr) ? null : atr,
                cardName,
                subject,
                isHpro,
                hproId,
                DateTimeOffset.UtcNow,
                probeError,
                unknownCard,
                note);
            bool applied;
            lock (_gate)
            {
                // Superseded guard: ak bol seq medzičasom bumpnutý (alebo chýba),
                // tento resolve je stale — zápis by prepísal nový stav.
                long currSeq = _seqByReader.TryGetValue(reader, out var s) ? s : 0;
                // Each resolve only writes if its seq is still the latest for this reader. For
                // example, an insert takes seq 1, a quick removal bumps it to 2, and the resolve
                // holding 1 is dropped. A detached reader has no seq entry, so currSeq reads 0.
                // Since seq is never 0, a late resolve can never bring back a detached reader.
                if (currSeq != seq) { applied = false; }
                else { _byReader[reader] = newState; applied = true; }
            }

            if (!applied)
            {
                Log.Debug("smartcard resolver superseded: reader='{0}' atr={1} seq={2}",
                    reader, SafeAtr(atr), seq);
                return;
            }

            Log.Info("smartcard {0}: reader='{1}' atr={2} hpro={3} hproId={4} subject='{5}' unknown={6} probeError='{7}'",
                reason, reader, SafeAtr(atr), isHpro, hproId ?? "", subject ?? "", unknownCard, probeError);

            // Each applied resolve emits exactly one transition. An HPrO card emits HproResolved
            // instead of CardInserted.
            EmitTransition(isHpro
                ? SmartCardTransition.Kind.HproResolved
                : SmartCardTransition.Kind.CardInserted,
                reader, atr, hproId, reason);
        }

        private void DeleteReaderEntry(string reader)
        {
            bool removed;
            lock (_gate)
            {
                removed = _byReader.Remove(reader);
                _seqByReader.Remove(reader);
            }
            if (removed)
                Log.Info("reader detached: reader='{0}'", reader);
        }

        private void SetMonitorError(string msg)
        {
            // The error is written under _gate so that GetSnapshot sees a consistent value. An
            // empty message clears the error without emitting.
            lock (_gate) { _monitorError = msg ?? ""; }
            if (!string.IsNullOrEmpty(msg))
                EmitTransition(SmartCardTransition.Kind.MonitorError, null, null, null, msg);
        }

        private void EmitTransition(SmartCardTransition.Kind kind, string reader, string atr, string hproId, string msg)
        {
            var t = new SmartCardTransition(DateTimeOffset.UtcNow, kind, reader, atr, hproId, msg);
            // Subscriber musí byť thread-safe a neblokovať v handler-i, inak zasekne monitor.
            var handler = Transition;
            if (handler == null) return;
            // Each subscriber is called separately, so one that throws neither stops the others
            // nor propagates into the PC/SC thread.
            foreach (var sub in handler.GetInvocationList())
            {
                try { ((EventHandler<SmartCardTransition>)sub).Invoke(this, t); }
                catch (Exception ex) { Log.Warn(ex, "Transition subscriber threw (ignored)"); }
            }
        }

        private static string SafeAtr(string atr)
        {
            if (string.IsNullOrEmpty(atr)) return "-";
            return atr.Length > 16 ? atr.Substring(0, 16) + "..." : atr;
        }

        /// <summary>
        /// Posledná záchrana keď čítanie z karty neuspeje: hľadanie vhodného certifikátu
        /// cez CertificatesDll v používateľskom (Personal) store.
        /// </summary>
        private static void TryResolveViaX509Store(ref string subject, ref string hproId, ref bool isHpro, ref string cardName)
        {
            try
            {
                var certs = CertificatesDll.CertificatesHelper.FindSuitableCertificate(
                    HproSubjectRegex.ToString(),
                    BspConsulting.Security.SmartCards.CertificatePurpose.ClientAuthentication,
                    CertificatesDll.CertificateStoreType.UserStore);

                if (certs == null || certs.Count == 0)
                {
                    Log.Info("X509Store fallback: no matching cert in Personal store");
                    return;
                }

                var cert = certs[0];
                subject = cert.Subject ?? "";
                // A non-matching subject is still written back, and isHpro stays false.
                if (!HproSubjectRegex.IsMatch(subject))
                {
                    Log.Info("X509Store fallback: found cert does not match HPro pattern, subject='{0}'", subject);
                    return;
                }

                isHpro = true;
                // HPRO_ID = číslice z prvej časti subjektu pred prvou „,".
                var ou = subject.Split(',')[0];
                hproId = Regex.Replace(ou, "[^0-9]", "");
                if (string.IsNullOrEmpty(hproId))
                {
                    foreach (var part in subject.Split(','))
                    {
                        var digits = Regex.Replace(part, "[^0-9]", "");
                        if (digits.Length >= 4) { hproId = digits; break; }
                    }
                }

                // A name supplied by the card is kept. Otherwise the first subject part is used
                // with "CN=" removed and trimmed, e.g. "CN= ABC" gives "ABC".
                if (cardName == null)
                {
                    // Meno karty = prvá časť subjektu bez prefixu „CN=".
                    cardName = ou.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ? ou.Substring(3).Trim() : ou.Trim();
                }

                Log.Info("X509Store fallback: resolved hproId={0} from Personal store", hproId);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "X509Store fallback failed");
            }
        }
    }

    // ===== Snapshot / state DTO ========================================

    /// <summary>
    /// Imutabilný snapshot pre konzumentov.
    /// </summary>
    public sealed class SmartCardSnapshot
    {
        public DateTimeOffset SnapshotAt { get; }
        public IReadOnlyList<ReaderState> Readers { get; }
        public bool HproInserted { get; }
        public string HproId { get; }
        public string HproAtr { get; }
        public string HproReader { get; }
        public string Error { get; }

        public SmartCardSnapshot(
            DateTimeOffset snapshotAt,
            IReadOnlyList<ReaderState> readers,
            bool hproInserted,
            string hproId,
            string hproAtr,
            string hproReader,
            string error)
        {
            SnapshotAt = snapshotAt;
            Readers = readers;
            HproInserted = hproInserted;
            HproId = hproId;
            HproAtr = hproAtr;
            HproReader = hproReader;
            // A null error is normalized to "" so consumers can test emptiness alone.
            Error = error ?? "";
        }
    }

    public sealed class ReaderState
    {
        public string Reader { get; }
        public bool CardPresent { get; }
        public string Atr { get; }
        public string CardName { get; }
        public string Subject { get; }
        public bool IsHpro { get; }
        public string HproId { get; }
        public DateTimeOffset? InsertedAt { get; }
        /// <summary>
        /// Posledná chyba z pokusu o čítanie certifikátu; prázdne keď prebehlo v poriadku.
        /// </summary>
        public string ProbeError { get; }
        /// <summary>
        /// Karta bola rozpoznaná ako nepodporovaný typ (UnknownSmartCardException) —
        /// certifikát nie je čitateľný.
        /// </summary>
        public bool UnknownCard { get; }
        /// <summary>UI popis k nepodporovanej karte.</summary>
        public string Note { get; }

        public ReaderState(string reader, bool cardPresent, string atr, string cardName, string subject,
                           bool isHpro, string hproId, DateTimeOffset? insertedAt, string probeError,
                           bool unknownCard = false, string note = null)
        {
            Reader = reader;
            CardPresent = cardPresent;
            Atr = atr;
            CardName = cardName;
            Subject = subject;
            IsHpro = isHpro;
            HproId = hproId;
            InsertedAt = insertedAt;
            // A null probeError is normalized to "", matching a successful read.
            ProbeError = probeError ?? "";
            UnknownCard = unknownCard;
            Note = note;
        }
    }

    /// <summary>
    /// Transition event pre subscriberov zmien stavu.
    /// </summary>
    public sealed class SmartCardTransition
    {
        public enum Kind { ReaderAdded, ReaderRemoved, CardInserted, CardRemoved, HproResolved, MonitorError }

        public DateTimeOffset At { get; }
        public Kind Type { get; }
        public string Reader { get; }
        public string Atr { get; }
        public string HproId { get; }
        public string Message { get; }

        public SmartCardTransition(DateTimeOffset at, Kind type, string reader, string atr, string hproId, string message)
        {
            At = at;
            Type = type;
            Reader = reader;
            Atr = atr;
            HproId = hproId;
            Message = message;
        }
    }
}
