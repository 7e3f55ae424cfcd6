using System.Globalization;
using ZTerminal.Lorvotro;

namespace ZTerminal.Terminal;

/// <summary>
/// Reads a list of frames to send: one frame per line of a .txt file, or one cell per row in a
/// column of a .csv file or of a workbook's sheet.
/// </summary>
public static class FrameListFile
{
    /// <summary>Column J, where frame lists usually keep their frames.</summary>
    public const int UsualColumn = 9;

    /// <summary>
    /// Reads sheet <paramref name="sheet"/> (0-based; the first sheet when out of range) and column
    /// <paramref name="column"/> (0-based, or -1 to choose: a heading naming the frames, else J when
    /// it holds hex, else the column with the most hex). Throws when the file cannot be read.
    /// </summary>
    public static FrameListResult Read(string path, int sheet, int column)
    {
        FrameListResult result = new FrameListResult();
        List<string[]> rows = new List<string[]>();
        string format;
        if (SpreadsheetReader.LooksLikeSpreadsheet(path))
        {
            List<string> names;
            List<List<string[]>> sheets = SpreadsheetReader.ReadSheets(path, out names);
            result.IsSpreadsheet = true;
            result.SheetNames = names;
            result.SheetUsed = sheet >= 0 && sheet < sheets.Count ? sheet : 0;
            if (sheets.Count > 0) rows = sheets[result.SheetUsed];
            format = Path.GetExtension(path).TrimStart('.').ToUpperInvariant() + " workbook, sheet \""
                + result.SheetDisplayName(result.SheetUsed) + "\"";
        }
        else
        {
            bool csv = string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path))
                rows.Add(csv ? LorvotroDeviceList.SplitCsvLine(line) : new[] { line });
            format = csv ? "CSV file" : "Text file";
        }
        foreach (string[] row in rows) result.ColumnCount = Math.Max(result.ColumnCount, row.Length);
        result.ColumnAuto = column < 0;
        result.ColumnUsed = column < 0 ? ChooseColumn(rows, result.ColumnCount) : column;

        // A spreadsheet's rows are rows; a text file's are its lines, as an editor numbers them.
        string rowWord = result.IsSpreadsheet ? "row " : "line ";
        for (int r = 0; r < rows.Count; r++)
        {
            string cell = Cell(rows[r], result.ColumnUsed);
            if (cell.Length == 0 || IsHeading(cell)) continue;
            string data;
            FrameEntryKind kind = Classify(cell, out data);
            FrameListEntry entry = new FrameListEntry(kind, r + 1, data);
            result.Entries.Add(entry);
            if (kind == FrameEntryKind.Problem)
                result.Problems.Add(rowWord + (r + 1).ToString(CultureInfo.InvariantCulture) + ": \"" + cell + "\" is not whole hex bytes");
            else
                result.Frames.Add(entry);
        }

        result.Summary = format + ", " + rows.Count.ToString(CultureInfo.InvariantCulture) + " rows × "
            + result.ColumnCount.ToString(CultureInfo.InvariantCulture) + " columns; column "
            + FrameListResult.ColumnName(result.ColumnUsed) + (result.ColumnAuto ? " (auto)" : "") + ": "
            + result.Frames.Count.ToString(CultureInfo.InvariantCulture) + " frame(s)"
            + (result.Problems.Count > 0 ? ", " + result.Problems.Count.ToString(CultureInfo.InvariantCulture) + " problem(s)" : "");
        return result;
    }

    private static int ChooseColumn(List<string[]> rows, int columnCount)
    {
        // Bytes, not cells: a numbering column of 10, 11, 12 reads as hex too, but a frame column
        // holds far more bytes.
        int[] hexBytes = new int[columnCount];
        foreach (string[] row in rows)
        {
            for (int c = 0; c < row.Length; c++)
            {
                string cell = Cell(row, c);
                // The first heading that names the frames decides at once.
                if (IsHeading(cell)) return c;
                string data;
                if (Classify(cell, out data) == FrameEntryKind.Hex) hexBytes[c] += (data.Length + 1) / 3;
            }
        }
        if (columnCount > UsualColumn && hexBytes[UsualColumn] > 0) return UsualColumn;
        int best = 0;
        for (int c = 1; c < columnCount; c++)
            if (hexBytes[c] > hexBytes[best]) best = c;
        return best;
    }

    /// <summary>A section's heading cell, such as "Frame" or "Tx frame"; it is never sent.</summary>
    private static bool IsHeading(string cell)
    {
        string data;
        return cell.IndexOf("frame", StringComparison.OrdinalIgnoreCase) >= 0 && Classify(cell, out data) == FrameEntryKind.Text;
    }

    /// <summary>
    /// Hex when the cell starts with 0x or holds only hex digits and separators and those make
    /// whole bytes (data is then "01 03 ..."); such a cell that does not is a problem; anything else
    /// is text.
    /// </summary>
    private static FrameEntryKind Classify(string cell, out string data)
    {
        data = cell;
        bool hexLike = cell.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            || cell.All(ch => Uri.IsHexDigit(ch) || " \t,:-".IndexOf(ch) >= 0);
        if (!hexLike) return FrameEntryKind.Text;
        byte[] bytes = SendPlan.ParseHex(cell);
        if (bytes == null || bytes.Length == 0) return FrameEntryKind.Problem;
        data = SessionLog.Hex(bytes);
        return FrameEntryKind.Hex;
    }

    private static string Cell(string[] row, int index)
    {
        return index < 0 || index >= row.Length ? "" : (row[index] ?? "").Trim();
    }
}

