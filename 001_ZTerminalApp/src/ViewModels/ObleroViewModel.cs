/*
 * A WPF view model drives one OBLERO card over the Modbus link held by ConnectionViewModel. It
 * reads the card's identity, P1 settings, IEC addresses, diagnostics, health, monitoring and live
 * register values, writes settings, and edits, captures from the meter, loads, backs up and
 * restores the card's OBIS code table. Every device job goes through Busy, which claims the shared
 * line, hands the work lambda to LineJob with DeviceWork.Run, and then runs an after step that
 * copies the captured results into observable properties. Cached knowledge of the card is dropped
 * by Reset on unlink, by OnUnitIdChanged, and before jobs that change what the card reads. Two
 * one-second DispatcherTimers drive the auto refresh of the register values tab and the listening
 * progress bar.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ZTerminal.App.Services;
using ZTerminal.Oblero;
using ZTerminal.Modbus;

namespace ZTerminal.App.ViewModels;

public partial class ObleroViewModel : ObservableObject, IScreenShown
{
    /// <summary>
    /// Supplies the link, the Modbus master and ownership of the shared line; the constructor
    /// subscribes to its link and line-use events.
    /// </summary>
    readonly ConnectionViewModel connection;
    /// <summary>
    /// Never null after construction: the constructor substitutes a new SessionLog when none is
    /// passed.
    /// </summary>
    readonly SessionLog log;

    /// <summary>
    /// Set by Busy when a job starts and cleared when it ends; the change handler re-raises CanUse
    /// and the OBIS enable flags.
    /// </summary>
    [ObservableProperty]
    bool isBusy;

    [ObservableProperty]
    bool hasIdentity;

    /// <summary>
    /// Zero-based meter index into Meters and MeterChoices; register values and health are read for
    /// this meter.
    /// </summary>
    [ObservableProperty]
    int selectedMeter;

    /// <summary>
    /// Changing it switches every settings row between the V2 and Gen3 generation through
    /// OnIsV2Changed.
    /// </summary>
    [ObservableProperty]
    bool isV2;

    /// <summary>
    /// True when ReadAll got an answer for the meter protocol register 0x9F; it controls whether
    /// that row is offered on Gen3 cards.
    /// </summary>
    [ObservableProperty]
    bool hasMeterProtocol;

    /// <summary>
    /// Handed to ReadHealthView; it is nulled whenever the card's reading may have changed (upload,
    /// unit change, OBIS load or restore, listening, commissioning).
    /// </summary>
    ObleroDiagnostics? lastDiagnostics;
    /// <summary>
    /// Null until ReadAll completes; most write commands refuse with "Read the device first." while
    /// it is null.
    /// </summary>
    ObleroIdentity? identity;
    ObleroReport? lastReport;

    /// <summary>
    /// Tab index; OnSelectedTabChanged auto-reads an empty tab and tells the auto refresh whether
    /// the register values tab is showing.
    /// </summary>
    [ObservableProperty]
    int selectedTab;

    /// <summary>
    /// Index of the OBIS tab, used by GoToObisTable and ShowGoToObis.
    /// </summary>
    const int ObisTab = 3;
    /// <summary>
    /// Index of the register values tab, the only tab on which auto refresh reads.
    /// </summary>
    const int RegisterValuesTab = 6;

    /// <summary>
    /// Cancels a running address search; set for the duration of SearchAddresses and cleared in its
    /// after step.
    /// </summary>
    CancellationTokenSource? searchStop;

    [ObservableProperty]
    bool isSearching;

    /// <summary>
    /// True when FoundAddresses came from the overview's search rather than this screen's own
    /// search; it feeds HasFoundList.
    /// </summary>
    bool foundFromOverview;
    /// <summary>
    /// Created on first use by ReadRegisterValuesCommand, because ReadRegisterValues takes a
    /// trigger argument that the button supplies.
    /// </summary>
    RelayCommand? readRegisterValuesCommand;
    /// <summary>
    /// Ticks every second; each tick asks the auto refresh whether a read is due.
    /// </summary>
    readonly DispatcherTimer autoTimer;

    /// <summary>
    /// Cancels a running listen flow; set in ConfirmStartListening and cleared when listening ends
    /// or fails to start.
    /// </summary>
    CancellationTokenSource? listenStop;
    readonly DispatcherTimer listenTimer;
    /// <summary>
    /// Start of the current listen, used for the progress bar and the stopped text.
    /// </summary>
    DateTime listenStarted;

    /// <summary>
    /// Capability word for diagnostics reads: -1 when no identity is known or the card is V2. For
    /// example a Gen3 identity with Caps 7 gives 7.
    /// </summary>
    int KnownCaps => identity is not null && !identity.IsV2 ? identity.Caps : -1;

    /// <summary>
    /// Modbus unit address that every Device() call aims at; changing it drops diagnostics, health
    /// and, unless listening, the OBIS card state.
    /// </summary>
    [ObservableProperty]
    int unitId = 1;

    [ObservableProperty]
    string fault = "";

    [ObservableProperty]
    string identityText = "Not read yet.";

    [ObservableProperty]
    string identityDetail = "";

    [ObservableProperty]
    string lockText = "";

    [ObservableProperty]
    string writeSummary = "";

    [ObservableProperty]
    string reportText = "";

    /// <summary>
    /// Seconds copied into the commissioning plan as the wait before the second health sample.
    /// </summary>
    [ObservableProperty]
    int healthWaitSeconds = 60;

    [ObservableProperty]
    string discoverText = "";

    [ObservableProperty]
    string writeResult = "";

    [ObservableProperty]
    string registerValuesText = "Not read yet.";

    [ObservableProperty]
    string registerValuesNote = "";

    /// <summary>
    /// Fed the upload and listening flags on every line-use change; when Step returns true,
    /// diagnostics and health memory are dropped.
    /// </summary>
    readonly UploadWatch uploadWatch = new();

    [ObservableProperty]
    string initStringWanted = "";

    [ObservableProperty]
    string initStringDeviceText = "-";

    [ObservableProperty]
    string searchProgress = "";

    /// <summary>
    /// Addresses offered for use, filled either by SearchAddresses or by UseFromOverview.
    /// </summary>
    public ObservableCollection<FoundUnit> FoundAddresses { get; } = new();

    /// <summary>
    /// Builds the settings rows, sorts them onto three cards and wires row, timer and connection
    /// events. Every collection is assigned here before any handler can need it.
    /// </summary>
    public ObleroViewModel(ConnectionViewModel connection, SessionLog? log)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
        this.log = log ?? new SessionLog();

        // Registers 0x80 through 0x89, ten P1 rows in register order.
        P1Rows = new ObservableCollection<P1RowViewModel>();
        for (ushort register = 0x80; register < 0x8A; register++)
            P1Rows.Add(new P1RowViewModel(register));
        // The meter protocol row starts unavailable; OnHasMeterProtocolChanged makes it available
        // only on Gen3 cards that answered for 0x9F.
        MeterProtocolRow = new P1RowViewModel(0x9F) { IsAvailable = false };
        // The ten P1 rows plus the protocol row form the pool that the Gen3 settings layout is
        // matched against.
        var rows = new List<P1RowViewModel>(P1Rows) { MeterProtocolRow };
        MeterReadingRows = [];
        ModbusRows = [];
        InitRows = [];
        // Each Gen3 setting is placed on the meter reading card, the Modbus and device card, or,
        // for any other card value, the init string card, using the row with the same register.
        foreach (var setting in ObleroSettingsScreen.Rows(ObleroGeneration.Gen3))
        {
            var row = rows.Find(r => r.Register == setting.Register);
            (setting.Card == ObleroSettingCard.MeterReading ? MeterReadingRows
                : setting.Card == ObleroSettingCard.ModbusAndDevice ? ModbusRows
                : InitRows).Add(row);
        }
        // A row edit refreshes the pending write summary; a new device value refreshes the OBIS
        // pair flags and the auto refresh period, which comes from register 129.
        foreach (var row in rows)
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(P1RowViewModel.Ours)) UpdateWriteSummary();
                if (e.PropertyName == nameof(P1RowViewModel.DeviceValue))
                {
                    UpdateObisList();
                    RefreshAutoInterval();
                }
            };
        autoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        autoTimer.Tick += (_, _) => AutoRefreshTick();
        IecRows = [];
        Diagnostics = [];
        Health = [];
        Meters = [];
        MeterChoices = [];
        Monitoring = [];

        RegisterValues = [];

        ObisEditRows = [];
        DiscoveredCodes = [];
        // The ready-made list names come from ObleroObisCatalog; the first one is preselected when
        // any exist.
        ObisListNames = ObleroObisCatalog.Names;
        if (ObisListNames.Count > 0) SelectedObisList = ObisListNames[0];
        listenTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        listenTimer.Tick += (_, _) => ShowListenProgress();
        // Link changes re-raise the enable flags, and losing the link clears everything read from
        // the card.
        connection.LinkStateChanged += linked =>
        {
            OnPropertyChanged(nameof(CanUse));
            RaiseObisCan();
            if (!linked) Reset();
        };
        connection.LineUseChanged += OnLineUse;
    }

    /// <summary>
    /// Runs on every line-use change so CanUse and the OBIS enable flags follow other users of the
    /// line.
    /// </summary>
    void OnLineUse()
    {
        OnPropertyChanged(nameof(CanUse));
        RaiseObisCan();
        // UploadWatch.Step decides from the uploading and listening flags when the cached
        // diagnostics and health memory no longer apply.
        if (uploadWatch.Step(connection.IsUploading, connection.IsLineListening))
        {
            lastDiagnostics = null;
            ForgetHealth();
        }
    }

    public ObservableCollection<P1RowViewModel> P1Rows { get; }

    public ObservableCollection<P1RowViewModel> MeterReadingRows { get; }

    public ObservableCollection<P1RowViewModel> ModbusRows { get; }

    public ObservableCollection<P1RowViewModel> InitRows { get; }

    public P1RowViewModel MeterProtocolRow { get; }

    public ObservableCollection<MeterChoiceViewModel> MeterChoices { get; }

    public ObservableCollection<IecRowViewModel> IecRows { get; }

    public ObservableCollection<CounterGroupViewModel> Diagnostics { get; }

    // The baseline the counters are measured from - forgotten when the unit changes.
    readonly CounterBaseline diagnosticsBaseline = new();
    /// <summary>
    /// Text from the counter baseline, shown with the diagnostics and cleared with it.
    /// </summary>
    [ObservableProperty]
    string diagnosticsBaselineNote = "";

    public ObservableCollection<NamedValue> Health { get; }

    public ObservableCollection<int> Meters { get; }

    public ObservableCollection<NamedValue> Monitoring { get; }

    /// <summary>
    /// Keeps the auto refresh state: enabled flag, period, last read time and whether a read is
    /// due.
    /// </summary>
    readonly ObleroAutoRefresh autoRefresh = new();

    [ObservableProperty]
    bool searchForMissing;

    [ObservableProperty]
    bool autoRefreshOn;
    /// <summary>
    /// The card's OBIS table as last read, written or backed up; null when unknown. "9.9.9" alone
    /// marks the listening table.
    /// </summary>
    IList<string>? deviceRows;
    /// <summary>
    /// Whether the card reported its table as active in EEPROM, from the last status read; null
    /// when unknown.
    /// </summary>
    bool? deviceEeprom;
    /// <summary>
    /// Set once a card table read has been attempted, so ShouldReadCardTable does not repeat it on
    /// every register values read; OBIS writes reset it.
    /// </summary>
    bool codesTableTried;
    /// <summary>
    /// Backup of the card's table, taken before listening or by SaveObisBackup; restore needs its
    /// Table.
    /// </summary>
    ObleroObisBackup? obisBackup;
    /// <summary>
    /// True when the card's table is exactly the one row "9.9.9", the listening table.
    /// </summary>
    bool cardHasDiscoveryTable;
    /// <summary>
    /// Set from the identity when its OBIS source and row count look like a card left listening;
    /// cleared once the real table is read or loaded.
    /// </summary>
    bool obisListenHint;
    /// <summary>
    /// True once a backup was written to a file; it changes the listen confirmation text.
    /// </summary>
    bool backupSavedToFile;
    public string ReadTableFirstText => ObleroRegisterValuesScreen.ReadTableFirst;

    public string AutoRefreshIntervalText => autoRefresh.IntervalText;
    public string LastReadText => autoRefresh.LastReadText;

    /// <summary>
    /// Mirrors the auto refresh state into AutoRefreshOn and stops the timer when it is off.
    /// Setting AutoRefreshOn here makes OnAutoRefreshOnChanged return at once, because the value
    /// already equals autoRefresh.Enabled.
    /// </summary>
    void SyncAutoRefresh()
    {
        if (AutoRefreshOn != autoRefresh.Enabled) AutoRefreshOn = autoRefresh.Enabled;
        if (!autoRefresh.Enabled) autoTimer?.Stop();
        OnPropertyChanged(nameof(LastReadText));
        OnPropertyChanged(nameof(AutoRefreshIntervalText));
    }

    /// <summary>
    /// Called before writes, loads, listening and commissioning, so no timed read is started while
    /// those jobs run.
    /// </summary>
    void StopAutoRefresh()
    {
        autoRefresh.Disable();
        SyncAutoRefresh();
    }
    /// <summary>
    /// Takes the measuring time from register 129 (0x81) as the refresh period. For example a
    /// device value of "10" gives SetPeriod(10, now), while "n/a", "" or "0 (0xFF)" fail the parse
    /// and pass null. The null check on P1Rows covers calls made before the constructor assigns it.
    /// </summary>
    void RefreshAutoInterval()
    {
        if (P1Rows is null) return;
        int? measTime = null;
        foreach (var row in P1Rows)
            if (row.Register == 129 && int.TryParse(row.DeviceValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
                measTime = m;
        autoRefresh.SetPeriod(measTime, DateTime.Now);
        OnPropertyChanged(nameof(AutoRefreshIntervalText));
    }

    // Reads only while the register values tab is shown and the line is free.
    void AutoRefreshTick()
    {
        // Next gets the current time, whether the register values tab is showing, and whether the
        // line is unavailable; it returns true only when a read should start now.
        if (autoRefresh.Next(DateTime.Now, SelectedTab == RegisterValuesTab, !CanUse))
            ReadRegisterValues(ObleroValuesTrigger.AutoRefresh);
    }

    [RelayCommand]
    void SelectMeter(MeterChoiceViewModel? choice)
    {
        if (choice is null) return;
        SelectedMeter = choice.Index;
        MarkMeterChoice();
        if (CanUse) ReadRegisterValues(ObleroValuesTrigger.MeterChoice);
    }

    /// <summary>
    /// The null check covers OnSelectedMeterChanged running before the constructor has assigned
    /// MeterChoices.
    /// </summary>
    void MarkMeterChoice()
    {
        if (MeterChoices is null) return;
        foreach (var choice in MeterChoices) choice.IsSelected = choice.Index == SelectedMeter;
    }

    /// <summary>
    /// Clears the extra texts of the register values tab; Reset uses it when the unit is unlinked.
    /// </summary>
    void ClearRegisterValuesExtras()
    {
        RegisterValuesTip = "";
        RegisterRowsNote = "";
        SearchForMissing = false;
        NoGoodRoundText = "";
        NoGoodRoundMaskNote = "";
    }

    public ObservableCollection<RegisterValueRow> RegisterValues { get; }

    /// <summary>
    /// The screen can start a job only while linked, idle, not sending from the terminal, not
    /// uploading, and with the line not held by another user.
    /// </summary>
    public bool CanUse => connection.IsLinked && !IsBusy && !connection.IsTerminalSending && !connection.IsUploading
                          && !connection.LineBusyFor(this);

    /// <summary>
    /// Derived from the summary text, so any row that differs from the device, numeric or not,
    /// counts as a change.
    /// </summary>
    public bool HasChanges => WriteSummary.Length > 0;
    public bool HasReport => lastReport is not null;
    public bool ShowGen3Tabs => !IsV2;
    public string MeterReadingTitle => ObleroSettingsScreen.MeterReadingTitle;
    public string ModbusTitle => ObleroSettingsScreen.ModbusTitle;
    public string InitStringTitle => ObleroSettingsScreen.InitStringTitle;
    public string SettingsCardNote => ObleroSettingsScreen.CardNote(IsV2);
    public string InitBytesNote => ObleroSettingsScreen.InitBytesNote;
    /// <summary>
    /// The V2 and Gen3 cards take different IEC address forms; the note follows IsV2.
    /// </summary>
    public string IecNote => IsV2
        ? "Digits only, 0..4294967295. Empty clears; the written value is read back."
        : "Up to 10 digits is a numeric address; letters or longer is a text address (16 characters). Empty clears; the written value is read back.";
    public string MonitoringNote => "Uptime counts from the last restart; the device also restarts itself once a day. "
        + (IsV2 ? "The init string is shown in hex; this device does not accept writing it." : "The init string is shown in hex; write it on the Settings page.");

    [RelayCommand]
    void WriteInitString()
    {
        if (identity is null) { Fault = "Read the device first."; return; }
        if (identity.IsV2) { Fault = "This device does not accept writing the init string."; return; }
        if (!ObleroInitString.TryParse(InitStringWanted, out var init))
        {
            Fault = "Init string: exactly 4 bytes in hex, for example 01 02 03 04";
            return;
        }
        var back = 0U;
        var done = false;
        StopAutoRefresh();
        // back and done are captured by the work lambda; the after step updates the screen only
        // when the write and read back both finished.
        Busy("write init string", () => { back = Device().WriteInitString(init); done = true; }, () =>
        {
            if (!done) return;
            InitStringDeviceText = ObleroInitString.Format(back);
            log.Info("init string 0xAA <- " + ObleroInitString.Format(init) + ", read back " + ObleroInitString.Format(back));
        });
    }

    /// <summary>
    /// A new ObleroDevice is built on every call, aimed at the current UnitId. It throws when no link
    /// is open.
    /// </summary>
    ObleroDevice Device()
    {
        // The link itself is kept as LinkKey next to the connection's shared generation cache.
        var link = connection.Link ?? throw new InvalidOperationException("Not connected");
        return new ObleroDevice(connection.CreateModbusMaster(log), ModbusUnit.ToByte(UnitId))
            { GenerationCache = connection.ObleroGenerations, LinkKey = link };
    }

    /// <summary>
    /// Returns the screen to its unread state on link loss: identity, rows, tables, counters,
    /// health, monitoring, register values and the OBIS card state are all cleared, auto refresh is
    /// stopped, and the summary is recomputed so HasChanges falls to false.
    /// </summary>
    void Reset()
    {
        identity = null;
        listenCaps = null;
        HasIdentity = false;
        IsV2 = false;
        IdentityText = "Not read yet.";
        IdentityDetail = ""; LockText = "";
        WriteResult = "";
        InitStringDeviceText = "-";
        foreach (var row in P1Rows) { row.DeviceValue = ""; row.Ours = ""; }
        MeterProtocolRow.DeviceValue = "";
        MeterProtocolRow.Ours = "";
        StopAutoRefresh();
        IecRows.Clear();
        Diagnostics.Clear();
        ForgetDiagnosticsBaseline();
        Health.Clear();
        ForgetHealth();
        Monitoring.Clear();
        RegisterValues.Clear();
        RegisterValuesText = "Not read yet.";
        RegisterValuesNote = "";
        ClearRegisterValuesExtras();
        lastDiagnostics = null;
        HasMeterProtocol = false;
        ForgetObisCard();
        UpdateWriteSummary();
    }

    /// <summary>
    /// Starts a device job and returns whether it started. It refuses when a job is already running
    /// or another user holds the line, without touching Fault. A started job claims the line, runs
    /// work through DeviceWork.Run, reports any exception in Fault and the log, releases the line,
    /// then clears IsBusy before running after. Callers check their own completed flag or a null
    /// result in after, so a failed job leaves the screen as it was.
    /// </summary>
    bool Busy(string what, Action work, Action after)
    {
        if (IsBusy) return false;
        if (connection.LineBusyFor(this)) return false;
        IsBusy = true;
        Fault = "";
        LineJob.Run(
            () => connection.ClaimLine(this), () => connection.ReleaseLine(this),
            DeviceWork.Run, work, ex =>
            {
                Fault = what + ": " + ex.Message;
                log.Error(what + ": " + ex.Message);
            }, () =>
            {
                // IsBusy is cleared before after runs, so an after step can chain a new job such
                // as ReadAll or ReadObisStatus.
                IsBusy = false;
                after?.Invoke();
            });
        return true;
    }

    /// <summary>
    /// Replays the tab logic for the current tab, so an empty tab is read when the screen is shown
    /// again.
    /// </summary>
    public void ScreenShown() => OnSelectedTabChanged(SelectedTab);

    [RelayCommand]
    void ReadAll()
    {
        ObleroIdentity? id = null;
        ObleroP1Settings? p1 = null;
        ObleroMonitoring? monitoring = null;
        var texts = new List<string>();
        var numerics = new List<uint>();
        ObleroDiagnostics? full = null;
        int? protocol = null;
        var completed = false;
        Busy("read", () =>
        {
            var device = Device();
            id = device.ReadIdentity();
            p1 = device.ReadP1(id.Caps);
            monitoring = device.ReadIecAddresses(id, p1.MeterCount, texts, numerics);
            if (!id.IsV2) full = device.CompleteDiagnostics(id.Diagnostics);
            protocol = device.ReadMeterProtocol(id.Caps);
            completed = true;
        }, () =>
        {
            if (!completed) return;
            identity = id;
            codesTableTried = false;
            HasIdentity = true;
            // Setting IsV2 runs OnIsV2Changed, which switches every row's generation before the
            // values below are filled in.
            IsV2 = id!.IsV2;            RaiseObisCan();            IdentityText = "running " + id.Running + " · original " + id.Original;
            if (id.IsV2)
            {
                log.Info("OBLERO v2.x identity: " + ObleroV2.SilentProbeText + " (no diagnostics block, no write lock)");
                IdentityDetail = "OBLERO v2.x · uptime " + ObleroMonitoring.UptimeText(monitoring!.UptimeSeconds)
                                                  + " · IEC reads OK " + monitoring.IecReadsOk;
                LockText = ObleroSettingsScreen.LockBarText(v2: true, lockOn: false);
                FillMonitoring(monitoring);
            }
            else
            {
                log.Info("OBLERO BL_CAPS 0x" + id.Diagnostics.BlCaps.ToString("X4", CultureInfo.InvariantCulture));
                IdentityDetail = "CAPS " + id.Caps
                                  + " · BUILD_ID " + id.BuildId.ToString(CultureInfo.InvariantCulture)
                                  + (id.Diagnostics.HasAbStaging ? " · A/B staging" : " · legacy bootloader")
                                  + " · reset " + ObleroDiagnostics.ResetCauseText(id.Diagnostics.ResetCause)
                                  + " · uptime " + id.Diagnostics.UptimeMinutes + " min"
                                  + " · OBIS " + ObleroDiagnostics.ObisSourceText(id.Diagnostics.ObisSource)
                                  + " " + id.Diagnostics.ObisRows + " rows";
                LockText = ObleroSettingsScreen.LockBarText(v2: false, lockOn: !id.Diagnostics.WriteLockOff);
                if (!id.Diagnostics.WriteLockOff)
                    log.Info("OBLERO write lock on: " + id.Diagnostics.WriteWindowSecondsLeft + " s window, "
                        + id.Diagnostics.WriteRefusals + " refusals");
            }
            // A Gen3 identity whose OBIS source and row count look like listening shows the header
            // note before the table itself is read.
            obisListenHint = !id.IsV2 && ObisScreen.IdentityLooksLikeListen(
                id.Diagnostics.ObisSource, id.Diagnostics.ObisRows);
            OnPropertyChanged(nameof(HeaderListenNote));
            foreach (var row in P1Rows)
            {
                // Registers the card did not return show "n/a" and are skipped by the summary,
                // discard and write code.
                if (!p1!.HasRegister(row.Register)) { row.DeviceValue = "n/a"; row.Ours = ""; continue; }
                var value = p1[row.Register];
                // On Gen3 a raw 255 is shown as empty: the value 255 gives DeviceValue "0 (0xFF)"
                // and Ours "0". V2 cards show 255 as it is.
                var empty255 = !id.IsV2 && value == 255;
                row.DeviceValue = empty255 ? "0 (0xFF)" : value.ToString(CultureInfo.InvariantCulture);
                row.Ours = (empty255 ? 0 : value).ToString(CultureInfo.InvariantCulture);
            }
            IecRows.Clear();
            // The previous meter is kept when it still exists. For example with meter index 2
            // selected, a card reporting three meters keeps 2, and one reporting a single meter
            // falls back to 0.
            var keep = SelectedMeter;
            Meters.Clear(); MeterChoices.Clear();
            for (var i = 0; i < texts.Count; i++)
            {
                IecRows.Add(new IecRowViewModel(i)
                {
                    Current = ObleroIecAddress.Display(texts[i], numerics[i]),
                    Wanted = ObleroIecAddress.Display(texts[i], numerics[i])
                });
                Meters.Add(i + 1);
                MeterChoices.Add(new MeterChoiceViewModel(i));
            }
            SelectedMeter = keep >= 0 && keep < Meters.Count ? keep : 0;
            // Raised again because the generated setter stays silent when the value does not
            // change, and the view must still follow the rebuilt meter list.
            OnPropertyChanged(nameof(SelectedMeter));
            MarkMeterChoice();
            if (id.IsV2) Diagnostics.Clear();
            else FillDiagnostics(full!);
            // HasMeterProtocol must be set before the protocol row's values so the row's
            // availability is correct when the summary below is built.
            HasMeterProtocol = protocol is not null;
            MeterProtocolRow.DeviceValue = protocol?.ToString(CultureInfo.InvariantCulture) ?? "";
            MeterProtocolRow.Ours = MeterProtocolRow.DeviceValue;
            if (protocol is not null)
                log.Info("OBLERO meter protocol 0x9F = " + ObleroA3Text.MeterProtocolText(protocol.Value));
            UpdateWriteSummary();
        });
    }

    /// <summary>
    /// The rows that take part in the write bar: the ten P1 rows, plus the meter protocol row while
    /// it is available.
    /// </summary>
    IEnumerable<P1RowViewModel> BarRows()
    {
        foreach (var row in P1Rows) yield return row;
        if (MeterProtocolRow is not null && MeterProtocolRow.IsAvailable) yield return MeterProtocolRow;
    }

    /// <summary>
    /// Builds the pending write text. Rows not read yet, "n/a" rows and unchanged rows are skipped;
    /// a wanted value that is not a number is listed as text. The current value is the first word
    /// of the device value, so "0 (0xFF)" counts as 0, and an unparsable one is taken as 0.
    /// </summary>
    void UpdateWriteSummary()
    {
        var changes = new List<ObleroSettingChange>();
        var special = new List<string>();
        foreach (var row in BarRows())
        {
            if (row.DeviceValue.Length == 0 || row.DeviceValue == "n/a" || !row.IsChanged) continue;
            if (!int.TryParse(row.Ours, NumberStyles.Integer, CultureInfo.InvariantCulture, out var wanted))
            { special.Add(row.Name + " → \"" + row.Ours + "\""); continue; }
            if (!int.TryParse(row.DeviceValue.Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var current))
                current = 0;
            changes.Add(new ObleroSettingChange(row.Setting, current, wanted));
        }
        var text = ObleroSettingsScreen.WriteSummary(changes);
        // Example: one numeric change plus Ours "12a" on an address row gives the settings summary
        // followed by " · " and the row name with "12a" in quotes.
        if (special.Count > 0) text = (text.Length > 0 ? text + " · " : "") + string.Join(" · ", special);
        WriteSummary = text;
        OnPropertyChanged(nameof(HasChanges));
    }

    [RelayCommand]
    void DiscardChanges()
    {
        foreach (var row in BarRows())
        {
            if (row.DeviceValue.Length == 0 || row.DeviceValue == "n/a") continue;
            row.Ours = int.TryParse(row.DeviceValue.Split(' ')[0], out var value)
                ? value.ToString(CultureInfo.InvariantCulture) : "";
        }
    }

    [RelayCommand]
    void WriteP1()
    {
        if (identity is null) { Fault = "Read the device first."; return; }
        var v2 = identity.IsV2;
        var wanted = new Dictionary<ushort, int>();
        var meters = v2 ? 0 : identity.Diagnostics.ObisRows;
        foreach (var row in P1Rows)
        {
            if (!row.IsChanged || row.DeviceValue == "n/a") continue;
            if (!int.TryParse(row.Ours, out var value)) { Fault = row.Name + ": \"" + row.Ours + "\" is not a number"; return; }
            var check = v2
                ? ObleroV2.ValidateP1(row.Register, value)
                : ObleroP1Settings.Validate(row.Register, value, meters);
            if (check is not null) { Fault = row.Name + ": " + check; return; }
            wanted[row.Register] = value;
        }
        int? protocol = null;
        if (!v2 && MeterProtocolRow.IsAvailable && MeterProtocolRow.IsChanged && MeterProtocolRow.DeviceValue.Length > 0)
        {
            if (!int.TryParse(MeterProtocolRow.Ours, out var p))
            { Fault = MeterProtocolRow.Name + ": \"" + MeterProtocolRow.Ours + "\" is not a number"; return; }
            var check = ObleroSettingsScreen.ValidateMeterProtocol(p, identity.Caps);
            if (check is not null) { Fault = MeterProtocolRow.Name + ": " + check; return; }
            protocol = p;
        }
        if (wanted.Count == 0 && protocol is null) return;
        StopAutoRefresh();
        if (v2)
        {
            WriteP1OnV2(wanted);
            return;
        }
        ObleroP1WriteResult? result = null;
        var newUnit = -1;
        var completed = false;
        Busy("write", () =>
        {
            var device = Device();
            // The meter protocol is written only on Gen3, in the same group as the P1 registers.
            result = device.WriteP1Group(wanted, protocol);
            // The device's UnitId can differ after the group write; a positive new address is
            // adopted so the ReadAll that follows goes to the card's new address.
            newUnit = device.UnitId;
            completed = true;
        }, () =>
        {
            if (!completed) return;
            log.Info("P1: " + result!.Written + " written"
                + (result.LockWasOn ? " (key used" + (result.Retries > 0 ? ", " + result.Retries + " retry" : "") + ")" : ""));
            if (newUnit > 0 && newUnit != UnitId) UnitId = newUnit;
            ReadAll();
        });
    }

    // One register at a time, everything back from the device afterwards. The address is
    // written last, so no request aims at an address that does not exist yet.
    void WriteP1OnV2(Dictionary<ushort, int> wanted)
    {
        var order = new List<KeyValuePair<ushort, int>>();
        foreach (var entry in wanted) if (entry.Key != 0x80) order.Add(entry);
        if (wanted.ContainsKey(0x80))
            order.Add(new KeyValuePair<ushort, int>(0x80, wanted[0x80]));
        var written = 0;
        var newUnit = -1;
        string? refused = null;
        var completed = false;
        WriteResult = "";
        Busy("write", () =>
        {
            var device = Device();
            foreach (var entry in order)
            {
                // The new address is taken only after its write was answered, so a refused address
                // keeps the old UnitId.
                try { device.WriteP1V2(entry.Key, entry.Value); written++; if (entry.Key == 0x80) newUnit = entry.Value; }
                // A register the device does not answer ends the run.
                catch (ZTerminal.Modbus.ModbusNoReplyException)
                {
                    refused = RowName(entry.Key) + " ← " + entry.Value.ToString();
                    log.Info("P1 (OBLERO v2.x): no reply to 0x" + entry.Key.ToString("X2", CultureInfo.InvariantCulture) + " ← " + entry.Value.ToString());
                    break;
                }
            }
            completed = true;
        }, () =>
        {
            if (!completed) return;
            log.Info("P1 (OBLERO v2.x): " + written + " written" + (refused is not null ? ", no reply to " + refused : ""));
            WriteResult = refused is null
                ? written + " written and read back"
                : written + " written · " + refused + " was not kept - the values shown are read back from the device";
            if (newUnit > 0) UnitId = newUnit;
            ReadAll();
        });
    }

    [RelayCommand]
    void WriteIec(IecRowViewModel? row)
    {
        if (row is null) return;
        if (identity is null) { Fault = "Read the device first."; return; }
        string? shown = null;
        var v2 = identity.IsV2;
        StopAutoRefresh();
        Busy("IEC address", () => { shown = v2
            ? ObleroIecAddress.Display("", Device().WriteIecAddressV2(row.Meter, row.Wanted))
            : Device().WriteIecAddress(row.Meter, row.Wanted, identity.Caps); },
            () =>
            {
                if (shown is null) return;
                row.Current = shown;
                row.Wanted = shown;
            });
    }

    [RelayCommand]
    void Discover()
    {
        var found = -1;
        Busy("discover", () => found = ObleroDevice.Discover(Device().Master), () =>
        {
            if (found >= 0)
            {
                DiscoverText = "unit id found: " + found;
                UnitId = found;
            }
        });
    }

    /// <summary>
    /// Whether the found list is shown depends on its size and on whether it came from the
    /// overview.
    /// </summary>
    public bool HasFoundList => SurveyScreen.ShowUseList(FoundAddresses.Count, foundFromOverview);

    /// <summary>
    /// Copies the overview's "OBLERO RTU" rows into the found list.
    /// </summary>
    public void UseFromOverview(IList<SurveyRow> rows)
    {
        var unitRows = SurveyScreen.UseItems(rows, "OBLERO RTU");
        // Ignored during a search, or when the overview has no "OBLERO RTU" rows.
        if (unitRows.Count == 0 || IsSearching) return;
        foundFromOverview = true;
        FoundAddresses.Clear();
        foreach (var item in unitRows) FoundAddresses.Add(item);
        OnPropertyChanged(nameof(HasFoundList));
        SearchProgress = "From Search all addresses on Overview.";
    }

    [RelayCommand]
    void SearchAddresses()
    {
        // Checked before the found list is cleared and IsSearching is set, because Busy refusing
        // afterwards would leave the screen marked as searching.
        if (IsBusy || connection.LineBusyFor(this)) return;
        if (connection.Link is null) { Fault = "search addresses: Not connected"; return; }
        var cts = new CancellationTokenSource();
        searchStop = cts;
        foundFromOverview = false;
        FoundAddresses.Clear();
        OnPropertyChanged(nameof(HasFoundList));
        IsSearching = true;
        SearchProgress = "Searching...";
        AddressSearchResult? result = null;
        var done = false;
        Busy("search addresses", () =>
        {
            result = ObleroDevice.SearchAddresses(connection.CreateModbusMaster(log), 1, 247,
                (number, total) => DeviceWork.Dispatch(() => SearchProgress =
                    number.ToString(CultureInfo.InvariantCulture) + " / " + total.ToString(CultureInfo.InvariantCulture)),
                cts.Token);
            done = true;
        }, () =>
        {
            // Cleared whether the search finished, was stopped or failed; results appear only when
            // the scan returned.
            IsSearching = false;
            searchStop = null;
            if (done) ShowSearchResult(result!);
        });
    }

    void ShowSearchResult(AddressSearchResult result)
    {
        foreach (var address in result.Found) FoundAddresses.Add(SurveyScreen.UseItem(address));
        OnPropertyChanged(nameof(HasFoundList));
        SearchProgress = AddressSearchText.Summary(result);
        // A single answering address is adopted at once; with several, the user picks one from the
        // list.
        if (result.Found.Count == 1) UnitId = result.Found[0];
    }

    [RelayCommand]
    void StopSearch() => searchStop?.Cancel();

    [RelayCommand]
    void UseFoundAddress(int address) => UnitId = address;

    void ForgetDiagnosticsBaseline()
    {
        diagnosticsBaseline.Forget();
        DiagnosticsBaselineNote = "";
    }

    /// <summary>
    /// Rebuilds the diagnostics groups from the read values, measured against the baseline kept for
    /// this unit and register set. Each counter's tooltip is its address 0xC0 plus its index, so
    /// index 3 shows "Address 0xC3".
    /// </summary>
    void FillDiagnostics(ObleroDiagnostics d)
    {
        Diagnostics.Clear();
        var registers = new List<ushort>(d.Values).ToArray();
        var groups = CounterScreen.Build(
            ObleroDiagnosticsCatalog.Items, registers,
            value => ObleroDiagnosticsText.ValueText(d, value), diagnosticsBaseline,
            CounterBaseline.Key(UnitId, registers, CounterBaseline.ObleroIdentity), DateTime.Now);
        groups = ObleroA3Text.WithCardRevision(groups, d);
        CounterRows.Fill(Diagnostics, groups, index => AddressTip(0xC0 + index));
        DiagnosticsBaselineNote = diagnosticsBaseline.Note;
        lastDiagnostics = d;
    }

    [RelayCommand]
    void ReadDiagnostics()
    {
        ObleroDiagnostics? d = null;
        // KnownCaps gives -1 when the identity is unknown or V2.
        Busy("diagnostics", () => d = Device().ReadDiagnostics(KnownCaps), () =>
        {
            if (d is not null) FillDiagnostics(d);
        });
    }

    [RelayCommand]
    void ClearDiagnostics()
    {
        ObleroDiagnostics? d = null;
        StopAutoRefresh();
        Busy("clear diagnostics", () =>
        {
            var device = Device();
            device.ClearDiagnostics();
            d = device.ReadDiagnostics(KnownCaps);
        }, () =>
        {
            ForgetDiagnosticsBaseline();
            if (d is not null) FillDiagnostics(d);
        });
    }

    /// <summary>
    /// Shows the 15 monitoring values with their rules and addresses, and takes the init string
    /// shown on the settings card from the same read.
    /// </summary>
    void FillMonitoring(ObleroMonitoring m)
    {
        Monitoring.Clear();
        InitStringDeviceText = ObleroInitString.Format(m.InitString);
        for (var i = 0; i < 15; i++)
        {
            // The counting rules sit under the value, the address on the tooltip.
            var note = ObleroMonitoring.Note(i);
            Monitoring.Add(new NamedValue(ObleroMonitoring.Names[i], m.Text(i), note,
                AddressTip(ObleroMonitoring.RegisterOf(i))));
        }
    }

    /// <summary>
    /// Example: 0x9F gives "Address 0x9F", 200 gives "Address 0xC8".
    /// </summary>
    static string AddressTip(int register) => "Address 0x" + register.ToString("X2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the row's own name when the register is one of the ten P1 rows, otherwise the registers
    /// table's name.
    /// </summary>
    string RowName(ushort register)
    {
        foreach (var row in P1Rows) if (row.Register == register) return row.Name;
        return ObleroRegisters.P1Name(register);
    }

    [RelayCommand]
    void ReadMonitoring()
    {
        ObleroMonitoring? m = null;
        Busy("monitoring", () => m = Device().ReadMonitoring(), () =>
        {
            if (m is not null) FillMonitoring(m);
        });
    }

    public IRelayCommand ReadRegisterValuesCommand => readRegisterValuesCommand
        ?? (readRegisterValuesCommand = new RelayCommand(() => ReadRegisterValues(ObleroValuesTrigger.ReadValuesButton)));

    void ReadRegisterValues(ObleroValuesTrigger trigger)
    {
        ObleroDataView? view = null;
        ObleroObisCardRead? card = null;
        var meter = SelectedMeter;
        var readTable = ObleroRegisterValuesScreen.ShouldReadCardTable(
            trigger, identity, deviceRows != null || cardHasDiscoveryTable, codesTableTried);
        var healthOk = healthMemory.OkFor(meter);
        if (!Busy("register values", () =>
        {
            // The card table is read before the values so ApplyObisCard can update deviceRows,
            // which the search codes below are built from.
            if (readTable) card = ObleroRegisterValuesScreen.TryReadCardTable(Device());
            view = Device().ReadDataView(meter, identity);
        }, () =>
        {
            if (card is not null)
            {
                codesTableTried = true;
                log.Info(ObleroRegisterValuesScreen.CardTableLogText(card));
                if (card.Error is null) ApplyObisCard(card);
            }
            var rows = deviceRows;
            // The auto refresh is told whether the read produced a view even when it did not, so a
            // failed round still moves the cycle on.
            autoRefresh.Read(DateTime.Now, view is not null);
            SyncAutoRefresh();
            if (view is null) return;
            var values = view.Raw;
            // When the OBIS table is known, each slot gets the code it stands for and a pair flag;
            // otherwise SearchForMissing invites reading the table.
            var search = ObleroRegisterValuesScreen.SearchCodes(rows, values.Length);
            var pairs = search is null ? null : ObisScreen.PairFlags(search);
            RegisterValues.Clear();
            for (var i = 0; i < values.Length; i++)
            {
                var raw = values[i];
                // Example: raw 0xFFFFFFFE gives "0xFFFFFFFE · signed -2", and raw 5 gives
                // "0x00000005" with no signed part.
                var note = "0x" + raw.ToString("X8", CultureInfo.InvariantCulture)
                    + ((raw & 0x80000000U) != 0 ? " · signed " + ((int)raw).ToString(CultureInfo.InvariantCulture) : "");
                var row = new RegisterValueRow(ObleroRegisterValuesScreen.SlotText(i),
                    raw.ToString(CultureInfo.InvariantCulture), view.ScaledText(i), view.FoundText(i), note);
                row.Tip = ObleroRegisterValuesScreen.SlotTip(meter, i);
                if (search is not null) { row.SearchFor = search[i]; row.IsPair = pairs![i]; }
                RegisterValues.Add(row);
            }
            RegisterValuesText = view.HeaderText;
            RegisterValuesTip = ObleroRegisterValuesScreen.HeaderTip(view);
            RegisterValuesNote = view.Note;
            // The per-meter note is withheld while the card's table is still pending.
            RegisterRowsNote = view.TablePending ? "" : ObleroRegisterValuesScreen.ValuesPerMeterNote(values.Length, identity is not null && identity.IsV2);
            SearchForMissing = search is null && values.Length > 0;
            NoGoodRoundText = ObleroRegisterValuesScreen.NoGoodRoundText(view, healthOk, autoRefresh.Seconds) ?? "";
            NoGoodRoundMaskNote = ObleroRegisterValuesScreen.NoGoodRoundFromMaskOnly(view, healthOk)
                ? ObleroRegisterValuesScreen.MaskOnlyNote : "";
            if (view.ScaledError is not null) log.Info("scaled values not read: " + view.ScaledError);
            if (view.MaskError is not null) log.Info("row mask not read: " + view.MaskError);
        }))
        {
            // A read that did not start leaves the cycle where it was.
            autoRefresh.NotStarted();
        }
    }

    [ObservableProperty]
    string registerValuesTip = "";

    [ObservableProperty]
    string registerRowsNote = "";

    [ObservableProperty]
    string noGoodRoundText = "";

    [ObservableProperty]
    string noGoodRoundMaskNote = "";

    [ObservableProperty]
    string healthVerdict = "";

    /// <summary>
    /// Remembers health readings for comparison; Stamp and Take pair one read with the memory's
    /// state when it began.
    /// </summary>
    readonly ObleroHealthMemory healthMemory = new();

    void ForgetHealth()
    {
        healthMemory.Forget();
        HealthVerdict = "";
    }

    [RelayCommand]
    void ReadHealth()
    {
        ObleroHealthView? view = null;
        var meter = SelectedMeter; // the light belongs to the meter whose numbers these are
        // Captured before the job and given to Take with the result, so the verdict can be tied to
        // the memory's state when the read began.
        var stamp = healthMemory.Stamp;
        Busy("health", () => view = Device().ReadHealthView(meter, lastDiagnostics), () =>
        {
            if (view is null) return;
            var h = view.Health;
            lastDiagnostics = view.Diagnostics;
            Health.Clear();
            Health.Add(new NamedValue("MTR_OK", h.Ok.ToString(CultureInfo.InvariantCulture), "successful reads"));
            Health.Add(new NamedValue("MTR_FAIL", h.Fail.ToString(CultureInfo.InvariantCulture), "failed reads"));
            Health.Add(new NamedValue("MTR_CONSEC", h.Consecutive.ToString(CultureInfo.InvariantCulture), "consecutive failures"));
            Health.Add(new NamedValue("MTR_AGE_S", h.HasNeverRead ? "never" : h.AgeSeconds + " s", "since last good read"));
            Health.Add(new NamedValue("MTR_LOST", h.Lost.ToString(CultureInfo.InvariantCulture), "lost events"));
            Health.Add(new NamedValue("MTR_MODE", h.Mode.ToString(CultureInfo.InvariantCulture), h.ModeText));
            Health.Add(new NamedValue("MTR_IEC_MODE", h.IecMode.ToString(CultureInfo.InvariantCulture), "IEC mode " + h.IecModeText));
            if (view.Health.HasErrorBreakdown)
            {
                Health.Add(new NamedValue(ObleroA3Text.CheckErrors, h.CheckErrors.ToString(CultureInfo.InvariantCulture), ObleroA3Text.CheckErrorsNote));
                Health.Add(new NamedValue(ObleroA3Text.ParityErrors, h.ParityErrors.ToString(CultureInfo.InvariantCulture), ObleroA3Text.ParityErrorsNote));
                Health.Add(new NamedValue(ObleroA3Text.DroppedLines, h.DroppedLines.ToString(CultureInfo.InvariantCulture), ObleroA3Text.DroppedLinesNote));
            }
            if (view.HasRowsFound)
            {
                Health.Add(new NamedValue(ObleroA3Text.RowsFound, view.RowsFoundText, ObleroA3Text.RowsFoundNote));
            }
            HealthVerdict = healthMemory.Take(h, stamp);
        });
    }

    public ObservableCollection<ObisEditRowViewModel> ObisEditRows { get; }
    public ObservableCollection<DiscoveredCodeViewModel> DiscoveredCodes { get; }
    public IList<string> ObisListNames { get; }
    public string ObisCardIntro => "The list shows the card's table. Change it here, or start a new list in step 2.";
    public bool ObisTwoColumns => ObisScreen.TwoColumns(ObisWindowWidth);
    /// <summary>
    /// Counts the rows of the selected ready-made list; a list that fails to load is logged and
    /// shown as 0 rows.
    /// </summary>
    public string ObisListNote
    {
        get
        {
            var rows = 0;
            try { if (!String.IsNullOrEmpty(SelectedObisList)) rows = ObleroObisCatalog.Load(SelectedObisList).Count; }
            catch (Exception ex) { log.Info("ready-made list " + SelectedObisList + ": " + ex.Message); }
            return ObisScreen.ReadyListNote(ObisListNames.Count, rows);
        }
    }

    /// <summary>
    /// Three radio-button views of ObisSourceIndex: setting one to true selects it, and setting
    /// false is ignored.
    /// </summary>
    public bool ObisSourceReady { get => ObisSourceIndex == 0; set { if (value) ObisSourceIndex = 0; } }
    public bool ObisSourceListen { get => ObisSourceIndex == 1; set { if (value) ObisSourceIndex = 1; } }
    public bool ObisSourceCsv { get => ObisSourceIndex == 2; set { if (value) ObisSourceIndex = 2; } }
    // The source is for choosing now, not while a choice is still waiting for an answer.
    public bool CanChangeObisSource => !IsListening && !IsConfirmingListen;
    public string ObisSourceReadyText => ObisScreen.SourceNames[0];
    public string ObisSourceListenText => ObisScreen.SourceNames[1];
    public string ObisSourceCsvText => ObisScreen.SourceNames[2];
    public string ObisSourceNote => "Each choice replaces the list in step 1. If you changed the list, you are asked first.";

    [ObservableProperty]
    string selectedObisList = "";

    [ObservableProperty]
    int obisEditSelected = -1;

    [ObservableProperty]
    bool isConfirmingListen;

    [ObservableProperty]
    bool isListening;

    [ObservableProperty]
    bool hasListenResult;

    [ObservableProperty]
    double listenPercent;

    [ObservableProperty]
    double obisWindowWidth = 1280;

    [ObservableProperty]
    string obisFileText = "No file chosen";

    // What reading the card's table said about the list.
    [ObservableProperty]
    string obisStatusText = "Not read yet.";

    [ObservableProperty]
    string listenProgressText = "";

    [ObservableProperty]
    string listenStoppedText = "";

    [ObservableProperty]
    string listenDropText = "";

    [ObservableProperty]
    string obisResultText = "";

    [ObservableProperty]
    string obisBackupText = "";

    // 0 = a starting point, 1 = listen to the meter, 2 = a CSV file.
    [ObservableProperty]
    int obisSourceIndex;

    // The list last taken over: what counts as unchanged.
    List<string>? obisBaseRows;
    /// <summary>
    /// A list waiting for the replace question's answer, with its name; ReplaceObisList applies it
    /// and KeepObisList drops it.
    /// </summary>
    IList<string>? pendingObisRows;
    string? pendingObisName;
    /// <summary>
    /// Name given to a saved or loaded table; OfferObisList and ApplyObisList replace it with the
    /// name of the list taken over.
    /// </summary>
    string obisListName = "OBIS_TABLE";

    [ObservableProperty]
    bool isAskingReplace;

    [ObservableProperty]
    string replaceQuestionText = "";
    /// <summary>
    /// Time of the last card table read, shown next to the table.
    /// </summary>
    DateTime? obisReadAt;
    /// <summary>
    /// Caps read by a listen run, used for listening when no identity has been read.
    /// </summary>
    int? listenCaps;

    public string ObisEmptyText => "No rows yet. Start from a list, listen to the meter or add a row.";

    public string ObisPairNote => "Pair: the same code twice in a row, so one value is split in two.";
    public string ObisLoadAboutNote => "Loading 64 rows takes about 10 s and ends with a read back. The card clears its values; they fill in at each meter's next good read.";
    public string ListenIntro => "Listen to the meter and pick the codes you want from what it sends.";
    public string ListenSaveFirstNote => "First, save the card's current table to a CSV file, so you can restore it later.";
    public string ListeningWarning => "While listening, the card does not read the meter. Its data stays empty until you load a new list.";
    public string ListeningTitle => ObisScreen.ListeningTitle;
    public string HeaderListenNote => ObisScreen.HeaderListenNote(cardHasDiscoveryTable, obisListenHint, ShowGen3Tabs, IsListening) ?? "";
    public string ListenOrderNote => "Codes appear in the order the meter sends them.";
    public bool ShowGoToObis => SelectedTab != ObisTab;
    public string ListenTitle => "Find the codes your meter sends";
    public string ObisListIntro => "Pick a ready-made list for your meter type.";
    public string ListenUnsupportedNote => "This card cannot listen to the meter. Update its firmware to use this.";
    public bool HasObisRows => ObisEditRows.Count > 0;
    public bool HasObisPair { get { foreach (var r in ObisEditRows) if (r.IsPair) return true; return false; } }
    public bool HasDiscoveredCodes => DiscoveredCodes.Count > 0;
    public bool ShowListenStart => !IsConfirmingListen && !IsListening && !HasListenResult;
    public bool ShowListenResult => HasListenResult && !IsListening;
    public string ListenConfirmText => ObisScreen.ConfirmText(backupSavedToFile);
    /// <summary>
    /// Identity Caps when read, else those learnt while listening, else null.
    /// </summary>
    int? IdentityCaps => identity is not null ? identity.Caps : listenCaps;
    public bool CanListenNow => CanUse && ObisScreen.CanListen(IdentityCaps);
    public bool ListenUnsupported => !ObisScreen.CanListen(IdentityCaps);

    /// <summary>
    /// Meter count taken from register 0x85's device value; null when that row is missing.
    /// </summary>
    int? ObisMeters
    {
        get
        {
            foreach (var row in P1Rows)
                if (row.Register == 0x85) return ObisScreen.MeterCountOf(row.DeviceValue);
            return null;
        }
    }

    /// <summary>
    /// A fresh copy of the edit list's codes in row order.
    /// </summary>
    List<string> ObisCodes()
    {
        var codes = new List<string>();
        foreach (var row in ObisEditRows) codes.Add(row.Code);
        return codes;
    }

    public string ObisCountText => ObisScreen.CountText(ObisEditRows.Count, ObisMeters);
    public string ObisSingleRowNote => ObisScreen.SingleRowOffNote(deviceRows != null, deviceEeprom) ?? "";

    public bool CanLoadObis => CanUse && ObisScreen.CanLoad(ObisCodes(), ObisMeters);
    public bool CanSaveObisCsv => EditedTableOrNull() is not null;
    public bool CanMoveObisUp => ObisEditSelected > 0;
    public bool CanMoveObisDown => ObisEditSelected >= 0 && ObisEditSelected < ObisEditRows.Count - 1;
    public bool CanDeleteObisRow => ObisEditSelected >= 0 && ObisEditSelected < ObisEditRows.Count;

    /// <summary>
    /// Counts only codes that are both selected and selectable.
    /// </summary>
    public int SelectedCodeCount
    {
        get
        {
            var count = 0;
            foreach (var code in DiscoveredCodes) if (code.IsSelected && code.IsSelectable) count++;
            return count;
        }
    }
    public string CodesFoundText => ObisScreen.CodesFoundText(DiscoveredCodes.Count);
    public string SelectedCodesText => ObisScreen.SelectedText(SelectedCodeCount, ObisLimit);
    public string UseSelectedText => ObisScreen.UseSelectedText(SelectedCodeCount);
    public bool CanUseSelected => !IsListening && ObisScreen.CanUseSelected(SelectedCodeCount, ObisLimit);

    public string AfterListenNote => ObisScreen.AfterListenNote(cardHasDiscoveryTable, obisBackup) ?? "";
    public string ListeningLeftNote => "The card is not reading the meter - it was left in listening mode.";
    public bool CanRestoreObis => ObisScreen.CanRestore(cardHasDiscoveryTable, obisBackup);

    public string ObisBlockText => ObisScreen.BlockText(ObisCodes()) ?? "";
    public string ObisLoadHint => ObisScreen.LoadHint(ObisCodes(), ObisMeters) ?? "";
    public string ObisReadAtText => obisReadAt is null ? "" : ObisScreen.ReadAtText(obisReadAt.Value);
    public string ObisCardDiffText => cardHasDiscoveryTable ? "" : ObisScreen.CardDiffText(deviceRows, ObisCodes()) ?? "";
    public string ObisLoadPathText => ObisScreen.SingleRowLoadText(deviceRows, deviceEeprom, ObisCodes()) ?? "";
    public string ObisKeptRowsText => cardHasDiscoveryTable && ObisEditRows.Count > 0
        ? ObisScreen.KeptRowsText(ObisEditRows.Count) : "";
    public string ObisLimitText => ObisScreen.LimitText(ObisEditRows.Count, ObisMeters) ?? "";
    public bool ObisOverLimit => ObisScreen.IsOverLimit(ObisEditRows.Count, ObisMeters);

    /// <summary>
    /// Row limit for the meter count; selection and use-selected checks compare against it.
    /// </summary>
    int ObisLimit => ObisScreen.MaxRows(ObisMeters);
    public bool SelectionOver => ObisScreen.IsSelectionOver(SelectedCodeCount, ObisLimit);
    public string UseBlockedText => ObisScreen.UseBlockedText(SelectedCodeCount, ObisLimit) ?? "";
    // Offers only what the button would use.
    public string SelectAllText
    {
        get
        {
            var selectable = 0;
            foreach (var code in DiscoveredCodes) if (code.IsSelectable) selectable++;
            return ObisScreen.SelectAllLabel(selectable, ObisLimit);
        }
    }

    [RelayCommand]
    void GoToObisTable() => SelectedTab = ObisTab;

    void RaiseListenState()
    {
        OnPropertyChanged(nameof(ShowListenStart));
        OnPropertyChanged(nameof(ShowListenResult));
        OnPropertyChanged(nameof(CanUseSelected));
        OnPropertyChanged(nameof(CanChangeObisSource));
        OnPropertyChanged(nameof(HeaderListenNote));
    }

    /// <summary>
    /// Raised when the line, busy state or identity caps change, since these flags read CanUse and
    /// the caps.
    /// </summary>
    void RaiseObisCan()
    {
        OnPropertyChanged(nameof(CanLoadObis));
        OnPropertyChanged(nameof(CanListenNow));
        OnPropertyChanged(nameof(ListenUnsupported));
    }

    /// <summary>
    /// Raised after any change to what is known about the card's table, backup or listening state.
    /// </summary>
    void RaiseObisCard()
    {
        OnPropertyChanged(nameof(ObisSingleRowNote));
        OnPropertyChanged(nameof(AfterListenNote));
        OnPropertyChanged(nameof(HeaderListenNote));
        OnPropertyChanged(nameof(CanRestoreObis));
        OnPropertyChanged(nameof(ListenConfirmText));
        OnPropertyChanged(nameof(ObisReadAtText));
        RaiseObisLists();
    }

    /// <summary>
    /// Offers a new list for the edit table. A list equal to the current one only becomes the new
    /// base. A current list with edits made since the last base triggers the replace question and
    /// waits. Otherwise, and when the edit list is empty, the list replaces the rows at once.
    /// </summary>
    void OfferObisList(IList<string> rows, string? name)
    {
        var current = ObisCodes();
        if (ObisScreen.ChangeCount(rows, current) == 0)
        {
            obisBaseRows = new List<string>(rows);
            if (name is not null) obisListName = name;
            RaiseObisLists();
            return;
        }
        // Edits are measured against obisBaseRows, the last list taken over, not against the card.
        var liveChange = ObisScreen.ChangeCount(obisBaseRows, current);
        if (current.Count > 0 && liveChange > 0)
        {
            pendingObisRows = new List<string>(rows);
            pendingObisName = name;
            ReplaceQuestionText = ObisScreen.ReplaceQuestion(liveChange);
            IsAskingReplace = true;
            return;
        }
        ApplyObisList(rows, name);
    }

    /// <summary>
    /// Takes the list over as the new unchanged base and rebuilds the rows with nothing selected.
    /// </summary>
    void ApplyObisList(IList<string> rows, string? name)
    {
        if (name is not null) obisListName = name;
        obisBaseRows = new List<string>(rows);
        SetObisRows(rows, -1);
    }

    [RelayCommand]
    void ReplaceObisList()
    {
        IsAskingReplace = false;
        if (pendingObisRows is not null) ApplyObisList(pendingObisRows, pendingObisName);
        pendingObisRows = null;
    }

    [RelayCommand]
    void KeepObisList()
    {
        IsAskingReplace = false;
        pendingObisRows = null;
    }

    void RaiseObisLists()
    {
        OnPropertyChanged(nameof(ObisCardDiffText));
        OnPropertyChanged(nameof(ObisKeptRowsText));
        OnPropertyChanged(nameof(ObisLoadPathText));
        OnPropertyChanged(nameof(ObisOverLimit));
        OnPropertyChanged(nameof(ObisLimitText));
    }

    /// <summary>
    /// Drops everything known about the card's table, backup and listening state; used on link loss
    /// and on address changes when not listening.
    /// </summary>
    void ForgetObisCard()
    {
        deviceRows = null;
        deviceEeprom = null;
        codesTableTried = false;
        obisBackup = null;
        cardHasDiscoveryTable = false;
        obisListenHint = false;
        backupSavedToFile = false;
        obisReadAt = null;
        ObisBackupText = "";
        ObisStatusText = "Not read yet.";
        RaiseObisCard();
    }
    /// <summary>
    /// Rebuilds the edit rows from codes, moving the change handler from the old rows to the new
    /// ones so removed rows no longer trigger updates. The selection handler is called directly
    /// because the generated setter skips it when the index does not change.
    /// </summary>
    void SetObisRows(IList<string> codes, int select)
    {
        foreach (var row in ObisEditRows) row.PropertyChanged -= OnObisRowChanged;
        ObisEditRows.Clear();
        for (var i = 0; i < codes.Count; i++)
        {
            var row = new ObisEditRowViewModel(i, codes[i]);
            row.PropertyChanged += OnObisRowChanged;
            ObisEditRows.Add(row);
        }
        ObisEditSelected = select;
        OnObisEditSelectedChanged(select);
        UpdateObisList();
    }

    void OnObisRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(ObisEditRowViewModel.Code)) UpdateObisList(); }

    /// <summary>
    /// Recomputes each row's pair flag and same-code note and raises every count, hint and enable
    /// flag built on the codes.
    /// </summary>
    void UpdateObisList()
    {
        if (ObisEditRows is null) return; // before the constructor has run
        var codes = ObisCodes();
        var pairs = ObisScreen.PairFlags(codes);
        var notes = ObisScreen.SameCodeNotes(codes);
        for (var i = 0; i < ObisEditRows.Count; i++)
        {
            ObisEditRows[i].IsPair = pairs[i];
            ObisEditRows[i].SameCodeNote = notes[i];
        }
        RaiseObisLists();
        OnSelectionChanged();
        OnPropertyChanged(nameof(HasObisRows));
        OnPropertyChanged(nameof(HasObisPair));
        OnPropertyChanged(nameof(ObisCountText));
        OnPropertyChanged(nameof(ObisBlockText));
        OnPropertyChanged(nameof(ObisLoadHint));
        OnPropertyChanged(nameof(CanLoadObis));
        OnPropertyChanged(nameof(CanSaveObisCsv));
        OnPropertyChanged(nameof(CanMoveObisDown));
        OnPropertyChanged(nameof(CanDeleteObisRow));
    }

    // What saving, loading and commissioning are allowed to work on: only a table the block accepts.
    ObleroObisTable? EditedTableOrNull()
    {
        if (ObisEditRows is null || ObisEditRows.Count == 0 || ObisScreen.BlockText(ObisCodes()) is not null
            || ObisEditRows.Count > 64) return null;
        return new ObleroObisTable(obisListName, ObisCodes());
    }

    [RelayCommand]
    void AddObisRow()
    {
        var codes = ObisCodes();
        var select = ObisScreen.AddRow(codes, ObisEditSelected);
        SetObisRows(codes, select);
    }

    [RelayCommand]
    void DeleteObisRow()
    {
        var codes = ObisCodes();
        var select = ObisScreen.DeleteRow(codes, ObisEditSelected);
        SetObisRows(codes, select);
    }

    [RelayCommand]
    void MoveObisRowUp()
    {
        var codes = ObisCodes();
        var select = ObisScreen.MoveUp(codes, ObisEditSelected);
        SetObisRows(codes, select);
    }

    [RelayCommand]
    void MoveObisRowDown()
    {
        var codes = ObisCodes();
        var select = ObisScreen.MoveDown(codes, ObisEditSelected);
        SetObisRows(codes, select);
    }

    [RelayCommand]
    void UseObisList()
    {
        if (String.IsNullOrEmpty(SelectedObisList)) return;
        var table = ObleroObisCatalog.Load(SelectedObisList);
        OfferObisList(table.Rows, table.Name);
        log.Info("OBIS list " + table.Name + " (" + table.Count + " rows) offered for the editing list");
    }

    [RelayCommand]
    void ChooseObisCsv()
    {
        var dialog = new OpenFileDialog { Filter = "OBIS tables (*.csv)|*.csv|All files (*.*)|*.*" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var table = ObleroObisTable.Load(dialog.FileName);
            OfferObisList(table.Rows, table.Name);
            ObisFileText = Path.GetFileName(dialog.FileName);
            Fault = "";
        }
        catch (Exception ex) { ObisFileText = "CSV refused: " + ex.Message; }
    }

    [RelayCommand]
    void SaveObisCsv()
    {
        var table = EditedTableOrNull();
        if (table is null) return;
        var dialog = new SaveFileDialog { Filter = "OBIS tables (*.csv)|*.csv", FileName = table.Name + ".csv" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, table.ToCsv("saved from ZTerminal"));
            ObisFileText = Path.GetFileName(dialog.FileName);
            log.Info("OBIS list saved to " + dialog.FileName);
        }
        catch (Exception ex) { Fault = "Could not save: " + ex.Message; }
    }

    // Reads the card's table and shows the codes - the card only changes when Load is pressed.
    [RelayCommand]
    void ReadObisStatus()
    {
        ObleroObisCardRead? card = null;
        Busy("OBIS status", () => card = Device().ReadObisCard(), () =>
        {
            if (card is null) return;
            ApplyObisCard(card);
        });
    }

    /// <summary>
    /// Stores what the card said about its table. A table that is just "9.9.9" marks listening and
    /// is not offered for editing; a real table is offered under the name OBIS_TABLE, so local
    /// edits trigger the replace question.
    /// </summary>
    void ApplyObisCard(ObleroObisCardRead card)
    {
        var diagnostics = card.Diagnostics;
        var status = card.Status;
        var rows = card.Rows;
        codesTableTried = true;
        ObisStatusText = ObisScreen.DeviceStatusText(diagnostics.ObisSource, status);
        log.Info("OBIS status: source " + ObleroDiagnostics.ObisSourceText(diagnostics.ObisSource) + " " + status);
        deviceEeprom = status.EepromActive;
        deviceRows = rows;
        cardHasDiscoveryTable = rows is { Count: 1 } && rows[0] == "9.9.9";
        obisListenHint = false;
        obisReadAt = DateTime.Now;
        if (rows is not null && !cardHasDiscoveryTable)
        {
            OfferObisList(rows, "OBIS_TABLE");
        }
        RaiseObisCard();
    }

    [RelayCommand]
    void LoadObis()
    {
        var table = EditedTableOrNull();
        if (table is null)
        {
            Fault = ObisScreen.LoadHint(ObisCodes(), ObisMeters) ?? "Add rows to the list first.";
            return;
        }
        ObleroObisLoadResult? result = null;
        var known = deviceRows;
        lastDiagnostics = null;
        ForgetHealth();
        StopAutoRefresh();
        codesTableTried = false;
        Busy("OBIS load", () => result = Device().WriteObisTable(table, known,
            (done, total) => DeviceWork.Dispatch(() =>
                ObisResultText = "Writing row " + done + " of " + total + "...")), () =>
        {
            if (result is null) return;
            ObisResultText = ObisScreen.LoadResultText(result);
            log.Info("OBIS load: " + result.PathText + " " + result.PlanReason + " · verified " + result.Verified
                + " · " + result.StatusAfter + (result.Mismatches.Count > 0 ? " · " + String.Join("; ", First(result.Mismatches, 4)) : ""));
            // Only a verified write is taken as the card's table; otherwise the table is unknown
            // until the status read that follows.
            deviceRows = result.Verified ? new List<string>(table.Rows) : null;
            if (result.Verified)
            {
                cardHasDiscoveryTable = false;
                obisListenHint = false;
            }
            RaiseObisCard();
            // The card is read again straight away so its status and table replace the assumptions
            // made above.
            ReadObisStatus();
        });
    }

    [RelayCommand]
    void StartListening()
    {
        if (!CanListenNow) return;
        // A card that already has the listening table (9.9.9) needs no confirmation.
        if (cardHasDiscoveryTable) { ConfirmStartListening(); return; }
        OnPropertyChanged(nameof(ListenConfirmText));
        IsConfirmingListen = true;
    }

    [RelayCommand]
    void CancelListening() => IsConfirmingListen = false;

    [RelayCommand]
    void ListenAgain() => StartListening();

    [RelayCommand]
    void ConfirmStartListening()
    {
        IsConfirmingListen = false;
        if (IsBusy || !CanListenNow) return;
        var known = ObisScreen.NeedsFreshBackup(cardHasDiscoveryTable, obisBackup) ? null : obisBackup;
        var caps = IdentityCaps;
        var cts = new CancellationTokenSource();
        listenStop = cts;
        DiscoveredCodes.Clear();
        OnDiscoveredChanged();
        HasListenResult = false;
        ListenStoppedText = "";
        ListenDropText = "";
        listenStarted = DateTime.Now;
        IsListening = true;
        ShowListenProgress();
        listenTimer.Start();
        // The line is marked as listening for the whole flow.
        connection.SetLineListening(true);
        lastDiagnostics = null;
        ForgetHealth();
        StopAutoRefresh();
        ObisDiscoveryRun? run = null;
        var completed = false;
        if (!Busy("OBIS listen", () =>
        {
            run = ObisScreen.RunDiscovery(Device(), caps, known,
                new ObleroTraceListenOptions(),
                backup => DeviceWork.Dispatch(() =>
                {
                    // The backup arrives first, while the flow is still running.
                    obisBackup = backup;
                    deviceRows = backup.Table is not null ? backup.Table.Rows : null;
                    RaiseObisCard();
                }),
                () => DeviceWork.Dispatch(() =>
                {
                    // The flow has written the listening table to the card.
                    cardHasDiscoveryTable = true;
                    // After the listening table is written the old table is no longer on the card,
                    // so deviceRows is cleared.
                    deviceRows = null;
                    RaiseObisCard();
                }),
                code => DeviceWork.Dispatch(() => AddDiscovered(code)), cts.Token);
            completed = true;
        }, () =>
        {
            if (!completed) { EndListening(null); return; }
            EndListening(run);
        }))
        {
            // Nothing ran: the callback above never fires, so the listening state that was
            // set up for the run has to be taken down here.
            listenTimer.Stop();
            listenStop = null;
            connection.SetLineListening(false);
            IsListening = false;
            RaiseListenState();
        }
    }

    [RelayCommand]
    void StopListening() { listenStop?.Cancel(); }

    void EndListening(ObisDiscoveryRun? run)
    {
        listenTimer.Stop();
        listenStop = null;
        connection.SetLineListening(false);
        var elapsed = DateTime.Now - listenStarted;
        IsListening = false;
        if (run is not null && run.CapsRead.HasValue) listenCaps = run.CapsRead;
        if (run is not null && run.ListenUnsupported) RaiseObisCan();
        if (run is not null && run.ListenUnsupported)
            log.Info("OBIS listen: the card cannot listen (CAPS " + (run.CapsRead ?? -1).ToString(CultureInfo.InvariantCulture) + "), its table was not touched");
        // A run that wrote the listening table leaves the card with the single row "9.9.9".
        if (run is not null && run.DiscoveryTableWritten) deviceRows = new List<string> { "9.9.9" };
        // A run without a result shows no result panel; a failed job shows the error text; a run
        // with a result shows why it stopped and any trace drop.
        if (run is not null && run.Result is null)
        {
            HasListenResult = false;
        }
        else
        {
            HasListenResult = true;
            ListenStoppedText = run is null ? "Listening stopped because of an error." : ObisScreen.StoppedText(elapsed, run.Result!.StopReason);
            ListenDropText = run is not null ? ObisScreen.DropText(run.Result!.TraceDrop) ?? "" : "";
            if (run is not null) log.Info("OBIS listen: " + run.Result!.Codes.Entries.Count + " codes, " + run.Result.Telegrams
                + " telegrams, " + run.Result.Rearms + " re-arms, dropped " + run.Result.TraceDrop);
        }
        RaiseObisCard();
        RaiseListenState();
    }
    /// <summary>
    /// Example: 30 s into a listen with a 120 s maximum shows 25 %, and anything past the maximum
    /// stays at 100.
    /// </summary>
    void ShowListenProgress()
    {
        var elapsed = DateTime.Now - listenStarted;
        var max = ObleroTraceListenOptions.DefaultMaxDuration;
        ListenProgressText = ObisScreen.ListenProgress(elapsed, max);
        ListenPercent = Math.Min(100.0, 100.0 * elapsed.TotalSeconds / max.TotalSeconds);
    }

    /// <summary>
    /// Numbers each code from 1 in arrival order. The lambdas read IsListening and the current
    /// selection count when called, so a row's choice follows later changes.
    /// </summary>
    void AddDiscovered(ObleroDiscoveredCode code)
    {
        var row = new DiscoveredCodeViewModel(DiscoveredCodes.Count + 1, code, false,
            () => IsListening,
            () => ObisScreen.CanChooseMore(SelectedCodeCount, ObisLimit));
        row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DiscoveredCodeViewModel.IsSelected)) OnSelectionChanged(); };
        DiscoveredCodes.Add(row);
        OnDiscoveredChanged();
    }

    void OnDiscoveredChanged()
    {
        OnPropertyChanged(nameof(HasDiscoveredCodes));
        OnPropertyChanged(nameof(CodesFoundText));
        OnSelectionChanged();
    }

    void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCodesText));
        OnPropertyChanged(nameof(UseSelectedText));
        OnPropertyChanged(nameof(CanUseSelected));
        OnPropertyChanged(nameof(SelectionOver));
        OnPropertyChanged(nameof(UseBlockedText));
        OnPropertyChanged(nameof(SelectAllText));
        // The null check covers calls that arrive before the constructor has assigned
        // DiscoveredCodes.
        if (DiscoveredCodes is null) return; // before the constructor has run
        foreach (var code in DiscoveredCodes) code.RefreshChoice();
    }

    List<ObleroDiscoveredCode> DiscoveredSources()
    {
        var list = new List<ObleroDiscoveredCode>();
        foreach (var code in DiscoveredCodes) list.Add(code.Source);
        return list;
    }

    [RelayCommand]
    void SelectAllCodes()
    {
        var selected = ObisScreen.SelectAll(DiscoveredSources(), ObisLimit);
        for (var i = 0; i < DiscoveredCodes.Count; i++)
            DiscoveredCodes[i].IsSelected = selected[i];
    }

    [RelayCommand]
    void ClearCodes()
    {
        foreach (var code in DiscoveredCodes) code.IsSelected = false;
    }

    [RelayCommand]
    void UseSelectedCodes()
    {
        var mask = new List<bool>();
        foreach (var code in DiscoveredCodes) mask.Add(code.IsSelected);
        var rows = ObisScreen.SelectedCodes(DiscoveredSources(), mask);
        if (rows.Count == 0 || !CanUseSelected) return;
        OfferObisList(rows, "OBIS_FROM_METER");
    }

    [RelayCommand]
    void SaveObisBackup()
    {
        var known = ObisScreen.NeedsFreshBackup(cardHasDiscoveryTable, obisBackup) ? null : obisBackup;
        ObleroObisBackup? backup = null;
        var completed = false;
        Busy("OBIS backup", () => { backup = known ?? Device().ReadObisBackup(); completed = true; }, () =>
        {
            if (!completed) return;
            obisBackup = backup;
            RaiseObisCard();
            if (backup!.IsBuiltIn) { ObisBackupText = "The card uses its built-in table, so there is nothing to save."; return; }
            var dialog = new SaveFileDialog
            {
                Filter = "OBIS tables (*.csv)|*.csv",
                FileName = "OBIS_BACKUP_unit" + UnitId.ToString(CultureInfo.InvariantCulture) + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv"
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                File.WriteAllText(dialog.FileName, backup.ToCsv());
                backupSavedToFile = true;
                ObisBackupText = ObisScreen.BackupSavedText(Path.GetFileName(dialog.FileName));
                log.Info("OBIS backup saved to " + dialog.FileName);
                RaiseObisCard();
            }
            catch (Exception ex) { Fault = "Could not save: " + ex.Message; }
        });
    }

    [RelayCommand]
    void RestoreObisBackup()
    {
        if (!CanRestoreObis) return;
        var table = obisBackup!.Table!;
        var known = deviceRows;
        ObleroObisLoadResult? result = null;
        lastDiagnostics = null;
        ForgetHealth();
        StopAutoRefresh();
        codesTableTried = false;
        Busy("OBIS restore", () => result = Device().WriteObisTable(table, known, null), () =>
        {
            if (result is null) return;
            ObisResultText = ObisScreen.RestoreResultText(result);
            log.Info("OBIS restore: " + result.PathText + " · verified " + result.Verified + " · " + result.StatusAfter);
            deviceRows = result.Verified ? new List<string>(table.Rows) : null;
            if (result.Verified)
            {
                cardHasDiscoveryTable = false;
                obisListenHint = false;
            }
            RaiseObisCard();
            ReadObisStatus();
        });
    }

    [RelayCommand]
    void RunCommissioning()
    {
        var plan = new ObleroCommissioningPlan();
        StopAutoRefresh();
        lastDiagnostics = null;
        ForgetHealth();
        foreach (var row in P1Rows)
            if (row.IsChanged && row.DeviceValue != "n/a" && int.TryParse(row.Ours, out var value))
                plan.P1[row.Register] = value;
        foreach (var row in IecRows)
            if (!string.Equals(row.Wanted ?? "", row.Current ?? "", StringComparison.Ordinal))
                plan.IecAddresses[row.Meter] = row.Wanted;
        plan.ObisTable = EditedTableOrNull();
        plan.HealthWaitSeconds = HealthWaitSeconds;
        ObleroReport? report = null;
        Busy("commissioning", () =>
        {
            var flow = new ObleroConfigFlow(Device(), log, seconds =>
            {
                for (var left = seconds; left > 0; left--)
                {
                    var remaining = left;
                    DeviceWork.Dispatch(() => ReportText = "waiting " + remaining + " s for the second health sample…");
                    Thread.Sleep(1000);
                }
                return true;
            });
            report = flow.Run(plan);
        }, () =>
        {
            if (report is null) return;
            lastReport = report;
            ReportText = report.ToText();
            OnPropertyChanged(nameof(HasReport));
            ReadAll();
        });
    }

    [RelayCommand]
    void SaveReport(string? format)
    {
        if (lastReport is null) return;
        var json = format == "json";
        var dialog = new SaveFileDialog
        {
            Filter = json ? "JSON (*.json)|*.json" : "Text (*.txt)|*.txt",
            FileName = "oblero-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                       + (json ? ".json" : ".txt")
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, json ? lastReport.ToJson() : lastReport.ToText());
            log.Info("report saved to " + dialog.FileName);
        }
        catch (Exception ex) { Fault = "Could not save: " + ex.Message; }
    }

    /// <summary>
    /// Example: five mismatches with n = 4 give the first four; fewer than n give all of them.
    /// </summary>
    static List<string> First(IList<string> items, int n)
    {
        var list = new List<string>();
        for (var i = 0; i < items.Count && i < n; i++) list.Add(items[i]);
        return list;
    }

    /// <summary>
    /// A new address makes the old counters, health and cached diagnostics meaningless. The card
    /// table state is kept while listening, since the listen flow still tracks the card it started
    /// on.
    /// </summary>
    partial void OnUnitIdChanged(int value)
    {
        ForgetDiagnosticsBaseline();
        lastDiagnostics = null;
        ForgetHealth();
        if (!IsListening) ForgetObisCard();
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUse));
        RaiseObisCan();
    }

    partial void OnSelectedMeterChanged(int value) => MarkMeterChoice();

    /// <summary>
    /// Switches every settings row to the V2 or Gen3 layout; the protocol row is offered only on
    /// Gen3. A V2 card has no tabs 1 to 4, so those tabs fall back to tab 0.
    /// </summary>
    partial void OnIsV2Changed(bool value)
    {
        var generation = value ? ObleroGeneration.V2 : ObleroGeneration.Gen3;
        foreach (var row in P1Rows) row.SetGeneration(generation);
        MeterProtocolRow.SetGeneration(generation);
        if (!value) MeterProtocolRow.IsAvailable = HasMeterProtocol;
        OnPropertyChanged(nameof(ShowGen3Tabs));
        OnPropertyChanged(nameof(HeaderListenNote));
        OnPropertyChanged(nameof(SettingsCardNote));
        OnPropertyChanged(nameof(IecNote));
        OnPropertyChanged(nameof(MonitoringNote));
        if (value && SelectedTab >= 1 && SelectedTab <= 4) SelectedTab = 0;
    }

    partial void OnHasMeterProtocolChanged(bool value) => MeterProtocolRow.IsAvailable = value && !IsV2;

    /// <summary>
    /// Each tab reads itself once when it is empty and the line is free: settings, diagnostics,
    /// health, monitoring and register values; the OBIS tab is read only on request.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        autoRefresh.TabChanged(value == RegisterValuesTab);
        SyncAutoRefresh();
        OnPropertyChanged(nameof(ShowGoToObis));
        switch (value)
        {
            case 0:
                TabAutoRead.Once(CanUse, P1Rows.Count > 0 && string.IsNullOrEmpty(P1Rows[0].DeviceValue),
                    () => ReadAllCommand.Execute(null));
                break;
            case 1:
                TabAutoRead.Once(CanUse, Diagnostics.Count == 0, () => ReadDiagnosticsCommand.Execute(null));
                break;
            case 2:
                TabAutoRead.Once(CanUse, Health.Count == 0, () => ReadHealthCommand.Execute(null));
                break;
            case 5:
                TabAutoRead.Once(CanUse, Monitoring.Count == 0, () => ReadMonitoringCommand.Execute(null));
                break;
            case RegisterValuesTab:
                TabAutoRead.Once(CanUse, RegisterValues.Count == 0, () => ReadRegisterValues(ObleroValuesTrigger.TabShown));
                break;
        }
    }

    /// <summary>
    /// Turning auto refresh on sets the period from register 129, starts the timer and reads right
    /// away. Returning when the value matches autoRefresh.Enabled stops the loop with
    /// SyncAutoRefresh, which sets this property itself.
    /// </summary>
    partial void OnAutoRefreshOnChanged(bool value)
    {
        if (value == autoRefresh.Enabled) return;
        if (value)
        {
            RefreshAutoInterval();
            autoRefresh.Enable(DateTime.Now);
            autoTimer.Start();
            AutoRefreshTick();
            return;
        }
        autoRefresh.Disable();
    }

    partial void OnSelectedObisListChanged(string value) => OnPropertyChanged(nameof(ObisListNote));

    partial void OnObisEditSelectedChanged(int value)
    {
        OnPropertyChanged(nameof(CanMoveObisUp));
        OnPropertyChanged(nameof(CanMoveObisDown));
        OnPropertyChanged(nameof(CanDeleteObisRow));
    }

    partial void OnObisWindowWidthChanged(double value) => OnPropertyChanged(nameof(ObisTwoColumns));

    partial void OnIsConfirmingListenChanged(bool value) => RaiseListenState();

    partial void OnIsListeningChanged(bool value)
    {
        RaiseListenState();
        foreach (var code in DiscoveredCodes) code.RefreshChoice();
    }

    partial void OnHasListenResultChanged(bool value) => RaiseListenState();

    partial void OnObisSourceIndexChanged(int value)
    {
        OnPropertyChanged(nameof(ObisSourceReady));
        OnPropertyChanged(nameof(ObisSourceListen));
        OnPropertyChanged(nameof(ObisSourceCsv));
    }
}
