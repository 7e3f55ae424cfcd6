using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ZTerminal.App.Services;
using ZTerminal.Lorvotro;
using ZTerminal.Modules;

namespace ZTerminal.App.ViewModels
{
    /// <summary>
    /// The LORVOTRO wM-Bus tool: read the module and its radio, edit and load and save the device-id and AES-key list (the module
    /// holds up to 128 entries) and write it to the module, set the device time, restart the module, listen for packets and
    /// read the Bluetooth settings.
    /// </summary>
    public partial class LorvotroViewModel : ObservableObject, IScreenShown
    {
        private readonly ConnectionViewModel connection;
        private readonly SessionLog log;
        private LorvotroSession session;
        private ILink sessionLink;

        // Packet listening: a free-running reader that publishes LORVOTRO wM-Bus frames as they arrive. It shares the one line with
        // Read all and every other round, so it polls in short slices and yields between them.
        private const int ListenPollMs = 250;
        private const int ListenIdleMs = 40;
        private readonly LorvotroDeviceList list = new LorvotroDeviceList();
        /// <summary>
        /// Busy rounds and the listener both take this lock, so only one of them talks to the
        /// module at a time.
        /// </summary>
        private readonly object line = new object();
        private readonly LorvotroListenStatus listenStatus = new LorvotroListenStatus();
        /// <summary>
        /// Written on the UI thread and read by the listener thread between slices.
        /// </summary>
        private volatile bool listening;
        private Thread listener;

        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private bool addressFilter;
        [ObservableProperty] private bool sentNotification;
        [ObservableProperty] private bool receiveNotificationLed;
        [ObservableProperty] private bool sentNotificationLed;
        [ObservableProperty] private bool blinkingAliveLed;

        /// <summary>How many packets the list keeps; a survey over the air would otherwise grow without bound.</summary>
        public const int MaxPackets = 500;

        /// <summary>What the page shows about the address filter.</summary>
        public string AddressFilterSummary => LorvotroRadioConfig.AddressFilterSummary(AddressFilter);
        public string AddressFilterDetail => LorvotroRadioConfig.AddressFilterDetail(AddressFilter);

        // The list is bounded and removes what leaves it, and DisplayPacket resets the records on every selection.
        public ObservableCollection<LorvotroPacketRow> ReceivedPackets { get; }
        [ObservableProperty] private LorvotroPacketRow selectedPacket;

        /// <summary>Records from the selected packet's OMS block.</summary>
        public ObservableCollection<LorvotroRecordRow> PacketRecords { get; }
        [ObservableProperty] private string recordsNote = "";

        [ObservableProperty] private bool isListeningOn;
        public string ListeningButtonText => LorvotroListenStatus.ButtonText(IsListeningOn);

        [RelayCommand]
        private void ToggleListening() => SetListening(!listening);

        public void SetListening(bool on)
        {
            // Asking for the state already in effect does nothing, so no second listener thread is
            // ever started.
            if (on == listening)
                return;
            listening = on;
            if (!on)
            {
                Status = listenStatus.Stop(Status);
                IsListeningOn = listenStatus.IsOn;
                // The thread is taken and the field cleared first, so a Start right after a Stop
                // cannot be confused with the old reader.
                var running = listener;
                listener = null;
                running?.Join(1500);   // the reader wakes within one poll slice; a timed-out read can only keep it a little longer
                return;
            }
            Status = listenStatus.Start(DateTime.Now, Status);
            IsListeningOn = listenStatus.IsOn;
            listener = new Thread(ListenLoop) { IsBackground = true, Name = "LORVOTRO packet listener" };
            listener.Start();
        }

