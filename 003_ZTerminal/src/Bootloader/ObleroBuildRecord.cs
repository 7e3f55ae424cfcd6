using System.Globalization;

namespace ZTerminal.Bootloader;

/// <summary>
/// BUILD_KAYIT.txt, beside the firmware files, records the BUILD_ID of each build: one line per
/// file, "sha256-prefix BUILD_ID file-name", the prefix being FirmwareImage.Sha256Prefix. Lines
/// starting with # are comments.
/// </summary>
public static class ObleroBuildRecord
{
    public const string FileName = "BUILD_KAYIT.txt";

    /// <summary>The BUILD_ID recorded for this file and these bytes, or null when no line names them.</summary>
    public static int? Lookup(string filePath, string sha256Prefix)
    {
        if (string.IsNullOrEmpty(filePath)) return null;
        string record = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filePath)), FileName);
        if (!File.Exists(record)) return null;
        string name = Path.GetFileName(filePath);
        foreach (string line in File.ReadAllLines(record))
        {
            string[] parts = line.Trim().Split(' ', 3);
            if (parts.Length == 3 && !parts[0].StartsWith("#", StringComparison.Ordinal)
                && string.Equals(parts[0], sha256Prefix, StringComparison.OrdinalIgnoreCase)
                && string.Equals(parts[2].Trim(), name, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int build))
                return build;
        }
        return null;
    }
}
