using System.Globalization;
using System.Text;
using ExcelDataReader;

namespace ZTerminal.Terminal;

/// <summary>
/// Reads the sheets of an .xlsx, .xlsm or .xls workbook as rows of cell texts. ExcelDataReader
/// does the file work; this class only turns its values into the text a cell shows.
/// </summary>
public static class SpreadsheetReader
{
    static SpreadsheetReader()
    {
        // .xls files name their code page, which .NET only knows with this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// By content, not by name: a ZIP (xlsx, xlsm) or an OLE2 compound file (xls). False for a
    /// file too short to tell, which is then read as text.
    /// </summary>
    public static bool LooksLikeSpreadsheet(string path)
    {
        byte[] head = new byte[4];
        int n;
        using (FileStream file = File.OpenRead(path))
            n = file.Read(head, 0, head.Length);
        if (n < 4) return false;
        bool zip = head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04;
        bool ole2 = head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0;
        return zip || ole2;
    }

    /// <summary>
    /// Every row of the first sheet. Each row is positional: an empty cell is "", so column i of
    /// the sheet is index i of every row.
    /// </summary>
    public static List<string[]> ReadFirstSheet(string path)
    {
        List<List<string[]>> sheets = ReadSheets(path, out _);
        return sheets.Count > 0 ? sheets[0] : new List<string[]>();
    }

    /// <summary>
    /// Every sheet in workbook order, with its name at the same index of <paramref name="names"/>;
    /// rows as in <see cref="ReadFirstSheet"/>.
    /// </summary>
    public static List<List<string[]>> ReadSheets(string path, out List<string> names)
    {
        List<List<string[]>> sheets = new List<List<string[]>>();
        names = new List<string>();
        using (FileStream file = File.OpenRead(path))
        using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(file))
        {
            do
            {
                names.Add(reader.Name);
                List<string[]> rows = new List<string[]>();
                while (reader.Read())
                {
                    string[] row = new string[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = CellText(reader.GetValue(i));
                    rows.Add(row);
                }
                sheets.Add(rows);
            }
            while (reader.NextResult());
        }
        return sheets;
    }

    // Numbers and dates in invariant form, so a sheet reads the same on every machine.
    private static string CellText(object value)
    {
        if (value == null) return "";
        if (value is DateTime date) return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        if (value is bool flag) return flag ? "TRUE" : "FALSE";
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }
}
