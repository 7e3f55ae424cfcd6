using System.Diagnostics;
using System.IO;
using System.Windows;
using ZTerminal.App.Services;
using ZTerminal.App.ViewModels;
using ZTerminal.Settings;
using ZTerminal.Sim;
using ZTerminal.Talsara;

namespace ZTerminal.App;

/// <summary>
/// Starts the program: the invariant culture, the session log, the shell, the settings and the
/// main window. No port is opened here; only a --sim argument attaches a simulated bench.
/// </summary>
public partial class App : Application
{
    private ShellViewModel shell;
    private AppSettings settings;

    protected override void OnStartup(StartupEventArgs e)
    {
        // First, before any terminal work, so numbers and dates are written the same on every
        // machine; the culture it replaced goes into the log's first line.
        var before = ProcessCulture.UseInvariant();
        base.OnStartup(e);
        var log = new SessionLog();
        log.Info(ProcessCulture.StartLine(before));
        // Built here on the UI thread: the view-models capture its synchronization context and
        // dispatcher.
        shell = new ShellViewModel(log);
        var defaultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppInfo.ProductName, "settings.txt");
        // Load logs the location's warning; it comes before watching, so restoring writes nothing.
        settings = new AppSettings(SettingsLocation.FromArgs(e.Args, defaultPath), log, shell);
        settings.Load();
        settings.StartWatching();
        AttachBench(e.Args, shell.Connection);
        new Views.MainWindow { DataContext = shell, Title = AppInfo.ProductName + " " + shell.BuildStamp }.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A change is otherwise saved only a second after the last edit.
        settings?.Flush();
        // Closes the ports and stops the terminal readers.
        if (shell != null && shell.Connection.IsLinked)
            shell.Connection.Disconnect("closing");
        base.OnExit(e);
    }

    /// <summary>
    /// The simulated bench an argument beginning with --sim asks for, attached in place of a
    /// port: --sim is an OBLERO RTU v3.0; --sim=oblero-v2, --sim=talsara-do, -di, -ai, -ao, -vi
    /// and --sim=lorvotro the others. The simulated device's time follows the clock from here on.
    /// </summary>
    private static void AttachBench(string[] args, ConnectionViewModel connection)
    {
        var sim = Array.Find(args, a => a.StartsWith(SettingsLocation.SimulatorPrefix, StringComparison.Ordinal));
        if (sim == null)
            return;
        TalsaraVariant? variant = sim switch
        {
            "--sim=talsara-do" => TalsaraVariant.DigitalOut,
            "--sim=talsara-di" => TalsaraVariant.DigitalIn,
            "--sim=talsara-ai" => TalsaraVariant.AnalogIn,
            "--sim=talsara-ao" => TalsaraVariant.AnalogOut,
            "--sim=talsara-vi" => TalsaraVariant.Vi3,
            _ => null,
        };
        Stream stream;
        string label;
        if (variant != null)
        {
            // The four TALSARA IO benches are v3 units, so their v3 parts and in-place update run.
            var talsara = new SimulatedTalsara(variant.Value) { V3 = variant != TalsaraVariant.Vi3 };
            stream = Clocked(new SimulatedObleroStream(talsara), ms => talsara.AdvanceMs(ms));
            label = "TALSARA " + TalsaraVariantNames.Text(variant.Value);
        }
        else if (sim == "--sim=oblero-v2")
        {
            var v2 = new SimulatedObleroV2();
            // The v2 card counts whole seconds, so the part of a second left over is carried.
            long carriedMs = 0;
            stream = Clocked(new SimulatedObleroStream(v2), ms =>
            {
                carriedMs += ms;
                v2.AdvanceSeconds((int)(carriedMs / 1000));
                carriedMs %= 1000;
            });
            label = "OBLERO RTU v2";
        }
        else if (sim == "--sim=lorvotro")
        {
            // The module keeps no time, so a silent read only waits out its timeout.
            stream = new SimulatedLorvotroStream(new SimulatedLorvotro()) { Idle = ms => Thread.Sleep(ms) };
            label = "LORVOTRO";
        }
        else
        {
            // Plain --sim, and any other value, is the bench the project names.
            var profile = BenchProfile.ObleroV30();
            var device = new SimulatedOblero(profile);
            stream = Clocked(new SimulatedObleroStream(device), ms => device.AdvanceMs((int)ms));
            label = profile.ToString();
        }
        connection.AttachSimulated(new StreamLink(label, stream), label);
    }

    /// <summary>
    /// The bench's time follows the wall clock from one stopwatch: before each request, and after
    /// each silent read (which waits out its timeout as a port would, so an idle reader does not
    /// spin), the device is brought up to the time that has passed. The program may wait without
    /// reading at all, as after a COMMIT. Both hooks run under the stream's lock, never beside a
    /// request.
    /// </summary>
    private static SimulatedObleroStream Clocked(SimulatedObleroStream stream, Action<long> advance)
    {
        var clock = Stopwatch.StartNew();
        long advancedMs = 0;
        Action catchUp = () =>
        {
            long nowMs = clock.ElapsedMilliseconds;
            advance(nowMs - advancedMs);
            advancedMs = nowMs;
        };
        stream.BeforeRequest = catchUp;
        stream.Idle = ms =>
        {
            Thread.Sleep(ms);
            catchUp();
        };
        return stream;
    }
}
