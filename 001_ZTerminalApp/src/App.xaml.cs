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
    /// and --sim=lorvotro the others. The stream's Idle moves the simulated device's time.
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
            var talsara = new SimulatedTalsara(variant.Value);
            stream = new SimulatedObleroStream(talsara) { Idle = Paced(ms => talsara.AdvanceMs(ms)) };
            label = "TALSARA " + TalsaraVariantNames.Text(variant.Value);
        }
        else if (sim == "--sim=oblero-v2")
        {
            var v2 = new SimulatedObleroV2();
            // The v2 card counts whole seconds; Idle hands over the read timeout in ms.
            stream = new SimulatedObleroStream(v2) { Idle = Paced(ms => v2.AdvanceSeconds(ms / 1000)) };
            label = "OBLERO RTU v2";
        }
        else if (sim == "--sim=lorvotro")
        {
            stream = new SimulatedLorvotroStream(new SimulatedLorvotro());
            label = "LORVOTRO";
        }
        else
        {
            // Plain --sim, and any other value, is the bench the project names.
            var profile = BenchProfile.ObleroV30();
            var device = new SimulatedOblero(profile);
            stream = new SimulatedObleroStream(device) { Idle = Paced(device.AdvanceMs) };
            label = profile.ToString();
        }
        connection.AttachSimulated(new StreamLink(label, stream), label);
    }

    /// <summary>
    /// A silent read waits out its timeout as a port would, so the bench's time keeps pace with the
    /// clock and an idle reader does not spin.
    /// </summary>
    private static Action<int> Paced(Action<int> advance) => ms =>
    {
        Thread.Sleep(ms);
        advance(ms);
    };
}
