/*
 * Drives one meter screen: each tab reads its block of device registers through the base class's
 * Busy wrapper and turns the raw numbers into row view models the view binds to. Every command
 * follows the same shape: a device call fills a local, then a follow-up step that returns early
 * when that local is still null rebuilds or updates the matching collection. Writes always end by
 * re-running the matching read command, so the grid shows what the device holds rather than what
 * was typed. Offset calibration is split into two steps: the read stores suggested values in
 * offsetValues, and the write sends only those.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZTerminal.Talsara;

namespace ZTerminal.App.ViewModels;

/// <summary>TALSARA, V-I meters. Metering values with the phase vector diagram, status and config,
/// harmonics, and factory calibration.</summary>
public partial class TalsaraViViewModel : TalsaraScreenViewModel
{
    /// <summary>Square size of the phase-diagram canvas, in pixels.</summary>
    public const double VectorCanvasSize = 300;

    /// <summary>Largest arrow length on the diagram, in pixels.</summary>
    public const double VectorRadius = 110;

    /// <summary>
    /// Builds the fixed rows once, so later reads only fill in values. Status/config gets 14 rows,
    /// and rows 0-3 are created read-only. Thresholds map to status/config offsets 6..11, so
    /// threshold i is written at register 6 + i. The gain and offset rows follow the calibration
    /// offset tables, one row per table entry.
    /// </summary>
    public TalsaraViViewModel(ConnectionViewModel connection, SessionLog log) : base(connection, log)
    {
        for (var i = 0; i < 14; i++)
            StatusConfig.Add(new RegisterRowViewModel("status", i,
                TalsaraRegisters.StatusConfigNames[i], i >= 4));  // status registers are read-only, config isn't
        FunctionEnable0 = Fields(TalsaraViConfig.FunctionEnable0);
        FunctionEnable1 = Fields(TalsaraViConfig.FunctionEnable1);
        MeteringMode = Fields(TalsaraViConfig.MeteringMode);
        PgaGain = Fields(TalsaraViConfig.PgaGain);
        for (var i = 0; i < 6; i++)
            Thresholds.Add(new RegisterRowViewModel("threshold", 6 + i, TalsaraViConfig.ThresholdNames[i], true));
        for (var i = 0; i < TalsaraCalibration.GainOffsets.Length; i++) Gains.Add(new GainRowViewModel(i));
        for (var i = 0; i < TalsaraCalibration.OffsetOffsets.Length; i++) Offsets.Add(new OffsetRowViewModel(i));
    }

    /// <summary>
    /// Phase choices for the harmonics view: 0, 1 and 2 index into "ABC" when the rows are
    /// labelled.
    /// </summary>
    public IList<int> Phases { get; } = new[] { 0, 1, 2 };
    /// <summary>
    /// ReadCalibration matches these labels only by their leading word ("Config", "Cal", "Harm",
    /// "Adj", "Raw"), so a renamed entry must keep its prefix.
    /// </summary>
    public IList<string> CalibrationBlocks { get; } =
        new[] { "Config (0x00)", "Cal (0x20)", "Harm (0x40)", "Adj (0x60)", "Raw RMS" };
    public ObservableCollection<NamedValue> Measurements { get; } = [];
    public ObservableCollection<NamedValue> Harmonics { get; } = [];
    public ObservableCollection<RegisterRowViewModel> Calibration { get; } = [];
    public ObservableCollection<RegisterRowViewModel> StatusConfig { get; } = [];
    public ObservableCollection<ConfigFieldViewModel> FunctionEnable0 { get; }
    public ObservableCollection<ConfigFieldViewModel> FunctionEnable1 { get; }
    public ObservableCollection<ConfigFieldViewModel> MeteringMode { get; }
    public ObservableCollection<ConfigFieldViewModel> PgaGain { get; }
    public ObservableCollection<RegisterRowViewModel> Thresholds { get; } = [];
    public ObservableCollection<GainRowViewModel> Gains { get; } = [];
    public ObservableCollection<OffsetRowViewModel> Offsets { get; } = [];
    public ObservableCollection<VectorArrowViewModel> VectorArrows { get; } = [];

    /// <summary>Centre of the diagram; every arrow is drawn from here.</summary>
    public double VectorCentre => VectorCanvasSize / 2;

    /// <summary>
    /// Creates one editable control per bit-field of a register, in the field table's order; Show
    /// and ValuesOf rely on that order to pair rows with decoded values.
    /// </summary>
    static ObservableCollection<ConfigFieldViewModel> Fields(TalsaraConfigField[] fields)
    {
        var list = new ObservableCollection<ConfigFieldViewModel>();
        foreach (var f in fields) list.Add(new ConfigFieldViewModel(f));
        return list;
    }

    /// <summary>
    /// Builds the one-line diagnostics summary. A FirmwareUpgraded value that is null or blank is
    /// shown as "not upgraded".
    /// </summary>
    protected override void AfterSettingsRead(TalsaraSettings settings)
    {
        if (settings == null) return;
        var upgraded = settings.FirmwareUpgraded is { IsBlank: false }
            ? settings.FirmwareUpgraded.ToString() : "not upgraded";
        DiagnosticsText = string.Format(CultureInfo.InvariantCulture,
            "reads {0} · uptime {1} ({2} s) · firmware original {3} · upgraded {4}",
            settings.ReadCounter, settings.UptimeText, settings.UptimeSeconds,
            settings.FirmwareOriginal, upgraded);
    }

    [ObservableProperty] int selectedTab;

    /// <summary>
    /// Opening a tab triggers its automatic first read through TabShown.
    /// </summary>
    partial void OnSelectedTabChanged(int value) => TabShown(value);

    protected override int SelectedTabIndex => SelectedTab;

    /// <summary>
    /// Each tab index is paired with its read command and with a test for whether that tab still
    /// has nothing loaded. Measurements, harmonics and calibration count as empty when their
    /// collection is empty. Status/config and thresholds count as empty when their first row has no
    /// value. Gains count as empty when their first row has no current value. Tab 5 is only
    /// considered when at least one gain row exists.
    /// </summary>
    protected override void TabShown(int value)
    {
        switch (value)
        {
            case 0: TabAutoRead.Once(CanUse, Measurements.Count == 0, () => ReadMeasurementsCommand.Execute(null)); break;
            case 1: TabAutoRead.Once(CanUse, Bos(StatusConfig), () => ReadStatusConfigCommand.Execute(null)); break;
            case 2: TabAutoRead.Once(CanUse, Bos(Thresholds), () => ReadViConfigCommand.Execute(null)); break;
            case 3: TabAutoRead.Once(CanUse, Harmonics.Count == 0, () => ReadHarmonicsCommand.Execute(null)); break;
            case 4: TabAutoRead.Once(CanUse, Calibration.Count == 0, () => ReadCalibrationCommand.Execute(null)); break;
            case 5: TabAutoRead.Once(CanUse, Gains.Count > 0 && string.IsNullOrEmpty(Gains[0].Current),
                        () => ReadGainsCommand.Execute(null)); break;
        }
    }

    /// <summary>
    /// True when there are no rows or the first row's Value is null or empty. Because the rows are
    /// created in the constructor, in practice this tests whether a read has filled them yet.
    /// </summary>
    static bool Bos(System.Collections.ObjectModel.ObservableCollection<RegisterRowViewModel> rows)
        => rows.Count == 0 || string.IsNullOrEmpty(rows[0].Value);

    /// <summary>Phase to show for harmonic readings: 0=A 1=B 2=C.</summary>
    [ObservableProperty] int harmonicsPhase;

    /// <summary>True for current harmonics/THD, false for voltage.</summary>
    [ObservableProperty] bool harmonicsCurrent = true;

    /// <summary>
    /// The default selects the adjustment block, offset 96 with 16 registers.
    /// </summary>
    [ObservableProperty] string calibrationBlock = "Adj (0x60)";
    [ObservableProperty] string configNote = "";
    [ObservableProperty] string calibrationNote = "";
    [ObservableProperty] string vectorNote = "Read the metering values to draw the phase diagram.";

    // Set after the settings are read.
    [ObservableProperty] string diagnosticsText = "";
    [ObservableProperty] string harmonicsNote = "";
    [ObservableProperty] string offsetLoadNote = "";
    [ObservableProperty] string offsetPhaseNote = "";

    /// <summary>
    /// The write-offsets button is enabled by CanWriteOffsets, which reads this note, so the
    /// command must be told to re-check whenever the note changes.
    /// </summary>
    partial void OnOffsetLoadNoteChanged(string value) => WriteOffsetsCommand.NotifyCanExecuteChanged();

    [RelayCommand]
    private void ReadMeasurements()
    {
        float[] m = null;
        // The detail column gives each value's position: float i starts at register i * 2, because
        // each float takes two 16-bit registers. For example, float 3 is shown as "reg 6".
        Busy("read measurements", () => m = Device().ReadAllMeasurements(), () =>
        {
            if (m == null) return;
            Measurements.Clear();
            for (var i = 0; i < m.Length; i++)
                Measurements.Add(new NamedValue(TalsaraRegisters.MeasurementNames[i],
                    m[i].ToString("0.###", CultureInfo.InvariantCulture),
                    $"float {i} · reg {i * 2}"));
            // The vector diagram is redrawn from the same array, so it always matches the values
            // shown in the list.
            DrawVectors(m);
        });
    }

    /// <summary>Place the phase vectors on the diagram. Voltages and currents are scaled
    /// separately, each against its own largest magnitude.</summary>
    void DrawVectors(float[] m)
    {
        // Old arrows are cleared first, so a short read leaves an empty diagram and an explanatory
        // note rather than stale arrows.
        VectorArrows.Clear();
        // At least 31 floats are needed before vectors are built; anything shorter counts as page
        // 1 not having been read.
        if (m == null || m.Length <= 30)
        {
            VectorNote = "Metering page 1 has not been read yet.";
            return;
        }
        var vectors = TalsaraVectors.From(m);
        var uMax = TalsaraVectors.MaxMagnitude(vectors, false);
        var iMax = TalsaraVectors.MaxMagnitude(vectors, true);
        foreach (var v in vectors)
        {
            // Currents and voltages differ greatly in size, so each arrow is scaled against the
            // largest magnitude of its own kind. That keeps both sets of arrows readable on the
            // same canvas.
            var max = v.IsCurrent ? iMax : uMax;
            VectorArrows.Add(new VectorArrowViewModel(v, max, VectorCentre, VectorRadius));
        }
        VectorNote = string.Format(CultureInfo.InvariantCulture,
            "U scaled to {0:0.#} · I to {1:0.##} (separate scales) · I angle = U angle + power angle",
            uMax, iMax);
    }

    [RelayCommand]
    private void ReadStatusConfig()
    {
        ushort[] s = null;
        Busy("read status/config", () => s = Device().ReadStatusConfig(), () =>
        {
            if (s == null) return;
            for (var i = 0; i < s.Length && i < StatusConfig.Count; i++)
            {
                // Value shows decimal and hex together, for example 4660 becomes "4660 (0x1234)".
                // Wanted is preset to the plain decimal, so writing a row unchanged sends back the
                // value just read. ReadBack stores the raw number.
                StatusConfig[i].Value = s[i] + " (0x" + s[i].ToString("X4", CultureInfo.InvariantCulture) + ")";
                StatusConfig[i].Wanted = s[i].ToString(CultureInfo.InvariantCulture);
                StatusConfig[i].ReadBack = s[i];
            }
        });
    }

    /// <summary>Read every V-I register: 0x04-0x05 (function enable), 0x06-0x0B (thresholds),
    /// 0x0C (metering mode), 0x0D (PGA gain). Decodes each bit-field into its own control.</summary>
    [RelayCommand]
    private void ReadViConfig()
    {
        ushort[] s = null;
        // Uses the same status/config read as the status tab; registers 4, 5, 12 and 13 and the
        // thresholds at 6..11 are picked from that one array.
        Busy("read V-I configuration", () => s = Device().ReadStatusConfig(), () =>
        {
            if (s == null) return;
            Show(FunctionEnable0, TalsaraViConfig.FunctionEnable0, s[4]);
            Show(FunctionEnable1, TalsaraViConfig.FunctionEnable1, s[5]);
            Show(MeteringMode, TalsaraViConfig.MeteringMode, s[12]);
            Show(PgaGain, TalsaraViConfig.PgaGain, s[13]);
            for (var i = 0; i < Thresholds.Count; i++)
            {
                var v = s[6 + i];
                Thresholds[i].Value = v.ToString(CultureInfo.InvariantCulture);
                Thresholds[i].Wanted = v.ToString(CultureInfo.InvariantCulture);
                Thresholds[i].ReadBack = v;
            }
            // An empty warning means the message just confirms the read-back; otherwise the
            // warning is appended to it.
            var warn = TalsaraViGuards.ConfigUncoveredNote(s[4], s[5]);
            ConfigNote = warn.Length == 0 ? "Read back from the device." : "Read back. " + warn;
        });
    }

    /// <summary>
    /// Decodes one register into per-field values and copies them into the rows in order, stopping
    /// at the shorter of the two lists.
    /// </summary>
    static void Show(ObservableCollection<ConfigFieldViewModel> rows, TalsaraConfigField[] fields, ushort register)
    {
        var values = TalsaraViConfig.Decode(fields, register);
        for (var i = 0; i < rows.Count && i < values.Length; i++) rows[i].Value = values[i];
    }

    static int[] ValuesOf(ObservableCollection<ConfigFieldViewModel> rows)
    {
        var values = new int[rows.Count];
        for (var i = 0; i < rows.Count; i++) values[i] = rows[i].Value;
        return values;
    }

    /// <summary>
    /// Packs the current row values back into one 16-bit word and writes it at the given
    /// status/config offset. The follow-up step then reports the hex value written and re-reads the
    /// configuration, so the controls show what the device accepted.
    /// </summary>
    void WriteConfigRegister(string what, int offset, TalsaraConfigField[] fields,
        ObservableCollection<ConfigFieldViewModel> rows)
    {
        var value = TalsaraViConfig.Encode(fields, ValuesOf(rows));
        Busy("write " + what, () => Device().WriteStatusConfig(offset, value), () =>
        {
            ConfigNote = what + " written as 0x" + value.ToString("X4", CultureInfo.InvariantCulture) + ".";
            ReadViConfigCommand.Execute(null);
        });
    }

    [RelayCommand]
    private void WriteFunctionEnable0()
        => WriteConfigRegister("Function enable 0", 4,
            TalsaraViConfig.FunctionEnable0, FunctionEnable0);

    [RelayCommand]
    private void WriteFunctionEnable1()
        => WriteConfigRegister("Function enable 1", 5,
            TalsaraViConfig.FunctionEnable1, FunctionEnable1);

    [RelayCommand]
    private void WriteMeteringMode()
        => WriteConfigRegister("MMode0 (metering method)", 12,
            TalsaraViConfig.MeteringMode, MeteringMode);

    [RelayCommand]
    private void WritePgaGain()
        => WriteConfigRegister("MMode1 (PGA gain)", 13,
            TalsaraViConfig.PgaGain, PgaGain);

    [RelayCommand]
    private void ReadHarmonics()
    {
        float[] h = null, page1 = null;
        // The phase and current/voltage choice are copied before the device work starts, so the
        // labels added afterwards match what was actually requested.
        var isCurrent = HarmonicsCurrent;
        var phase = HarmonicsPhase;
        Busy("read harmonics", () =>
        {
            var d = Device();
            // RMS page 1's PF and active-power values decide whether the harmonic region
            // means anything.
            page1 = d.ReadMeasurements(0, 35);
            // Both reads share one device handle: 35 floats of page 1 first, then the harmonic
            // block for the chosen quantity and phase.
            h = d.ReadHarmonics(isCurrent, phase);
        }, () =>
        {
            if (h == null) return;
            Harmonics.Clear();
            for (var i = 0; i < h.Length; i++)
            {
                // Slot 0 is the 2nd harmonic, so i = 0 is labelled "H2" and i = 30 is labelled
                // "H32". Index 31 and any later index are labelled "THD".
                var name = i < 31
                    ? "H" + (i + 2)
                    : "THD";  // the row after the 31 harmonic slots is THD
                Harmonics.Add(new NamedValue(name, h[i].ToString("0.###", CultureInfo.InvariantCulture),
                    (isCurrent ? "I" : "U") + " phase " + "ABC"[phase]));
            }
            // The guard note reads page1[16 + phase] and page1[20 + phase]. For phase C (2) those
            // are indexes 18 and 22, so at least 23 values are needed; with fewer, the note is
            // cleared.
            if (page1 == null || page1.Length <= 22)
                HarmonicsNote = "";
            else
                HarmonicsNote = TalsaraViGuards.HarmonicsNote(isCurrent, phase,
                    page1[16 + phase], page1[20 + phase]);
        });
    }

    [RelayCommand]
    private void ReadCalibration()
    {
        var block = CalibrationBlock;
        ushort[] r = null;
        int offset = 0, count = 0;
        string[] names = null;
        var raw = block.StartsWith("Raw", StringComparison.Ordinal);
        // Each block label sets the first register offset and the register count. Only the
        // adjustment block and raw RMS have names for their rows. Raw RMS keeps offset 0 and is
        // read with its own call.
        if (block.StartsWith("Config", StringComparison.Ordinal)) { offset = 0; count = 12; }
        else if (block.StartsWith("Cal", StringComparison.Ordinal)) { offset = 32; count = 14; }
        else if (block.StartsWith("Harm", StringComparison.Ordinal)) { offset = 64; count = 8; }
        else if (block.StartsWith("Adj", StringComparison.Ordinal))
        { offset = 96; count = 16; names = TalsaraRegisters.CalibrationAdjNames; }
        else { names = TalsaraRegisters.RawRmsNames; count = 14; }
        Busy("read calibration", () => r = raw ? Device().ReadRawRms() : Device().ReadCalibration(offset, count), () =>
        {
            if (r == null) return;
            Calibration.Clear();
            for (var i = 0; i < r.Length; i++)
            {
                // Rows without a name are labelled by absolute offset. For example, row 3 of the
                // Cal block (offset 32) is labelled "offset 0x23".
                var name = names != null && i < names.Length ? names[i] : "offset 0x" + (offset + i).ToString("X2", CultureInfo.InvariantCulture);
                // Raw RMS rows are created read-only, so WriteRegisterRow ignores them.
                var row = new RegisterRowViewModel("calibration", offset + i, name, !raw);
                row.Value = r[i] + " (0x" + r[i].ToString("X4", CultureInfo.InvariantCulture) + ")";
                row.Wanted = r[i].ToString(CultureInfo.InvariantCulture);
                Calibration.Add(row);
            }
        });
    }

    [RelayCommand]
    private void WriteRegisterRow(RegisterRowViewModel row)
    {
        // A read-only row is ignored without a message. A writable row whose write is disabled
        // reports the row's own note, or a generic boot-gain explanation when that note is empty.
        if (row == null || !row.Writable) return;
        if (!row.WriteEnabled)
        {
            Fault = row.Name + ": " + (row.Note.Length > 0
                ? row.Note
                : "Read-back depends on how the card booted (chip gain at start-up) - change the value to write.");
            return;
        }
        // The typed value must be a whole number in the 16-bit range 0..65535 before it is cast to
        // ushort.
        if (!int.TryParse(row.Wanted, out var v) || v < 0 || v > 0xFFFF) { Fault = row.Name + ": 0..65535"; return; }
        // Calibration rows use the calibration write. Every other row goes to status/config and is
        // then refreshed by the read that owns it: thresholds through the V-I configuration read,
        // everything else through the status/config read.
        if (row.Kind == "calibration")
        {
            Busy("write calibration " + row.Name, () => Device().WriteCalibration(row.Offset, (ushort)v), () =>
            {
                ReadCalibrationCommand.Execute(null);
            });
        }
        else
        {
            Busy("write " + row.Name, () => Device().WriteStatusConfig(row.Offset, (ushort)v), () =>
            {
                if (row.Kind == "threshold") ReadViConfigCommand.Execute(null);
                else ReadStatusConfigCommand.Execute(null);
            });
        }
    }

    /// <summary>The gain registers lie in the adjustment block at 0x60; one read of 16 registers.</summary>
    [RelayCommand]
    private void ReadGains()
    {
        ushort[] adj = null;
        Busy("read gain registers", () => adj = Device().ReadCalibration(96, 16), () =>
        {
            if (adj == null) return;
            foreach (var row in Gains)
            {
                // Gain offsets are absolute register numbers, so 96 is subtracted to index into
                // the 16-register read. For example, offset 98 maps to adj[2]. Offsets outside
                // 96..111 are skipped.
                var block = TalsaraCalibration.GainOffsets[row.Index] - 96;
                if (block < 0 || block >= adj.Length) continue;
                row.Current = adj[block].ToString(CultureInfo.InvariantCulture);
                // The first value read becomes the default, and later reads keep it. After a
                // write, the default therefore still holds the pre-adjustment base rather than the
                // new gain.
                if (row.DefaultValue.Length == 0) row.DefaultValue = row.Current;
                UpdateGainResult(row);
            }
            CalibrationNote = "Gain registers read. 'Default' is the base the adjustment is added to.";
        });
    }

    /// <summary>
    /// Shows the new gain that the default plus the adjustment would give. If either field does not
    /// parse, the result is left blank.
    /// </summary>
    static void UpdateGainResult(GainRowViewModel row)
    {
        if (!ushort.TryParse(row.DefaultValue, out var d)) { row.Result = ""; return; }
        if (!int.TryParse(row.Adjustment, NumberStyles.Integer, CultureInfo.InvariantCulture, out var a))
        { row.Result = ""; return; }
        row.Result = TalsaraCalibration.NewGain(d, a).ToString(CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void WriteGains()
    {
        // Validate every row before writing any of them, so a bad cell stops the whole run.
        var writes = new List<KeyValuePair<int, ushort>>();
        foreach (var row in Gains)
        {
            if (!ushort.TryParse(row.DefaultValue, out var d))
            { Fault = row.Name + ": default must be 0..65535"; return; }
            if (!int.TryParse(row.Adjustment, NumberStyles.Integer, CultureInfo.InvariantCulture, out var a))
            { Fault = row.Name + ": adjustment must be a whole number"; return; }
            // Each write pairs an absolute gain register with the new gain computed from the row's
            // default and adjustment.
            writes.Add(new KeyValuePair<int, ushort>(TalsaraCalibration.GainOffsets[row.Index], TalsaraCalibration.NewGain(d, a)));
        }
        Busy("write gain registers", () =>
        {
            var dev = Device();
            // Registers are written one at a time with a 50 ms pause between them. Afterwards the
            // gains are re-read so the Current column can be checked.
            foreach (var w in writes) { dev.WriteCalibration(w.Key, w.Value); Thread.Sleep(50); }
        }, () =>
        {
            CalibrationNote = writes.Count + " gain register(s) written.";
            ReadGainsCommand.Execute(null);
        });
    }

    /// <summary>
    /// Offsets suggested by the last raw RMS read. It is set to null when that read found the line
    /// loaded, which leaves WriteOffsets nothing to send.
    /// </summary>
    int[] offsetValues;

    /// <summary>Read raw RMS ten times and average.</summary>
    [RelayCommand]
    private void ReadOffsetSuggestions()
    {
        List<ushort[]> readings = null;
        Busy("read raw RMS", () =>
        {
            var dev = Device();
            var list = new List<ushort[]>();
            // Ten successive raw RMS reads are collected; the averages and suggestions are
            // computed from the whole list.
            for (var i = 0; i < 10; i++) list.Add(dev.ReadRawRms());
            readings = list;
        }, () =>
        {
            if (readings == null) return;
            var measurements = TalsaraCalibration.OffsetMeasurements(readings);
            var suggested = TalsaraCalibration.OffsetsFromReadings(readings);
            var written = 0;
            var allowed = TalsaraViGuards.OffsetRowsAllowed(readings);
            // Offsets may only be written when this gate is open; when it is closed the offsets
            // are still shown.
            var open = TalsaraViGuards.OffsetWriteOpen(allowed);
            // Report the first reading that gives a reason.
            var loadNote = "";
            // When writing is blocked, the readings are scanned in order and the first non-empty
            // load note is kept. That note also disables WriteOffsets through CanWriteOffsets.
            if (!open)
                foreach (var reading in readings)
                {
                    loadNote = TalsaraViGuards.OffsetLoadNote(reading);
                    if (loadNote.Length > 0) break;
                }
            OffsetLoadNote = loadNote;
            OffsetPhaseNote = open ? TalsaraViGuards.OffsetPhaseNote(allowed) : "";
            offsetValues = open ? suggested : null;
            foreach (var r in Offsets)
            {
                r.Measured = measurements[r.Index].ToString(CultureInfo.InvariantCulture);
                r.Computed = suggested[r.Index] < 0 ? "-" : suggested[r.Index] + " (0x" + suggested[r.Index].ToString("X4", CultureInfo.InvariantCulture) + ")";
                // A row is written only when the gate is open, its channel is allowed and its
                // suggestion is non-negative. A negative suggestion shows as "-" and is never
                // written.
                r.WillWrite = open && allowed[r.Index] && suggested[r.Index] >= 0;
                r.Status = !open || !allowed[r.Index] ? "loaded - not written"
                    : r.WillWrite ? "will be written" : "";
                if (r.WillWrite) written++;
            }
            // The summary counts the rows marked for writing against all offset rows. Its wording
            // depends on whether a phase note was produced, which happens only when the gate is
            // open.
            CalibrationNote = !open
                ? "The line is loaded, so the offsets are shown but not written."
                : string.Format(CultureInfo.InvariantCulture,
                    OffsetPhaseNote.Length > 0
                        ? "{0} of {1} offset(s) will be written (average of {2} readings). "
                          + "Loaded phases and channels that read zero are skipped."
                        : "{0} of {1} offset(s) will be written (average of {2} readings). "
                          + "Channels that read zero are skipped.",
                    written, Offsets.Count, readings.Count);
        });
    }

    bool CanWriteOffsets() => string.IsNullOrEmpty(OffsetLoadNote);

    /// <summary>Write the offsets computed by the last raw RMS read.</summary>
    [RelayCommand(CanExecute = nameof(CanWriteOffsets))]
    private void WriteOffsets()
    {
        // Re-checks the load note, because the command can also be invoked directly rather than
        // only from an enabled button.
        if (!CanWriteOffsets()) { Fault = OffsetLoadNote; return; }
        var writes = new List<KeyValuePair<int, ushort>>();
        foreach (var r in Offsets)
            if (r.WillWrite && offsetValues != null && offsetValues[r.Index] >= 0)
                writes.Add(new KeyValuePair<int, ushort>(TalsaraCalibration.OffsetOffsets[r.Index],
                    (ushort)offsetValues[r.Index]));
        // Nothing is queued when no read has happened, when the last read was blocked
        // (offsetValues is null), or when no row was marked to write.
        if (writes.Count == 0) { Fault = "Nothing to write - read the raw RMS values first."; return; }
        Busy("write offset registers", () =>
        {
            var dev = Device();
            // Same pacing as the gain writes: one calibration register at a time with 50 ms
            // between writes.
            foreach (var w in writes) { dev.WriteCalibration(w.Key, w.Value); Thread.Sleep(50); }
        }, () => CalibrationNote = writes.Count + " offset register(s) written. Read the gains again to check.");
    }
}
