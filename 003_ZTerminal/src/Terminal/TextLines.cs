namespace ZTerminal.Terminal;

/// <summary>Find and copy over a list of shown lines.</summary>
public static class TextLines
{
    /// <summary>The indexes of the lines holding the query, ignoring case; none for an empty query.</summary>
    public static IList<int> Matches(IEnumerable<string> texts, string query)
    {
        List<int> matches = new List<int>();
        if (string.IsNullOrEmpty(query)) return matches;
        int index = 0;
        foreach (string text in texts)
        {
            if (text != null && text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) matches.Add(index);
            index++;
        }
        return matches;
    }

    /// <summary>
    /// The match after (or before) the selected line, wrapping round at the ends; -1 selects nothing,
    /// so forward gives the first match. -1 when there are no matches.
    /// </summary>
    public static int NextMatch(IList<int> matches, int selected, bool forward)
    {
        if (matches.Count == 0) return -1;
        if (forward)
        {
            foreach (int m in matches) if (m > selected) return m;
            return matches[0];
        }
        for (int i = matches.Count - 1; i >= 0; i--) if (matches[i] < selected) return matches[i];
        return matches[matches.Count - 1];
    }

    /// <summary>"3 of 12" on a match, "12 matches" elsewhere, "no match", or "" with no query.</summary>
    public static string Counter(string query, IList<int> matches, int selected)
    {
        if (string.IsNullOrEmpty(query)) return "";
        if (matches.Count == 0) return "no match";
        int at = matches.IndexOf(selected);
        if (at >= 0) return (at + 1) + " of " + matches.Count;
        return matches.Count == 1 ? "1 match" : matches.Count + " matches";
    }

    /// <summary>Clipboard text: one line each, Windows line ends.</summary>
    public static string Join(IEnumerable<string> lines)
    {
        return string.Join("\r\n", lines);
    }
}
