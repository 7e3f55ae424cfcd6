using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Lorvotro
{
    /// <summary>
    /// Whether a device list's cells can be written, and whether a written list is the
    /// one asked for. Each tab hands over its rows' manufacturer, device and key cells,
    /// and the tail its refusal ends with.
    /// </summary>
    public static class LorvotroListCheck
    {
        // The names the refusals give the manufacturer, device and key cells.
        public const string ManufacturerColumn = "manufacturer";
        public const string DeviceColumn = "device";
        public const string AesKeyColumn = "AES key";

        // The sentences that end a refusal, so the file a list is read from and the
        // module it is written to say it the same way.
        public const string NothingWritten = "nothing was written.";
        public const string NothingSaved = "nothing was saved.";

        /// <summary>
        /// The refusal naming the first row whose manufacturer, device or key cell is not
        /// hex text, or null. Empty cells are not problems: an empty AES key is how a
        /// row without one is kept.
        /// </summary>
        /// <param name="rows">One entry per row, each holding the manufacturer, device and key cells in order.</param>
        /// <param name="tail">What the refusal ends with.</param>
        public static string FirstHexProblem(IList<string[]> rows, string tail)
        {
            if (rows == null) { return null; }
            for (int r = 0; r < rows.Count; r++)
            {
                string[] cells = rows[r];
                // A null row is skipped, not reported.
                if (cells == null) { continue; }
                // Manufacturer, then device, then key: only the first bad cell of the first bad
                // row is named.
                if (!IsHex(Cell(cells, 0))) { return Problem(r, ManufacturerColumn, tail); }
                if (!IsHex(Cell(cells, 1))) { return Problem(r, DeviceColumn, tail); }
                if (!IsHex(Cell(cells, 2))) { return Problem(r, AesKeyColumn, tail); }
            }
            return null;
        }

        /// <summary>
        /// True when the text is hex, with spaces, dashes and underscores as separators and
        /// an optional 0x prefix on the digits. An empty text is hex too - an empty AES key
        /// is how a row without one is kept.
        /// </summary>
        public static bool IsHex(string text)
        {
            if (string.IsNullOrEmpty(text)) { return true; }
            // Separators are dropped anywhere, so "0x12-34" checks as "1234". Only the characters
            // are checked, not how many there are, so an odd digit count or a wrong length passes
            // here.
            string compact = text.Replace(" ", "").Replace("-", "").Replace("_", "");
            if (compact.StartsWith("0x", StringComparison.Ordinal) || compact.StartsWith("0X", StringComparison.Ordinal))
            {
                // A bare "0x" leaves nothing to check and counts as hex.
                compact = compact.Substring(2);
            }
            foreach (char c in compact)
            {
                bool digit = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!digit) { return false; }
            }
            return true;
        }

        /// <summary>The rows with no key: the module keeps none for them, so writing would drop any it holds.</summary>
        public static int KeylessCount(LorvotroDeviceList list)
        {
            if (list == null) { return 0; }
            int count = 0;
            foreach (LorvotroDeviceEntry entry in list.Entries) { if (!entry.HasAesKey) { count++; } }
            return count;
        }

        /// <summary>The line the keyless warning opens with.</summary>
        public static string KeylessWarning(int count)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} device(s) have no AES key and will lose any key the module holds for them. Press Write list to module again to write anyway.", count);
        }

        /// <summary>
        /// The wire payloads of a list in order: equal signatures means the same devices
        /// in the same order, regardless of how either text reads.
        /// </summary>
        public static string Signature(LorvotroDeviceList list)
        {
            if (list == null) { return ""; }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (LorvotroDeviceEntry entry in list.Entries)
            {
                // BitConverter gives "12-34-..."; the ';' after each entry keeps two lists from
                // colliding just because their bytes split differently between entries.
                sb.Append(BitConverter.ToString(entry.ToWire()));
                sb.Append(';');
            }
            return sb.ToString();
        }

        private static string Cell(string[] row, int index)
        {
            // Missing trailing cells read as empty, and empty counts as hex.
            return index < row.Length ? row[index] : "";
        }

        private static string Problem(int index, string column, string tail)
        {
            // Rows are counted from 1 in the message.
            return string.Format(CultureInfo.InvariantCulture, "Row {0}: {1} is not hex - {2}", index + 1, column, tail);
        }
    }
}
