using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZTerminal.Terminal;

namespace ZTerminal.App.ViewModels;

/// <summary>
/// The find box that walks the readings listing one matched line at a time.
///
/// It steps by line, the way find in a document does.
/// </summary>
public partial class LineFinder : ObservableObject
{
    /// <summary>The rows matches are searched in.</summary>
    private readonly ObservableCollection<TextRow> rows;

    /// <summary>
    /// Row indexes a match was found in, in the order they are found.
    /// </summary>
    private IList<int> matches = new List<int>();

    [ObservableProperty] private string query = "";
    [ObservableProperty] private string counter = "";

    /// <summary>
    /// Row index of the highlighted line, or -1 for none.
    /// </summary>
    [ObservableProperty] private int selectedIndex = -1;

    public LineFinder(ObservableCollection<TextRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        this.rows = rows;
        // This keeps the count right when lines are added or removed while a query is set.
        rows.CollectionChanged += OnRowsChanged;
    }

    [RelayCommand]
    private void Next() => Jump(true);

    [RelayCommand]
    private void Previous() => Jump(false);

    private void Jump(bool forward)
    {
        // Recount first, because the rows may have changed since the last count and a stale list
        // would step to lines that no longer match.
        Recount();
        if (matches.Count > 0)
            Select(TextLines.NextMatch(matches, SelectedIndex, forward));
        UpdateCounter();
    }

    private void Select(int index)
    {
        // A negative index means there is no row to go to, so the highlight stays where it was.
        if (index < 0) return;

        // Setting it to the same value raises no change, so this first
        // is what lets the next press on a single match say something.
        if (SelectedIndex == index) SelectedIndex = -1;
        SelectedIndex = index;
    }

    /// <summary>
    /// Corrects the count when the rows change while a search is in
    /// progress.  With no search running there is nothing to count.
    /// </summary>
    private void OnRowsChanged(
        object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(Query)) return;
        Recount();
        UpdateCounter();
    }

    private void Recount() => matches =
        TextLines.Matches(Texts(), Query);

    /// <summary>
    /// The text of every line, for the match test to work across.
    /// </summary>
    private IEnumerable<string> Texts()
    {
        foreach (TextRow row in rows) yield return row.Text;
    }

    private void UpdateCounter() =>
        Counter = TextLines.Counter(Query, matches, SelectedIndex);

    partial void OnQueryChanged(string value)
    {
        Recount();
        // A new query lands on its first match at once.
        if (matches.Count > 0)
            Select(TextLines.NextMatch(matches, -1, true));
        UpdateCounter();
    }

    /// <summary>
    /// The counter depends on the selected row, so it also follows a selection made from the view.
    /// </summary>
    partial void OnSelectedIndexChanged(int value) => UpdateCounter();
}
