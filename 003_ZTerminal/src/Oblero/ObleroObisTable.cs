namespace ZTerminal.Oblero;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// One OBIS table the way the device stores it: up to 64 fixed 12 byte rows,
/// the code's up to 8 ASCII characters first, zero bytes after.
/// </summary>
public sealed class ObleroObisTable
{
    public const int MaxRows = 64;
    public const int CodeChars = 8;
    public const int RowBytes = 12;

    /// <summary>Registers per row.</summary>
    public const int RowRegisterCount = 6;

    public const string DiscoveryCode = "9.9.9";

    private readonly List<string> rows;

    /// <summary>
    /// Builds a table from ready rows: 1..64 codes of 1..8 characters.
    /// Throws with the row number and the reason when a code is invalid.
    /// </summary>
    public ObleroObisTable(string name, IEnumerable<string> codes)
    {
        Name = name ?? "";
        rows = new List<string>();
        foreach (string code in codes)
        {
            string? error = ValidateCode(code);
            // Row numbers in the message are 1-based.
            if (error != null) throw new ArgumentException($"row {rows.Count + 1}: {error}");
            rows.Add(code);
        }
        // The row count is checked only after every code has been validated, so a bad code is
        // reported before a too-long table.
        if (rows.Count < 1) throw new ArgumentException("OBIS table has no rows");
        if (rows.Count > MaxRows) throw new ArgumentException($"OBIS table has {rows.Count} rows, device holds at most {MaxRows}");
    }

    public string Name { get; }
    public IList<string> Rows => rows.AsReadOnly();
    public int Count => rows.Count;

    /// <summary>The name up to the first __, or the whole name.</summary>
    public string LegacyDefine
    {
        // Since i must be > 0, a name starting with "__" is kept whole and has no branch. Example:
        // "OBIS_X__b" splits into "OBIS_X" and "b".
        get { int i = Name.IndexOf("__", StringComparison.Ordinal); return i > 0 ? Name.Substring(0, i) : Name; }
    }

    /// <summary>The name after the first __; empty if none.</summary>
    public string Branch
    {
        get { int i = Name.IndexOf("__", StringComparison.Ordinal); return i > 0 ? Name.Substring(i + 2) : ""; }
    }

    /// <summary>A table of the single discovery code 9.9.9.</summary>
    public static ObleroObisTable Discovery() => new("OBIS_DISCOVERY", new[] { DiscoveryCode });

    /// <summary>
    /// Adjacent duplicate OBIS codes, as row-pair start indexes, ascending.
    /// </summary>
    public static IList<int> PairStarts(IList<string> rows)
    {
        var starts = new List<int>();
        if (rows == null) return starts;
        // Overlapping pairs each count. Example: ["a","a","a"] gives 0 and 1.
        for (int i = 0; i + 1 < rows.Count; i++)
            if (string.Equals(rows[i], rows[i + 1], StringComparison.Ordinal))
                starts.Add(i);
        return starts;
    }

    public static ObleroObisTable Load(string path)
    {
        return ParseCsv(Path.GetFileNameWithoutExtension(path), File.ReadAllText(path));
    }

    public static ObleroObisTable ParseCsv(string name, string text)
    {
        var rows = new List<string>();
        foreach (string raw in (text ?? "").Split('\n'))
        {
            // Blank lines and # comments are skipped; the code is the first column.
            string code = raw.Trim().TrimEnd('\r');
            if (code.Length == 0 || code.StartsWith("#", StringComparison.Ordinal)) continue;
            int comma = code.IndexOf(',');
            // Only the text before the first comma is kept. Example: "1.8.0, energy" gives
            // "1.8.0". A '#' counts as a comment only at the line start.
            if (comma >= 0) code = code.Substring(0, comma).Trim();
            rows.Add(code);
        }
        return new ObleroObisTable(name, rows);
    }

    /// <summary>An error for this code string, or null when the device accepts it.</summary>
    public static string? ValidateCode(string code)
    {
        if (string.IsNullOrEmpty(code)) return "empty OBIS code";
        // The device stores at most 8 characters per code.
        if (code.Length > CodeChars) return $"OBIS code \"{code}\" is longer than {CodeChars} characters";
        foreach (char c in code)
            if (c <= ' ' || c > '~') return $"OBIS code \"{code}\" has a character the device cannot store";
        return null;
    }

    /// <summary>Row index as the 12 byte EEPROM format: code in bytes 0..7 (zero padded), rest zero.</summary>
    public byte[] RowBytesOf(int index)
    {
        var bytes = new byte[RowBytes];
        byte[] code = Encoding.ASCII.GetBytes(rows[index]);
        // Validation keeps a code at 8 bytes or fewer, so bytes 8..11 always stay zero.
        Array.Copy(code, bytes, code.Length);
        return bytes;
    }

    /// <summary>A row as 6 registers, MSB of the first first, like the other text blocks.</summary>
    public ushort[] RowRegisters(int index) => ToRegisters(RowBytesOf(index));

    public static ushort[] ToRegisters(byte[] bytes)
    {
        // Reads only the first 12 bytes; a shorter array throws.
        var regs = new ushort[6];
        for (int i = 0; i < regs.Length; i++) regs[i] = (ushort)((bytes[i * 2] << 8) | bytes[i * 2 + 1]);
        return regs;
    }

    /// <summary>The ASCII code of a row's registers, up to the first zero or 0xFF byte.</summary>
    public static string DecodeRow(ushort[] registers)
    {
        if (registers == null || registers.Length < 6) throw new ArgumentException("row needs 6 registers");
        var sb = new StringBuilder();
        for (int i = 0; i < CodeChars; i++)
        {
            // Even positions take the high byte. Example: i = 3 is the low byte of register 1.
            int b = (i % 2 == 0) ? registers[i / 2] >> 8 : registers[i / 2] & 0xFF;
            // A zero or 0xFF byte ends the code.
            if (b == 0 || b == 0xFF) break;
            sb.Append((char)b);
        }
        return sb.ToString();
    }

    /// <summary>Canonical CSV text: a header comment, then one code per line in index order.</summary>
    public string ToCsv(string header)
    {
        var sb = new StringBuilder();
        sb.Append("# ").Append(Name).Append(" (").Append(Count).Append(" rows)");
        if (!string.IsNullOrEmpty(header)) sb.Append(" - ").Append(header);
        sb.Append('\n');
        // The header lines start with '#', so ParseCsv skips them and the output reads back as the
        // same rows.
        sb.Append("# row order = table index (Modbus data block row i -> address 2*i)\n");
        foreach (string code in rows) sb.Append(code).Append('\n');
        return sb.ToString();
    }
}