        private void ListenLoop()
        {
            while (listening)
            {
                // Packets are gathered under the lock and dispatched only after it is released, so
                // the UI work never holds the line.
                var arrived = new List<LorvotroPacket>();
                var stopped = false;
                lock (line)
                {
                    // Checked again after taking the lock, because SetListening(false) may have
                    // come in while a Busy round held the line.
                    if (!listening)
                        break;
                    try
                    {
                        foreach (var m in Session().Poll(ListenPollMs))
                        {
                            // Only frames classified as wM-Bus packets reach the list.
                            if (LorvotroWmBus.Classify(m) != LorvotroResponseKind.PacketReceived)
                                continue;
                            LorvotroPacket packet;
                            try
                            {
                                packet = LorvotroPacket.Parse(m);
                            }
                            catch (Exception e)
                            {
                                // A frame that cannot be read is logged and the watch carries on - one bad frame must not
                                // silence the listener.
                                log.Warning("LORVOTRO packet could not be decoded and was skipped (listening continues): " + e.Message);
                                continue;
                            }
                            if (packet != null)
                                arrived.Add(packet);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure of the poll itself ends listening. The flag is cleared here
                        // so the loop exits, and the UI is told through the dispatch below.
                        log.Warning("LORVOTRO listener stopped: " + e.Message);
                        listening = false;
                        stopped = true;
                    }
                }
                foreach (var p in arrived)
                {
                    var shown = p;
                    DeviceWork.Dispatch(() => { ShowPacket(shown); Status = listenStatus.Packet(Status, listening); });
                }
                if (stopped)
                    DeviceWork.Dispatch(() => { Status = listenStatus.LineFailed(Status, listening); IsListeningOn = listenStatus.IsOn; });
                Thread.Sleep(ListenIdleMs);   // between slices, so a busy line is handed back to whatever wants it
            }
        }

        /// <summary>
        /// Runs one round on the device worker under the line lock, reports a failure in Fault and the Log, and then runs
        /// after once the round is over.
        /// </summary>
        private void Busy(string what, Action work, Action after)
        {
            // A second request while a round is running or the line is in use is dropped silently,
            // without a Fault.
            if (IsBusy || connection.IsLineBusy)
                return;
            IsBusy = true;
            // The last round's Fault is cleared before a new round, so one that succeeds leaves
            // none.
            Fault = "";
            DeviceWork.Run(() =>
            {
                lock (line)
                {
                    work();
                }
            },
            ex =>
            {
                // Fault gets the operator-facing explanation, and the Log gets the raw exception
                // message.
                Fault = what + ": " + Explain(ex);
                log.Error(what + ": " + ex.Message);
            },
            () =>
            {
                // After runs whether the work succeeded or threw. Every caller therefore sets a
                // completed or ok flag at the end of its work and checks it here.
                IsBusy = false;
                after?.Invoke();
            });
        }

        /// <summary>
        /// A timeout usually means nothing answered, so it gets a hint to check the port and
        /// module. Other failures keep their own message.
        /// </summary>
        private static string Explain(Exception ex) => ex is TimeoutException
            ? "no answer from the module - check the port and that a LORVOTRO module is connected."
            : ex.Message;

        public LorvotroViewModel(ConnectionViewModel connection, SessionLog log)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            // A null log is replaced, so log calls never meet null.
            this.log = log ?? new SessionLog();
            LinkModeNames = LorvotroRadioConfig.LinkModeNames;
            Devices = new ObservableCollection<LorvotroDeviceRowViewModel>();
            var view = CollectionViewSource.GetDefaultView(Devices);
            // There may be no default view; the filter is then simply not set.
            if (view != null)
                view.Filter = o => ShowsRow(o as LorvotroDeviceRowViewModel);
            BtFields = new ObservableCollection<LorvotroBtRowViewModel>();
            BtDiscovered = new ObservableCollection<LorvotroBtDiscovered>();
            ReceivedPackets = new ObservableCollection<LorvotroPacketRow>();
            PacketRecords = new ObservableCollection<LorvotroRecordRow>();
            // CanUse depends on connection state, so it is re-raised whenever the link or the line
            // use changes.
            connection.LinkStateChanged += linked => OnPropertyChanged(nameof(CanUse));
            connection.LineUseChanged += () => OnPropertyChanged(nameof(CanUse));
        }

        public IList<string> LinkModeNames { get; }
        public ObservableCollection<LorvotroDeviceRowViewModel> Devices { get; }
        public ObservableCollection<LorvotroBtRowViewModel> BtFields { get; }
        public ObservableCollection<LorvotroBtDiscovered> BtDiscovered { get; }

        /// <summary>
        /// Whether the tool may touch the link now: connected and the shared line is free (nothing else is mid-round).
        /// </summary>
        public bool CanUse => connection.IsLinked && !IsBusy && !connection.IsTerminalSending && !connection.IsUploading
            && !connection.IsLineBusy;

        partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanUse));

        partial void OnAddressFilterChanged(bool value)
        {
            OnPropertyChanged(nameof(AddressFilterSummary));
            OnPropertyChanged(nameof(AddressFilterDetail));
        }

        partial void OnIsListeningOnChanged(bool value) => OnPropertyChanged(nameof(ListeningButtonText));

        [ObservableProperty] private string fault = "";
        [ObservableProperty] private string status = "Not read yet.";

        [ObservableProperty] private string moduleType = "";
        [ObservableProperty] private string deviceId = "";
        [ObservableProperty] private string firmwareVersion = "";
        [ObservableProperty] private string buildDate = "";
        [ObservableProperty] private string firmwareName = "";
        [ObservableProperty] private string deviceTime = "";

        // Radio config.
        [ObservableProperty] private int linkModeIndex = 2;
        [ObservableProperty] private string radioHiddenNote = "";
        [ObservableProperty] private string ledFlashTime = "100";
        [ObservableProperty] private string radioSummary = "";

        // Device list. DeviceListSummary and DeviceFilterSummary are maintained by UpdateDeviceSummaries, which every change to
        // the rows or to either filter calls.
        [ObservableProperty] private string deviceListSummary = "";
        [ObservableProperty] private string deviceSearch = "";
        [ObservableProperty] private bool needsKeyOnly;
        [ObservableProperty] private string deviceFilterSummary = "";
        private readonly LorvotroKeyGuard<LorvotroDeviceRowViewModel> keyGuard = new LorvotroKeyGuard<LorvotroDeviceRowViewModel>();

        partial void OnDeviceSearchChanged(string value) => RefreshFilter();

        partial void OnNeedsKeyOnlyChanged(bool value) => RefreshFilter();

        // Last packet, shown on its own rather than mixed into the device list.
        [ObservableProperty] private string packetTime = "";
        [ObservableProperty] private string packetDecryption = "";
        [ObservableProperty] private string packetEncryption = "";
        [ObservableProperty] private string packetInfo = "";
        [ObservableProperty] private string packetRssi = "";
        [ObservableProperty] private string packetManufacturer = "";
        [ObservableProperty] private string packetDevice = "";
        [ObservableProperty] private string packetCi = "";
        [ObservableProperty] private string packetNote = "";
        [ObservableProperty] private string packetRaw = "";

        // Bluetooth: settings the device exposes. Read-only by design - this tool doesn't write any of them.
        [ObservableProperty] private string btStatus = "Not read yet.";
        [ObservableProperty] private string btConnectAddress = "";
        [ObservableProperty] private string btConnectState = "";

        /// <summary>The LORVOTRO Bluetooth settings stay read-only: nothing in them is written.</summary>
        public string BluetoothNote => "Bluetooth settings are read-only here.";

        /// <summary>
        /// The tool's session on the shared link, rebuilt when the link object changes.
        /// </summary>
        private LorvotroSession Session()
        {
            var link = connection.Link ?? throw new InvalidOperationException("Not connected");
            // A new link object after a reconnect gets a fresh session, even when it behaves the
            // same as the old one.
            if (session == null || !ReferenceEquals(sessionLink, link))
            {
                session = new LorvotroSession(link, log);
                sessionLink = link;
            }
            return session;
        }

        // Auto-read, once, when the operator goes to the Device list, Module or Radio config tab and nothing has been read yet.
        public void ScreenShown() => OnSelectedTabChanged(SelectedTab);
        [ObservableProperty] private int selectedTab;
        public const int TabDeviceList = 0, TabPackets = 1, TabModule = 2, TabRadioConfig = 3, TabBluetooth = 4;
        /// <summary>
        /// Null means no warning is pending.
        /// </summary>
        private string keylessWarnedFor;   // the list signature the keyless warning was last given for

        partial void OnSelectedTabChanged(int value)
        {
            // Only the Device list, Module and Radio config tabs auto-read. Packets and Bluetooth
            // wait for the operator.
            if (value is TabDeviceList or TabModule or TabRadioConfig)
                TabAutoRead.Once(CanUse, string.IsNullOrEmpty(DeviceId), () => ReadAllCommand.Execute(null));
        }

        [RelayCommand]
        private void ReadAll()
        {
            // Results are collected on the worker and applied in the after step, where the
            // observable properties are set.
            LorvotroDeviceInfo info = null; LorvotroFirmwareInfo firmware = null; DateTime? rtc = null; LorvotroRadioConfig radio = null;
            var devices = new List<LorvotroDeviceEntry>();
            var completed = false;
            Busy("Read LORVOTRO wM-Bus", () =>
            {
                var session = Session();
                info = LorvotroWmBus.ParseDeviceInfo(session.Request(LorvotroWmBus.GetDeviceInfo(), 1, 4));
                firmware = LorvotroWmBus.ParseFirmwareInfo(session.Request(LorvotroWmBus.GetFirmwareInfo(), 1, 6));
                rtc = LorvotroWmBus.ParseRtc(session.Request(LorvotroWmBus.GetRtc(), 1, 16));
                radio = LorvotroRadioConfig.Parse(session.Request(LorvotroWmBus.GetRadioConfig(), 9, 6));
                // At most 13 pages are read. Reading stops early on no-more-data or on an empty
                // page.
                for (int page = 1; page <= 13; page++)
                {
                    var msg = session.Request(LorvotroWmBus.GetDeviceListPage(page), 9, 22);
                    if (LorvotroWmBus.IsNoMoreData(msg))
                        break;
                    var page64 = LorvotroWmBus.ParseDeviceListPage(msg);
                    if (page64.Count == 0)
                        break;
                    devices.AddRange(page64);   // the Merge into the list itself is applied after the read completes
                }
                completed = true;
            }, () =>
            {
                // A failed round leaves every field on screen as it was.
                if (!completed)
                    return;
                if (info != null)
                {
                    ModuleType = info.ModuleTypeName;
                    DeviceId = info.DeviceId.ToString(CultureInfo.InvariantCulture);
                }
                if (firmware != null)
                {
                    FirmwareVersion = firmware.Version;
                    BuildDate = firmware.BuildDate;
                    FirmwareName = firmware.Name;
                }
                if (rtc.HasValue)
                    DeviceTime = Format(rtc.Value);
                if (radio != null)
                    ShowRadio(radio);
                // A read that returns no devices leaves the screen's list as it was, instead of
                // clearing it.
                if (devices.Count > 0)
                {
                    // A read that returns devices replaces the list outright. Unsaved edits on
                    // screen are lost.
                    list.Clear();
                    foreach (var d in devices)
                        list.Merge(d, false);
                    RefreshDevices();
                }
                Status = string.Format(CultureInfo.InvariantCulture, "{0} · device {1} · {2} device(s) in the list",
                    ModuleType, DeviceId, devices.Count);
            });
        }

        [RelayCommand]
        private void SetTime()
        {
            // The time is taken when the command runs, before the round, which may wait for the
            // line.
            var time = DateTime.UtcNow;
            LorvotroClockResult result = null;
            Busy("Set device time", () => result = LorvotroClock.Set(Session(), time), () =>
            {
                // A null result means the round threw, and the failure is already in Fault.
                if (result == null)
                    return;
                if (result.Shown.HasValue)
                    DeviceTime = Format(result.Shown.Value);
                if (!result.Ok)
                    Fault = "Set device time: " + result.Message;
                Status = result.Message;
            });
        }

        [RelayCommand]
        private void Restart()
        {
            string refused = null;
            var completed = false;
            Busy("Restart module", () =>
            {
                refused = LorvotroWmBus.Refusal(Session().Request(LorvotroWmBus.Reset(), 1, 8));
                completed = true;
            }, () =>
            {
                if (!completed)
                    return;
                if (refused == null)
                    Status = "Module restarted.";
                else
                {
                    Fault = "Restart module: the module refused (" + refused + ").";
                    Status = "The module did not restart.";
                }
            });
        }

        [RelayCommand]
        private void WriteRadioConfig()
        {
            // Checked before the index is cast to LorvotroLinkMode, so an out-of-range choice never
            // reaches the module.
            if (LinkModeIndex < 0 || LinkModeIndex >= LorvotroRadioConfig.LinkModeNames.Length)
            {
                Fault = "Choose a link mode.";
                return;
            }
            var config = ReadRadioFromScreen();
            if (!config.FlashTimeInRange)
            {
                Fault = string.Format(CultureInfo.InvariantCulture, "LED flash time must be between {0} and {1} ms.",
                    5, 5000);
                return;
            }
            string refused = null;
            // Three outcomes are told apart: refused before writing, written but the restart
            // refused, and the link failing after the write.
            var written = false;   // whether the config write itself was accepted
            var completed = false;
            LorvotroRadioConfig back = null;
            Busy("Set radio config", () =>
            {
                var session = Session();
                refused = LorvotroWmBus.Refusal(session.Request(LorvotroWmBus.SetRadioConfig(config), 9, 8));
                if (refused != null)
                {
                    completed = true;   // nothing was written
                    return;
                }
                written = true;
                // The read-back is taken only after an accepted restart. If the restart is
                // refused, back stays null.
                refused = LorvotroWmBus.Refusal(session.Request(LorvotroWmBus.Reset(), 1, 8));
                if (refused == null)
                    back = LorvotroRadioConfig.ReadBack(session);
                completed = true;
            }, () =>
            {
                if (!completed)
                {
                    if (written)
                        Status = "Radio config written, the module did not restart.";
                    return;   // the link failed mid-round; the failure is already in Fault and the Log
                }
                if (refused == null)
                {
                    // Show the device's own read-back when it came, not what was asked for.
                    if (back != null)
                        ShowRadio(back);
                    else
                        RadioHiddenNote = "";
                    // back may be null here, when the module gave no read-back.
                    var check = LorvotroRadioConfig.ReadBackProblem(config, back);
                    if (check != null)
                    {
                        // A read-back that differs from what was written is reported as a fault.
                        Fault = check;
                        Status = "Radio config written and the module restarted; the read back did not match.";
                        log.Warning("LORVOTRO radio config read back: " + (back == null ? "no reply" : back + " / " + LorvotroRadioConfig.HiddenSettingsLog(back)));
                    }
                    else
                        Status = "Radio config written, the module restarted and reports the same config.";
                }
                else if (!written)
                {
                    Fault = "Set radio config: the module refused (" + refused + "). The radio config was not changed.";
                    Status = "Radio config not changed.";
                }
                else
                {
                    // The config was accepted, but the module then refused the restart.
                    Fault = "The radio config was written, but the module refused the restart (" + refused + "). Restart the module.";
                    Status = "Radio config written, the module did not restart.";
                }
            });
        }

        /// <summary>Builds the operator's choice from the screen; a flash time that cannot be read becomes -1.</summary>
        private LorvotroRadioConfig ReadRadioFromScreen()
        {
            // A null box counts as empty. Parsing is invariant-culture integers only, so "1 000"
            // or "1.5" becomes -1.
            var flash = int.TryParse((LedFlashTime ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : -1;
            return new LorvotroRadioConfig
            {
                LinkMode = (LorvotroLinkMode)LinkModeIndex,
                AddressFilter = AddressFilter,
                SentNotification = SentNotification,
                ReceiveNotificationLed = ReceiveNotificationLed,
                SentNotificationLed = SentNotificationLed,
                BlinkingAliveLed = BlinkingAliveLed,
                LedFlashTimeMs = flash,
            };
        }

        /// <summary>Shows a module-reported config, and says what else is in there that this tool cannot change; the raw
        /// settings go to the Log.</summary>
        private void ShowRadio(LorvotroRadioConfig config)
        {
            // The enum is cast straight to the combo index here and back at the screen read. The
            // LorvotroLinkMode order must therefore match LinkModeNames.
            LinkModeIndex = (int)config.LinkMode;
            AddressFilter = config.AddressFilter;
            SentNotification = config.SentNotification;
            ReceiveNotificationLed = config.ReceiveNotificationLed;
            SentNotificationLed = config.SentNotificationLed;
            BlinkingAliveLed = config.BlinkingAliveLed;
            LedFlashTime = config.LedFlashTimeMs.ToString(CultureInfo.InvariantCulture);
            log.Info(LorvotroRadioConfig.HiddenSettingsLog(config));
            RadioHiddenNote = LorvotroRadioConfig.HiddenSettingsNote(config) ?? "";
            RadioSummary = string.Format(CultureInfo.InvariantCulture, "device reports {0} · LED flash {1} ms",
                LorvotroRadioConfig.LinkModeName(config.LinkMode), config.LedFlashTimeMs);
        }

        [RelayCommand]
        private void WriteDeviceList()
        {
            if (!CommitKeys("nothing was written."))
            {
                // A failed check forgets the confirmation, so the next write of a keyless list
                // warns again before anything is sent.
                keylessWarnedFor = null;
                return;
            }
            var badHex = LorvotroListCheck.FirstHexProblem(ScreenTexts(), "nothing was written.");
            if (badHex != null)
            {
                keylessWarnedFor = null;
                Fault = badHex;
                return;
            }
            var wanted = FromScreen();
            if (wanted.Count == 0)
            {
                Fault = "The device list is empty - nothing to write.";
                return;
            }
            var keyless = LorvotroListCheck.KeylessCount(wanted);
            var signature = LorvotroListCheck.Signature(wanted);
            // The keyless warning is a confirm-by-repeat: the first write of a list with keyless
            // rows only sets Fault and remembers its signature. Pressing Write again on the same
            // list goes ahead, and any change to the list warns afresh.
            if (keyless > 0 && signature != keylessWarnedFor)
            {
                keylessWarnedFor = signature;
                Fault = LorvotroListCheck.KeylessWarning(keyless);
                return;
            }
            keylessWarnedFor = null;
            var accepted = 0;
            int free = -1;
            var ok = false;
            Busy("Write device list", () =>
            {
                var session = Session();
                // The module's list is cleared before the append, so a round that stops part-way
                // leaves it holding only the pages appended so far. The exception message reports
                // how many that was.
                var cleared = session.Request(LorvotroWmBus.ClearDeviceList(), 9, 18);
                if (LorvotroWmBus.StatusOf(cleared) != 0)
                    throw new InvalidOperationException("the module refused to clear its list: " + LorvotroWmBus.StatusText(cleared));
                foreach (var page in wanted.AppendPages())
                {
                    var raw = session.Request(LorvotroWmBus.AppendDeviceList(page), 9, 20);
                    var result = LorvotroWmBus.ParseAppendResult(raw);
                    // A page answered without counters is taken as fully accepted.
                    var taken = result.HasCounters ? result.Accepted : page.Count;
                    accepted += taken;
                    if (result.HasCounters)
                        free = result.FreeSlots;   // the module's own count of the remaining capacity
                    // A non-zero status or a short take ends the whole round. ok stays false, so
                    // the rows keep their change marks.
                    if (result.Status != 0 || taken < page.Count)
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                            "the module took {0} of {1} entries and then stopped ({2}); {3} written so far",
                            taken, page.Count, LorvotroWmBus.AppmgmtStatusText(result.Status), accepted));
                }
                var save = session.Request(LorvotroWmBus.SaveDeviceList(), 9, 24);
                if (LorvotroWmBus.StatusOf(save) != 0)
                    throw new InvalidOperationException("the list was sent but the module did not save it: " + LorvotroWmBus.StatusText(save));
                // Restart the module so the saved list takes effect; its answer is not checked.
                session.Request(LorvotroWmBus.Reset(), 1, 8);
                ok = true;
            }, () =>
            {
                // After runs on failure too; the marks are cleared only when clear, append, save
                // and restart all got through.
                if (!ok)
                    return;
                foreach (var r in Devices)
                    r.ClearMarks();
                // free stays -1 when no page reported counters, and the status then leaves the
                // slot count out.
                Status = free >= 0
                    ? string.Format(CultureInfo.InvariantCulture, "{0} device(s) written, saved and the module restarted · {1} slot(s) free.", accepted, free)
                    : string.Format(CultureInfo.InvariantCulture, "{0} device(s) written, saved and the module restarted.", accepted);
            });
        }

        [RelayCommand]
        private void ClearDeviceList()
        {
            // Only the screen is cleared; the module is untouched until Write.
            list.Clear();
            RefreshDevices();
            Status = "Device list cleared on this screen (nothing was sent).";
        }

        [RelayCommand]
        private void AddDeviceRow()
        {
            Devices.Add(new LorvotroDeviceRowViewModel());
            UpdateDeviceSummaries();
        }

        // --- Finding a row among 128 -------------------------------------------------------------------------------------

        private bool ShowsRow(LorvotroDeviceRowViewModel row)
        {
            // An item that is not a device row always passes the filter.
            if (row == null)
                return true;
            if (NeedsKeyOnly && !LorvotroAesKeys.NeedsKey(row.AesKey))
                return false;
            return LorvotroAesKeys.MatchesSearch(DeviceSearch, new[] { row.ManufacturerId, row.ManufacturerName, row.DeviceId });
        }

        private void RefreshFilter()
        {
            CollectionViewSource.GetDefaultView(Devices)?.Refresh();
            UpdateDeviceSummaries();
        }

        private void UpdateDeviceSummaries()
        {
            // The module holds 128 entries; the count is not capped here.
            DeviceListSummary = string.Format(CultureInfo.InvariantCulture, "list holds {0} of {1}", Devices.Count, 128);
            // The filter summary appears only while a search or the needs-key filter is active.
            if (!(NeedsKeyOnly || (DeviceSearch ?? "").Trim().Length > 0))
            {
                DeviceFilterSummary = "";
                return;
            }
            var shown = 0;
            foreach (var r in Devices)
                if (ShowsRow(r))
                    shown++;
            DeviceFilterSummary = string.Format(CultureInfo.InvariantCulture, "showing {0} of {1}", shown, Devices.Count);
        }

        /// <summary>Re-checks one row the moment the operator moves on: a key the row refuses is named in Fault.</summary>
        public void CommitKey(LorvotroDeviceRowViewModel row)
        {
            if (row == null)
                return;
            if (!row.CommitKey())
            {
                // The row's position in Devices, zero-based, goes into the message.
                Fault = LorvotroAesKeys.RejectedKeyMessage(row.DeviceId, Devices.IndexOf(row), null);
                keyGuard.Rejected(row, row.AesKey);
                return;
            }
            // A newly accepted key can change whether the row passes the needs-key filter.
            if (NeedsKeyOnly)
                RefreshFilter();
        }

        /// <summary>Writes and save both read the screen: commit every row's key box. Returns false with Fault naming the first
        /// row that refused, or the key guard's refusal.</summary>
        private bool CommitKeys(string tail)
        {
            var firstRejected = -1;
            // Every row is committed even after a rejection, so all key boxes are current. Only
            // the first refusing index is kept for the message.
            for (int i = 0; i < Devices.Count; i++)
                if (!Devices[i].CommitKey() && firstRejected < 0)
                    firstRejected = i;
            // The guard is asked even when every row committed, and it can still refuse.
            var refusal = keyGuard.Refusal(Devices, firstRejected, tail, r => r.AesKey);
            if (refusal == null)
                return true;
            // A row's own refusal is named ahead of the key guard's message.
            Fault = firstRejected >= 0
                ? LorvotroAesKeys.RejectedKeyMessage(Devices[firstRejected].DeviceId, firstRejected, tail)
                : refusal;
            return false;
        }

        /// <summary>Imports keys from a CSV key list. Keys are matched to existing rows by device id - import fills a list the
        /// operator made, it doesn't replace one. Anything unreadable is logged.</summary>
        [RelayCommand]
        private void ImportKeys()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Key list (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*",
                Title = "Import keys from CSV (device ID ; key)",
            };
            if (dialog.ShowDialog() != true)
                return;
            LorvotroKeyImport parsed;
            try
            {
                parsed = LorvotroKeyImport.Parse(File.ReadAllText(dialog.FileName));
            }
            catch (Exception e)
            {
                Fault = "Import keys: " + e.Message;
                return;
            }
            var deviceIds = new List<uint?>();
            foreach (var r in Devices)
                deviceIds.Add(r.TryIdentity(out var e) ? e.DeviceId : (uint?)null);
            var keys = parsed.Match(deviceIds, out var unknown);
            foreach (var pair in keys)
                Devices[pair.Key].SetKeyFromCsv(pair.Value);
            foreach (var problem in parsed.Problems)
                log.Warning("key list: " + problem);
            // A clean import also clears an earlier Fault.
            Fault = parsed.Problems.Count > 0 ? "Some lines could not be read - see the log." : "";
            Status = LorvotroKeyImport.Summary(keys.Count, unknown, parsed.Problems.Count, parsed.HeaderSkipped);
            RefreshFilter();
        }

        /// <summary>Loads a device list off disk into the screen (nothing is sent to the module).</summary>
        [RelayCommand]
        private void LoadDeviceListFile()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Device list (*.csv;*.xls;*.xlsx;*.xlsm)|*.csv;*.xls;*.xlsx;*.xlsm|All files (*.*)|*.*",
                Title = "Open device list",
            };
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                var parsed = LorvotroDeviceList.Load(dialog.FileName, out var problems);
                // Loading a file replaces the list and discards what was on screen.
                list.Clear();
                foreach (var d in parsed.Entries)
                    list.Merge(d, false);
                RefreshDevices();
                Status = problems.Count == 0
                    ? string.Format(CultureInfo.InvariantCulture, "{0} device(s) read from {1}", list.Count, dialog.FileName)
                    : string.Format(CultureInfo.InvariantCulture, "{0} device(s) read; {1} line(s) could not be read", list.Count, problems.Count);
                foreach (var problem in problems)
                    log.Warning("device list: " + problem);
                if (problems.Count > 0)
                    Fault = "Some lines could not be read - see the log.";
            }
            catch (Exception e)
            {
                Fault = "Open device list: " + e.Message;
            }
        }

        /// <summary>Saves the screen's device list to a file.</summary>
        [RelayCommand]
        private void SaveDeviceListFile()
        {
            // The dialog is only shown once the key commit and hex checks have passed.
            var dialog = new SaveFileDialog
            {
                Filter = "Device list (*.xlsx)|*.xlsx|Device list (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = "xlsx",
                FileName = "ZTerminal_DeviceList.xlsx",
                Title = "Save device list",
            };
            // Commit first, so a save does not write a stale key behind a failed commit.
            if (!CommitKeys("nothing was saved."))
                return;
            var badHex = LorvotroListCheck.FirstHexProblem(ScreenTexts(), "nothing was saved.");
            if (badHex != null)
            {
                Fault = badHex;
                return;
            }
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                FromScreen().Save(dialog.FileName);
                // The save says where it went, and clears the rows' change marks.
                foreach (var r in Devices)
                    r.ClearMarks();
                Status = "Device list written to " + dialog.FileName;
            }
            catch (Exception e)
            {
                Fault = "Save device list: " + e.Message;
            }
        }

        /// <summary>The screen's boxes as the (maker, id, key) texts LorvotroListCheck judges.</summary>
        private List<string[]> ScreenTexts()
        {
            var texts = new List<string[]>();
            foreach (var r in Devices)
                texts.Add(new[] { r.ManufacturerId, r.DeviceId, r.AesKey });
            return texts;
        }

        /// <summary>The rows on screen as an entry set; a row with neither a device id nor a manufacturer id is left out.</summary>
        private LorvotroDeviceList FromScreen()
        {
            var wanted = new LorvotroDeviceList();
            foreach (var r in Devices)
            {
                var entry = r.ToEntry();
                // A row with both ids zero is treated as blank and is not written or saved.
                if (entry.DeviceId != 0 || entry.ManufacturerId != 0)
                    wanted.Merge(entry, false);
            }
            return wanted;
        }

        /// <summary>Re-binds the device rows to the list's current contents.</summary>
        private void RefreshDevices()
        {
            // Rows added with AddDeviceRow or typed on screen live only in Devices, not in list,
            // so rebuilding from list drops them. A file load, a Read all that returns devices,
            // and Clear all start here.
            Devices.Clear();
            foreach (var d in list.Entries)
                Devices.Add(new LorvotroDeviceRowViewModel(d));
            UpdateDeviceSummaries();
        }

        private LorvotroDeviceRowViewModel FindRow(LorvotroDeviceEntry entry)
        {
            foreach (var r in Devices)
                if (r.TryIdentity(out var e) && e.SameDevice(entry))
                    return r;
            return null;
        }

        /// <summary>Files the packet away and posts its device into the Device list: a packet whose device is already listed
        /// updates that row, one that matches nothing becomes a new row.</summary>
        private void ShowPacket(LorvotroPacket packet)
        {
            var oms = packet.ParseRecords(omsCompact);
            var row = new LorvotroPacketRow(packet);
            // Newest at the bottom. Follow it only when nothing or the newest packet was selected, so an operator reading
            // an older packet is not moved off it by a new arrival.
            var oldestLeads = SelectedPacket == null || (ReceivedPackets.Count > 0 && ReferenceEquals(SelectedPacket, ReceivedPackets[^1]));
            ReceivedPackets.Add(row);
            // Oldest packets are dropped first, so the list never holds more than MaxPackets rows.
            while (ReceivedPackets.Count > MaxPackets)
                ReceivedPackets.RemoveAt(0);
            var result = list.Merge(packet.ToDeviceEntry(), true);
            // cells and owners are built in Devices order, with null for a row lacking a readable
            // identity. The index Decide returns therefore points into Devices.
            var cells = new List<LorvotroDeviceEntry>(Devices.Count);
            var owners = new List<LorvotroDeviceEntry>(Devices.Count);
            foreach (var d in Devices)
            {
                cells.Add(d.TryIdentity(out var e) ? e : null);
                owners.Add(d.Source);
            }
            var action = LorvotroPacketRowMatch.Decide(cells, owners, result, out var at);
            if (action == LorvotroPacketRowAction.Update)
                Devices[at].UpdateMonitoring(result);
            else if (action == LorvotroPacketRowAction.Add)
                Devices.Add(new LorvotroDeviceRowViewModel(result));
            UpdateDeviceSummaries();
            if (oldestLeads)
                SelectedPacket = row;   // on the binding, not the click handler, or keyboard selection would not move the records
        }

        /// <summary>Cache for the OMS decode, shared by every packet of the session.</summary>
        private readonly OmsCompactCache omsCompact = new OmsCompactCache();

        partial void OnSelectedPacketChanged(LorvotroPacketRow value)
        {
            if (value != null)
                DisplayPacket(value.Packet);
        }

        private void DisplayPacket(LorvotroPacket packet)
        {
            // Cleared first, so a packet that decodes to fewer records shows no stale rows.
            PacketRecords.Clear();
            RecordsNote = "";
            var oms = packet.ParseRecords(omsCompact);
            foreach (var r in oms.Records)
                PacketRecords.Add(new LorvotroRecordRow(r));
            RecordsNote = oms.Note;

            PacketTime = packet.TimestampText;
            PacketDecryption = packet.DecryptionStatusText;
            PacketEncryption = packet.EncryptionModeText;
            PacketInfo = packet.PacketInfoText;
            PacketRssi = packet.Rssi.ToString(CultureInfo.InvariantCulture);
            PacketRaw = SessionLog.Hex(packet.Frame);

            var h = packet.Header;
            // Without a header the identity fields are blanked, so they do not keep the previous
            // packet's values.
            if (h == null)
            {
                PacketManufacturer = ""; PacketDevice = ""; PacketCi = "";
                PacketNote = "Frame too short to read a wM-Bus header.";
                return;
            }
            PacketManufacturer = string.Format(CultureInfo.InvariantCulture, "0x{0:X4}{1}",
                h.ManufacturerId, h.ManufacturerName.Length > 0 ? " (" + h.ManufacturerName + ")" : "");
            PacketDevice = string.Format(CultureInfo.InvariantCulture, "0x{0:X8} v{1} type {2}",
                h.DeviceId, h.Version, h.DeviceType);
            PacketCi = string.Format(CultureInfo.InvariantCulture, "0x{0:X2}{1}", h.CiField, h.IsCompactFrame ? " compact" : "");
            PacketNote = h.LogMessage;
        }

        /// <summary>Reads the module's Bluetooth settings and the devices it discovered.</summary>
        [RelayCommand]
        private void ReadBluetooth()
        {
            LorvotroBtReadResult result = null;
            Busy("Read LORVOTRO Bluetooth", () =>
            {
                // Bluetooth rounds use a new LorvotroBtSession each time, not the cached wM-Bus
                // session.
                var link = connection.Link ?? throw new InvalidOperationException("Not connected");
                var bt = new LorvotroBtSession(link, log);
                result = bt.ReadAll(true);
            }, () =>
            {
                if (result == null)
                    return;
                BtFields.Clear();
                // Show what the device actually answered, in the fixed order LorvotroBt.ReadOrder gives.
                foreach (var field in LorvotroBt.ReadOrder)
                {
                    if (!result.Settings.Has(field))
                        continue;
                    BtFields.Add(new LorvotroBtRowViewModel(field, result.Settings.Raw(field), result.Settings.Display(field)));
                }
                BtDiscovered.Clear();
                foreach (var p in result.Discovered)
                    BtDiscovered.Add(p);
                // Only an empty box is filled from discovery, so an address the operator typed is
                // kept.
                if (BtDiscovered.Count > 0 && BtConnectAddress.Length == 0)
                    BtConnectAddress = BtDiscovered[0].Address;
                // Fields read before the stop are still shown, and the stop is reported in Fault.
                if (result.Stopped)
                {
                    BtStatus = string.Format(CultureInfo.InvariantCulture, "stopped at {0} - {1} field(s) read",
                        LorvotroBt.Label(result.StoppedAt), BtFields.Count);
                    Fault = "Bluetooth round stopped: " + result.StopReason;
                }
                else
                {
                    BtStatus = string.Format(CultureInfo.InvariantCulture, "{0} field(s) read, {1} device(s) discovered",
                        BtFields.Count, BtDiscovered.Count);
                }
            });
        }

        /// <summary>Connects to a peer by its Bluetooth address and shows the outcome.</summary>
        [RelayCommand]
        private void ConnectBluetooth()
        {
            var address = (BtConnectAddress ?? "").Trim();
            if (address.Length == 0)
            {
                Fault = "Enter a Bluetooth address to connect to, or run a discovery first.";
                return;
            }
            LorvotroBtConnectResult outcome = LorvotroBtConnectResult.Unknown;
            var completed = false;
            Busy("Connect over Bluetooth", () =>
            {
                var link = connection.Link ?? throw new InvalidOperationException("Not connected");
                var bt = new LorvotroBtSession(link, log);
                outcome = bt.Connect(address);
                completed = true;
            }, () =>
            {
                if (!completed)
                    return;
                // Unknown is the starting value and is shown when the outcome was not one of the
                // three known results.
                BtConnectState = outcome switch
                {
                    LorvotroBtConnectResult.Connected => "connected to " + address,
                    LorvotroBtConnectResult.Failed => "connection to " + address + " failed",
                    LorvotroBtConnectResult.ConnectionDown => "connection went down",
                    _ => "the module answered something the tool does not know",
                };
                BtStatus = BtConnectState;
            });
        }

        /// <summary>
        /// Day.month.year with zero padding, for example 09:04:07 for a time of 9 h 4 min 7 s. No
        /// time zone conversion is done here.
        /// </summary>
        private static string Format(DateTime time) =>
            string.Format(CultureInfo.InvariantCulture, "{0:D2}.{1:D2}.{2:D4} {3:D2}:{4:D2}:{5:D2}",
                time.Day, time.Month, time.Year, time.Hour, time.Minute, time.Second);
    }
}
