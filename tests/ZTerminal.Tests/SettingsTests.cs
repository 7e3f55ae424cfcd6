/*
 * Checks how the command line chooses the settings file, and that SettingsFile saves, reloads,
 * survives a second save and reports bad lines.
 */
using ZTerminal.Settings;

namespace ZTerminal.Tests;

public class SettingsTests
{
    [Fact]
    public void CommandLineChoosesWhereSettingsAreKept()
    {
        // --no-settings after --settings turns settings off. A --sim flag keeps a given --settings
        // path, but --sim alone turns settings off. With no arguments the default path is used.
        Assert.Null(SettingsLocation.FromArgs(new[] { "--settings", "a.txt", "--no-settings" }, "d.txt").Path);
        Assert.Equal("a.txt", SettingsLocation.FromArgs(new[] { "--sim", "--settings", "a.txt" }, "d.txt").Path);
        Assert.Null(SettingsLocation.FromArgs(new[] { "--sim=talsara-do" }, "d.txt").Path);
        Assert.Equal("d.txt", SettingsLocation.FromArgs(new string[0], "d.txt").Path);

        // --settings followed by another flag has no path, so settings are off and Warning says
        // why.
        SettingsLocation missing = SettingsLocation.FromArgs(new[] { "--settings", "--sim" }, "d.txt");
        Assert.False(missing.Enabled);
        Assert.Equal("--settings needs a file path - settings are off for this run", missing.Warning);
    }

    [Fact]
    public void SettingsFileIsWrittenAndReadBack()
    {
        string path = Path.Combine(Path.GetTempPath(), "zt-" + Guid.NewGuid().ToString("N"), "settings.txt");
        SettingsFile file = new SettingsFile();
        file.Set("strip.baud", SettingsFile.FormatInt(9600));
        // The value holds a line break and a backslash, and both must come back unchanged.
        file.Set("terminal.send1.text", "0x01 03\r\nline two \\ end");
        SettingsFile.Save(path, file.ToText());
        file.Set("strip.baud", "19200");
        // Saving over the existing file must leave no .tmp file behind, which is checked after the
        // reload.
        SettingsFile.Save(path, file.ToText());

        SettingsFile back = SettingsFile.Load(path);
        Assert.True(back.TryGet("strip.baud", out string baud));
        // TryParseInt checks the range 300 to 115200, and 19200 falls inside it.
        Assert.True(SettingsFile.TryParseInt(baud, 300, 115200, out int value));
        Assert.Equal(19200, value);
        Assert.True(back.TryGet("terminal.send1.text", out string text));
        Assert.Equal("0x01 03\r\nline two \\ end", text);
        Assert.Empty(back.Problems);
        Assert.False(File.Exists(path + ".tmp"));

        // The comment line is skipped, the line without '=' is reported by its number, and k=v
        // still loads.
        Assert.Equal(new[] { "line 2 ignored (no '=')" }, SettingsFile.Parse("# c\nbroken\nk=v").Problems);
    }
}
