namespace ZTerminal.Terminal;

/// <summary>A Send box's earlier entries, newest first; the settings file keeps the same 20.</summary>
public sealed class SendHistory
{
    public const int MaxEntries = 20;
    private const int MaxShown = 60;

    private readonly List<string> items = new List<string>();

    public IList<string> Items { get { return items.AsReadOnly(); } }

    /// <summary>Replaces the history, e.g. with the saved one; blanks and repeats are dropped.</summary>
    public void Load(IEnumerable<string> newestFirst)
    {
        items.Clear();
        foreach (string entry in newestFirst)
            if (!string.IsNullOrEmpty(entry) && !items.Contains(entry) && items.Count < MaxEntries) items.Add(entry);
    }

    /// <summary>
    /// Puts the entry on top; an earlier copy moves up rather than repeating. False when nothing
    /// changed (an empty entry, or the newest one again), so there is nothing to save.
    /// </summary>
    public bool Add(string entry)
    {
        if (string.IsNullOrEmpty(entry) || (items.Count > 0 && items[0] == entry)) return false;
        items.Remove(entry);
        items.Insert(0, entry);
        if (items.Count > MaxEntries) items.RemoveAt(items.Count - 1);
        return true;
    }

    /// <summary>The menu header: one line, shortened; the menu's tooltip carries the whole entry.</summary>
    public static string DisplayText(string entry)
    {
        string line = (entry ?? "").Replace("\r\n", " ⏎ ").Replace('\r', ' ').Replace('\n', ' ');
        return line.Length <= MaxShown ? line : line.Substring(0, MaxShown - 1) + "…";
    }
}
