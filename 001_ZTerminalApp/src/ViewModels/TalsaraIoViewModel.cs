/*
 * Backs a WPF screen that reads and writes a Talsara I/O unit over Modbus. It covers live digital
 * and analog channels, power-up values or pulse counters, output safety values, v3 device settings
 * and diagnostic counters, and a unit-id search. The selected Variant decides which collections,
 * rows and tabs apply, and changing it rebuilds rows and clears values already read. Each device
 * call goes through Busy with a work lambda and a completion lambda; the work sets a local tamam
 * flag as its last step, and most completions apply results only when it is set. Edits are
 * compared with the last read values to build pending-change lists, and writes run inside a write
 * group and are then read back. A 250 ms DispatcherTimer drives four AutoRefreshViewModel
 * instances, each gated on page visibility, the selected tab, the link state and whether the line
 * is in use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZTerminal.Talsara;
using ZTerminal.Modbus;

namespace ZTerminal.App.ViewModels;

public partial class TalsaraIoViewModel : TalsaraScreenViewModel
{
    /// <summary>
    /// SelectedTab holds one of these values, and AutoTick, TabShown, OnVariantChanged and
    /// FillV3Diagnostics compare against them to decide which reads and auto refreshes apply.
    /// </summary>
    private const int TabIo = 1;
    private const int TabOutputSettings = 2;
    private const int TabDeviceSettings = 3;
    private const int TabDiagnostics = 4;

    /// <summary>
    /// Changing this runs OnVariantChanged, which rebuilds channel and power-up rows and clears
    /// every value read for the previous variant.
    /// </summary>
    [ObservableProperty]
    private TalsaraVariant variant = TalsaraVariant.DigitalOut;
    [ObservableProperty]
    private string ioNote = "";
    [ObservableProperty]
    private TalsaraAnalogInputType analogInputType = TalsaraAnalogInputType.Current0To20mA;
    [ObservableProperty]
    private string probeNote = "";
    [ObservableProperty]
    private string diagnosticsText = "";
    [ObservableProperty]
    private string discoverText = "";
    [ObservableProperty]
    private bool isSearching;
    [ObservableProperty]
    private string searchProgress = "";
    /// <summary>
    /// Filled either by SearchAddresses or by UseFromOverview; HasFoundList depends on its count,
    /// so each change is followed by a manual OnPropertyChanged for HasFoundList.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<FoundUnit> FoundAddresses { get; } =
        new System.Collections.ObjectModel.ObservableCollection<FoundUnit>();
    /// <summary>
    /// Non-null only while a search started by SearchAddresses is running; StopSearch cancels
    /// through it and the search's completion clears it.
    /// </summary>
    private System.Threading.CancellationTokenSource? searchStop;
    [ObservableProperty]
    private string analogAnswer = "";
    [ObservableProperty]
    private string debounceText = "";
    /// <summary>
    /// -1 means no entry is selected; FillDeviceSettings stores -1 when the device reports a code
    /// beyond the name list.
    /// </summary>
    [ObservableProperty]
    private int filterIndex = -1;
    [ObservableProperty]
    private string wireThresholdText = "";
    [ObservableProperty]
    private int baudIndex = -1;
    [ObservableProperty]
    private int framingIndex = -1;
    [ObservableProperty]
    private int broadcastModeIndex = -1;
    [ObservableProperty]
    private string dailyRestartText = "";
    [ObservableProperty]
    private bool writeLockOn;
    [ObservableProperty]
    private string deviceSettingsStatus = "";
    [ObservableProperty]
    private string baudCard = "";
    [ObservableProperty]
    private string framingCard = "";
    [ObservableProperty]
    private string broadcastCard = "";
    [ObservableProperty]
    private string dailyRestartCard = "";
    [ObservableProperty]
    private bool? writeLockCard;
    [ObservableProperty]
    private string debounceCard = "";
    [ObservableProperty]
    private string filterCard = "";
    [ObservableProperty]
    private string wireThresholdCard = "";
    public System.Collections.ObjectModel.ObservableCollection<string> DevicePendingItems { get; } =
        new System.Collections.ObjectModel.ObservableCollection<string>();
    /// <summary>
    /// Starts with a count of zero, so the view shows the empty summary before anything has been
    /// compared.
    /// </summary>
    [ObservableProperty]
    private string devicePendingSummary = PendingChanges.Summary(0);
    /// <summary>
    /// The v3 settings as last read from the device; they are the baseline for the pending list and
    /// for the write plan, and stay null until read or when the firmware has no v3 settings.
    /// </summary>
    private TalsaraV3Settings? deviceSettings;
    [ObservableProperty]
    private bool hasDeviceChanges;
    [ObservableProperty]
    private string deviceLockText = "";
    /// <summary>
    /// True while FillDeviceSettings sets the editors, so each On...Changed hook's call to
    /// UpdateDevicePending returns at once and the list is rebuilt a single time at the end.
    /// </summary>
    private bool fillingDevice;
    [ObservableProperty]
    private bool hasV3Diagnostics;
    [ObservableProperty]
    private string v3DiagnosticsNote = "";
    public System.Collections.ObjectModel.ObservableCollection<CounterGroupViewModel> V3Diagnostics { get; } =
        new System.Collections.ObjectModel.ObservableCollection<CounterGroupViewModel>();
    /// <summary>
    /// Kept across diagnostic reads so counters can be shown against earlier values; it is
    /// forgotten when UnitId changes, when the link drops and after the device counters are
    /// cleared.
    /// </summary>
    private readonly CounterBaseline v3Baseline = new CounterBaseline();
    [ObservableProperty]
    private string v3BaselineNote = "";
    public System.Collections.ObjectModel.ObservableCollection<SafeValueRowViewModel> SafeValues { get; } =
        new System.Collections.ObjectModel.ObservableCollection<SafeValueRowViewModel>();
    /// <summary>
    /// Safe values as last read; null until ReadOutputV3 or a v3 write read them back, and it
    /// serves as the read side of the output compare and as the source for DiscardOutputSettings.
    /// </summary>
    private ushort[]? safeRead;
    [ObservableProperty]
    private string watchdogText = "";
    [ObservableProperty]
    private string safeStateText = "";
    [ObservableProperty]
    private string outputSafetyStatus = "";
    /// <summary>
    /// Non-null once v3 settings were read for the output tab; OutputRead and OutputWanted add the
    /// watchdog only then, and WriteOutputSettings uses it to decide whether to read the v3 parts
    /// back.
    /// </summary>
    private TalsaraV3Settings? outputV3Settings;
    [ObservableProperty]
    private bool? startFromPowerUpCard;
    [ObservableProperty]
    private bool startTickedForYou;
    /// <summary>
    /// Tracks the start-from-power-up box so the code can tell a tick it set itself (AutoTicked)
    /// from one the user set.
    /// </summary>
    private readonly TalsaraPowerUpAutoTick powerUpTick = new TalsaraPowerUpAutoTick();
    /// <summary>
    /// True while code assigns OutputOnRepowerOn, so the PropertyChanged handler does not report
    /// that assignment to powerUpTick as a user choice.
    /// </summary>
    private bool settingBox;
    public System.Collections.ObjectModel.ObservableCollection<string> OutputPendingItems { get; } =
        new System.Collections.ObjectModel.ObservableCollection<string>();
    [ObservableProperty]
    private string outputPendingSummary = PendingChanges.Summary(0);
    [ObservableProperty]
    private bool hasOutputChanges;
    [ObservableProperty]
    private string outputLockText = "";
    [ObservableProperty]
    private int selectedTab = TabIo;
    /// <summary>
    /// Assigned in the constructor through NewAuto; the null! initializer only covers the time
    /// before that.
    /// </summary>
    public AutoRefreshViewModel AutoDigital { get; private set; } = null!;
    public AutoRefreshViewModel AutoCounters { get; private set; } = null!;
    public AutoRefreshViewModel AutoAnalog { get; private set; } = null!;
    public AutoRefreshViewModel AutoDiagnostics { get; private set; } = null!;
    /// <summary>
    /// Runs only while at least one of the four auto refreshes is on, as kept by SyncAutoTimer.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer autoTimer;
    public bool PageVisible { get; set; }
    /// <summary>
    /// True when FoundAddresses came from the Overview survey rather than a search here;
    /// HasFoundList passes it on to SurveyScreen.ShowUseList.
    /// </summary>
    private bool foundFromOverview;
    /// <summary>
    /// Set by SetVariantFromOverview so the variant change it makes does not start the I/O
    /// auto-read in OnVariantChanged.
    /// </summary>
    private bool suppressAutoRead;
    [ObservableProperty]
    private string analogChecksStatus = "";
    /// <summary>
    /// The checks from the last read; ApplyAnalogChecks compares against it to keep unwritten
    /// ticks, and WriteAnalogChecks builds its plan from it.
    /// </summary>
    private TalsaraAnalogChecks? analogChecks;

    public TalsaraIoViewModel(ConnectionViewModel connection, SessionLog log) : base(connection, log)
    {
        Variants = new[] { new TalsaraVariantChoice(TalsaraVariant.DigitalOut), new TalsaraVariantChoice(TalsaraVariant.DigitalIn),
                           new TalsaraVariantChoice(TalsaraVariant.AnalogIn), new TalsaraVariantChoice(TalsaraVariant.AnalogOut) };
        AnalogInputTypes = new[] { TalsaraAnalogInputType.Current0To20mA, TalsaraAnalogInputType.Voltage0To10V };
        // These collections must exist before NewAuto, RebuildChannels and SyncRepowerRows below,
        // which read and fill them.
        DigitalOutputs = new ObservableCollection<ChannelViewModel>();
        DigitalInputs = new ObservableCollection<ChannelViewModel>();
        AnalogChannels = new ObservableCollection<ChannelViewModel>();
        Repower = new ObservableCollection<PowerUpRowViewModel>();
        // Each NewAuto call hooks SyncAutoTimer to the refresher's IsOnChanged event;
        // SyncAutoTimer checks AutoDigital for null because it can be reached before these
        // assignments are done.
        AutoDigital = NewAuto(AutoReadDigital);
        AutoCounters = NewAuto(AutoReadCounters);
        AutoAnalog = NewAuto(AutoReadAnalog);
        AutoDiagnostics = NewAuto(AutoReadDiagnostics);
        // The timer only polls; each refresher gets the current time in Tick and was built with
        // TalsaraIoScreen.AutoRefreshInterval.
        autoTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        autoTimer.Tick += (_, __) => AutoTick();
        RebuildChannels();
        SyncRepowerRows();
        UpdateIoNote();
        // Counter values from another unit id would make the stored baseline meaningless, so it is
        // dropped when UnitId changes.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UnitId))
            {
                ForgetV3Baseline();
            }
        };
        // A dropped link drops the baseline too, so the next reading starts fresh.
        Connection.LinkStateChanged += (linked) => { if (!linked) { ForgetV3Baseline(); } };
        // A change to OutputOnRepowerOn made by the user (settingBox false) is reported to
        // powerUpTick, while assignments made by code are not; in both cases StartTickedForYou
        // mirrors AutoTicked and the output pending list is rebuilt, and SaveOnResetOn only needs
        // the rebuild.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OutputOnRepowerOn))
            {
                if (!settingBox) { powerUpTick.UserSetBox(); }
                StartTickedForYou = powerUpTick.AutoTicked;
                UpdateOutputPending();
            }
            else if (e.PropertyName == nameof(SaveOnResetOn))
            {
                UpdateOutputPending();
            }
        };
    }
    /// <summary>
    /// Creates a refresher that calls read when due, and subscribes it so the shared timer starts
    /// or stops as refreshers are switched on and off.
    /// </summary>
    private AutoRefreshViewModel NewAuto(Action read)
    {
        AutoRefreshViewModel a = new AutoRefreshViewModel(TalsaraIoScreen.AutoRefreshInterval, read);
        a.IsOnChanged += SyncAutoTimer;
        return a;
    }
    /// <summary>
    /// Starts the timer when any refresher is on and stops it when none is; the IsEnabled checks
    /// keep a running timer from being restarted.
    /// </summary>
    private void SyncAutoTimer()
    {
        bool wanted = AutoDigital != null && (AutoDigital.IsOn || AutoCounters.IsOn || AutoAnalog.IsOn || AutoDiagnostics.IsOn);
        if (wanted && !autoTimer.IsEnabled)
        {
            autoTimer.Start();
        }
        else if (!wanted && autoTimer.IsEnabled)
        {
            autoTimer.Stop();
        }
    }
    /// <summary>
    /// The link state is read once per tick and shared by all four steps. A refresher counts as
    /// visible only when the page is shown, its tab is selected and the variant has that data; for
    /// example DigitalIn on the I/O tab makes digital and counters visible while analog is not.
    /// </summary>
    private void AutoTick()
    {
        bool linked = Connection.IsLinked;
        Step(AutoDigital, PageVisible && SelectedTab == TabIo && HasDigital, linked);
        Step(AutoCounters, PageVisible && SelectedTab == TabIo && RepowerInIo, linked);
        Step(AutoAnalog, PageVisible && SelectedTab == TabIo && HasAnalog, linked);
        Step(AutoDiagnostics, PageVisible && SelectedTab == TabDiagnostics && HasV3Diagnostics, linked);
    }
    /// <summary>
    /// The line counts as busy when this view model is busy, the terminal is sending, an upload is
    /// running or the line is taken for another user; any text Tick returns goes to the log.
    /// </summary>
    private void Step(AutoRefreshViewModel a, bool visible, bool linked)
    {
        bool busy = IsBusy || Connection.IsTerminalSending || Connection.IsUploading || Connection.LineBusyFor(this);
        string text = a.Tick(DateTime.Now, visible, linked, busy);
        if (text.Length > 0) { Log.Info(text); }
    }
    /// <summary>
    /// Reports the end of an auto read to its refresher and logs any text it returns.
    /// </summary>
    private void AutoDone(AutoRefreshViewModel a, bool ok)
    {
        string text = a.Finished(ok);
        if (text.Length > 0) { Log.Info(text); }
    }
    /// <summary>
    /// Builds the completion for an auto read. ok is a Func so tamam is read only when the
    /// completion runs, after the work has set it; a value passed directly would always be false.
    /// </summary>
    private Action AutoAfter(AutoRefreshViewModel a, string what, Func<bool> ok, Action apply)
    {
        return () => AutoRefresh.FollowUp(ok(), apply,
            (tamam) => AutoDone(a, tamam),
            (ex) => Log.Error(what + ": " + ex.GetType().Name + ": " + ex.Message));
    }
    /// <summary>
    /// Variant is copied into v before Busy so the work reads the channels of the variant chosen
    /// when the refresh started, even if Variant changes meanwhile.
    /// </summary>
    private void AutoReadDigital()
    {
        bool[]? outs = null;
        bool[]? ins = null;
        TalsaraVariant v = Variant;
        bool tamam = false;
        bool ok = Busy("auto refresh digital", () =>
        {
            TalsaraDevice d = Device();
            if (v == TalsaraVariant.DigitalOut) { outs = d.ReadDigitalOutputs(TalsaraRegisters.ChannelCount(v)); }
            if (v == TalsaraVariant.DigitalIn) { ins = d.ReadDigitalInputs(TalsaraRegisters.ChannelCount(v)); }
            tamam = true;
        }, AutoAfter(AutoDigital, "auto refresh digital", () => tamam, () => ApplyDigital(outs, ins)));
        // A false result from Busy means the work never started, so the refresher is told it did
        // not run.
        if (!ok) { AutoDigital.NotStarted(); }
    }
    /// <summary>
    /// Reads the power-up or pulse-counter registers for the current variant and applies them
    /// through ApplyRepower on success.
    /// </summary>
    private void AutoReadCounters()
    {
        ushort[]? r = null;
        TalsaraVariant v = Variant;
        bool tamam = false;
        bool ok = Busy("auto refresh counters", () =>
        {
            r = Device().ReadRepowerRegisters(v);
            tamam = true;
        }, AutoAfter(AutoCounters, "auto refresh counters", () => tamam, () => ApplyRepower(r)));
        if (!ok) { AutoCounters.NotStarted(); }
    }
    /// <summary>
    /// Analog values and the checks are read in one go; the checks are applied with keepEditedBoxes
    /// true so an auto refresh leaves ticks the user has not yet written.
    /// </summary>
    private void AutoReadAnalog()
    {
        ushort[]? adc = null;
        TalsaraAnalogChecks? checks = null;
        TalsaraSettings? ayar = LastSettings;
        TalsaraVariant v = Variant;
        bool tamam = false;
        bool ok = Busy("auto refresh analog", () =>
        {
            TalsaraDevice d = Device();
            adc = d.ReadAnalog(TalsaraRegisters.ChannelCount(v));
            checks = d.ReadAnalogChecks(ayar, v);
            tamam = true;
        }, AutoAfter(AutoAnalog, "auto refresh analog", () => tamam, () => { ApplyAnalog(adc); ApplyAnalogChecks(checks, true); }));
        if (!ok) { AutoAnalog.NotStarted(); }
    }
    /// <summary>
    /// LastSettings is captured before the work so the read uses the settings known when it
    /// started.
    /// </summary>
    private void AutoReadDiagnostics()
    {
        TalsaraSettings? s = LastSettings;
        TalsaraDiagnostics? d = null;
        bool tamam = false;
        bool ok = Busy("auto refresh device counters", () =>
        {
            d = Device().ReadV3Diagnostics(s);
            tamam = true;
        }, AutoAfter(AutoDiagnostics, "auto refresh device counters", () => tamam, () => FillV3Diagnostics(d)));
        if (!ok) { AutoDiagnostics.NotStarted(); }
    }

    protected override bool ClaimsLine { get { return true; } }

    public ObservableCollection<ChannelViewModel> DigitalOutputs { get; private set; } = null!;
    public ObservableCollection<ChannelViewModel> DigitalInputs { get; private set; } = null!;
    public ObservableCollection<ChannelViewModel> AnalogChannels { get; private set; } = null!;
    public ObservableCollection<PowerUpRowViewModel> Repower { get; private set; } = null!;
    /// <summary>
    /// Old rows are unsubscribed first so discarded rows stop calling OnPowerUpRowChanged; the
    /// number of new rows comes from RepowerCountFor(Variant) and each row gets its zero-based
    /// index.
    /// </summary>
    private void SyncRepowerRows()
    {
        foreach (PowerUpRowViewModel old in Repower)
        {
            old.Changed -= OnPowerUpRowChanged;
        }
        Repower.Clear();
        int count = TalsaraRegisters.RepowerCountFor(Variant);
        for (int i = 0; i < count; i++)
        {
            PowerUpRowViewModel row = new PowerUpRowViewModel(i, Variant);
            row.Changed += OnPowerUpRowChanged;
            Repower.Add(row);
        }
    }
    /// <summary>
    /// The last address is 0x40 plus the row count minus one; for example, 8 rows give "0x40–0x47".
    /// </summary>
    private string RepowerRange
    {
        get
        {
            int low = 0x40;
            int high = low + TalsaraRegisters.RepowerCountFor(Variant) - 1;
            return "0x40–0x" + high.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
    public string RepowerTip { get { return "Addresses " + RepowerRange; } }

    public IList<TalsaraVariantChoice> Variants { get; private set; } = null!;
    public string VariantMacro { get { return TalsaraVariantNames.FirmwareMacro(Variant); } }
    public IList<TalsaraAnalogInputType> AnalogInputTypes { get; private set; } = null!;
    public bool HasDigitalOut { get { return Variant == TalsaraVariant.DigitalOut; } }
    public bool HasDigitalIn { get { return Variant == TalsaraVariant.DigitalIn; } }
    public bool HasAnalogIn { get { return Variant == TalsaraVariant.AnalogIn; } }
    public bool HasAnalogOut { get { return Variant == TalsaraVariant.AnalogOut; } }
    public bool HasAnalog { get { return HasAnalogIn || HasAnalogOut; } }
    public bool HasDigital { get { return HasDigitalOut || HasDigitalIn; } }
    /// <summary>
    /// True for every variant except AnalogIn; for DigitalIn the rows are pulse counters, for the
    /// output variants they are power-up values.
    /// </summary>
    public bool HasRepower
    {
        get { return Variant == TalsaraVariant.DigitalOut || Variant == TalsaraVariant.AnalogOut || Variant == TalsaraVariant.DigitalIn; }
    }
    public bool RepowerIsPulseCount { get { return Variant == TalsaraVariant.DigitalIn; } }
    /// <summary>
    /// Depends on HasV3Diagnostics as well as Variant, so OnHasV3DiagnosticsChanged raises it
    /// again.
    /// </summary>
    public string RepowerTitle
    {
        get
        {
            if (!RepowerIsPulseCount)
            {
                return "Power-up values";
            }
            return HasV3Diagnostics ? "Pulse counters (rising edges per input)"
                                    : "Pulse counters (rising edges per input; NOT debounced)";
        }
    }
    public string RepowerNote
    {
        get
        {
            if (Variant == TalsaraVariant.AnalogOut)
            {
                return "Each output starts at this value (0..1000). Writing here does not move the live output.";
            }
            if (RepowerIsPulseCount && HasV3Diagnostics)
            {
                return "A bouncing contact can add extra counts unless debounce is on (Device settings). A power cut sets the counters to zero.";
            }
            return RepowerIsPulseCount ? "Read only. A bouncing contact can add extra counts, and a power cut sets the counters to zero."
                                       : "After a power cut, each output starts from its value below. Writing here does not move the live output.";
        }
    }
    public string PowerUpColumn { get { return Variant == TalsaraVariant.AnalogOut ? "At power-up (0..1000)" : "At power-up"; } }
    /// <summary>
    /// found stays -1 when the work fails or nothing answers, and only a non-negative result
    /// updates DiscoverText and UnitId.
    /// </summary>
    [RelayCommand]
    private void Discover()
    {
        int found = -1;
        Busy("find unit id", () =>
        {
            found = TalsaraDevice.Discover(Device().Master);
        }, () =>
        {
            if (found >= 0)
            {
                DiscoverText = "unit id found: " + found;
                UnitId = found;
            }
        });
    }
    public bool HasFoundList { get { return SurveyScreen.ShowUseList(FoundAddresses.Count, foundFromOverview); } }
    /// <summary>
    /// Ignored when the survey rows give no items for this unit type or when a search is running,
    /// so the list of a running search is not mixed with survey results.
    /// </summary>
    public void UseFromOverview(System.Collections.Generic.IList<SurveyRow> rows)
    {
        System.Collections.Generic.IList<FoundUnit> items = SurveyScreen.UseItems(rows, "TALSARA IO");
        if (items.Count == 0 || IsSearching)
        {
            return;
        }
        foundFromOverview = true;
        FoundAddresses.Clear();
        foreach (FoundUnit item in items)
        {
            FoundAddresses.Add(item);
        }
        OnPropertyChanged(nameof(HasFoundList));
        SearchProgress = "From Search all addresses on Overview.";
    }
    /// <summary>
    /// Clears the list and runs TalsaraDevice.SearchAddresses over 1..247, the Modbus unicast
    /// address range, on a master from NewMaster(); the progress callback marshals each "n / total"
    /// update through DeviceWork.Dispatch before touching SearchProgress.
    /// </summary>
    [RelayCommand]
    private void SearchAddresses()
    {
        // A running operation means the search would not start, so the method returns before
        // creating the token source.
        if (IsBusy)
        {
            return;
        }
        // Kept in searchStop so StopSearch can cancel the running search through its token.
        CancellationTokenSource cts = new CancellationTokenSource();
        searchStop = cts;
        foundFromOverview = false;
        FoundAddresses.Clear();
        OnPropertyChanged(nameof(HasFoundList));
        IsSearching = true;
        SearchProgress = "Searching...";
        AddressSearchResult? done = null;
        bool ok = false;
        bool started = Busy("search addresses", () =>
        {
            done = TalsaraDevice.SearchAddresses(NewMaster(), 1, 247,
                delegate (int n, int total)
                {
                    ZTerminal.App.Services.DeviceWork.Dispatch(delegate ()
                    {
                        SearchProgress = n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / "
                                         + total.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    });
                }, cts.Token);
            ok = true;
        }, () =>
        {
            // The completion always ends the search state, but shows results only when the work
            // reached ok = true.
            IsSearching = false;
            searchStop = null;
            if (ok)
            {
                ShowSearchResult(done!);
            }
        });
        // A false result from Busy means the search did not run, so its state is reset here.
        if (!started)
        {
            IsSearching = false;
            searchStop = null;
            SearchProgress = "";
            cts.Dispose();
        }
    }
    /// <summary>
    /// Adds each address found to the list; when exactly one unit answered, it becomes the UnitId
    /// at once, while zero or several results leave UnitId unchanged.
    /// </summary>
    private void ShowSearchResult(AddressSearchResult r)
    {
        foreach (int found in r.Found)
        {
            FoundAddresses.Add(SurveyScreen.UseItem(found));
        }
        OnPropertyChanged(nameof(HasFoundList));
        SearchProgress = AddressSearchText.Summary(r);
        if (r.Found.Count == 1)
        {
            UnitId = r.Found[0];
        }
    }
    [RelayCommand]
    private void StopSearch()
    {
        // The field is read once into a local, so a completion clearing searchStop between the
        // null check and Cancel cannot cause a null dereference.
        CancellationTokenSource? cts = searchStop;
        if (cts != null)
        {
            cts.Cancel();
        }
    }
    [RelayCommand]
    private void UseFoundAddress(int address)
    {
        UnitId = address;
    }

    // Prefills from the Overview survey ("Open device").
    public void SetVariantFromOverview(TalsaraVariant variant)
    {
        // The finally block resets the flag even if a handler of the Variant change throws, so
        // later variant changes still auto-read.
        suppressAutoRead = true;
        try
        {
            Variant = variant;
        }
        finally
        {
            suppressAutoRead = false;
        }
    }

    /// <summary>
    /// Returns early when the row count already matches, so rows are replaced only when the channel
    /// count differs; only DigitalOutputs is checked because all three collections are always
    /// filled together to the same length.
    /// </summary>
    private void RebuildChannels()
    {
        int count = TalsaraRegisters.ChannelCount(Variant);
        if (DigitalOutputs.Count == count)
        {
            return;
        }
        DigitalOutputs.Clear();
        DigitalInputs.Clear();
        AnalogChannels.Clear();
        for (int i = 1; i <= count; i++)
        {
            DigitalOutputs.Add(new ChannelViewModel(i));
            DigitalInputs.Add(new ChannelViewModel(i));
            AnalogChannels.Add(new ChannelViewModel(i));
        }
    }
    /// <summary>
    /// Analog variants get fixed channel ranges; the digital variants show the count from
    /// TalsaraRegisters with a hint to check the variant and unit id.
    /// </summary>
    private void UpdateIoNote()
    {
        if (HasAnalog)
        {
            IoNote = HasAnalogIn ? "Channels 1..8." : "Channels 1..5.";
            return;
        }
        IoNote = "Channels 1.." + TalsaraRegisters.ChannelCount(Variant)
            + ". If nothing answers, check the variant and the unit id.";
    }

    /// <summary>
    /// Resets everything that belonged to the old variant: channel values, analog checks and the v3
    /// output state. It then raises the derived flags, leaves the Output tab if the new variant has
    /// none, rebuilds the power-up rows and both pending lists, and auto-reads I/O when the I/O tab
    /// is shown.
    /// </summary>
    partial void OnVariantChanged(TalsaraVariant value)
    {
        AnalogAnswer = "";
        RebuildChannels();
        foreach (ChannelViewModel c in DigitalOutputs)
        {
            c.ClearDigital();
        }
        foreach (ChannelViewModel c in DigitalInputs)
        {
            c.ClearDigital();
        }
        foreach (ChannelViewModel c in AnalogChannels)
        {
            c.Value = "";
            c.Scaled = "";
            c.Wanted = "";
            c.CheckOn = false;
            c.StatusText = "";
            c.StatusSeverity = default;
        }
        analogChecks = null;
        AnalogChecksStatus = "";
        OnPropertyChanged(nameof(HasAnalogChecks));
        ClearOutputV3();
        OnPropertyChanged(nameof(HasDigitalOut));
        OnPropertyChanged(nameof(HasDigitalIn));
        OnPropertyChanged(nameof(HasDigital));
        OnPropertyChanged(nameof(HasAnalogIn));
        OnPropertyChanged(nameof(HasAnalogOut));
        OnPropertyChanged(nameof(HasAnalog));
        OnPropertyChanged(nameof(HasRepower));
        OnPropertyChanged(nameof(HasOutputSettings));
        OnPropertyChanged(nameof(RepowerInIo));
        // DigitalIn and AnalogIn have no output settings, so staying on that tab would show
        // nothing; the view moves to the I/O tab instead.
        if (SelectedTab == TabOutputSettings && !HasOutputSettings)
        {
            SelectedTab = TabIo;
        }
        OnPropertyChanged(nameof(RepowerIsPulseCount));
        OnPropertyChanged(nameof(RepowerTitle));
        OnPropertyChanged(nameof(RepowerTip));
        OnPropertyChanged(nameof(RepowerNote));
        OnPropertyChanged(nameof(PowerUpColumn));
        SyncRepowerRows();
        UpdateOutputPending();
        UpdateDevicePending();
        UpdateIoNote();
        OnPropertyChanged(nameof(VariantMacro));
        // TabAutoRead.Once is given CanUse and IoIsEmpty, so the read is queued only when the rows
        // are empty; suppressAutoRead skips it for variants set from the Overview.
        if (SelectedTabIndex == TabIo && !suppressAutoRead)
        {
            TabAutoRead.Once(CanUse, IoIsEmpty, () => ReadIoCommand.Execute(null));
        }
    }
    /// <summary>
    /// Rescales from the raw value text kept in each channel, so no device read is needed; channels
    /// whose Value is empty or not a number are skipped, and only AnalogIn gets scaled text.
    /// </summary>
    partial void OnAnalogInputTypeChanged(TalsaraAnalogInputType value)
    {
        foreach (ChannelViewModel c in AnalogChannels)
        {
            ushort raw;
            if (ushort.TryParse(c.Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out raw))
            {
                c.Scaled = HasAnalogIn ? TalsaraAnalogScale.Format(raw, value) : "";
            }
        }
    }

    /// <summary>
    /// A null settings object is ignored. Otherwise powerUpTick is reloaded from the device's
    /// start-from-power-up flag, the auto-tick note is cleared, and the pending list is rebuilt
    /// against the new settings.
    /// </summary>
    protected override void AfterSettingsRead(TalsaraSettings? settings)
    {
        if (settings == null)
        {
            return;
        }
        powerUpTick.Load(Flag(settings.OutputSettingOnRepower));
        StartTickedForYou = false;
        StartFromPowerUpCard = Flag(settings.OutputSettingOnRepower);
        UpdateOutputPending();
        // A missing or blank upgrade record is shown as "not upgraded".
        string upgrade = settings.FirmwareUpgraded == null || settings.FirmwareUpgraded.IsBlank
            ? "not upgraded" : settings.FirmwareUpgraded!.ToString()!;
        DiagnosticsText = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "reads {0} · uptime {1} ({2} s) · firmware original {3} · upgraded {4}",
            settings.ReadCounter, settings.UptimeText, settings.UptimeSeconds, settings.FirmwareOriginal, upgrade);
        // v3 firmware triggers a diagnostics read; for older firmware FillV3Diagnostics(null)
        // clears the list and shows that v3 is needed.
        if (settings.IsV3Firmware)
        {
            ReadV3DiagnosticsCommand.Execute(null);
        }
        else
        {
            FillV3Diagnostics(null);
        }
    }

    protected override bool UsesWriteGroup { get { return true; } }

    public IList<string> BaudNames { get { return TalsaraV3Settings.BaudNames; } }
    public IList<string> FramingNames { get { return TalsaraV3Settings.FramingNames; } }
    public IList<string> BroadcastModeNames { get { return TalsaraV3Settings.BroadcastModeNames; } }
    public IList<string> FilterNames { get { return TalsaraV3Settings.FilterNames; } }
    public string FilterNote
    {
        get { return "Smooths the analog readings; a step shows about two thirds of its size after the selected time."; }
    }
    public string SpeedHelp { get { return "Serial speed; \"As built\" is the speed the firmware came with. Applies at the next power-up; reconnect at the new speed."; } }
    public string FramingHelp { get { return "Data bits, parity and stop bits. Applies at the next power-up."; } }
    public string BroadcastHelp { get { return "How the device answers a request sent to all units. Find unit id needs an answer."; } }
    public string DailyRestartHelp { get { return "The device restarts itself after this many hours; 0 = never (0..255)."; } }
    public string WriteLockHelp { get { return "On: other Modbus masters need the write key; ZTerminal sends it for you."; } }
    public string DebounceHelp { get { return "An input change counts only after it stays steady this long; 0 = off (0..255 ms)."; } }
    public string WireThresholdHelp { get
    {
        return "A ticked 4-20 mA input shows Wire break when its current is below this value (2.00 mA by default). The filter does not delay it.";
    } }
    /// <summary>
    /// Each tip passes the address of its setting to TalsaraIoScreen.AddressTip.
    /// </summary>
    public string SpeedTip { get { return TalsaraIoScreen.AddressTip(0x85); } }
    public string FramingTip { get { return TalsaraIoScreen.AddressTip(0x86); } }
    public string BroadcastTip { get { return TalsaraIoScreen.AddressTip(0x84); } }
    public string DailyRestartTip { get { return TalsaraIoScreen.AddressTip(0x8E); } }
    public string WriteLockTip { get { return TalsaraIoScreen.AddressTip(0x89); } }
    public string DebounceTip { get { return TalsaraIoScreen.AddressTip(0x8F); } }
    public string FilterTip { get { return TalsaraIoScreen.AddressTip(0x90); } }
    public string WireThresholdTip { get { return TalsaraIoScreen.AddressTip(0x91); } }

    /// <summary>
    /// With null settings the status reports that v3 is needed and the pending list is emptied.
    /// Otherwise the editors are filled under fillingDevice, any code beyond its name list becomes
    /// -1 (no selection), and the read-only cards show the values as read so they stay fixed while
    /// the editors change.
    /// </summary>
    private void FillDeviceSettings(TalsaraV3Settings? s, string status)
    {
        deviceSettings = s;
        if (s == null)
        {
            DeviceSettingsStatus = "Needs firmware v3.0.";
            UpdateDevicePending();
            return;
        }
        fillingDevice = true;
        try
        {
            BaudIndex = s.BaudCode < BaudNames.Count ? s.BaudCode : -1;
            FramingIndex = s.FramingCode < FramingNames.Count ? s.FramingCode : -1;
            BroadcastModeIndex = s.BroadcastMode < BroadcastModeNames.Count ? s.BroadcastMode : -1;
            DailyRestartText = s.DailyRestartHours.ToString(System.Globalization.CultureInfo.InvariantCulture);
            WriteLockOn = s.WriteLockEnabled != 0;
            DebounceText = s.Debounce.ToString(System.Globalization.CultureInfo.InvariantCulture);
            FilterIndex = s.Filter < FilterNames.Count ? s.Filter : -1;
            WireThresholdText = TalsaraV3Settings.ThresholdText(s.WireThreshold);
        }
        finally
        {
            fillingDevice = false;
        }
        // The cards are set after the finally block; they do not feed UpdateDevicePending, so they
        // need no guard.
        BaudCard = TalsaraV3Settings.BaudText(s.BaudCode);
        FramingCard = TalsaraV3Settings.FramingText(s.FramingCode);
        BroadcastCard = TalsaraV3Settings.BroadcastModeText(s.BroadcastMode);
        DailyRestartCard = s.DailyRestartHours.ToString(System.Globalization.CultureInfo.InvariantCulture);
        WriteLockCard = s.WriteLockEnabled != 0;
        DebounceCard = s.Debounce.ToString(System.Globalization.CultureInfo.InvariantCulture);
        FilterCard = TalsaraV3Settings.FilterText(s.Filter);
        WireThresholdCard = TalsaraV3Settings.ThresholdText(s.WireThreshold);
        DeviceSettingsStatus = status;
        UpdateDevicePending();
        // The output lock text falls back to deviceSettings when no output v3 settings are read,
        // so it is refreshed here too.
        UpdateOutputPending();
    }
    /// <summary>
    /// Without read settings the list is empty, the summary shows zero and HasDeviceChanges is
    /// false; the lock text gets null in that case.
    /// </summary>
    private void UpdateDevicePending()
    {
        if (fillingDevice)
        {
            return;
        }
        System.Collections.Generic.IList<PendingChange> changes = deviceSettings != null
            ? deviceSettings.Pending(BaudIndex, FramingIndex, BroadcastModeIndex, DailyRestartText,
                                     WriteLockOn, Variant, DebounceText, FilterIndex, WireThresholdText)
            : new System.Collections.Generic.List<PendingChange>();
        DevicePendingItems.Clear();
        foreach (PendingChange c in changes)
        {
            DevicePendingItems.Add(c.Text);
        }
        DevicePendingSummary = PendingChanges.Summary(changes.Count);
        HasDeviceChanges = changes.Count > 0;
        DeviceLockText = TalsaraIoScreen.LockText(deviceSettings != null ? (int?)deviceSettings.WriteLockEnabled : null);
    }
    /// <summary>
    /// Each of these hooks fires on an editor change and rebuilds the pending list; while
    /// FillDeviceSettings runs, the rebuild returns at once.
    /// </summary>
    partial void OnDebounceTextChanged(string value)
    {
        UpdateDevicePending();
    }
    partial void OnFilterIndexChanged(int value)
    {
        UpdateDevicePending();
    }
    partial void OnWireThresholdTextChanged(string value)
    {
        UpdateDevicePending();
    }
    partial void OnBaudIndexChanged(int value)
    {
        UpdateDevicePending();
    }
    partial void OnFramingIndexChanged(int value)
    {
        UpdateDevicePending();
    }
    partial void OnBroadcastModeIndexChanged(int value)
    {
        UpdateDevicePending();
    }
    partial void OnDailyRestartTextChanged(string value)
    {
        UpdateDevicePending();
    }
    partial void OnWriteLockOnChanged(bool value)
    {
        UpdateDevicePending();
    }
    [RelayCommand]
    private void DiscardDeviceSettings()
    {
        // Refills the editors from the last read settings, which drops every edit and clears the
        // status; nothing is sent to the device.
        if (deviceSettings != null)
        {
            FillDeviceSettings(deviceSettings, "");
        }
    }
    [RelayCommand]
    private void ReadDeviceSettings()
    {
        TalsaraSettings? ayar = LastSettings;
        TalsaraV3Settings? read = null;
        bool tamam = false;
        Busy("read device settings", () =>
        {
            read = Device().ReadV3Settings(ayar);
            tamam = true;
        }, () =>
        {
            if (tamam)
            {
                // The status carries the read time as HH:mm:ss in the invariant culture.
                FillDeviceSettings(read, "Read " + DateTime.Now.ToString("HH':'mm':'ss", System.Globalization.CultureInfo.InvariantCulture) + ".");
            }
        });
    }
    /// <summary>
    /// Checks the edits before any write: settings must have been read, then the serial and restart
    /// values are validated, then debounce, filter and wire threshold for the current variant. Only
    /// the fields that differ from the read settings are written, and the settings are read back
    /// afterwards to refresh the editors and cards.
    /// </summary>
    [RelayCommand]
    private void WriteDeviceSettings()
    {
        if (deviceSettings == null)
        {
            Fault = "Read the device settings first.";
            return;
        }
        int hours;
        if (!int.TryParse(DailyRestartText, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out hours))
        {
            // -1 stands for text that did not parse as a number, and Validate receives it instead
            // of the text.
            hours = -1;
        }
        string? problem = TalsaraV3Settings.Validate(BaudIndex, FramingIndex, BroadcastModeIndex, hours);
        if (problem != null)
        {
            Fault = problem;
            return;
        }
        int debounce;
        if (!int.TryParse(DebounceText, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out debounce))
        {
            // The same -1 rule applies to the debounce text.
            debounce = -1;
        }
        int threshold = TalsaraV3Settings.ThresholdRaw(WireThresholdText);
        problem = TalsaraV3Settings.ValidateP9b(Variant, debounce, FilterIndex, threshold);
        if (problem != null)
        {
            Fault = problem;
            return;
        }
        System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<ushort, int>> plan =
            deviceSettings.Changes(BaudIndex, FramingIndex, BroadcastModeIndex, hours, WriteLockOn,
                                   Variant, debounce, FilterIndex, threshold);
        // When nothing differs from the read settings, no device call is made.
        if (plan.Count == 0)
        {
            DeviceSettingsStatus = "Nothing changed.";
            return;
        }
        TalsaraSettings? ayar = LastSettings;
        TalsaraV3Settings? read = null;
        bool tamam = false;
        Busy("write device settings", () =>
        {
            TalsaraDevice d = Device();
            // The using block disposes the write group before the read-back below, including when
            // a write throws.
            using (TalsaraDevice.TalsaraWriteGroup g = d.BeginWrites(ayar))
            {
                foreach (System.Collections.Generic.KeyValuePair<ushort, int> step in plan)
                {
                    g.WriteV3Setting(step.Key, step.Value);
                }
            }
            read = d.ReadV3Settings(ayar);
            tamam = true;
        }, () =>
        {
            if (tamam)
            {
                FillDeviceSettings(read, "Written and read back.");
            }
        });
    }

    private void ForgetV3Baseline()
    {
        v3Baseline.Forget();
        V3BaselineNote = "";
    }
    /// <summary>
    /// Null marks firmware without v3 diagnostics. Otherwise the values are copied into an array,
    /// grouped by CounterScreen.Build against a baseline keyed on UnitId, those values and the
    /// Talsara I/O identity, and shown as rows whose tips give 0xC0 plus the row index in hex.
    /// </summary>
    private void FillV3Diagnostics(TalsaraDiagnostics? d)
    {
        V3Diagnostics.Clear();
        HasV3Diagnostics = d != null;
        V3DiagnosticsNote = d == null ? "Needs firmware v3.0." : "";
        if (d != null)
        {
            ushort[] hex = new ushort[d.Count];
            for (int k = 0; k < hex.Length; k++)
            {
                hex[k] = d[k];
            }
            System.Collections.Generic.IList<CounterGroup> groups = CounterScreen.Build(
                TalsaraDiagnosticsCatalog.Items, hex, k => d.ValueText(k), v3Baseline,
                CounterBaseline.Key(UnitId, hex, CounterBaseline.TalsaraIoIdentity), DateTime.Now);
            CounterRows.Fill(V3Diagnostics, groups,
                k => TalsaraAddressTip(0xC0 + k));
            V3BaselineNote = v3Baseline.Note;
            SafeStateText = TalsaraSafeValues.SafeStateText(d);
        }
        // On the Output tab this also queues the reads it still needs: with diagnostics the v3
        // output read when safe values or power-up rows are missing, and without them only the
        // power-up registers.
        if (SelectedTab == TabOutputSettings && HasOutputSettings)
        {
            if (d != null)
            {
                TabAutoRead.Once(CanUse, safeRead == null || RepowerIsEmpty,
                    () => ReadOutputV3Command.Execute(null));
            }
            else
            {
                TabAutoRead.Once(CanUse, RepowerIsEmpty, () => ReadRepowerCommand.Execute(null));
            }
        }
    }
    /// <summary>
    /// RepowerTitle, RepowerNote and HasAnalogChecks all depend on HasV3Diagnostics, so the view is
    /// told to fetch them again.
    /// </summary>
    partial void OnHasV3DiagnosticsChanged(bool value)
    {
        OnPropertyChanged(nameof(RepowerTitle));
        OnPropertyChanged(nameof(RepowerNote));
        OnPropertyChanged(nameof(HasAnalogChecks));
    }

    /// <summary>
    /// A row with Read below zero has not been read yet; with no rows this is false, so a variant
    /// without rows never counts as empty.
    /// </summary>
    private bool RepowerIsEmpty { get { return Repower.Count > 0 && Repower[0].Read < 0; } }
    /// <summary>
    /// Row handlers are removed before clearing so discarded safe-value rows stop rebuilding the
    /// output pending list.
    /// </summary>
    private void ClearOutputV3()
    {
        safeRead = null;
        outputV3Settings = null;
        foreach (SafeValueRowViewModel row in SafeValues)
        {
            row.Changed -= UpdateOutputPending;
        }
        SafeValues.Clear();
        WatchdogText = "";
        OutputSafetyStatus = "";
    }
    /// <summary>
    /// Rows are numbered from 1 and loaded with the read value; each row's Changed event rebuilds
    /// the output pending list.
    /// </summary>
    private void FillSafeValues(ushort[] safe)
    {
        safeRead = safe;
        foreach (SafeValueRowViewModel old in SafeValues)
        {
            old.Changed -= UpdateOutputPending;
        }
        SafeValues.Clear();
        for (int i = 0; i < safe.Length; i++)
        {
            SafeValueRowViewModel row = new SafeValueRowViewModel(i + 1, Variant);
            row.Load(safe[i]);
            row.Changed += UpdateOutputPending;
            SafeValues.Add(row);
        }
    }
    /// <summary>
    /// Both the settings and the safe values are needed; when either is missing only the status
    /// changes and the previously shown state stays.
    /// </summary>
    private void FillOutputV3(TalsaraV3Settings? s, ushort[]? safe, TalsaraDiagnostics? d, string status)
    {
        if (s == null || safe == null)
        {
            OutputSafetyStatus = "Needs firmware v3.0.";
            return;
        }
        outputV3Settings = s;
        WatchdogText = s.Watchdog.ToString(System.Globalization.CultureInfo.InvariantCulture);
        FillSafeValues(safe);
        SafeStateText = TalsaraSafeValues.SafeStateText(d);
        OutputSafetyStatus = status;
        UpdateOutputPending();
    }
    /// <summary>
    /// Reads the power-up registers, v3 settings, safe values and diagnostics in one operation; the
    /// power-up rows are applied before FillOutputV3 so its pending compare sees them loaded.
    /// </summary>
    [RelayCommand]
    private void ReadOutputV3()
    {
        TalsaraSettings? ayar = LastSettings;
        TalsaraVariant v = Variant;
        TalsaraV3Settings? s = null;
        ushort[]? safe = null;
        ushort[]? acilis = null;
        TalsaraDiagnostics? d = null;
        bool tamam = false;
        Busy("read the communication watchdog", () =>
        {
            TalsaraDevice device = Device();
            acilis = device.ReadRepowerRegisters(v);
            s = device.ReadV3Settings(ayar);
            safe = device.ReadSafeValues(ayar, v);
            d = device.ReadV3Diagnostics(ayar);
            tamam = true;
        }, () =>
        {
            if (tamam)
            {
                ApplyRepower(acilis);
                FillOutputV3(s, safe, d, "");
            }
        });
    }

    /// <summary>
    /// Only output variants use the start-from-power-up box. powerUpTick chooses the box state from
    /// whether any power-up row is edited, and when the box must change it is set under settingBox
    /// so the change is not counted as the user's.
    /// </summary>
    private void OnPowerUpRowChanged()
    {
        if (!HasOutputSettings)
        {
            return;
        }
        bool anyChanged = false;
        foreach (PowerUpRowViewModel row in Repower)
        {
            if (row.IsChanged)
            {
                anyChanged = true;
            }
        }
        bool? wanted = powerUpTick.PowerUpEdited(anyChanged, OutputOnRepowerOn);
        if (wanted != OutputOnRepowerOn)
        {
            settingBox = true;
            try
            {
                OutputOnRepowerOn = wanted;
            }
            finally
            {
                settingBox = false;
            }
        }
        StartTickedForYou = powerUpTick.AutoTicked;
        UpdateOutputPending();
    }
    /// <summary>
    /// Maps the box to the numbers used in the output state: ticked is 1, cleared is 0 and
    /// undetermined is -1.
    /// </summary>
    private static int FlagValue(bool? box)
    {
        return box == true ? 1 : box == false ? 0 : -1;
    }
    /// <summary>
    /// Builds the device side of the output compare. Each part is filled only when it was read: the
    /// flags need LastSettings, power-up values need read rows, the watchdog needs v3 settings and
    /// safe values need safeRead; any other part keeps TalsaraOutputState's default.
    /// </summary>
    private TalsaraOutputState OutputRead()
    {
        TalsaraOutputState r = new TalsaraOutputState();
        TalsaraSettings? ayar = LastSettings;
        if (ayar != null)
        {
            r.RestoreAfterRestart = ayar.SaveOnResetConfig;
            r.StartFromPowerUp = ayar.OutputSettingOnRepower;
        }
        if (!RepowerIsEmpty)
        {
            r.PowerUp = new int[Repower.Count];
            for (int i = 0; i < Repower.Count; i++)
            {
                r.PowerUp[i] = Repower[i].Read;
            }
        }
        if (outputV3Settings != null)
        {
            r.Watchdog = outputV3Settings.Watchdog;
        }
        if (safeRead != null)
        {
            r.Safe = new int[safeRead.Length];
            for (int i = 0; i < safeRead.Length; i++)
            {
                r.Safe[i] = safeRead[i];
            }
        }
        return r;
    }
    /// <summary>
    /// Builds the edited side of the output compare with the same parts as OutputRead, so the two
    /// line up field by field.
    /// </summary>
    private TalsaraOutputState OutputWanted()
    {
        TalsaraOutputState w = new TalsaraOutputState();
        // The box states are compared only once the settings have been read. Otherwise they keep
        // TalsaraOutputState's defaults.
        if (LastSettings != null)
        {
            w.RestoreAfterRestart = FlagValue(SaveOnResetOn);
            w.StartFromPowerUp = FlagValue(OutputOnRepowerOn);
        }
        if (!RepowerIsEmpty)
        {
            w.PowerUp = new int[Repower.Count];
            for (int i = 0; i < Repower.Count; i++)
            {
                w.PowerUp[i] = Repower[i].WantedRaw();
            }
        }
        if (outputV3Settings != null)
        {
            int seconds;
            // Text that is not a number or lies outside 0..3600 becomes -2; for example "30" gives
            // 30 while "4000" or "abc" gives -2.
            w.Watchdog = int.TryParse(WatchdogText, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out seconds)
                         && seconds >= 0 && seconds <= 3600 ? seconds : -2;
        }
        // Safe values are compared only when the number of rows still matches the values read.
        if (safeRead != null && SafeValues.Count == safeRead.Length)
        {
            w.Safe = new int[SafeValues.Count];
            for (int i = 0; i < SafeValues.Count; i++)
            {
                w.Safe[i] = SafeValues[i].WantedRaw();
            }
        }
        return w;
    }
    /// <summary>
    /// Input variants get an empty list; otherwise TalsaraOutputPlan compares the read and wanted
    /// states, and AutoTicked is also passed so the auto-set box is taken into account.
    /// </summary>
    private void UpdateOutputPending()
    {
        System.Collections.Generic.IList<PendingChange> changes = !HasOutputSettings
            ? new System.Collections.Generic.List<PendingChange>()
            : TalsaraOutputPlan.Changes(Variant, OutputRead(), OutputWanted(), powerUpTick.AutoTicked);
        OutputPendingItems.Clear();
        foreach (PendingChange c in changes)
        {
            OutputPendingItems.Add(c.Text);
        }
        OutputPendingSummary = PendingChanges.Summary(changes.Count);
        HasOutputChanges = changes.Count > 0;
        // Output v3 settings are preferred for the lock text, with the device settings tab's copy
        // as the fallback.
        TalsaraV3Settings? row = outputV3Settings ?? deviceSettings;
        OutputLockText = TalsaraIoScreen.LockText(row != null ? (int?)row.WriteLockEnabled : null);
    }
    partial void OnWatchdogTextChanged(string value)
    {
        UpdateOutputPending();
    }
    /// <summary>
    /// Restores the values last read: power-up rows that were read, safe values, watchdog text and
    /// both boxes. The boxes are set under settingBox so they are not reported as user choices, and
    /// powerUpTick is reloaded from the read flag (null without settings).
    /// </summary>
    [RelayCommand]
    private void DiscardOutputSettings()
    {
        TalsaraSettings? ayar = LastSettings;
        foreach (PowerUpRowViewModel row in Repower)
        {
            if (row.Read >= 0)
            {
                row.Load((ushort)row.Read);
            }
        }
        if (safeRead != null)
        {
            FillSafeValues(safeRead);
        }
        if (outputV3Settings != null)
        {
            WatchdogText = outputV3Settings.Watchdog.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        settingBox = true;
        try
        {
            if (ayar != null)
            {
                SaveOnResetOn = Flag(ayar.SaveOnResetConfig);
                OutputOnRepowerOn = Flag(ayar.OutputSettingOnRepower);
            }
        }
        finally
        {
            settingBox = false;
        }
        powerUpTick.Load(ayar != null ? Flag(ayar.OutputSettingOnRepower) : null);
        StartTickedForYou = false;
        OutputSafetyStatus = "";
        UpdateOutputPending();
    }
    /// <summary>
    /// Validates the wanted state, builds the plan from read and wanted and writes each step inside
    /// one write group. It then reads back the power-up registers and base settings, plus the v3
    /// parts when v3 settings had been read, and applies them.
    /// </summary>
    [RelayCommand]
    private void WriteOutputSettings()
    {
        if (!HasOutputSettings)
        {
            return;
        }
        TalsaraOutputState read = OutputRead();
        TalsaraOutputState wanted = OutputWanted();
        string? problem = TalsaraOutputPlan.Validate(Variant, wanted);
        if (problem != null)
        {
            Fault = problem;
            return;
        }
        System.Collections.Generic.IList<TalsaraOutputStep> plan = TalsaraOutputPlan.Build(read, wanted);
        if (plan.Count == 0)
        {
            OutputSafetyStatus = "Nothing changed.";
            return;
        }
        TalsaraSettings? ayar = LastSettings;
        TalsaraVariant v = Variant;
        // Captured before Busy so the read-back matches the state the plan was built from.
        bool v3 = outputV3Settings != null;
        ushort[]? acilis = null;
        ushort[]? safe = null;
        TalsaraSettings? s = null;
        TalsaraV3Settings? s3 = null;
        TalsaraDiagnostics? d = null;
        bool tamam = false;
        Busy("write output settings", () =>
        {
            TalsaraDevice device = Device();
            using (TalsaraDevice.TalsaraWriteGroup g = device.BeginWrites(ayar))
            {
                foreach (TalsaraOutputStep step in plan)
                {
                    // Each step kind goes to its own write call, the flags and watchdog to fixed
                    // addresses; a kind not listed here is not written.
                    switch (step.Kind)
                    {
                        case TalsaraOutputStepKind.PowerUp:
                            g.WriteRepowerRegister(step.Index, (ushort)step.Value);
                            break;
                        case TalsaraOutputStepKind.StartFromPowerUp:
                            g.WriteP1(0x82, step.Value);
                            break;
                        case TalsaraOutputStepKind.RestoreAfterRestart:
                            g.WriteP1(0x81, step.Value);
                            break;
                        case TalsaraOutputStepKind.SafeValue:
                            g.WriteSafeValue(v, step.Index, (ushort)step.Value);
                            break;
                        case TalsaraOutputStepKind.Watchdog:
                            g.WriteV3Setting(0x8D, step.Value);
                            break;
                    }
                }
            }
            acilis = device.ReadRepowerRegisters(v);
            s = device.ReadSettings();
            if (v3)
            {
                s3 = device.ReadV3Settings(ayar);
                safe = device.ReadSafeValues(ayar, v);
                d = device.ReadV3Diagnostics(ayar);
            }
            tamam = true;
        }, () =>
        {
            if (tamam)
            {
                ApplyRepower(acilis);
                if (v3)
                {
                    FillOutputV3(s3, safe, d, "");
                }
                // ApplySettings is skipped when the base settings read returns null.
                if (s != null)
                {
                    ApplySettings(s);
                }
                OutputSafetyStatus = "Written and read back.";
                UpdateOutputPending();
            }
        });
    }
    /// <summary>
    /// row.Index is zero-based, so the log label adds one; for example, index 0 is logged as "clear
    /// counter 1". The registers are read back after the clear.
    /// </summary>
    [RelayCommand]
    private void ClearCounter(PowerUpRowViewModel? row)
    {
        if (row == null)
        {
            return;
        }
        int index = row.Index;
        TalsaraVariant v = Variant;
        ushort[]? acilis = null;
        bool tamam = false;
        Busy("clear counter " + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), () =>
        {
            TalsaraDevice d = Device();
            d.ClearCounter(index);
            acilis = d.ReadRepowerRegisters(v);
            tamam = true;
        }, () =>
        {
            if (tamam)
            {
                ApplyRepower(acilis);
            }
        });
    }
    /// <summary>
    /// Clears every counter and reads the registers back so the rows show the new values.
    /// </summary>
    [RelayCommand]
    private void ClearAllCounters()
    {
        TalsaraVariant v = Variant;
        ushort[]? acilis = null;
        bool tamam = false;
        Busy("clear all counters", () =>
        {
            TalsaraDevice d = Device();
            d.ClearAllCounters();
            acilis = d.ReadRepowerRegisters(v);
            tamam = true;
        }, () =>
        {
            if (tamam)
            {
                ApplyRepower(acilis);
            }
        });
    }
    /// <summary>
    /// Formats as two or more hex digits; for example 0xC3 gives "0xC3" and 5 gives "0x05".
    /// </summary>
    private static string TalsaraAddressTip(int address)
    {
        return "0x" + address.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
    }
    [RelayCommand]
    private void ReadV3Diagnostics()
    {
        TalsaraSettings? ayar = LastSettings;
        TalsaraDiagnostics? d = null;
        bool tamam = false;
        Busy("read diagnostics", () =>
        {
            d = Device().ReadV3Diagnostics(ayar);
            tamam = true;
        }, () =>
        {
            if (tamam)
            {
                FillV3Diagnostics(d);
                // Tells the diagnostics refresher that a read has just been made by hand.
                AutoDiagnostics.ReadByHand();
            }
        });
    }
    [RelayCommand]
    private void ClearV3Counters()
    {
        TalsaraSettings? ayar = LastSettings;
        TalsaraDiagnostics? d = null;
        bool tamam = false;
        Busy("clear counters", () =>
        {
            TalsaraDevice device = Device();
            device.ClearV3Counters();
            d = device.ReadV3Diagnostics(ayar);
            tamam = true;
        }, () =>
        {
            // The device zeroed itself: a stored baseline would go negative, so drop it.
            ForgetV3Baseline();
            // The baseline is dropped before the tamam check, so it also goes when the work
            // stopped partway.
            if (tamam)
            {
                FillV3Diagnostics(d);
            }
        });
    }

    public bool HasOutputSettings { get { return Variant == TalsaraVariant.DigitalOut || Variant == TalsaraVariant.AnalogOut; } }
    public bool RepowerInIo { get { return Variant == TalsaraVariant.DigitalIn; } }
    /// <summary>
    /// An undetermined box is refused. Otherwise 1 or 0 is written to 0x81 in a write group, and
    /// the completion reads the settings again whether or not the write succeeded.
    /// </summary>
    [RelayCommand]
    private void WriteSaveOnReset()
    {
        if (!SaveOnResetOn.HasValue)
        {
            Fault = "Tick or clear the box before writing.";
            return;
        }
        int save = SaveOnResetOn == true ? 1 : 0;
        TalsaraSettings? ayar = LastSettings;
        Busy("write the daily-restart option", () =>
        {
            using (TalsaraDevice.TalsaraWriteGroup grup = Device().BeginWrites(ayar))
            {
                grup.WriteP1(0x81, save);
            }
        }, () => ReadSettingsCommand.Execute(null));
    }

    protected override int SelectedTabIndex { get { return SelectedTab; } }
    /// <summary>
    /// Each change of tab runs the reads that tab still needs.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        TabShown(value);
    }
    /// <summary>
    /// Each case passes CanUse and an emptiness test to TabAutoRead.Once, so a tab reads only what
    /// it is missing; the Output tab can queue the base settings, the power-up registers and the v3
    /// output read.
    /// </summary>
    protected override void TabShown(int value)
    {
        switch (value)
        {
            case TabDiagnostics:
                TabAutoRead.Once(CanUse, !SettingsRead, () => ReadSettingsCommand.Execute(null));
                break;
            case TabDeviceSettings:
                TabAutoRead.Once(CanUse, deviceSettings == null, () => ReadDeviceSettingsCommand.Execute(null));
                break;
            case TabOutputSettings:
                TabAutoRead.Once(CanUse, !SettingsRead, () => ReadSettingsCommand.Execute(null));
                TabAutoRead.Once(CanUse, RepowerIsEmpty, () => ReadRepowerCommand.Execute(null));
                TabAutoRead.Once(CanUse, HasV3Diagnostics && safeRead == null,
                    () => ReadOutputV3Command.Execute(null));
                break;
            case TabIo:
                TabAutoRead.Once(CanUse, IoIsEmpty, () => ReadIoCommand.Execute(null));
                break;
        }
    }
    /// <summary>
    /// Looks only at the first row of the collection that matches the variant; when none applies,
    /// it falls back to the first power-up row being unread.
    /// </summary>
    private bool IoIsEmpty
    {
        get
        {
            if (HasDigitalOut && DigitalOutputs.Count > 0)
            {
                return string.IsNullOrEmpty(DigitalOutputs[0].Value);
            }
            if (HasDigitalIn && DigitalInputs.Count > 0)
            {
                return string.IsNullOrEmpty(DigitalInputs[0].Value);
            }
            if (HasAnalog && AnalogChannels.Count > 0)
            {
                return string.IsNullOrEmpty(AnalogChannels[0].Value);
            }
            return HasRepower && Repower.Count > 0 && Repower[0].Read < 0;
        }
    }
    /// <summary>
    /// Reads every kind of data the variant has in one operation. Results are applied even when the
    /// work failed partway, because each Apply method ignores null and so shows what did arrive;
    /// the refreshers are told about a manual read only after full success.
    /// </summary>
    [RelayCommand]
    private void ReadIo()
    {
        TalsaraVariant v = Variant;
        TalsaraSettings? ayar = LastSettings;
        bool[]? outs = null; bool[]? ins = null; ushort[]? analog = null; ushort[]? repower = null;
        TalsaraAnalogChecks? checks = null;
        bool tamam = false;
        Busy("read I/O", () =>
        {
            TalsaraDevice d = Device();
            if (v == TalsaraVariant.DigitalOut) { outs = d.ReadDigitalOutputs(TalsaraRegisters.ChannelCount(v)); }
            if (v == TalsaraVariant.DigitalIn) { ins = d.ReadDigitalInputs(TalsaraRegisters.ChannelCount(v)); }
            if (HasAnalog) { analog = d.ReadAnalog(TalsaraRegisters.ChannelCount(v)); }
            if (HasRepower) { repower = d.ReadRepowerRegisters(Variant); }
            // The checks are read for every variant; ApplyAnalogChecks ignores a null result.
            checks = d.ReadAnalogChecks(ayar, v);
            tamam = true;
        }, () =>
        {
            ApplyDigital(outs, ins);
            ApplyAnalog(analog);
            ApplyRepower(repower);
            ApplyAnalogChecks(checks);
            if (!tamam) { return; }
            if (outs != null || ins != null) { AutoDigital.ReadByHand(); }
            if (analog != null) { AutoAnalog.ReadByHand(); }
            if (repower != null && RepowerInIo) { AutoCounters.ReadByHand(); }
        });
    }

    public bool HasAnalogChecks { get { return HasAnalogIn && HasV3Diagnostics; } }
    /// <summary>
    /// Updates boxes and status for as many channels as both sides have. With keepEditedBoxes, a
    /// box that differs from the previous read, for example unticked while the previous mode was 1,
    /// is left as the user set it, while its status text and severity still update.
    /// </summary>
    private void ApplyAnalogChecks(TalsaraAnalogChecks? c, bool keepEditedBoxes)
    {
        if (c == null)
        {
            return;
        }
        TalsaraAnalogChecks? previous = analogChecks;
        analogChecks = c;
        for (int i = 0; i < c.Modes.Length && i < AnalogChannels.Count; i++)
        {
            // A manual auto-refresh must not snap a tick that was typed, and not yet
            // written, back to the device's value.
            if (!keepEditedBoxes || previous == null || i >= previous.Modes.Length
                || AnalogChannels[i].CheckOn == (previous.Modes[i] == 1))
            {
                AnalogChannels[i].CheckOn = c.Modes[i] == 1;
            }
            AnalogChannels[i].StatusText = TalsaraIoScreen.CheckStatusText(c.Modes[i], c.Status[i]);
            AnalogChannels[i].StatusSeverity = TalsaraIoScreen.CheckSeverity(c.Modes[i], c.Status[i]);
        }
    }
    /// <summary>
    /// Used for reads made by hand, where every box follows the device.
    /// </summary>
    private void ApplyAnalogChecks(TalsaraAnalogChecks? c)
    {
        ApplyAnalogChecks(c, false);
    }
    /// <summary>
    /// Needs checks that were read, because the plan is built from the difference between them and
    /// the current boxes; the modes are written in one group and read back.
    /// </summary>
    [RelayCommand]
    private void WriteAnalogChecks()
    {
        if (analogChecks == null)
        {
            Fault = "Read the channels first.";
            return;
        }
        bool[] wanted = new bool[AnalogChannels.Count];
        for (int i = 0; i < wanted.Length; i++)
        {
            wanted[i] = AnalogChannels[i].CheckOn;
        }
        System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<int, int>> plan = analogChecks.Changes(wanted);
        if (plan.Count == 0)
        {
            AnalogChecksStatus = "Nothing changed.";
            return;
        }
        TalsaraSettings? ayar = LastSettings;
        TalsaraVariant v = Variant;
        TalsaraAnalogChecks? after = null;
        bool tamam = false;
        Busy("write 4-20 mA checks", () =>
        {
            TalsaraDevice d = Device();
            using (TalsaraDevice.TalsaraWriteGroup g = d.BeginWrites(ayar))
            {
                foreach (System.Collections.Generic.KeyValuePair<int, int> change in plan)
                {
                    g.WriteAnalogMode(change.Key, change.Value);
                }
            }
            after = d.ReadAnalogChecks(ayar, v);
            tamam = true;
        }, () =>
        {
            if (tamam)
            {
                ShowAnalogChecksWritten(after);
            }
        });
    }
    /// <summary>
    /// A null read-back means the firmware has no v3 checks; otherwise the boxes follow the device,
    /// overwriting any leftover edits.
    /// </summary>
    private void ShowAnalogChecksWritten(TalsaraAnalogChecks? after)
    {
        if (after == null)
        {
            AnalogChecksStatus = "Needs firmware v3.0.";
            return;
        }
        ApplyAnalogChecks(after);
        AnalogChecksStatus = "Written and read back.";
    }

    /// <summary>
    /// Each probe step is logged and the summary shown; a suggested variant is assigned to Variant,
    /// which runs OnVariantChanged and its resets.
    /// </summary>
    [RelayCommand]
    private void Probe()
    {
        TalsaraProbeResult? result = null;
        Busy("detect type", () =>
        {
            result = TalsaraProbe.Run(Device());
        }, () =>
        {
            if (result == null)
            {
                return;
            }
            foreach (TalsaraProbeStep step in result.Steps)
            {
                Log.Info("detect type: " + step);
            }
            ProbeNote = result.Summary;
            if (result.HasSuggestion)
            {
                Variant = result.Suggested;
            }
        });
    }

    [RelayCommand]
    private void ReadDigital()
    {
        bool[]? outs = null;
        bool[]? ins = null;
        TalsaraVariant v = Variant;
        bool tamam = false;
        Busy("read digital", () =>
        {
            TalsaraDevice d = Device();
            if (v == TalsaraVariant.DigitalOut)
            {
                outs = d.ReadDigitalOutputs(TalsaraRegisters.ChannelCount(v));
            }
            if (v == TalsaraVariant.DigitalIn)
            {
                ins = d.ReadDigitalInputs(TalsaraRegisters.ChannelCount(v));
            }
            tamam = true;
        }, () =>
        {
            // Applied before the tamam check; ApplyDigital skips an array that was not read.
            ApplyDigital(outs, ins);
            if (tamam) { AutoDigital.ReadByHand(); }
        });
    }
    /// <summary>
    /// Each loop is bounded by both lengths, so a short answer updates only the channels it covers.
    /// </summary>
    private void ApplyDigital(bool[]? outs, bool[]? ins)
    {
        if (outs != null)
        {
            for (int i = 0; i < outs.Length && i < DigitalOutputs.Count; i++)
            {
                DigitalOutputs[i].LoadDigital(outs[i]);
            }
        }
        if (ins != null)
        {
            for (int i = 0; i < ins.Length && i < DigitalInputs.Count; i++)
            {
                DigitalInputs[i].LoadDigital(ins[i]);
            }
        }
    }
    [RelayCommand]
    private void WriteDigitalOutput(ChannelViewModel? channel)
    {
        if (channel == null)
        {
            return;
        }
        // The write toggles the state last read, or the box when nothing was read; for example
        // ReadOn true writes off, and ReadOn null with IsOn false writes on. The outputs are read
        // again afterwards.
        bool on = !(channel.ReadOn ?? channel.IsOn);
        Busy("write output " + channel.Number, () => Device().WriteDigitalOutput(channel.Number, on),
             () => ReadDigitalCommand.Execute(null));
    }
    [RelayCommand]
    private void WriteAllDigitalOutputs()
    {
        // The wanted states are copied before Busy, so edits made during the write do not change
        // what is sent.
        bool[] wanted = new bool[DigitalOutputs.Count];
        for (int i = 0; i < wanted.Length; i++)
        {
            wanted[i] = DigitalOutputs[i].IsOn;
        }
        bool tamam = false;
        Busy("write outputs", () =>
        {
            Device().WriteDigitalOutputs(wanted);
            tamam = true;
        }, () =>
        {
            // Channels are marked written only on success, but the read-back runs in every case.
            if (tamam)
            {
                foreach (ChannelViewModel c in DigitalOutputs)
                {
                    c.Written();
                }
            }
            ReadDigitalCommand.Execute(null);
        });
    }
    [RelayCommand]
    private void ReadAnalog()
    {
        ushort[]? values = null;
        TalsaraAnalogChecks? checks = null;
        TalsaraSettings? ayar = LastSettings;
        TalsaraVariant v = Variant;
        bool tamam = false;
        Busy("read analog", () =>
        {
            TalsaraDevice d = Device();
            values = d.ReadAnalog(TalsaraRegisters.ChannelCount(v));
            checks = d.ReadAnalogChecks(ayar, v);
            tamam = true;
        }, () => { ApplyAnalog(values); ApplyAnalogChecks(checks); if (tamam) { AutoAnalog.ReadByHand(); } });
    }
    /// <summary>
    /// Stores raw and scaled text for each channel that answered, with scaling that depends on the
    /// variant.
    /// </summary>
    private void ApplyAnalog(ushort[]? values)
    {
        if (values == null)
        {
            return;
        }
        for (int i = 0; i < values.Length && i < AnalogChannels.Count; i++)
        {
            AnalogChannels[i].Value = values[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
            AnalogChannels[i].Scaled = HasAnalogIn ? TalsaraAnalogScale.Format(values[i], AnalogInputType)
                                                   : HasAnalogOut ? TalsaraAnalogScale.AoMilliampsText(values[i]) : "";
            // Wanted is seeded only while empty, so a setpoint the user has typed is kept.
            if (AnalogChannels[i].Wanted.Length == 0)
            {
                AnalogChannels[i].Wanted = values[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        // Channels beyond the answer are cleared; for example 5 values for 8 channels clear
        // channels 6 to 8 and report "5 of 8".
        for (int i = values.Length; i < AnalogChannels.Count; i++)
        {
            AnalogChannels[i].Value = "";
            AnalogChannels[i].Scaled = "";
        }
        AnalogAnswer = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "Last read: {0} of {1} channels answered.", values.Length, AnalogChannels.Count);
    }
    [RelayCommand]
    private void WriteAnalogOutput(ChannelViewModel? channel)
    {
        if (channel == null)
        {
            return;
        }
        int value;
        // The text is parsed with the current culture and must lie in 0..1000 inclusive.
        if (!int.TryParse(channel.Wanted, out value) || value < 0 || value > 1000)
        {
            Fault = "Analog output is 0.." + 1000;
            return;
        }
        Busy("write analog " + channel.Number, () => Device().WriteAnalogOutput(channel.Number, value),
             () => ReadAnalogCommand.Execute(null));
    }
    [RelayCommand]
    private void ReadRepower()
    {
        ushort[]? values = null;
        bool tamam = false;
        TalsaraVariant v = Variant;
        // The counters refresher is told about the read only for DigitalIn, where the rows are
        // counters shown on the I/O tab.
        Busy("read repower", () => { values = Device().ReadRepowerRegisters(v); tamam = true; },
             () => { ApplyRepower(values); if (tamam && RepowerInIo) { AutoCounters.ReadByHand(); } });
    }
    /// <summary>
    /// Loads rows up to the shorter length; for output variants OnPowerUpRowChanged runs
    /// afterwards, because the loaded values can change whether any row counts as edited and so the
    /// box and the pending list.
    /// </summary>
    private void ApplyRepower(ushort[]? values)
    {
        if (values == null)
        {
            return;
        }
        for (int i = 0; i < values.Length && i < Repower.Count; i++)
        {
            Repower[i].Load(values[i]);
        }
        if (HasOutputSettings)
        {
            OnPowerUpRowChanged();
        }
    }
}
