using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZTerminal.App.ViewModels;

/// <summary>
/// View model for the application shell: navigation rail and the page host.
/// </summary>
/// <remarks>
/// A left navigation rail and a content host.
/// <para>
/// The navigation entries are data: Overview first, then the Terminal, the devices
/// (OBLERO RTU, TALSARA IO, TALSARA V-I, LORVOTRO), Firmware and the Log.
/// </para>
/// </remarks>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Builds every page view model and wires their events; a null log throws
    /// ArgumentNullException.
    /// </summary>
    public ShellViewModel(SessionLog log)
    {
        this.log = log ?? throw new ArgumentNullException(nameof(log));

        Connection = new ConnectionViewModel(log);
        Log = new LogViewModel(log);
        LogPanel = new LogViewModel(log);
        // Clearing the Log screen also clears the side panel; nothing here carries a panel clear
        // back to the Log screen.
        Log.ViewCleared += LogPanel.ClearView;
        Terminal = new TerminalViewModel(Connection, log);

        NavItems = new ObservableCollection<NavItem>
        {
            new NavItem(
                "overview",
                "Overview",
                group: "",
                needsLink: true,
                phase: "F8",
                plan:
                    "One round pulls the selected product's identity and diagnostics: "
                    + "OBLERO and TALSARA counters and status, LORVOTRO's module and firmware information."
            ),
            new NavItem(
                "terminal",
                "Terminal",
                group: "",
                needsLink: false,
                phase: "F4",
                plan: ""
            ),
            new NavItem(
                "oblero",
                "OBLERO RTU",
                group: "Devices",
                needsLink: true,
                phase: "F4b",
                plan:
                    "Configuration over Modbus RTU: settings with the write key, IEC addresses, "
                    + "diagnostics counters, per-meter health, OBIS table from CSV and a JSON report. "
                    + "Firmware update on the Firmware page."
            ),
            new NavItem(
                "talsara-io",
                "TALSARA IO",
                group: "Devices",
                needsLink: true,
                phase: "F8",
                plan:
                    "Four separate products - digital in, digital out, analog in, analog out. "
                    + "The screen shows only the selected type's interface; Detect type suggests "
                    + "which one is on the line. Firmware update on the Firmware page."
            ),
            new NavItem(
                "talsara-vi",
                "TALSARA V-I",
                group: "Devices",
                needsLink: true,
                phase: "F8",
                plan:
                    "Metering with a phase diagram, field-by-field configuration "
                    + "(function enables, metering method, PGA gains, thresholds), harmonics, "
                    + "calibration blocks and the guided gain/offset calibration."
            ),
            new NavItem(
                "lorvotro",
                "LORVOTRO",
                group: "Devices",
                needsLink: true,
                phase: "F6",
                plan:
                    "wM-Bus device info, radio configuration, 13-page device list, DLF read/write "
                    + "and the Bluetooth link."
            ),
            new NavItem(
                "firmware",
                "Firmware",
                group: "",
                needsLink: false,
                phase: "F4b",
                plan:
                    "Firmware update for OBLERO and TALSARA. Start reads the device and picks the way "
                    + "itself: in place, with a power cycle, or recovery for a device that does "
                    + "not answer. The tool checks that the file is for this device before "
                    + "sending anything and stops by itself on errors."
            ),
            new NavItem(
                "log",
                "Log",
                group: "",
                needsLink: false,
                phase: "F4",
                plan: ""
            ),
        };

        Oblero = new ObleroViewModel(Connection, log);
        TalsaraIo = new TalsaraIoViewModel(Connection, log);
        TalsaraVi = new TalsaraViViewModel(Connection, log);
        Overview = new OverviewViewModel(Connection, log);
        Lorvotro = new LorvotroViewModel(Connection, log);
        Firmware = new FirmwareViewModel(Connection, log);

        // Every screen is real now; no placeholder remains.
        foreach (var item in NavItems)
        {
            // An id with no match here keeps its placeholder page.
            if (item.Id == "overview")
                item.Page = Overview;
            else if (item.Id == "terminal")
                item.Page = Terminal;
            else if (item.Id == "log")
                item.Page = Log;
            else if (item.Id == "oblero")
                item.Page = Oblero;
            else if (item.Id == "talsara-io")
                item.Page = TalsaraIo;
            else if (item.Id == "talsara-vi")
                item.Page = TalsaraVi;
            else if (item.Id == "lorvotro")
                item.Page = Lorvotro;
            else if (item.Id == "firmware")
                item.Page = Firmware;
        }

        Connection.LinkStateChanged += OnLinkStateChanged;
        Connection.TerminalSendingChanged += () =>
        {
            ApplyReaderState();
            // ShowSendingStrip depends on Connection, not on a property of this class, so its
            // change is raised by hand.
            OnPropertyChanged(nameof(ShowSendingStrip));
        };
        Connection.LineUseChanged += ApplyReaderState;
        Overview.OpenProductRequested += OpenFromOverview;
        Overview.SurveyFinished += rows =>
        {
            TalsaraIo.UseFromOverview(rows);
            Oblero.UseFromOverview(rows);
        };
        // A device read by Overview counts as identified; survey rows below are passed as not
        // identified.
        Overview.DeviceRead += d => Firmware.KnowDevice(d, selectUnit: true);
        // A second handler on the same event; both run after each survey.
        Overview.SurveyFinished += rows =>
        {
            foreach (var r in rows)
                Firmware.KnowDevice(Bootloader.FirmwareDevice.FromSurveyRow(r, "Overview"), selectUnit: false);
        };
        // Selecting last means the real pages and all handlers are in place when
        // OnSelectedNavChanged sets the Terminal as page and applies reader state.
        foreach (var item in NavItems)
            if (item.Id == "terminal")
                SelectedNav = item;
    }

    public ConnectionViewModel Connection { get; }
    public LogViewModel Log { get; }

    /// <summary>A second view of the session log; clearing the Log screen clears it too.</summary>
    public LogViewModel LogPanel { get; }
    public TerminalViewModel Terminal { get; }
    public ObleroViewModel Oblero { get; }
    public TalsaraIoViewModel TalsaraIo { get; }
    public TalsaraViViewModel TalsaraVi { get; }
    public OverviewViewModel Overview { get; }
    public LorvotroViewModel Lorvotro { get; }
    public FirmwareViewModel Firmware { get; }
    public ObservableCollection<NavItem> NavItems { get; }

    /// <summary>Version and build date for the title bar.</summary>
    public string BuildStamp
    {
        get
        {
            var asm = typeof(ShellViewModel).Assembly;
            var version = AppInfo.FormatVersion(asm.GetName().Version);
            var built = AppInfo.BuildDateOf(asm);
            // DateTime.MinValue stands for no known build date; then only the version is shown.
            return built == DateTime.MinValue
                ? $"v{version}"
                : $"v{version} · built {built.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}";
        }
    }

    /// <summary>Overview asks to open one product's page.</summary>
    private void OpenFromOverview(string product, int unitId, Talsara.TalsaraVariant? variant)
    {
        var target = product switch
        {
            "OBLERO RTU" => "oblero",
            "TALSARA IO" => "talsara-io",
            "TALSARA V-I" => "talsara-vi",
            "LORVOTRO" => "lorvotro",
            _ => null,
        };
        // Products without a page here leave the current page as it is.
        if (target is null)
            return;
        // 1 to 247 is the Modbus unit address range; other values leave the page's own unit id
        // unchanged.
        var adoptUnit = unitId is >= 1 and <= 247;
        if (adoptUnit)
        {
            if (target == "oblero")
                Oblero.UnitId = unitId;
            if (target == "talsara-io")
                TalsaraIo.UnitId = unitId;
            if (target == "talsara-vi")
                TalsaraVi.UnitId = unitId;
        }
        // Only TALSARA IO takes a variant from Overview.
        if (target == "talsara-io" && variant is not null)
            TalsaraIo.SetVariantFromOverview(variant.Value);
        // When the page's reader can run right away, it runs once after the switch instead of
        // the page's own screen-shown reading.
        ICommand? reader = target == "oblero" ? Oblero.ReadAllCommand
            : target == "talsara-io" ? TalsaraIo.ReadSettingsCommand
            : target == "talsara-vi" ? TalsaraVi.ReadSettingsCommand
            : null;
        // The reader runs directly only if it can run now and neither the terminal stream nor an
        // upload holds the line; otherwise the page's screen-shown reading stays.
        var skip = reader is not null && reader.CanExecute(null)
            && !Connection.IsTerminalSending && !Connection.IsUploading;
        // Set only around the selection change, so later switches run ScreenShown again. If the
        // target is already selected, no change fires.
        skipScreenShown = skip;
        foreach (var item in NavItems)
            if (item.Id == target)
                SelectedNav = item;
        skipScreenShown = false;
        // Runs after the switch, so the reading happens with the target page shown.
        if (skip)
            reader!.Execute(null);
    }

    /// <summary>
    /// True when the terminal stream is on, so the bar above the page can say that it also
    /// runs on the line. Off on the Terminal page itself.
    /// </summary>
    public bool ShowSendingStrip => Connection.IsTerminalSending && SelectedNav?.Id != "terminal";

    /// <summary>
    /// Stops the terminal stream without leaving the current page.
    /// </summary>
    [RelayCommand]
    private void StopTerminalSending()
    {
        // Without a session there is nothing to stop.
        Connection.Session?.Stop();
    }

    private void OnLinkStateChanged(bool linked)
    {
        foreach (var item in NavItems)
        {
            // Entries that do not need the link stay enabled whatever the link state.
            if (item.NeedsLink)
                item.IsEnabled = linked;
        }

        // A link change can start or stop the LORVOTRO reader and the terminal stream.
        ApplyReaderState();
    }

    /// <summary>
    /// Keeps one front-end on the line at a time: the LORVOTRO passive reader runs only while the LORVOTRO
    /// page is open and nothing else uses the line, and the terminal stream runs only while the
    /// Terminal page is open.
    /// </summary>
    private void ApplyReaderState()
    {
        // All five conditions must hold; any other use of the line turns the LORVOTRO reader off.
        var lorvotroOpen = SelectedNav?.Id == "lorvotro";
        Lorvotro.SetListening(
            lorvotroOpen
                && Connection.IsLinked
                && !Connection.IsTerminalSending
                && !Connection.IsUploading
                && !Connection.IsLineBusy
        );

        // The terminal stream pauses whenever its page is hidden or the line is in other use.
        var session = Connection.Session;
        // Without a terminal session only the LORVOTRO reader needs setting.
        if (session is null)
            return;
        if (SelectedNav?.Id == "terminal" && !Connection.IsUploading && !Connection.IsLineBusy)
            session.Resume();
        else
            session.Pause();
    }

    /// <summary>
    /// ShowSendingStrip depends on the selected page, so a selection change notifies it too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSendingStrip))]
    private NavItem selectedNav;

    [ObservableProperty]
    private object currentPage;

    /// <summary>
    /// True only while OpenFromOverview changes the selection.
    /// </summary>
    private bool skipScreenShown;
    private readonly SessionLog log;

    partial void OnSelectedNavChanged(NavItem value)
    {
        CurrentPage = value?.Page;
        // Both readers depend on the selected page, so every switch re-evaluates them.
        ApplyReaderState();
        OnPropertyChanged(nameof(ShowSendingStrip));
        // Skipped when the caller runs the page's reader itself.
        if (CurrentPage is IScreenShown shown && !skipScreenShown)
            shown.ScreenShown();
    }
}
