using System;
using System.Collections.Generic;
using System.Globalization;

using System.IO;
using System.Text;
using ZTerminal.Terminal;

namespace ZTerminal.Lorvotro
{
    /// <summary>
    /// The LORVOTRO - Device List spreadsheet: the wM-Bus devices the BCM130 should filter
    /// for. It is read from and written to the module.
    /// </summary>
    public sealed class LorvotroDeviceList
    {
        /// <summary>
        /// The worksheet the list is kept in, and the name a list exported from the
        /// BCM130 manual test program opens under. A file that does not hold this sheet
        /// opens too - whatever its first sheet holds is read as the device list.
        /// </summary>
        public const string SpreadsheetSheetName = "LORVOTRO - Device List";

        /// <summary>
        /// The columns this program writes and reads in its CSV files, in this order.
        /// </summary>
        public static readonly string[] Columns = new string[] { "Manufacturer ID", "Device ID", "Version", "Type", "AES Key", "Last Frame", "Packets", "Last Frame Date", "Last Frame RSSI" };

        /// <summary>
        /// The spreadsheet the program saves keeps the manual test program's own layout: a
        /// leading count, and the latest received frame, packet count and time in the
        /// monitoring columns.
        /// </summary>
        public static readonly string[] SpreadsheetColumns = new string[] { "#", "Manufacturer ID", "Device ID", "Version", "Type", "AES Key", "Latest Received Frame", "Num. of Packets Received", "Latest Packet - Date and Time", "Latest Packet - RSSI" };

        private readonly List<LorvotroDeviceEntry> entries = new List<LorvotroDeviceEntry>();

        public IList<LorvotroDeviceEntry> Entries { get { return entries; } }
        public int Count { get { return entries.Count; } }

        /// <summary>Empties the list.</summary>
        public void Clear() { entries.Clear(); }

        /// <summary>
        /// Adds a device monitored by a packet. A known device keeps its AES key and has
        /// its monitoring data updated.
        /// </summary>
        /// <param name="incoming">The device a received packet is from.</param>
        /// <param name="updateMonitoring">False when the packet was not added to the list.</param>
        public LorvotroDeviceEntry Merge(LorvotroDeviceEntry incoming, bool updateMonitoring)
        {
            // Merge stores the caller's object itself when the device is new, so a null would
            // become a list entry; it is refused here.
            if (incoming == null) { throw new ArgumentNullException("incoming"); }

            // Only the first entry that SameDevice matches is updated; any later duplicate of the
            // same device is never touched.
            foreach (LorvotroDeviceEntry entry in entries)
            {
                if (!entry.SameDevice(incoming)) { continue; }

                // A packet without a key leaves the stored key alone, so a key loaded from a file
                // survives packets that carry none.
                if (incoming.HasAesKey) { entry.AesKey = incoming.AesKey; }

                if (updateMonitoring)
                {
                    entry.LastFrame = incoming.LastFrame;
                    // The count grows by one per merged packet rather than being copied from
                    // incoming, which holds 1 for a packet's entry.
                    entry.PacketCount = entry.PacketCount + 1;
                    entry.LastFrameDate = incoming.LastFrameDate;
                    entry.LastFrameRssi = incoming.LastFrameRssi;
                }
                return entry;
            }

            // A new device is added even when monitoring is not updated. With monitoring, an entry
            // carrying no count yet counts the packet it came from; one that carries a count keeps
            // it.
            if (updateMonitoring && incoming.PacketCount == 0) { incoming.PacketCount = 1; }
            // The incoming object itself becomes the list's entry. LorvotroPacketRowMatch finds it
            // again by reference, so storing a copy here would break that match.
            entries.Add(incoming);
            return incoming;
        }

