namespace ZTerminal.App.ViewModels;

/// <summary>
/// A name and its value, with a note and an optional tip.
/// </summary>
public sealed class NamedValue
{
    public NamedValue(string name, string value, string? note)
        : this(name, value, note, null)
    {
    }

    public NamedValue(string name, string value, string? note, string? tip)
    {
        Name = name;
        Value = value;
        // A missing note shows as blank, while a missing tip stays null.
        Note = note ?? "";
        Tip = tip;
    }

    public string Name { get; private set; }

    public string Value { get; private set; }

    public string Note { get; private set; }

    public string? Tip { get; private set; }
}