/// <summary>One read of a frame list: what was chosen, what was found, and what is wrong.</summary>
public sealed class FrameListResult
{
    internal FrameListResult()
    {
        SheetNames = new List<string>();
        Entries = new List<FrameListEntry>();
        Frames = new List<FrameListEntry>();
        Problems = new List<string>();
    }

    /// <summary>The workbook's sheets in order; empty for a text file.</summary>
    public IList<string> SheetNames { get; internal set; }
    public bool IsSpreadsheet { get; internal set; }
    public int SheetUsed { get; internal set; }
    /// <summary>The widest row's cell count.</summary>
    public int ColumnCount { get; internal set; }
    /// <summary>0-based; it may lie past ColumnCount when chosen so.</summary>
    public int ColumnUsed { get; internal set; }
    public bool ColumnAuto { get; internal set; }
    /// <summary>Every frame and every problem, in file order.</summary>
    public IList<FrameListEntry> Entries { get; private set; }
    /// <summary>The entries that are sent: hex and text.</summary>
    public IList<FrameListEntry> Frames { get; private set; }
    public IList<string> Problems { get; private set; }
    /// <summary>Format, shape and frame count, e.g. "CSV file, 4 rows × 2 columns; column B (auto): 3 frame(s)".</summary>
    public string Summary { get; internal set; }

    /// <summary>A sheet's name, or "Sheet n" for one without a name.</summary>
    public string SheetDisplayName(int index)
    {
        string name = index >= 0 && index < SheetNames.Count ? SheetNames[index] : null;
        return string.IsNullOrWhiteSpace(name) ? "Sheet " + (index + 1).ToString(CultureInfo.InvariantCulture) : name;
    }

    /// <summary>Spreadsheet letters: 0 is A, 25 is Z, 26 is AA.</summary>
    public static string ColumnName(int index)
    {
        string name = "";
        for (int n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }
}

/// <summary>One row of the frame list's preview.</summary>
public sealed class FrameListEntry
{
    public FrameListEntry(FrameEntryKind kind, int number, string data)
    {
        Kind = kind;
        Number = number;
        Data = data;
    }

    public FrameEntryKind Kind { get; private set; }
    /// <summary>The row (or line) of the file it came from, counted from 1, so it can be found there.</summary>
    public int Number { get; private set; }
    /// <summary>A hex frame as "01 03 ...", a text frame as written, a problem as the cell reads.</summary>
    public string Data { get; private set; }
}