        /// <summary>
        /// Splits the list for the module's addressing: a longer list is written as pages
        /// that are appended one after another. One page holds up to 10 entries, and at
        /// most the first 128 entries are paged.
        /// </summary>
        public List<List<LorvotroDeviceEntry>> AppendPages()
        {
            List<List<LorvotroDeviceEntry>> pages = new List<List<LorvotroDeviceEntry>>();
            List<LorvotroDeviceEntry> current = new List<LorvotroDeviceEntry>();

            // Entries from index 128 on are never paged. 25 entries give pages of 10, 10 and 5;
            // 130 entries give 12 pages of 10 and one of 8.
            for (int i = 0; i < entries.Count && i < 128; i++)
            {
                current.Add(entries[i]);
                if (current.Count == 10)
                {
                    pages.Add(current);
                    current = new List<LorvotroDeviceEntry>();
                }
            }
            // The last, partly filled page is kept. An empty list gives no pages at all.
            if (current.Count > 0) { pages.Add(current); }
            return pages;
        }

        public string ToCsv()
        {
            StringBuilder sb = new StringBuilder();
            // The heading is written unquoted, since none of the column names holds a comma or a
            // quote.
            sb.AppendLine(string.Join(",", Columns));
            foreach (LorvotroDeviceEntry entry in entries)
            {
                string[] cells = CellTexts(entry);
                // Quote wraps only cells that hold a comma or a quote, and SplitCsvLine reads that
                // form back.
                for (int i = 0; i < cells.Length; i++) { cells[i] = Quote(cells[i]); }
                sb.AppendLine(string.Join(",", cells));
            }
            return sb.ToString();
        }

        public void SaveCsv(string path) { File.WriteAllText(path, ToCsv(), Encoding.UTF8); }

        // ---- spreadsheet file -----------------------------------------------

        /// <summary>One entry's cells, in column order. The packet count cell is empty
        /// for an entry no packet has updated.</summary>
        private static string[] CellTexts(LorvotroDeviceEntry e)
        {
            return new string[]
            {
                e.ManufacturerIdText,
                e.DeviceIdText,
                e.Version.ToString(CultureInfo.InvariantCulture),
                e.DeviceType.ToString(CultureInfo.InvariantCulture),
                e.AesKeyText,
                e.LastFrame,
                e.PacketCount > 0 ? e.PacketCount.ToString(CultureInfo.InvariantCulture) : "",
                e.LastFrameDate,
                e.LastFrameRssi
            };
        }

