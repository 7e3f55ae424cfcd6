/*
 * Reads one chosen product over the current connection in a single background round and lays the
 * result out as titled sections of label/value/note rows. It can also sweep every unit address for
 * devices. Read picks a path: optional unit-id discovery, then ReadOblero (which hands v2 cards to
 * ReadObleroV2), ReadTalsara or ReadLorvotro. Each path fills a local section list and an
 * OverviewText inside the work delegate, and the completion delegate copies them into the bound
 * collections and properties. The last-read fields set there are what OpenProduct passes to
 * OpenProductRequested. SearchAll runs DeviceSurvey with a cancellation source that StopSearchAll
 * triggers, and IsBusy gates both kinds of round.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZTerminal.App.Services;
using ZTerminal.Bootloader;
using ZTerminal.Lorvotro;
using ZTerminal.Talsara;
using ZTerminal.Oblero;
using ZTerminal.Modbus;

namespace ZTerminal.App.ViewModels;

/// <summary>
/// Read everything the inventory item says about a product, in one round: identity, firmware
/// stamps, diagnostics, configuration.
/// One page per product - the operator always knows what it will show, and a read that is slow
/// in the middle of a campaign never runs without an explicit request.
/// </summary>
public partial class OverviewViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the link, the line-busy flags and the Modbus master factory. Its events, subscribed
    /// in the constructor, keep the computed link properties current.
    /// </summary>
    private readonly ConnectionViewModel connection;
    /// <summary>
    /// Never null after construction, because the constructor falls back to a fresh SessionLog.
    /// </summary>
    private readonly SessionLog log;

    /// <summary>
    /// Must match one of the Products strings exactly, since Read, NeedsUnitId and the product
    /// paths compare against these literals.
    /// </summary>
    [ObservableProperty] private string selectedProduct = "OBLERO RTU";
    /// <summary>
    /// When set, Read asks the line for its unit id before reading; LORVOTRO ignores it.
    /// </summary>
    [ObservableProperty] private bool useBroadcast;
    /// <summary>
    /// Copied into readUnit when a read starts, and overwritten with the discovered id after a
    /// successful broadcast read.
    /// </summary>
    [ObservableProperty] private int unitId = 1;
    /// <summary>
    /// Cleared when a read starts, when the product changes and when broadcast is toggled, so it
    /// only describes the latest discovery.
    /// </summary>
    [ObservableProperty] private string foundText = "";

    /// <summary>What the last read actually brought back - reading rewrites this, typing into the unit box does not.</summary>
    private TalsaraVariant? lastReadVariant;

    /// <summary>Which product the last read belongs to, for the card's button label.</summary>
    [ObservableProperty] private string lastReadProduct = "";

    /// <summary>The unit id the last read talked to, or -1 before the first read.</summary>
    private int lastReadUnit = -1;

    /// <summary>The unit id of the read in progress, as typed or as found.</summary>
    private int readUnit;
    /// <summary>
    /// Byte form of readUnit handed to the OBLERO and TALSARA device constructors; it is set inside
    /// the work delegate before either is built.
    /// </summary>
    private byte readUnitByte;

    /// <summary>
    /// Set by Read and SearchAll and cleared in their completion delegates; OnIsBusyChanged
    /// re-raises the properties derived from it.
    /// </summary>
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// Emptied at the start of every round, so it only ever holds the latest round's error.
    /// </summary>
    [ObservableProperty] private string fault = "";
    /// <summary>
    /// Headline and Detail are replaced only by a read that produced sections; a product change
    /// resets them to the not-read texts.
    /// </summary>
    [ObservableProperty] private string headline = "Not read yet.";
    [ObservableProperty] private string detail = "Pick the product on the bench and press Read - one round pulls its identity and diagnostics.";

    /// <summary>
    /// The connection is required and throws ArgumentNullException when missing; the log is
    /// optional.
    /// </summary>
    public OverviewViewModel(ConnectionViewModel connection, SessionLog? log)
    {
        this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
        this.log = log ?? new SessionLog();
        // The order here is the order offered to the operator; the first entry matches the default
        // SelectedProduct.
        Products = new[] { "OBLERO RTU", "TALSARA IO", "TALSARA V-I", "LORVOTRO" };
        Sections = new ObservableCollection<OverviewSection>();
        SurveyRows = new ObservableCollection<SurveyListItem>();

        // CanUse, LinkText and LinkDetail are computed from the connection and have no
        // notifications of their own, so these handlers raise them when the connection reports a
        // change.
        connection.LineUseChanged += () =>
        {
            OnPropertyChanged(nameof(CanUse));
        };
        // The bool argument is ignored; every property is re-read from the connection.
        connection.LinkStateChanged += (bool _) =>
        {
            OnPropertyChanged(nameof(CanUse));
            OnPropertyChanged(nameof(LinkText));
            OnPropertyChanged(nameof(LinkDetail));
        };
    }

    public IList<string> Products { get; }
    public ObservableCollection<OverviewSection> Sections { get; }

    /// <summary>
    /// True only when linked and when neither this screen nor terminal sending, uploading or
    /// another line user holds the line. SearchAll checks all of this; Read itself checks only
    /// IsBusy and IsLineBusy.
    /// </summary>
    public bool CanUse => connection.IsLinked && !IsBusy && !connection.IsTerminalSending && !connection.IsUploading
                          && !connection.IsLineBusy;

    public string LinkText => connection.IsLinked ? "connected" : "not connected";

    /// <summary>
    /// With three open links, for example, this shows the first link's name followed by "(+2 more
    /// socket(s))".
    /// </summary>
    public string LinkDetail
    {
        get
        {
            var link = connection.Link;
            return link == null
                ? "Open a serial port or a TCP socket on the top bar first."
                : link.Name + (connection.Links.Count > 1 ? "  (+" + (connection.Links.Count - 1) + " more socket(s))" : "");
        }
    }

    /// <summary>The LORVOTRO read addresses the gateway module inside the device, so the unit number is not asked for.</summary>
    public bool NeedsUnitId => SelectedProduct != "LORVOTRO";
    /// <summary>
    /// The unit box is locked in broadcast mode because discovery supplies the id.
    /// </summary>
    public bool UnitIdEditable => !UseBroadcast;

    /// <summary>
    /// Drops everything from the previous read so the cards and the open button never point at
    /// another product. Emptying LastReadProduct disables CanOpenProduct.
    /// </summary>
    partial void OnSelectedProductChanged(string value)
    {
        OnPropertyChanged(nameof(NeedsUnitId));
        lastReadVariant = null;
        LastReadProduct = "";
        FoundText = "";
        Sections.Clear();
        Headline = "Not read yet.";
        Detail = "Press Read to pull " + value + "'s identity and diagnostics in one round.";
    }

    /// <summary>
    /// A found-id note from a broadcast read no longer applies once the mode changes.
    /// </summary>
    partial void OnUseBroadcastChanged(bool value)
    {
        OnPropertyChanged(nameof(UnitIdEditable));
        FoundText = "";
    }

    /// <summary>
    /// The card button's enablement and label both derive from LastReadProduct.
    /// </summary>
    partial void OnLastReadProductChanged(string value)
    {
        OnPropertyChanged(nameof(CanOpenProduct));
        OnPropertyChanged(nameof(OpenProductText));
    }

    /// <summary>
    /// CanUse, CanOpenProduct and CanOpenRows all depend on IsBusy but are computed, so each is
    /// raised here.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUse));
        OnPropertyChanged(nameof(CanOpenProduct));
        OnPropertyChanged(nameof(CanOpenRows));
    }

    /// <summary>The firmware-relevant facts of the last read, for the firmware screens.</summary>
    public event Action<FirmwareDevice>? DeviceRead;

    // ---- Reading one product -------------------------------------------------

    [RelayCommand]
    private void Read()
    {
        // IsBusy is set below before DeviceWork.Run, so a second press during a read returns here.
        if (IsBusy || connection.IsLineBusy)
            return;
        // Taken once, so changing the selection mid-read affects neither the path taken nor the
        // fault text.
        string product = SelectedProduct;
        // LORVOTRO has no unit id, so its read never runs discovery even when the broadcast box is
        // ticked.
        bool broadcast = UseBroadcast && product != "LORVOTRO";
        // These locals are captured by all three delegates; found stays -1 unless discovery
        // returns a value.
        var sections = new List<OverviewSection>();
        var text = new OverviewText();
        int found = -1;
        // Starts as the typed id; broadcast discovery replaces it inside the work delegate.
        readUnit = UnitId;
        IsBusy = true;
        Fault = "";
        FoundText = "";
        // Cleared before starting so a failed read leaves no card target from an earlier one.
        lastReadVariant = null;
        LastReadProduct = "";

        DeviceWork.Run(
            () =>
            {
                // Unit 0 on one of these lines means "the card that tells you its own number" - the
                // commands that identify a device, not the operator's choice of who to ask. It only
                // works on a line with one device on it, so the answer always comes back stamped
                // with the number it really is.
                if (broadcast)
                {
                    // Only the OBLERO RTU uses OBLERO discovery; both TALSARA products use TALSARA
                    // discovery. Every Master() call builds a new master from the connection.
                    found = product == "OBLERO RTU"
                        ? ObleroDevice.Discover(Master())
                        : TalsaraDevice.Discover(Master());
                    readUnit = found;
                    // Cast directly rather than through ModbusUnit.ToByte.
                    readUnitByte = (byte)found;
                }
                else if (product != "LORVOTRO")
                {
                    // Only a non-LORVOTRO product sets the byte form. ReadLorvotro never uses readUnitByte.
                    readUnitByte = ModbusUnit.ToByte(readUnit);
                }

                // Dispatch on the product string: "TALSARA IO" and "TALSARA V-I" both fall to
                // ReadTalsara, which branches on the name itself.
                if (product == "OBLERO RTU")
                {
                    ReadOblero(sections, text);
                }
                else if (product == "LORVOTRO")
                {
                    ReadLorvotro(sections, text);
                }
                else
                {
                    ReadTalsara(sections, product, text);
                }
            },
            ex =>
            {
                // If broadcast was on and found was never set, the failure is reported as a
                // discovery failure; otherwise Explain turns the exception into a hint.
                Fault = product + ": "
                        + (broadcast && found < 0
                            ? "no device told its unit id - check the link and that only one device is on the line"
                            : Explain(ex));
                // The session log keeps the raw exception message, while Fault shows the explained
                // one.
                log.Error("overview " + product + ": " + ex.Message);
            },
            () =>
            {
                // The collected text.Log lines reach the session log here, in the order the read
                // produced them.
                IsBusy = false;
                foreach (var line in text.Log)
                    log.Info(line);
                // Writing the found id back into UnitId makes a later non-broadcast read target
                // the same device.
                if (broadcast && found >= 0)
                {
                    FoundText = "unit id found: " + found;
                    UnitId = found;
                }
                // With no sections, the previous sections, headline and detail stay on screen.
                if (sections.Count == 0)
                    return;
                Sections.Clear();
                foreach (var s in sections)
                    Sections.Add(s);
                Headline = text.Headline;
                Detail = text.Detail;
                // The last-read unit, variant and product are set together and only here, after
                // sections exist, so OpenProduct always sees a consistent triple.
                lastReadUnit = readUnit;
                lastReadVariant = text.Variant;
                LastReadProduct = product;
                // Only the OBLERO paths and the TALSARA IO path set text.Device, so LORVOTRO and
                // TALSARA V-I reads raise no DeviceRead.
                if (text.Device != null)
                    DeviceRead?.Invoke(text.Device);
            });
    }

    /// <summary>
    /// Maps two exception types to wiring hints; any other exception is shown with its own message.
    /// </summary>
    private static string Explain(Exception ex)
    {
        if (ex is ModbusNoReplyException)
            return "no reply - check the unit id, the framing and which product is actually on the line";
        if (ex is TimeoutException)
            return "no reply within the timeout - check the link and which product is on it";
        return ex.Message;
    }

    /// <summary>
    /// Throws "Not connected" when there is no link, so every Modbus product path fails before
    /// talking to the line; each call returns a new master bound to the session log.
    /// </summary>
    private ModbusMaster Master()
    {
        if (connection.Link == null)
            throw new InvalidOperationException("Not connected");
        return connection.CreateModbusMaster(log);
    }

    /// <summary>
    /// Reads the identity once and uses it to choose the layout: v2 cards go to ReadObleroV2,
    /// others get Identity, Health and counter sections.
    /// </summary>
    private void ReadOblero(List<OverviewSection> sections, OverviewText text)
    {
        var device = new ObleroDevice(Master(), readUnitByte)
        {
            GenerationCache = connection.ObleroGenerations,
            LinkKey = connection.Link
        };
        ObleroIdentity identity = device.ReadIdentity();
        if (identity.IsV2)
        {
            ReadObleroV2(device, identity, sections, text);
            return;
        }

        ObleroDiagnostics diagnostics = identity.Diagnostics;
        // The board is read only when the diagnostics report HasAbStaging; otherwise it is fixed
        // at 8, matching the "hardware type 8" row. It is null when the board read gets no answer,
        // which is logged below.
        int? board = diagnostics.HasAbStaging ? FirmwareStartPlan.ReadObleroBoard(device, identity.Caps) : 8;
        if (diagnostics.HasAbStaging && !board.HasValue)
            text.Log.Add("overview OBLERO: board type (address 0xDF) did not answer - not known");

        var ident = new OverviewSection("Identity");
        ident.Add("Product", "OBLERO RTU (Gen3)", "hardware type 8");
        // Shows the id this read used (typed or discovered) and the framing the connection uses.
        ident.Add("Unit id", readUnit, ModbusFraming.FramingName(connection.DeviceUsesModbusTcp));
        ident.Add("Firmware running", identity.Running, "the image the card runs now", "address 0xA8");
        ident.Add("Firmware original", identity.Original, "factory image", "address 0xA6");
        ident.Add("CAPS", identity.Caps, "register map version of the card; it decides which blocks this tool reads", "address 0xC0");
        ident.Add("BUILD_ID", identity.BuildId.ToString(CultureInfo.InvariantCulture), "build number of the running image", "address 0xCF");
        ident.Add(OverviewLines.ObleroUpdateMethod(identity));
        sections.Add(ident);

        var health = new OverviewSection("Health");
        foreach (OverviewLine line in OverviewLines.ObleroHealth(diagnostics))
            health.Add(line);
        sections.Add(health);

        var counters = new OverviewSection("OBLERO counters");
        // Bounded by both the values read and the known names, so neither is indexed past its end;
        // a shorter catalog leaves the meaning empty. Counter i is labelled at 0xC0+i, so i = 5
        // gives "address 0xC5".
        for (int i = 0; i < diagnostics.Values.Count && i < ObleroDiagnostics.Names.Length; i++)
        {
            counters.Add(ObleroDiagnostics.Names[i], diagnostics[i],
                i < ObleroDiagnosticsCatalog.Items.Count ? ObleroDiagnosticsCatalog.Items[i].Meaning : "",
                "address 0x" + (0xC0 + i).ToString("X2", CultureInfo.InvariantCulture));
        }
        sections.Add(counters);

        // The board passed here may be null when it could not be read.
        text.Device = FirmwareDevice.FromOblero(readUnit, identity, board, "Overview");
        text.Headline = "OBLERO RTU · " + identity.Running + " · CAPS " + identity.Caps;
        // The count is the number of values actually returned, not the number of names.
        text.Detail = "Identity and all " + diagnostics.Values.Count + " diagnostics counters read in one round.";
    }

    /// <summary>
    /// Handles firmware without diagnostics counters: reads settings block 0 and the monitoring
    /// values instead, then lists both.
    /// </summary>
    private void ReadObleroV2(ObleroDevice device, ObleroIdentity identity, List<OverviewSection> sections, OverviewText text)
    {
        ObleroP1Settings settings = device.ReadP1(0);
        ObleroMonitoring monitoring = device.ReadMonitoring();

        var ident = new OverviewSection("Identity");
        ident.Add("Product", "OBLERO RTU v2.x", "earlier generation - no diagnostics counters");
        // This note goes straight to the session log rather than into text.Log.
        log.Info("overview OBLERO v2.x: " + ObleroV2.SilentProbeText);
        ident.Add("Unit id", readUnit, ModbusFraming.FramingName(connection.DeviceUsesModbusTcp));
        ident.Add("Firmware running", identity.Running, "0xA8 stamp");
        ident.Add("Firmware original", identity.Original, "factory image");
        ident.Add(OverviewLines.ObleroUpdateMethod(identity));
        sections.Add(ident);
        // The board is passed as a fixed 8 because this path has no board read.
        text.Device = FirmwareDevice.FromOblero(readUnit, identity, 8, "Overview");

        var live = new OverviewSection("OBLERO live values");
        // Fifteen fixed entries; indexes 2, 3 and 4 get their own formatting and the rest use
        // monitoring.Text.
        for (int i = 0; i < 15; i++)
        {
            string address = "0x" + ObleroMonitoring.RegisterOf(i).ToString("X2", CultureInfo.InvariantCulture);
            uint value = monitoring[i];
            if (i == 2)
            {
                // Entry 2 is a count of seconds. For example, 93784 shows as "93784 s" with the
                // note "1 d 02:03:04"; the day part is left out when it is zero.
                TimeSpan up = TimeSpan.FromSeconds(value);
                live.Add(ObleroMonitoring.Names[i], value + " s",
                    address + " · " + (up.Days > 0 ? up.Days + " d " : "")
                    + up.Hours.ToString("00", CultureInfo.InvariantCulture) + ":"
                    + up.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":"
                    + up.Seconds.ToString("00", CultureInfo.InvariantCulture));
            }
            else if (i == 3 || i == 4)
            {
                // Entries 3 and 4 are raw firmware stamps, shown decoded with the raw value as
                // eight hex digits in the note.
                live.Add(ObleroMonitoring.Names[i], ObleroFirmwareStamp.FromRaw(value),
                    address + " · " + value.ToString("X8", CultureInfo.InvariantCulture));
            }
            else
            {
                live.Add(ObleroMonitoring.Names[i], monitoring.Text(i), address);
            }
        }
        sections.Add(live);

        var p1 = new OverviewSection("OBLERO settings");
        for (int i = 0; i < settings.Count; i++)
        {
            // Setting i sits at register 0x80+i, so i = 2 is shown as 0x82.
            ushort register = (ushort)(0x80 + i);
            p1.Add(ObleroV2.P1Name(register), settings[register], "0x" + register.ToString("X2", CultureInfo.InvariantCulture));
        }
        sections.Add(p1);

        text.Headline = "OBLERO RTU · " + identity.Running + " · v2.x (pre-Gen3)";
        text.Detail = "Stamps, the 15 monitoring values and the 6 P1 settings read in one round; this firmware has no diagnostics counters.";
    }

    /// <summary>
    /// Serves both TALSARA products. Settings are read first; TALSARA IO then adds diagnostics and
    /// type detection, while TALSARA V-I adds the status registers.
    /// </summary>
    private void ReadTalsara(List<OverviewSection> sections, string product, OverviewText text)
    {
        var device = new TalsaraDevice(Master(), readUnitByte);
        TalsaraSettings settings = device.ReadSettings();

        var ident = new OverviewSection("Identity");
        ident.Add("Product", product, "hardware type 7");
        // The id shown is the one the device reports in its settings, not readUnit.
        ident.Add("Unit id", settings.ModbusAddress, ModbusFraming.FramingName(connection.DeviceUsesModbusTcp));
        ident.Add("Firmware original", settings.FirmwareOriginal, "P2 0xA4");
        ident.Add("Firmware upgraded",
            settings.FirmwareUpgraded is null || settings.FirmwareUpgraded.IsBlank ? "not upgraded" : (object)settings.FirmwareUpgraded,
            "P2 0xA6");
        ident.Add("Save on reset", settings.SaveOnResetConfig, "0x81");
        ident.Add("Output on repower", settings.OutputSettingOnRepower, "0x82");
        // This row is only added when IsReset is zero or more.
        if (settings.IsReset >= 0)
            ident.Add("Is reset", settings.IsReset, "0x83 · self reset, not a power cut");

        TalsaraTypeFinding? finding = null;
        if (product != "TALSARA V-I")
        {
            TalsaraDiagnostics? diagnostics = device.ReadV3Diagnostics(settings);
            ident.Add(OverviewLines.TalsaraUpdateMethod(true, diagnostics));
            // Prefers the upgraded stamp when it is present and not blank, then the original
            // stamp, then an empty string.
            string firmware = settings.FirmwareUpgraded is not null && !settings.FirmwareUpgraded.IsBlank
                ? settings.FirmwareUpgraded.ToString()!
                : settings.FirmwareOriginal is not null ? settings.FirmwareOriginal.ToString()! : "";
            // This branch only runs for TALSARA IO, so the literal matches the product.
            text.Device = FirmwareDevice.FromTalsara(readUnit, "TALSARA IO", true, diagnostics, firmware, "Overview");
            if (diagnostics != null)
            {
                ident.Add("Build", diagnostics.ValueText(6), "0xC6");
                ident.Add("Reset cause", TalsaraDiagnostics.ResetCauseText(diagnostics.ResetCause), "0xC0");
            }

            // The probe is passed as a delegate, so the finder decides whether to run it at all.
            finding = TalsaraTypeFinder.Find(diagnostics, () => TalsaraProbe.Run(device));
            // The note says whether the type came from the board register or from detection.
            ident.Add("Type", finding.RowText, finding.FromBoard ? "0xCD board type" : "detect type");
            if (finding.Probe != null)
            {
                foreach (TalsaraProbeStep step in finding.Probe.Steps)
                    text.Log.Add("overview detect type: " + step);
            }
            // Only a found type becomes the variant handed to the product card.
            if (finding.Found)
                text.Variant = finding.Variant;
        }
        sections.Add(ident);

        var counters = new OverviewSection("Counters (P2)");
        counters.Add("Reads", settings.ReadCounter, "0xA0");
        counters.Add("Uptime", settings.UptimeText + " (" + settings.UptimeSeconds + " s)", "0xA2");
        sections.Add(counters);

        if (product == "TALSARA V-I")
        {
            ushort[] status = device.ReadStatusConfig();
            var statusSection = new OverviewSection("System and metering status");
            // Up to four registers, bounded by the array actually returned. A value of 258, for
            // example, shows as "258 (0x0102)".
            for (int i = 0; i <= 3 && i < status.Length; i++)
            {
                statusSection.Add(TalsaraRegisters.StatusConfigNames[i],
                    status[i] + " (0x" + status[i].ToString("X4", CultureInfo.InvariantCulture) + ")",
                    "0x" + TalsaraRegisters.Address(3, i).ToString("X4", CultureInfo.InvariantCulture));
            }
            sections.Add(statusSection);
        }

        text.Headline = product + " · id " + settings.ModbusAddress + " · " + settings.FirmwareOriginal;
        // finding is assigned on every path that is not TALSARA V-I, so the null-forgiving access
        // holds.
        text.Detail = product == "TALSARA V-I"
            ? "Settings, counters and the four status registers read in one round."
            : finding!.Detail;
    }

    /// <summary>
    /// Sends four requests in a fixed order: device info, firmware, clock and radio configuration.
    /// Any reply that parses to null is shown as "?" rather than failing the read.
    /// </summary>
    private void ReadLorvotro(List<OverviewSection> sections, OverviewText text)
    {
        // LORVOTRO is read over the link with its own session, not through a Modbus master.
        var link = connection.Link;
        if (link == null)
            throw new InvalidOperationException("Not connected");
        // A new session is created for each read over the current link.
        var session = new LorvotroSession(link, log);
        LorvotroDeviceInfo? info = LorvotroWmBus.ParseDeviceInfo(session.Request(LorvotroWmBus.GetDeviceInfo(), 1, 4));
        LorvotroFirmwareInfo? firmware = LorvotroWmBus.ParseFirmwareInfo(session.Request(LorvotroWmBus.GetFirmwareInfo(), 1, 6));
        DateTime? clock = LorvotroWmBus.ParseRtc(session.Request(LorvotroWmBus.GetRtc(), 1, 16));
        LorvotroRadioConfig? radio = LorvotroRadioConfig.Parse(session.Request(LorvotroWmBus.GetRadioConfig(), 9, 6));

        var ident = new OverviewSection("Identity");
        ident.Add("Product", "LORVOTRO wM-Bus collector", "");
        ident.Add("Module", info != null ? info.ModuleTypeName : "?", "DEVMGMT 0x04");
        ident.Add("Device number", info != null ? (object)info.DeviceId : "?", "uint32");
        sections.Add(ident);

        var fw = new OverviewSection("Firmware");
        fw.Add("Version", firmware != null ? firmware.Version : "?", "DEVMGMT 0x06");
        fw.Add("Build date", firmware != null ? firmware.BuildDate : "?", "10 ASCII characters");
        fw.Add("Name", firmware != null ? firmware.Name : "?", "");
        sections.Add(fw);

        var radioSection = new OverviewSection("Radio and clock");
        radioSection.Add("Device time",
            clock.HasValue ? clock.Value.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) : "?",
            "unix seconds, LE");
        radioSection.Add("Link mode", radio != null ? LorvotroRadioConfig.LinkModeName(radio.LinkMode) : "?", "APPMGMT 0x06");
        radioSection.Add("LED flash", radio != null ? radio.LedFlashTimeMs + " ms" : "?", "5..5000 ms");
        radioSection.Add("Address filter", radio != null ? (radio.AddressFilter ? "on" : "off") : "?", "");
        sections.Add(radioSection);

        // Either part falls back to "?" when its reply did not parse.
        text.Headline = "LORVOTRO · " + (info != null ? info.ModuleTypeName : "?") + " · " + (firmware != null ? firmware.Version : "?");
        text.Detail = "Device info, firmware, clock and radio configuration read in one round.";
    }

    // ---- Product cards ---------------------------------------------------------

    public bool CanOpenProduct => !string.IsNullOrEmpty(LastReadProduct) && !IsBusy;
    /// <summary>
    /// Only shown when CanOpenProduct holds, so the label never reads with an empty product.
    /// </summary>
    public string OpenProductText => "Open in " + LastReadProduct;

    /// <summary>What the last read found, for the button on its card.</summary>
    public event Action<string, int, TalsaraVariant?>? OpenProductRequested;

    /// <summary>
    /// Re-checks CanOpenProduct because the command can be invoked directly. The unit and variant
    /// passed come from the same successful read as the product.
    /// </summary>
    [RelayCommand]
    private void OpenProduct()
    {
        if (CanOpenProduct)
            OpenProductRequested?.Invoke(LastReadProduct, lastReadUnit, lastReadVariant);
    }

    // ---- Search all addresses ------------------------------------------------

    public ObservableCollection<SurveyListItem> SurveyRows { get; }

    /// <summary>
    /// Computed, so every change to SurveyRows is followed by an explicit notification.
    /// </summary>
    public bool HasSurveyRows => SurveyRows.Count > 0;

    public string SpeedNote => "Only devices at the current speed answer.";

    [ObservableProperty] private bool isSearching;
    [ObservableProperty] private string searchText = "";

    /// <summary>
    /// Non-null only while a search runs, which lets StopSearchAll reach the current token.
    /// </summary>
    private CancellationTokenSource? surveyStop;

    /// <summary>
    /// Rows can be opened whenever no round is running, even without a link.
    /// </summary>
    public bool CanOpenRows => !IsBusy;

    /// <summary>The found devices, for the Devices screen.</summary>
    public event Action<IList<SurveyRow>>? SurveyFinished;

    [RelayCommand]
    private void SearchAll()
    {
        // Unlike Read, this checks every condition in CanUse.
        if (!CanUse)
            return;
        var cts = new CancellationTokenSource();
        var found = new List<SurveyRow>();
        // Starts at 247, the count of Modbus unicast addresses (1 to 247), until the first
        // progress callback reports the survey's own total.
        int scanned = 0, total = 247;
        surveyStop = cts;
        SurveyRows.Clear();
        OnPropertyChanged(nameof(HasSurveyRows));
        IsSearching = true;
        IsBusy = true;
        Fault = "";
        SearchText = SurveyScreen.ProgressText(0, total, 0);

        // Progress and found rows come back through DeviceWork.Dispatch because they change bound
        // properties and collections; found is only changed inside those dispatched actions.
        DeviceWork.Run(
            () => DeviceSurvey.SearchAll(Master(), cts.Token,
                (n, t) => DeviceWork.Dispatch(() =>
                {
                    // Kept so the final summary reports the last progress seen, including after a
                    // stop.
                    scanned = n;
                    total = t;
                    SearchText = SurveyScreen.ProgressText(n, t, found.Count);
                }),
                row => DeviceWork.Dispatch(() =>
                {
                    found.Add(row);
                    SurveyRows.Add(SurveyScreen.Item(row));
                    OnPropertyChanged(nameof(HasSurveyRows));
                })),
            ex =>
            {
                // A failed survey keeps the rows found so far; the completion delegate still
                // summarises them.
                Fault = "Search all addresses: " + Explain(ex);
                log.Error("overview search all: " + ex.Message);
            },
            () =>
            {
                // The summary notes whether the sweep was stopped, read from the token's
                // cancellation state.
                IsBusy = false;
                IsSearching = false;
                surveyStop = null;
                SearchText = SurveyScreen.Summary(scanned, total, found.Count, cts.IsCancellationRequested);
                // Optional fields are left out of the log line when they are empty.
                foreach (var row in found)
                    log.Info("overview search all: unit " + row.Unit.ToString(CultureInfo.InvariantCulture)
                             + " " + row.Product
                             + (string.IsNullOrEmpty(row.TypeText) ? "" : " " + row.TypeText)
                             + (string.IsNullOrEmpty(row.Firmware) ? "" : " " + row.Firmware)
                             + (string.IsNullOrEmpty(row.Note) ? "" : " (" + row.Note + ")"));
                // Subscribers receive the same list that was filled during the sweep.
                SurveyFinished?.Invoke(found);
            });
    }

    [RelayCommand]
    private void StopSearchAll()
    {
        // Does nothing when no search is running.
        surveyStop?.Cancel();
    }

    [RelayCommand]
    private void OpenRow(SurveyListItem? item)
    {
        // Ignores rows that cannot be opened and any press while a round holds the line.
        if (item == null || !item.CanOpen || IsBusy)
            return;
        OpenProductRequested?.Invoke(item.OpenTarget, item.Unit, item.Variant);
    }

    /// <summary>Everything one overview read produces, built on the worker and applied on the dispatcher.</summary>
    private sealed class OverviewText
    {
        /// <summary>
        /// Set only when TALSARA type detection finds a variant.
        /// </summary>
        public TalsaraVariant? Variant;
        /// <summary>
        /// Stays null for LORVOTRO and TALSARA V-I reads, which is what suppresses DeviceRead.
        /// </summary>
        public FirmwareDevice? Device;
        public string Headline = "";
        public string Detail = "";
        /// <summary>
        /// Lines gathered during the read that the completion delegate writes to the session log.
        /// </summary>
        public List<string> Log = new List<string>();
    }
}
