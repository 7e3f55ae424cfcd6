namespace ZTerminal.App.ViewModels;

/// <summary>
/// One register reading: its raw and scaled value, what was found for
/// it and a note.
/// </summary>
public sealed class RegisterValueRow
{
    public RegisterValueRow(
        string name, string value, string? scaled, string? found, string? note)
    {
        Name = name;
        Value = value;
        // Missing parts show as blank cells. Tip, SearchFor and IsPair are left to the caller to
        // set after construction.
        Scaled = scaled ?? "";
        Found = found ?? "";
        Note = note ?? "";
        SearchFor = "";
    }

    public string Name { get; private set; }

    public string Value { get; private set; }

    public string Scaled { get; private set; }

    public string Found { get; private set; }

    public string Note { get; private set; }

    public string? Tip { get; set; }

    public string SearchFor { get; set; }

    public bool IsPair { get; set; }
}
