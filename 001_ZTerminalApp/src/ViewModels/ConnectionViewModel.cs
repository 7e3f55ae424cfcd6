using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZTerminal.Oblero;
using ZTerminal.Modbus;
using ZTerminal.Terminal;

namespace ZTerminal.App.ViewModels
{
    /// <summary>
    /// The serial-port / TCP connection settings and the terminal session they drive.
    ///
    /// IMPORTANT: the port is opened only when the user presses Connect (never at
    /// startup) and closed again on Disconnect or when the link drops.
    /// </summary>
    public partial class ConnectionViewModel : ObservableObject
    {
        private readonly SessionLog log;

        [ObservableProperty]
        private bool isTcp;

        [ObservableProperty]
        private string selectedPort;

        [ObservableProperty]
        private int parityIndex;

        [ObservableProperty]
        private int stopBitsIndex;

        [ObservableProperty]
        private int flowControlIndex;

        [ObservableProperty]
        private bool differentiate;

        [ObservableProperty]
        private bool isLinked;

        [ObservableProperty]
        private bool isConnecting;

        /// <summary>Cancels the connect attempt in flight (null when none is running).</summary>
        private CancellationTokenSource connecting;

        /// <summary>
        /// Wait between open attempts when Force Reconnect retries a TCP connection.
        /// </summary>
        public const int ReconnectIntervalMs = 2000;

        [ObservableProperty]
        private bool forceReconnect;

        [ObservableProperty]
        private bool tcpKeepalive;

        [ObservableProperty]
        private int tcpFramingIndex;

        /// <summary>Copy of <see cref="ForceReconnect"/> readable from the connect worker thread.</summary>
        private volatile bool forceReconnectSnapshot;

        private readonly List<ILink> links = new();

        [ObservableProperty]
        private int selectedBaud = 19200;

        [ObservableProperty]
        private int dataBitsIndex = Array.IndexOf(SerialFormat.DataBitsChoices, 8);

        [ObservableProperty]
        private string host = "192.168.0.100";

        [ObservableProperty]
        private string tcpPort = "502";

        [ObservableProperty]
        private int sockets = 1;

        [ObservableProperty]
        private int sendDelayMs = 200;

        [ObservableProperty]
        private string statusText = "Not connected";

        /// <summary>Mutex on the single serial/Modbus line both tabs share.</summary>
        private readonly LineClaims lineClaims = new();

        /// <summary>
        /// The SynchronizationContext of the thread that created the view model (the UI
        /// thread), or null in tests. Link-lost callbacks arrive on reader threads and are
        /// posted back to it; when null they run directly.
        /// </summary>
        private readonly SynchronizationContext ui = SynchronizationContext.Current;

        private readonly ObleroGenerationCache obleroGenerations = new();