        /// <summary>
        /// The list as the rows of a worksheet - headings first, counted from 1. Text,
        /// not numbers, so a device ID with a leading zero survives the trip.
        /// </summary>
        public List<string[]> ToSpreadsheetRows()
        {
            List<string[]> rows = new List<string[]>(entries.Count + 1);
            // A copy, so a caller that edits the heading row cannot change the shared static
            // column names.
            rows.Add((string[])SpreadsheetColumns.Clone());
            for (int i = 0; i < entries.Count; i++)
            {
                string[] cells = CellTexts(entries[i]);
                string[] row = new string[cells.Length + 1];
                // The "#" cell counts devices from 1, so the first device row reads "1".
                row[0] = (i + 1).ToString(CultureInfo.InvariantCulture);
                Array.Copy(cells, 0, row, 1, cells.Length);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>The whole list as an xlsx workbook holding one sheet.</summary>
        public byte[] ToXlsx() { return SpreadsheetWriter.WriteSingleSheet(SpreadsheetSheetName, ToSpreadsheetRows()); }

        public void SaveXlsx(string path) { File.WriteAllBytes(path, ToXlsx()); }

        /// <summary>Whether the path names a CSV file. Anything else is written as a spreadsheet.</summary>
        public static bool IsCsvPath(string path) { return string.Equals(Path.GetExtension(path ?? ""), ".csv", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Saves the list, choosing the format from the file name: .csv is written
        /// comma-separated, anything else is written as a spreadsheet.
        /// </summary>
        public void Save(string path)
        {
            // The format comes from the extension alone, not from the file's content.
            if (IsCsvPath(path)) { SaveCsv(path); }
            else { SaveXlsx(path); }
        }

        public static LorvotroDeviceList FromCsv(string text, out List<string> problems)
        {
            problems = new List<string>();
            LorvotroDeviceList list = new LorvotroDeviceList();
            if (string.IsNullOrEmpty(text)) { return list; }

            // CRLF and a lone CR both become LF. Blank lines are still counted, so the line
            // numbers in problems match the file's own lines, counted from 1.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Trim().Length == 0) { continue; }

                string[] cells = SplitCsvLine(line);
                // A heading is recognised only on the first line, by its first cell matching
                // "Manufacturer ID" in any case. A heading anywhere else is parsed as data and
                // ends up as a problem.
                if (i == 0 && cells.Length > 0 && cells[0].Trim().Equals(Columns[0], StringComparison.OrdinalIgnoreCase)) { continue; }
                // Manufacturer, device, version and type are required. The monitoring columns are
                // optional.
                if (cells.Length < 4) { problems.Add(string.Format(CultureInfo.InvariantCulture, "line {0}: expected at least 4 columns, got {1}", i + 1, cells.Length)); continue; }

                try
                {
                    // Parse the cells into a detached entry first: a bad line must not
                    // reach the list.
                    LorvotroDeviceEntry parsed = new LorvotroDeviceEntry();
                    byte[] maker = LorvotroDeviceEntry.ParseHex(cells[0], 2);
                    // The first parsed byte is the high one: bytes 0x12, 0x34 give 0x1234.
                    parsed.ManufacturerId = (ushort)((maker[0] << 8) | maker[1]);
                    byte[] device = LorvotroDeviceEntry.ParseHex(cells[1], 4);
                    // High byte first again: bytes 0x12, 0x34, 0x56, 0x78 give 0x12345678.
                    parsed.DeviceId = (uint)((device[0] << 24) | (device[1] << 16) | (device[2] << 8) | device[3]);
                    parsed.Version = ParseByte(cells[2]);
                    parsed.DeviceType = ParseByte(cells[3]);
                    if (cells.Length > 4) { parsed.AesKey = LorvotroDeviceEntry.ParseHex(cells[4], 16); }
                    if (cells.Length > 5) { parsed.LastFrame = cells[5]; }
                    // A count that does not read as a number becomes 0 rather than a problem.
                    if (cells.Length > 6) { parsed.PacketCount = ParseInt(cells[6]); }
                    if (cells.Length > 7) { parsed.LastFrameDate = cells[7]; }
                    if (cells.Length > 8) { parsed.LastFrameRssi = cells[8]; }
                    // Only a line that parsed completely is added. Any exception in the parse
                    // becomes a problem naming its line.
                    list.entries.Add(parsed);
                }
                catch (Exception ex) { problems.Add(string.Format(CultureInfo.InvariantCulture, "line {0}: {1}", i + 1, ex.Message)); }
            }
            return list;
        }

        public static LorvotroDeviceList LoadCsv(string path, out List<string> problems)
        {
            return FromCsv(File.ReadAllText(path), out problems);
        }

        /// <summary>
        /// Loads a device list from whichever format the file is in - the spreadsheet the
        /// program saves, the one the BCM130 manual test program exports, or the CSV.
        /// </summary>
        public static LorvotroDeviceList Load(string path, out List<string> problems)
        {
            // Anything not recognised as a spreadsheet is read as CSV text.
            if (!SpreadsheetReader.LooksLikeSpreadsheet(path)) { return LoadCsv(path, out problems); }
            return LoadSpreadsheet(path, out problems);
        }

        /// <summary>
        /// Reads a device list out of the first sheet of a spreadsheet. The manufacturer
        /// column is found by name in the heading; the columns after it are read by
        /// position. Rows with neither a manufacturer nor a device ID are skipped.
        /// </summary>
        public static LorvotroDeviceList LoadSpreadsheet(string path, out List<string> problems)
        {
            problems = new List<string>();
            LorvotroDeviceList list = new LorvotroDeviceList();
            List<string[]> rows = SpreadsheetReader.ReadFirstSheet(path);
            if (rows.Count == 0) { return list; }

            int first = 0;
            int newColumn = FindManufacturerColumn(rows[0]);
            int column;
            // The saved layout puts "#" before the manufacturer, so the column found there is 1,
            // the same as the no-heading default.
            if (newColumn >= 0) { column = newColumn; first = 1; }
            else { column = 1; }
            // Row 0 is the heading whenever one of its cells names the manufacturer column;
            // a spreadsheet whose heading does not is taken to have none, with the
            // manufacturer in the second column.
            for (int r = first; r < rows.Count; r++)
            {
                string[] row = rows[r];
                string maker = Cell(row, column);
                string id = Cell(row, column + 1);
                // Rows blank in both identity cells are skipped without a problem, so empty rows
                // at the end of a sheet are harmless.
                if (maker.Length == 0 && id.Length == 0) { continue; }
                try
                {
                    LorvotroDeviceEntry parsed = new LorvotroDeviceEntry();
                    byte[] makerBytes = LorvotroDeviceEntry.ParseHex(maker, 2);
                    parsed.ManufacturerId = (ushort)((makerBytes[0] << 8) | makerBytes[1]);
                    byte[] deviceBytes = LorvotroDeviceEntry.ParseHex(id, 4);
                    parsed.DeviceId = (uint)((deviceBytes[0] << 24) | (deviceBytes[1] << 16) | (deviceBytes[2] << 8) | deviceBytes[3]);
                    parsed.Version = ParseByte(Cell(row, column + 2));
                    parsed.DeviceType = ParseByte(Cell(row, column + 3));
                    // Unlike the CSV path, the key cell is always parsed here, even when the row
                    // ends before it.
                    parsed.AesKey = LorvotroDeviceEntry.ParseHex(Cell(row, column + 4), 16);
                    parsed.LastFrame = Cell(row, column + 5);
                    parsed.PacketCount = ParseInt(Cell(row, column + 6));
                    parsed.LastFrameDate = Cell(row, column + 7);
                    parsed.LastFrameRssi = Cell(row, column + 8);
                    list.entries.Add(parsed);
                }
                catch (Exception ex) { problems.Add(string.Format(CultureInfo.InvariantCulture, "row {0}: {1}", r + 1, ex.Message)); }
            }
            return list;
        }

        /// <summary>The column of the manufacturer ID in this heading, or -1.</summary>
        private static int FindManufacturerColumn(string[] header)
        {
            for (int i = 0; i < header.Length; i++)
            {
                // A substring match, so any heading cell containing "Manufacturer" counts, and the
                // first such cell wins.
                if ((header[i] ?? "").Trim().IndexOf("Manufacturer", StringComparison.OrdinalIgnoreCase) >= 0) { return i; }
            }
            return -1;
        }

        private static string Cell(string[] row, int index)
        {
            // Out-of-range indexes read as empty, so a short row simply has empty trailing cells.
            return index < 0 || index >= row.Length ? "" : (row[index] ?? "").Trim();
        }

        private static byte ParseByte(string text)
        {
            string t = (text ?? "").Trim();
            // An empty version or type cell reads as 0.
            if (t.Length == 0) { return 0; }
            if (t.StartsWith("0x", StringComparison.Ordinal) || t.StartsWith("0X", StringComparison.Ordinal))
            {
                // byte.Parse throws on digits out of range, such as 256 or 0x100, and on
                // non-digits. The loaders catch that and report the row.
                return byte.Parse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return byte.Parse(t, CultureInfo.InvariantCulture);
        }

        /// <summary>A monitoring count from the file; anything that does not read as a number counts as 0.</summary>
        private static int ParseInt(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0) { return 0; }
            int value;
            return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static string Quote(string value)
        {
            if (value == null) { return ""; }
            // Only a comma or a quote forces quoting. Inner quotes are doubled, so a"b is written
            // as "a""b".
            if (value.IndexOf(',') < 0 && value.IndexOf('"') < 0) { return value; }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        internal static string[] SplitCsvLine(string line)
        {
            List<string> cells = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote is a literal quote. A single quote ends
                        // the quoted part, and any text after it is still added to the same cell.
                        if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                        else { quoted = false; }
                    }
                    else { current.Append(c); }
                }
                else if (c == '"') { quoted = true; }
                else if (c == ',') { cells.Add(current.ToString().Trim()); current.Length = 0; }
                else { current.Append(c); }
            }
            // The last cell is always added: a line without commas gives one cell, and a trailing
            // comma gives an empty last cell.
            cells.Add(current.ToString().Trim());
            return cells.ToArray();
        }
    }
}
