using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ZTerminal.Terminal;

/// <summary>
/// Writes rows of texts as an .xlsx workbook through the Open XML SDK.
/// </summary>
public static class SpreadsheetWriter
{
    /// <summary>
    /// A workbook holding one sheet. Every cell is written as text, so a device ID such as
    /// 01234567 keeps its leading zero.
    /// </summary>
    public static byte[] WriteSingleSheet(string sheetName, List<string[]> rows)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(memory, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbook = document.AddWorkbookPart();
                workbook.Workbook = new Workbook();
                WorksheetPart worksheet = workbook.AddNewPart<WorksheetPart>();
                SheetData data = new SheetData();
                foreach (string[] cells in rows)
                {
                    Row row = new Row();
                    foreach (string text in cells)
                        row.Append(new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text ?? "")) });
                    data.Append(row);
                }
                worksheet.Worksheet = new Worksheet(data);
                Sheets sheets = workbook.Workbook.AppendChild(new Sheets());
                sheets.Append(new Sheet { Id = workbook.GetIdOfPart(worksheet), SheetId = 1U, Name = sheetName });
            }
            return memory.ToArray();
        }
    }
}
