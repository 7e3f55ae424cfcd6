/*
 * Restores saved control values from a key/value settings file into the connection, terminal and
 * log view-models, then watches those view-models and writes a fresh snapshot once edits settle.
 * Load must run before StartWatching. The loading flag drops change events raised during the
 * restore, and a failed read sets readFailed so StartWatching attaches nothing. Property changes
 * are matched against the three name arrays at the end of the class, while history changes skip
 * that check. Each accepted change restarts one dispatcher timer, so only the last edit in a burst
 * leads to a Save of every value through Snapshot.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Threading;
using ZTerminal.App.ViewModels;
using ZTerminal.Settings;

namespace ZTerminal.App.Services;

/// <summary>Persists the user-set controls between runs: the connection parameters, the send
/// lines with their format, line end and history, the periodic-send settings, the captured file,
/// the frame, the LORVOTRO transmit settings, the display switches and the log filter.
///
/// A change is written SaveDelayMs after the last edit, so a burst of edits produces one write.
/// A failed save is reported once per distinct error and retried on the next change. A file that
/// failed to read is never saved over.
///
/// A restored value that no longer applies (an unknown name, an out-of-range number, a COM port
/// that is gone) is reported in the log and ignored; the control keeps its default. A control
/// that was never saved is left at its default.</summary>
public sealed class AppSettings
{
    /// <summary>How long after a change the settings file is written.</summary>
    public const int SaveDelayMs = 1000;

    private readonly SettingsLocation location;
    private readonly SessionLog log;
    private readonly ConnectionViewModel connection;
    private readonly TerminalViewModel terminal;
    private readonly LogViewModel logScreen;
    private readonly Dispatcher dispatcher;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// loading is true only while Load applies values, so restore-driven property changes are not
    /// scheduled; readFailed, once set, stays set for the rest of the run.
    /// </summary>
    private bool loading, readFailed;
    /// <summary>
    /// Message of the last failed save, compared against the next failure so an identical error is
    /// logged once; cleared by a successful save.
    /// </summary>
    private string lastSaveError;

    public AppSettings(SettingsLocation location, SessionLog log, ShellViewModel shell)
    {
        this.location = location ?? throw new ArgumentNullException(nameof(location));
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        if (shell is null) throw new ArgumentNullException(nameof(shell));
        connection = shell.Connection;
        terminal = shell.Terminal;
        logScreen = shell.Log;
        // The timer and Schedule both run on the constructing thread's dispatcher, so change
        // events raised on other threads are posted here before the timer is touched.
        dispatcher = Dispatcher.CurrentDispatcher;
        timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {Interval = TimeSpan.FromMilliseconds(SaveDelayMs)};
        // The tick stops the timer before saving, so each quiet period yields exactly one save and
        // a later edit must start the timer again.
        timer.Tick += (s, e) => {timer.Stop(); Save();};
    }

    /// <summary>Where the settings are read from and written to (for display).</summary>
    public SettingsLocation Location => location;

    #region load / watch

    /// <summary>Restores the saved settings into the view-models. Call once at run, before
    /// watching starts. Does nothing beyond the log note when persistence is off.</summary>
    public void Load()
    {
        // The location warning is logged even when persistence turns out to be disabled.
        if (location.Warning is not null) log.Warning("settings: " + location.Warning);
        if (!location.Enabled) {log.Info("settings: " + location.Description); return;}
        SettingsFile file;
        try
        {
            // Existence is checked before loading only to add the "(not created yet)" note to the
            // log line.
            var existed = File.Exists(location.Path);
            file = SettingsFile.Load(location.Path);
            log.Info("settings: " + location.Path + (existed ? "" : " (not created yet)"));
        }
        catch (Exception ex)
        {
            readFailed = true; // never save over a file that could not be read
            log.Warning("settings: could not read " + location.Path + ": " + ex.Message +
                        " - defaults kept, settings are not saved this run");
            return;
        }
        // Problems reported while parsing are logged, but the restore still goes ahead with
        // whatever keys were read.
        foreach (var problem in file.Problems) log.Warning("settings: " + problem);
        loading = true;
        try
        {
            ApplyStrip(file);
            ApplyTerminal(file);
            ApplyLog(file);
        }
        finally {loading = false;}
    }

    /// <summary>Starts watching the user-set controls. Call after {@link Load}: loading does
    /// not raise changes, so restoring settings never writes them straight back.</summary>
    public void StartWatching()
    {
        // With persistence off or after a failed read, nothing is subscribed, so Schedule is never
        // reached and the file is never written this run.
        if (!location.Enabled || readFailed) return;
        connection.PropertyChanged += (s, e) => OnChanged(StripProperties, e);
        terminal.PropertyChanged += (s, e) => OnChanged(TerminalProperties, e);
        logScreen.PropertyChanged += (s, e) => OnChanged(LogProperties, e);
        // History changes carry no property name to filter, so a change in either box always
        // schedules a save.
        terminal.HistoryChanged += box => Schedule();
    }

    /// <summary>Writes a pending change now.</summary>
    public void Flush()
    {
        // With no pending change this returns without writing.
        if (!timer.IsEnabled) return;
        timer.Stop();
        Save();
    }

    #endregion

    #region saving

    private void OnChanged(string[] watched, PropertyChangedEventArgs e)
    {
        // A null or empty name, the INotifyPropertyChanged form for "everything changed", is not
        // treated as a change here.
        if (loading || string.IsNullOrEmpty(e.PropertyName)) return;
        var ignored = true;
        foreach (var name in watched)
            if (name == e.PropertyName) {ignored = false; break;}
        if (ignored) return;
        Schedule();
    }

    private void Schedule()
    {
        if (!dispatcher.CheckAccess()) {dispatcher.BeginInvoke(new Action(Schedule)); return;}
        // Stop then Start restarts the full interval: edits at 0, 400 and 900 ms give a single
        // save at about 1900 ms.
        timer.Stop();
        timer.Start();
    }

    private void Save()
    {
        try
        {
            // The whole file is rebuilt from current values on every save rather than patched key
            // by key.
            SettingsFile.Save(location.Path, Snapshot().ToText());
            lastSaveError = null; // a new error, after a good save, gets reported
        }
        catch (Exception ex)
        {
            // Repeated failures with the same message log once; a different message, or the same
            // one after a good save, logs again.
            if (ex.Message != lastSaveError)
                log.Warning("settings: could not save " + location.Path + ": " + ex.Message);
            lastSaveError = ex.Message;
        }
    }

    private SettingsFile Snapshot()
    {
        var f = new SettingsFile();
        var c = connection; var t = terminal;

        // Written as the literal "TCP" or "Serial", the only two values ApplyStrip accepts.
        f.Set("strip.transport", c.IsTcp ? "TCP" : "Serial");
        f.Set("strip.port", c.SelectedPort ?? "");
        f.Set("strip.baud", SettingsFile.FormatInt(c.SelectedBaud));
        // Choices are stored by name rather than index; NameAt clamps an out-of-range index to the
        // nearest entry.
        f.Set("strip.dataBits", NameAt(c.DataBitsNames, c.DataBitsIndex));
        f.Set("strip.parity", NameAt(c.ParityNames, c.ParityIndex));
        f.Set("strip.stopBits", NameAt(c.StopBitsNames, c.StopBitsIndex));
        f.Set("strip.flowControl", NameAt(c.FlowControlNames, c.FlowControlIndex));
        f.Set("strip.host", c.Host ?? "");
        f.Set("strip.tcpPort", c.TcpPort ?? "");
        f.Set("strip.sockets", SettingsFile.FormatInt(c.Sockets));
        f.Set("strip.sendDelayMs", SettingsFile.FormatInt(c.SendDelayMs));
        f.Set("strip.differentiate", SettingsFile.FormatBool(c.Differentiate));
        f.Set("strip.forceReconnect", SettingsFile.FormatBool(c.ForceReconnect));
        f.Set("strip.tcpKeepalive", SettingsFile.FormatBool(c.TcpKeepalive));
        f.Set("strip.tcpFraming", NameAt(c.TcpFramingNames, c.TcpFramingIndex));

        f.Set("terminal.send1.text", t.Send1Text ?? "");
        f.Set("terminal.send1.format", t.Send1Mode.ToString());
        f.Set("terminal.send1.lineEnd", NameAt(t.LineEndNames, t.Send1LineEndIndex));
        f.Set("terminal.send2.text", t.Send2Text ?? "");
        f.Set("terminal.send2.format", t.Send2Mode.ToString());
        f.Set("terminal.send2.lineEnd", NameAt(t.LineEndNames, t.Send2LineEndIndex));

        f.Set("terminal.periodic", SettingsFile.FormatBool(t.Periodic));
        f.Set("terminal.periodMs", SettingsFile.FormatInt(t.PeriodMs));
        f.Set("terminal.gapMs", SettingsFile.FormatInt(t.GapMs));
        f.Set("terminal.filePath", t.FilePath ?? "");
        f.Set("terminal.frame", NameAt(t.FrameNames, t.FrameIndex));
        f.Set("terminal.lorvotroTxMode", NameAt(t.LorvotroTxModeNames, t.LorvotroTxModeIndex));
        // Power is saved as index minus one: index 0 saves -1 and index 14 saves 13, the range
        // ApplyTerminal accepts before adding one back.
        f.Set("terminal.lorvotroTxPowerDbm", SettingsFile.FormatInt(t.LorvotroTxPowerIndex - 1));

        f.Set("terminal.showHex", SettingsFile.FormatBool(t.ShowHex));
        f.Set("terminal.showText", SettingsFile.FormatBool(t.ShowText));
        f.Set("terminal.showTimestamps", SettingsFile.FormatBool(t.ShowTimestamps));
        f.Set("terminal.showSent", SettingsFile.FormatBool(t.ShowSent));

        f.Set("log.filter", logScreen.Filter ?? "");
        // History entries are numbered from 1; ApplyTerminal reads back only numbers 1 to 20.
        for (var i = 0; i < t.Send1History.Count; i++) f.Set(HistoryKey(1, i + 1), t.Send1History[i]);
        for (var i = 0; i < t.Send2History.Count; i++) f.Set(HistoryKey(2, i + 1), t.Send2History[i]);
        return f;
    }

    #endregion

    #region applying

    private void ApplyStrip(SettingsFile f)
    {
        var c = connection;
        string text;
        if (f.TryGet("strip.transport", out text))
        {
            // The match is exact and case-sensitive; anything else is reported and IsTcp keeps its
            // value.
            if (text == "TCP") c.IsTcp = true;
            else if (text == "Serial") c.IsTcp = false;
            else Invalid("strip.transport", text);
        }
        // An empty saved port is skipped silently; a port not in the current Ports list is logged
        // and the existing selection stays.
        if (f.TryGet("strip.port", out text) && text.Length > 0)
        {
            if (c.Ports.Contains(text)) c.SelectedPort = text;
            else log.Warning("settings: strip.port '" + Shorten(text) + "' is not present - " +
                             (c.SelectedPort is not null ? "using " + c.SelectedPort : "no COM port found"));
        }
        // Any int parses here; the setter returns false for a rate not in Bauds, which routes the
        // value to Invalid.
        Int(f, "strip.baud", int.MinValue, int.MaxValue, value =>
        {
            if (!c.Bauds.Contains(value)) return false;
            c.SelectedBaud = value; return true;
        });
        Name(f, "strip.dataBits", c.DataBitsNames, i => c.DataBitsIndex = i);
        Name(f, "strip.parity", c.ParityNames, i => c.ParityIndex = i);
        Name(f, "strip.stopBits", c.StopBitsNames, i => c.StopBitsIndex = i);
        Name(f, "strip.flowControl", c.FlowControlNames, i => c.FlowControlIndex = i);
        if (f.TryGet("strip.host", out text)) c.Host = text;
        if (f.TryGet("strip.tcpPort", out text)) c.TcpPort = text;
        // Socket count must be 1 to 32 and send delay 0 to 600000 ms; values outside are reported
        // and the defaults stay.
        Int(f, "strip.sockets", 1, 32, value => {c.Sockets = value; return true;});
        Int(f, "strip.sendDelayMs", 0, 600_000, value => {c.SendDelayMs = value; return true;});
        Bool(f, "strip.differentiate", value => c.Differentiate = value);
        Bool(f, "strip.forceReconnect", value => c.ForceReconnect = value);
        Bool(f, "strip.tcpKeepalive", value => c.TcpKeepalive = value);
        Name(f, "strip.tcpFraming", c.TcpFramingNames, i => c.TcpFramingIndex = i);
    }

    private void ApplyTerminal(SettingsFile f)
    {
        var t = terminal;
        string text;
        // Modes are saved with ToString, so names are built in Modes order and the found index
        // maps straight back into Modes.
        var modeNames = new List<string>();
        foreach (var m in t.Modes) modeNames.Add(m.ToString());
        if (f.TryGet("terminal.send1.text", out text)) t.Send1Text = text;
        Name(f, "terminal.send1.format", modeNames, i => t.Send1Mode = t.Modes[i]);
        Name(f, "terminal.send1.lineEnd", t.LineEndNames, i => t.Send1LineEndIndex = i);
        if (f.TryGet("terminal.send2.text", out text)) t.Send2Text = text;
        Name(f, "terminal.send2.format", modeNames, i => t.Send2Mode = t.Modes[i]);
        Name(f, "terminal.send2.lineEnd", t.LineEndNames, i => t.Send2LineEndIndex = i);
        Bool(f, "terminal.periodic", value => t.Periodic = value);
        // Period must be at least 50 ms; the gap is limited to 0 to 60000 ms.
        Int(f, "terminal.periodMs", 50, int.MaxValue, value => {t.PeriodMs = value; return true;});
        Int(f, "terminal.gapMs", 0, 60_000, value => {t.GapMs = value; return true;});
        if (f.TryGet("terminal.filePath", out text)) t.FilePath = text;
        Name(f, "terminal.frame", t.FrameNames, i => t.FrameIndex = i);
        Name(f, "terminal.lorvotroTxMode", t.LorvotroTxModeNames, i => t.LorvotroTxModeIndex = i);
        Int(f, "terminal.lorvotroTxPowerDbm", -1, 13, value =>
            {t.LorvotroTxPowerIndex = value + 1; return true;});
        Bool(f, "terminal.showHex", value => t.ShowHex = value);
        Bool(f, "terminal.showText", value => t.ShowText = value);
        Bool(f, "terminal.showTimestamps", value => t.ShowTimestamps = value);
        Bool(f, "terminal.showSent", value => t.ShowSent = value);
        // Gaps are skipped: if only entries 1 and 3 exist, the box gets two entries in that order;
        // a box with none found is left untouched.
        for (var box = 1; box <= 2; box++)
        {
            var entries = new List<string>();
            for (var n = 1; n <= 20; n++)
                if (f.TryGet(HistoryKey(box, n), out text)) entries.Add(text);
            if (entries.Count > 0) t.LoadHistory(box, entries);
        }
    }

    private void ApplyLog(SettingsFile f)
    {
        // The saved filter is restored only if it matches one of the screen's Filters.
        Name(f, "log.filter", logScreen.Filters, i => logScreen.Filter = logScreen.Filters[i]);
    }

    #endregion

    #region helpers

    private static string HistoryKey(int box, int n) => "terminal.send" + box + ".history." + n;

    /// <summary>Restores an on/off control. A value that is not on/off is reported, and the
    /// control keeps its default.</summary>
    private void Bool(SettingsFile f, string key, Action<bool> set)
    {
        string text;
        if (!f.TryGet(key, out text)) return;
        bool value;
        if (SettingsFile.TryParseBool(text, out value)) set(value);
        else Invalid(key, text);
    }

    /// <summary>
    /// A parse failure, a value outside min..max, or a setter returning false each end in the same
    /// warning.
    /// </summary>
    private void Int(SettingsFile f, string key, int min, int max, Func<int, bool> set)
    {
        string text;
        if (!f.TryGet(key, out text)) return;
        int value;
        if (!SettingsFile.TryParseInt(text, min, max, out value) || !set(value)) Invalid(key, text);
    }

    /// <summary>Restores a named choice. An unknown name is reported, and the control keeps
    /// its default.</summary>
    private void Name(SettingsFile f, string key, IList<string> names, Action<int> set)
    {
        string text;
        if (!f.TryGet(key, out text)) return;
        // A negative index means the name is not in the list.
        var index = SettingsFile.IndexOfName(names, text);
        if (index >= 0) set(index); else Invalid(key, text);
    }

    private void Invalid(string key, string value) =>
        log.Warning("settings: " + key + " '" + Shorten(value) + "' is not valid - default kept");

    /// <summary>
    /// A null or empty list gives an empty string; with four names, index -3 becomes 0 and index 9
    /// becomes 3.
    /// </summary>
    private static string NameAt(IList<string> names, int index)
    {
        if (names is null || names.Count == 0) return "";
        index = Math.Max(0, Math.Min(names.Count - 1, index));
        return names[index];
    }

    /// <summary>
    /// CR and LF are shown escaped so the log line stays on one line; text over 60 characters is
    /// cut to 59 plus an ellipsis.
    /// </summary>
    private static string Shorten(string value)
    {
        var shown = (value ?? "").Replace("\r", "\\r").Replace("\n", "\\n");
        return shown.Length <= 60 ? shown : shown.Substring(0, 59) + "…";
    }

    #endregion

    /// <summary>
    /// These names must match the names the view-models raise; a property missing from the lists
    /// never triggers a save by itself, though Snapshot still writes it with the next save.
    /// </summary>
    private static readonly string[] StripProperties = {
        "IsTcp", "SelectedPort", "SelectedBaud", "DataBitsIndex", "ParityIndex", "StopBitsIndex",
        "FlowControlIndex", "Host", "TcpPort", "Sockets", "SendDelayMs", "Differentiate",
        "ForceReconnect", "TcpKeepalive", "TcpFramingIndex"};
    private static readonly string[] TerminalProperties = {
        "Send1Text", "Send2Text", "Send1Mode", "Send2Mode", "Send1LineEndIndex", "Send2LineEndIndex",
        "Periodic", "PeriodMs", "FilePath", "FrameIndex", "LorvotroTxModeIndex", "LorvotroTxPowerIndex",
        "ShowHex", "ShowText", "ShowTimestamps", "ShowSent", "GapMs"};
    private static readonly string[] LogProperties = {"Filter"};
}
