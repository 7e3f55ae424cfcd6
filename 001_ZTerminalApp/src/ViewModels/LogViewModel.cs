using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace ZTerminal.App.ViewModels;

public partial class LogViewModel : ObservableObject
{
    private readonly SessionLog log;
    private readonly List<LogLine> all = new();

    //This cap keeps a session on a chatty bus from eating memory.
    public const int VisibleLines = 2000;

    public LogViewModel(SessionLog log)
    {
        this.log = log;
        Lines = new ObservableCollection<TextRow>();
        Finder = new LineFinder(Lines);

        Filters = ["All", "TX", "RX", "Warnings"];
        foreach (var line in log.Snapshot())
            Append(line);

        //LineAdded can fire from the reader thread while this constructor -
        //called from the UI thread - is still replaying Snapshot() above.
        //Marshal to the Dispatcher so realtime appends never land inside the
        //snapshot loop's enumeration.
        log.LineAdded += line =>
        {
            var app = Application.Current;
            // With no Application, as in a host without WPF, or already on the UI thread, the line
            // is appended inline.
            if (app is null || app.Dispatcher.CheckAccess())
                Append(line);
            else
                app.Dispatcher.BeginInvoke(() => Append(line));
        };
    }

    public ObservableCollection<TextRow> Lines { get; }
    public LineFinder Finder { get; }
    public IList<string> Filters { get; }

    [ObservableProperty] private string filter = "All";

    partial void OnFilterChanged(string value) => Rebuild();

    private bool Passes(LogLine line)
    {
        if (Filter == "All")
            return true;
        // Any filter value other than the four listed shows every line, the same as All.
        return Filter switch
        {
            "TX" => line.Direction is LogDirection.Tx,
            "RX" => line.Direction is LogDirection.Rx,
            "Warnings" => line.Direction is LogDirection.Warning or LogDirection.Error,
            _ => true,
        };
    }

    private void Append(LogLine line)
    {
        //Keep the bounded history for re-filtering, build the display from it.
        all.Add(line);
        // The history is capped before filtering, so a filter change can only bring back lines
        // from the latest 2000 of any direction.
        while (all.Count > VisibleLines)
            all.RemoveAt(0);

        if (!Passes(line))
            return;

        Lines.Add(new TextRow(line.ToString()));
        while (Lines.Count > VisibleLines)
            Lines.RemoveAt(0);
    }

    private void Rebuild()
    {
        // Rebuilds from the bounded history, not the session log, so lines removed by Clear stay
        // gone.
        Lines.Clear();
        foreach (var line in all)
            if (Passes(line))
                Lines.Add(new TextRow(line.ToString()));
    }

    //Clear is display-only: the session log behind it keeps every line, so
    //Save always writes the whole session.
    public event Action? ViewCleared;

    [RelayCommand]
    private void Clear()
    {
        ClearView();
        Status = $"view cleared - session log keeps {log.Count} lines; Save writes them all";
        ViewCleared?.Invoke();
    }

    public void ClearView()
    {
        // Emptying the history too keeps a later filter change from restoring cleared lines.
        all.Clear();
        Lines.Clear();
    }

    [RelayCommand]
    private void Save()
    {
        // Invariant culture keeps the timestamp in the file name the same under any locale.
        var dialog = new SaveFileDialog
        {
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = $"zterminal-log-{DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.txt",
        };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // Writes the session log, not the view, so cleared and filtered-out lines are saved
            // too.
            File.WriteAllText(dialog.FileName, log.ToText());
            Status = $"saved {log.Count} lines to {dialog.FileName}";
            log.Info($"log saved to {dialog.FileName}");
        }
        catch (Exception ex)
        {
            Status = $"could not save: {ex.Message}";
            // Failures are reported here, not rethrown.
            log.Error($"log save failed: {ex.Message}");
        }
    }

    [ObservableProperty] private string status = "";
}