        public ConnectionViewModel(SessionLog log)
        {
            this.log = log;
            lineClaims.Changed += OnLineClaimsChanged;

            Ports = new ObservableCollection<string>();
            Bauds = new[] { 300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

            // Setup -> Communications: one ComboBox each.
            DataBitsNames = Names(SerialFormat.DataBitsChoices,
                                  v => v.ToString(CultureInfo.InvariantCulture));
            ParityNames = Names(SerialFormat.ParityChoices, SerialFormat.ParityName);
            StopBitsNames = Names(SerialFormat.StopBitsChoices, SerialFormat.StopBitsText);
            FlowControlNames = Names(SerialLink.FlowControlChoices, SerialLink.FlowControlText);

            RefreshPorts();
        }

        /// <summary>Raised when Connect / Disconnect flips <see cref="IsLinked"/>.</summary>
        public event Action<bool> LinkStateChanged;

        /// <summary>Mirrors the project terminal transmit activity for workspace tab locking.</summary>
        public bool IsTerminalSending { get; private set; }

        /// <summary>Raised on the UI thread when terminal transmit activity starts or stops.</summary>
        public event Action TerminalSendingChanged;

        private void WatchSending(TerminalSession session)
        {
            session.SendStarted += () => SetTerminalSending(true);
            session.SendFinished += () => SetTerminalSending(false);
        }

        private void SetTerminalSending(bool value)
        {
            void Apply()
            {
                // Repeated start or stop reports are no-ops, so listeners see only real changes.
                if (IsTerminalSending == value)
                {
                    return;
                }

                IsTerminalSending = value;
                OnPropertyChanged(nameof(IsTerminalSending));
                TerminalSendingChanged?.Invoke();
                RaiseLineUse();
            }

            // Send events can arrive off the UI thread; with no Application (tests) the change is
            // applied directly.
            var application = Application.Current;
            if (application == null || application.Dispatcher.CheckAccess())
            {
                Apply();
            }
            else
            {
                // BeginInvoke queues in order, so a start followed by a finish is applied in that
                // order.
                application.Dispatcher.BeginInvoke((Action)Apply);
            }
        }

        /// <summary>
        /// True while an upload/download or a listening download is using the line.
        /// </summary>
        public bool IsUploading => uploading || IsLineListening;

        /// <summary>
        /// True while a listening download owns the line. Held in its own property so
        /// <see cref="SetUploading(bool)"/> can only ever toggle the upload half - one
        /// source's state can never clobber the other's.
        /// </summary>
        public bool IsLineListening { get; private set; }

        public void SetLineListening(bool value)
        {
            void Apply()
            {
                // Only the listening half changes; the upload flag is left untouched.
                if (IsLineListening == value) return;
                IsLineListening = value;
                OnPropertyChanged(nameof(IsLineListening));
                OnPropertyChanged(nameof(IsUploading));
                OnPropertyChanged(nameof(CanToggleConnection));
                RaiseLineUse();
            }

            var application = Application.Current;
            if (application == null || application.Dispatcher.CheckAccess())
                Apply();
            else
                application.Dispatcher.BeginInvoke((Action)Apply);
        }
        private bool uploading;

        /// <summary>
        /// Raised on the UI thread when terminal sending, uploading, listening or the line
        /// claims change.
        /// </summary>
        public event Action LineUseChanged;

        /// <summary>
        /// The Connect button gated on <see cref="IsUploading"/>: opening/closing mid-upload
        /// would race the transfer.
        /// </summary>
        public bool CanToggleConnection => !IsUploading;

        /// <summary>Drive the upload flag; marshals to the UI thread.</summary>
        public void SetUploading(bool value)
        {
            void Apply()
            {
                // Only the upload half changes; IsUploading stays true while a listening download
                // is active.
                if (uploading == value) return;
                uploading = value;
                OnPropertyChanged(nameof(IsUploading));
                OnPropertyChanged(nameof(CanToggleConnection));
                RaiseLineUse();
            }

            var application = Application.Current;
            if (application == null || application.Dispatcher.CheckAccess())
                Apply();
            else
                application.Dispatcher.BeginInvoke((Action)Apply);
        }

        /// <summary>True while some owner has claimed the communication line.</summary>
        public bool IsLineBusy => lineClaims.IsBusy;

        public bool LineBusyFor(object asker) => lineClaims.BusyFor(asker);

        /// <summary>Fires whenever the claim set changes.</summary>
        public event Action LineBusyChanged;

        /// <summary>
        /// Claims are changed on the UI thread so OnLineClaimsChanged and its events always run
        /// there.
        /// </summary>
        public void ClaimLine(object owner) => RunOnUi(() => lineClaims.Claim(owner));

        public void ReleaseLine(object owner) => RunOnUi(() => lineClaims.Release(owner));

        /// <summary>
        /// Claim changes fan out here: the busy flag, its event, and the general
        /// <see cref="LineUseChanged"/>.
        /// </summary>
        private void OnLineClaimsChanged()
        {
            OnPropertyChanged(nameof(IsLineBusy));
            LineBusyChanged?.Invoke();
            RaiseLineUse();
        }

        private static void RunOnUi(Action apply)
        {
            var application = Application.Current;
            if (application == null || application.Dispatcher.CheckAccess())
                apply();
            else
                application.Dispatcher.BeginInvoke(apply);
        }

        private void RaiseLineUse() => LineUseChanged?.Invoke();

        /// <summary>
        /// Raised with the new session after a connect, and with null after a disconnect.
        /// </summary>
        public event Action<TerminalSession> SessionChanged;


        /// <summary>
        /// The first open link (null while disconnected). For a TCP link with Sockets &gt; 1
        /// this is link 0; <see cref="Links"/> is the whole set.
        /// </summary>
        public ILink Link => links.Count > 0 ? links[0] : null;

        /// <summary>Every open link, link 0 first.</summary>
        public IList<ILink> Links => links.AsReadOnly();

        /// <summary>The terminal session over the open links (null while disconnected).</summary>
        public TerminalSession Session { get; private set; }


        /// <summary>The available COM port names.</summary>
        public ObservableCollection<string> Ports { get; private set; }

        public IList<int> Bauds { get; private set; }

        /// <summary>The format rows: one ComboBox per line.</summary>
        public IList<string> DataBitsNames { get; private set; }

        public IList<string> ParityNames { get; private set; }

        public IList<string> StopBitsNames { get; private set; }

        public IList<string> FlowControlNames { get; private set; }

        /// <summary>The format the next open will use - combined from the format rows.</summary>
        public SerialFormat SelectedFormat => SerialFormat.Create(
            Pick(SerialFormat.DataBitsChoices, DataBitsIndex),
            Pick(SerialFormat.ParityChoices, ParityIndex),
            Pick(SerialFormat.StopBitsChoices, StopBitsIndex));

        public Handshake SelectedFlowControl =>
            Pick(SerialLink.FlowControlChoices, FlowControlIndex);

        /// <summary>
        /// Clamps so an unselected ComboBox (index -1) picks the first choice and an overlarge
        /// index picks the last.
        /// </summary>
        private static T Pick<T>(T[] choices, int index) =>
            choices[Math.Max(0, Math.Min(choices.Length - 1, index))];

        private static IList<string> Names<T>(T[] choices, Func<T, string> name)
        {
            var names = new List<string>();
            foreach (var choice in choices)
            {
                names.Add(name(choice));
            }

            return names;
        }

        public bool IsSerial
        {
            // No change notification of its own; OnIsTcpChanged raises it.
            get => !IsTcp;
            set => IsTcp = !value;
        }

        /// <summary>
        /// Three states: linked offers Disconnect, an attempt in flight offers Cancel, otherwise
        /// Connect.
        /// </summary>
        public string ConnectButtonText => IsLinked ? "Disconnect" : (IsConnecting ? "Cancel" : "Connect");

        /// <summary>The framing choices for the TCP link, in <see cref="TcpFramingIndex"/> order.</summary>
        public IList<string> TcpFramingNames => ModbusFraming.TcpChoiceNames;

        /// <summary>A Modbus master over <see cref="Link"/> using the selected TCP framing.</summary>
        public ModbusMaster CreateModbusMaster(SessionLog sessionLog) =>
            ModbusFraming.CreateMaster(Link, TcpFramingIndex, sessionLog);

        /// <summary>Whether the current link talks Modbus TCP with the selected framing.</summary>
        public bool DeviceUsesModbusTcp => ModbusFraming.UsesModbusTcp(Link, TcpFramingIndex);

        private void OnSessionLinkLost(string name, string reason)
        {
            // Captured on the reader thread so the posted callback can tell whether the session
            // was replaced meanwhile.
            var lost = Session;
            // Posted back to the UI thread; ignored if the session changed meanwhile.
            SendOrPostCallback handle = _ =>
            {
                // The callback runs later on the UI thread; if a disconnect or reconnect replaced
                // the session meanwhile, this loss belongs to a stale session and is dropped. A
                // null capture means no session was current when the loss was reported.
                if (!ReferenceEquals(Session, lost) || lost == null) return;

                // Must run before Disconnect, which clears the link list. Any non-TCP link yields
                // null, so a lost serial link is never resumed.
                var remembered = RebuildTcp(links);
                bool resume = ForceReconnect && remembered != null;
                Disconnect("link lost");
                StatusText = $"Link lost: {name} ({reason})";
                // Started after Disconnect so the new attempt begins with an empty link list; its
                // own status text replaces the loss message.
                if (resume) StartConnect(remembered, afterLoss: true);
            };
            // Without a captured context (tests) the handler runs on the reporting thread.
            if (ui != null)
                ui.Post(handle, null);
            else
                handle(null);
        }

        /// <summary>Connection-click race guard - false while a connect attempt is in flight so the settings cannot be torn out from under it.</summary>
        public bool CanEditLink => !IsConnecting;

        /// <summary>Serial-only fields - enabled in serial mode while no connect attempt is in flight.</summary>
        public bool SerialFieldsEnabled => IsSerial && !IsConnecting;

        /// <summary>TCP-client fields - the device server's host and port.</summary>
        public bool TcpFieldsEnabled => IsTcp && !IsConnecting;

        /// <summary>True only for a TCP-client link with more than one socket.</summary>
        public bool CanDifferentiate => IsTcp && Sockets > 1 && !IsConnecting;

        /// <summary>
        /// The per-device OBLERO generation cache. Cleared whenever the link state changes:
        /// a reconnect means the devices may have been swapped or reset.
        /// </summary>
        public ObleroGenerationCache ObleroGenerations => obleroGenerations;

        partial void OnIsTcpChanged(bool value)
        {
            OnPropertyChanged(nameof(IsSerial));
            OnPropertyChanged(nameof(CanDifferentiate));
            OnPropertyChanged(nameof(SerialFieldsEnabled));
            OnPropertyChanged(nameof(TcpFieldsEnabled));
        }

        partial void OnSocketsChanged(int value)
        {
            OnPropertyChanged(nameof(CanDifferentiate));
        }

        partial void OnIsLinkedChanged(bool value)
        {
            OnPropertyChanged(nameof(ConnectButtonText));
            // Every link state flip clears the cache, both on connect and disconnect.
            ObleroGenerations.Clear();
            LinkStateChanged?.Invoke(value);
        }

        partial void OnIsConnectingChanged(bool value)
        {
            OnPropertyChanged(nameof(ConnectButtonText));
            OnPropertyChanged(nameof(CanEditLink));
            OnPropertyChanged(nameof(SerialFieldsEnabled));
            OnPropertyChanged(nameof(TcpFieldsEnabled));
            OnPropertyChanged(nameof(CanDifferentiate));
        }

        partial void OnForceReconnectChanged(bool value)
        {
            // Kept in sync on every change so the worker never has to read the observable
            // property.
            forceReconnectSnapshot = value;
        }

        [RelayCommand]
        private void RefreshPorts()
        {
            // Remember the user's pick across the rescan; otherwise select the last port.
            var remembered = SelectedPort;
            // The pick was captured before clearing because emptying the list can reset the bound
            // selection.
            Ports.Clear();
            string[] names;
            try
            {
                names = SerialPort.GetPortNames();
            }
            catch (Exception ex)
            {
                // A listing failure is only logged; the list stays empty and no port is selected.
                log.Warning($"Could not list COM ports: {ex.Message}");
                names = Array.Empty<string>();
            }

            Array.Sort(names, ComparePortNames);
            foreach (var name in names)
            {
                Ports.Add(name);
            }

            // After the natural sort the last entry is the highest-numbered port, e.g. COM7 out of
            // COM1, COM3, COM7.
            SelectedPort = remembered != null && Ports.Contains(remembered)
                ? remembered
                : Ports.Count > 0 ? Ports[^1] : null;
        }

        /// <summary>Natural order COM2, COM10 (plain string order puts COM10 before COM2).</summary>
        private static int ComparePortNames(string a, string b)
        {
            // E.g. "COM10" becomes 10 and "COM2" becomes 2, so COM2 sorts first; if either name
            // isn't numeric after stripping, plain ordinal order is used.
            bool na = int.TryParse(a.Replace("COM", ""), out var ia);
            bool nb = int.TryParse(b.Replace("COM", ""), out var ib);
            return na && nb ? ia.CompareTo(ib) : string.CompareOrdinal(a, b);
        }

        [RelayCommand]
        private void ToggleConnection()
        {
            // Opening or closing mid-transfer would race it; same gate as CanToggleConnection.
            if (IsUploading)
                return;

            if (IsConnecting)
            {
                // Cancellation is only requested here; StartConnect's finally block resets the
                // connecting state.
                connecting?.Cancel();
                return;
            }

            if (IsLinked)
            {
                Disconnect("closed by user");
                return;
            }

            List<ILink> candidates;
            try
            {
                // Validation errors surface as status text and no attempt is started.
                candidates = BuildLinks();
            }
            catch (Exception ex)
            {
                StatusText = ex.Message;
                log.Warning(ex.Message);
                return;
            }

            StartConnect(candidates, false);
        }

        /// <summary>Same endpoint config, FRESH objects - an old one can't reconnect after abort.</summary>
        private static List<ILink> RebuildTcp(IList<ILink> from)
        {
            var fresh = new List<ILink>();
            foreach (var link in from)
            {
                if (!(link is TcpLink tcp)) return null;
                fresh.Add(tcp.Recreate());
            }
            return fresh;
        }

        /// <summary>
        /// Open the candidate links off the UI thread - Connect flips to Cancel with progress,
        /// and Cancel stops the attempt.
        /// </summary>
        private async void StartConnect(List<ILink> candidates, bool afterLoss)
        {
            // Stored so a second click on Connect (now Cancel) can cancel this attempt.
            var cts = new CancellationTokenSource();
            connecting = cts;
            // E.g. three TCP sockets give "<name> × 3"; one link gives just its name.
            string target = candidates.Count == 1
                ? candidates[0].Name : $"{candidates[0].Name} × {candidates.Count}";
            int total = candidates.Count; // fixed - a local: `links` mutates on the UI thread under us, this runs off it
            // True only when every candidate is a TcpLink; the rebuilt list itself is not used
            // here.
            bool tcp = RebuildTcp(candidates) != null;
            IProgress<int> progress = new Progress<int>(n =>
            {
                // Progress reports are posted back asynchronously; once the attempt has ended, a
                // late report must not overwrite the final status.
                if (IsConnecting) StatusText = $"Connecting {target} ({n}/{total})…";
            });
            // The first attempt uses the given candidates, every retry a fresh rebuild.
            var current = candidates;
            var currentGate = new object();
            // Same guard as the progress report: retry text only while still connecting.
            IProgress<string> retryStatus = new Progress<string>(s => { if (IsConnecting) StatusText = s; });
            IsConnecting = true;
            StatusText = afterLoss ? $"Reconnecting {target} (attempt 1)…" : $"Connecting {target} (0/{total})…";
            log.Info($"{(afterLoss ? "reconnecting" : "connecting")} {target}");
            LinkOpenResult result;
            try
            {
                // Retries are allowed only for an all-TCP set, and the ForceReconnect check reads
                // the volatile copy each time it is called, so a toggle made mid-attempt is seen
                // by later checks.
                result = await Task.Run(() => LinkOpener.OpenWithRetry(
                    () =>
                    {
                        // The factory is called from the worker thread, possibly more than once;
                        // the lock guards the hand-off of the first candidate list.
                        lock (currentGate)
                        {
                            // The first call gets the original candidates; clearing them means
                            // every later call builds fresh TcpLink objects instead of reusing
                            // aborted ones.
                            var t = current ?? RebuildTcp(candidates);
                            current = null;
                            return t;
                        }
                    },
                    () => tcp && forceReconnectSnapshot,
                    ReconnectIntervalMs, cts.Token,
                    (attempt, last) =>
                    {
                        log.Warning($"could not open {last.FailedName}: {last.Error} - " +
                                    $"retrying in {ReconnectIntervalMs} ms (Force Reconnect, attempt {attempt})");
                        retryStatus.Report($"Reconnecting {target} (attempt {attempt})… {last.Error}");
                    },
                    n => progress.Report(n)));
            }
            catch (Exception ex)
            {
                // A failed open must not leave any of the given ports held.
                foreach (var candidate in candidates)
                {
                    candidate.Dispose();
                }
                StatusText = $"Could not open {target}: {ex.Message}";
                log.Error($"could not open {target}: {ex.Message}");
                return;
            }
            finally
            {
                // Runs on every exit path, including the exception return, so the button leaves
                // the Cancel state and the token is released before the result is inspected.
                connecting = null;
                IsConnecting = false;
                cts.Dispose();
            }
            if (result.Cancelled)
            {
                StatusText = "Connection cancelled";
                log.Info($"connection to {target} cancelled by user");
                return;
            }
            if (!result.Succeeded)
            {
                StatusText = $"Could not open {result.FailedName}: {result.Error}";
                log.Error($"could not open {result.FailedName}: {result.Error}");
                return;
            }
            var opened = new List<ILink>(result.Opened);
            // The list is empty here: a fresh connect happens only while unlinked, and a resume
            // only after Disconnect.
            links.AddRange(opened);
            // The session is handed the live list, which Disconnect clears only after the session
            // is stopped.
            Session = new TerminalSession(links, log);
            Session.LinkLost += OnSessionLinkLost;
            WatchSending(Session);
            IsLinked = true;
            // E.g. four TCP sockets give "<name of link 0> × 4 · connected"; a single link omits
            // the count.
            StatusText = $"{links[0].Name}{(links.Count > 1 ? $" × {links.Count}" : "")} · connected";
            foreach (var link in links)
            {
                log.Info($"{link.Name} opened");
            }
            SessionChanged?.Invoke(Session);
        }

        private List<ILink> BuildLinks()
        {
            var built = new List<ILink>();
            if (IsTcp)
            {
                // A null, blank or non-numeric port fails TryParse and is rejected like an
                // out-of-range one.
                if (!int.TryParse(TcpPort?.Trim(), out int number) || number < 1 || number > 65535)
                    throw new ArgumentException($"TCP port must be 1..65535, got \"{TcpPort}\"");
                if (string.IsNullOrEmpty(Host?.Trim()))
                    throw new ArgumentException("Enter a host or IP address");
                // Each socket is a separate link and connection, capped at 32.
                if (Sockets < 1 || Sockets > 32)
                    throw new ArgumentException("Sockets must be 1..32");
                // One link per socket, all to the same host and port.
                for (int index = 0; index < Sockets; index++)
                {
                    // KeepAlive is copied at build time; changing the checkbox later does not
                    // affect links already built.
                    var candidate = new TcpLink(Host.Trim(), number) { KeepAlive = TcpKeepalive };
                    built.Add(candidate);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(SelectedPort))
                    throw new ArgumentException("Choose a COM port (none found - refresh after plugging the adapter)");
                // A serial connection is always exactly one link.
                built.Add(new SerialLink(SelectedPort, SelectedBaud, SelectedFormat, SelectedFlowControl));
            }
            return built;
        }


        /// <summary>
        /// Attach a simulated link in place of a real connection (no embedded device answers).
        /// </summary>
        public void AttachSimulated(ILink link, string label)
        {
            if (link == null) throw new ArgumentNullException(nameof(link));
            // Ensures the simulated link is the only entry in the list.
            if (IsLinked) Disconnect("switching to the simulated bench");
            // Opened before anything is recorded, so an open failure leaves no half-attached
            // session.
            link.Open();
            links.Add(link);
            Session = new TerminalSession(links, log);
            WatchSending(Session);
            IsLinked = true;
            StatusText = $"{label} · simulated bench";
            log.Warning($"SIMULATED BENCH: {label} - no real device is connected");
            SessionChanged?.Invoke(Session);
        }

        /// <param name="reason">
        /// What caused the disconnect (user, link lost, switching to the simulated bench) -
        /// goes into the log line of every closed link.
        /// </param>
        public void Disconnect(string reason)
        {
            // Detach the session BEFORE closing the port: anything subscribed to its events
            // drops off instead of reacting to streams that never ended.
            var session = Session;
            Session = null;
            // A pulse in flight never gets its SendFinished once the link is gone;
            // without this the transmitting indicator would stick.
            SetTerminalSending(false);
            if (session != null)
            {
                // Stop, then wait for the readers to finish before closing the ports -
                // bounded so a stuck read can never wedge a disconnect.
                session.Stop();
                session.Dispose();
                // Two read slices give a reader in the middle of a slice time to notice the stop,
                // e.g. 100 ms slices give a 200 ms wait.
                int waitMs = 2 * session.ReadSliceMs;
                if (!session.WaitForReaders(waitMs))
                {
                    log.Warning($"terminal reader did not stop within {waitMs} ms - closing the port anyway");
                }
            }
            foreach (var link in links)
            {
                // A close failure is logged and skipped so the remaining links still close and the
                // list is still cleared.
                try
                {
                    link.Close();
                }
                catch (Exception ex)
                {
                    log.Warning($"closing {link.Name}: {ex.Message}");
                }
                log.Info($"{link.Name} closed ({reason})");
            }
            links.Clear();
            // Flipping this clears the OBLERO cache and raises LinkStateChanged; if already false
            // nothing is raised.
            IsLinked = false;
            StatusText = "Not connected";
            SessionChanged?.Invoke(null);
        }
    }
}
