/*
 * Turns pasted spreadsheet or CSV text into device ID and key pairs, then hands those keys to
 * screen rows. Parse reads row by row, drops blank and '#' rows, may skip one header row, and
 * either adds a LorvotroKeyLine or records a numbered problem; key checks come from
 * LorvotroAesKeys. Match then maps screen row indexes to keys by device ID, and Summary words the
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZTerminal.Lorvotro
{
    /// One row of a key list: the device ID, and its key in normal form.
    public sealed class LorvotroKeyLine
    {
        /// <summary>
        /// LineNumber is 1-based over the raw text, so blank and comment rows still count and
        /// messages point at the row the user sees; Key is in TryNormalize's dashed upper-case form
        /// and never empty.
        /// </summary>
        public LorvotroKeyLine(int lineNumber, uint deviceId, string key)
        {
            LineNumber = lineNumber;
            DeviceId = deviceId;
            Key = key;
        }

        public int LineNumber { get; private set; }
        public uint DeviceId { get; private set; }
        public string Key { get; private set; }
    }

    /// A key list read off a spreadsheet or CSV: device ID in the first column, key in the second.
    public sealed class LorvotroKeyImport
    {
        /// The first column is read as a hex device ID, eight digits.
        public const int DeviceIdDigits = 8;

        public IList<LorvotroKeyLine> Lines { get { return lines; } }
        public IList<string> Problems { get { return problems; } }
        /// True when the first row was taken as a header line (Device ID, Key).
        public bool HeaderSkipped { get; private set; }

        public static LorvotroKeyImport Parse(string text)
        {
            LorvotroKeyImport import = new LorvotroKeyImport();
            if (string.IsNullOrEmpty(text)) return import;
            // CRLF is folded first so that a Windows line ending does not become two rows and
            // shift every later line number.
            string[] rows = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            bool first = true;
            for (int index = 0; index < rows.Length; index++)
            {
                string line = rows[index].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int lineNumber = index + 1;
                string[] cells = Split(line);
                for (int i = 0; i < cells.Length; i++) cells[i] = Unquote(cells[i]);
                string id = CleanDeviceId(cells[0]);
                if (first)
                {
                    first = false;
                    string key;
                    bool keyish = cells.Length > 1 && LorvotroAesKeys.TryNormalize(cells[1], out key) && key.Length > 0;
                    // Only the first kept row can be a header: it is skipped when its first cell
                    // holds a non-hex letter and its second cell is no usable key. "Device ID;Key"
                    // is skipped, while a first row starting "CAFE" is hex and read as data.
                    if (HasLetter(id) && !LorvotroAesKeys.IsHex(id) && !keyish)
                    {
                        import.HeaderSkipped = true;
                        continue;
                    }
                }
                // Short hex IDs are zero-padded: "1A2B" becomes "00001A2B"; longer ones are not
                // cut and fail below.
                if (id.Length > 0 && id.Length < DeviceIdDigits && LorvotroAesKeys.IsHex(id)) id = id.PadLeft(DeviceIdDigits, '0');
                if (id.Length != DeviceIdDigits || !LorvotroAesKeys.IsHex(id))
                {
                    import.problems.Add(string.Format(CultureInfo.InvariantCulture,
                        "line {0}: device ID must be {1} hex digits", lineNumber, DeviceIdDigits));
                    continue;
                }
                if (cells.Length < 2 || cells[1].Trim().Length == 0)
                {
                    import.problems.Add(string.Format(CultureInfo.InvariantCulture, "line {0}: no key", lineNumber));
                    continue;
                }
                string normalized;
                // An all-zero key normalises to empty and is refused here with the same message as
                // a wrong digit count.
                if (!LorvotroAesKeys.TryNormalize(cells[1], out normalized) || normalized.Length == 0)
                {
                    import.problems.Add(string.Format(CultureInfo.InvariantCulture,
                        "line {0}: key must be {1} hex digits", lineNumber, LorvotroAesKeys.HexDigits));
                    continue;
                }
                // Eight hex digits always fit a uint, up to FFFFFFFF, so this parse cannot fail.
                uint binary = uint.Parse(id, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                import.lines.Add(new LorvotroKeyLine(lineNumber, binary, normalized));
            }
            return import;
        }

        /// Each screen row takes the key of its device ID.
        /// Returns screen row index to key.
        public IDictionary<int, string> Match(IList<uint?> screenDeviceIds, out int notInList)
        {
            // Built from lines in file order, so when one device ID appears twice the later line's
            // key wins.
            Dictionary<uint, string> byId = new Dictionary<uint, string>();
            foreach (LorvotroKeyLine line in lines) byId[line.DeviceId] = line.Key;
            Dictionary<int, string> result = new Dictionary<int, string>();
            HashSet<uint> matched = new HashSet<uint>();
            if (screenDeviceIds != null)
            {
                for (int i = 0; i < screenDeviceIds.Count; i++)
                {
                    uint? id = screenDeviceIds[i];
                    string key;
                    // Every screen row with a listed ID gets the key, including several rows
                    // sharing one ID; rows whose ID is null are left out of the result.
                    if (id != null && byId.TryGetValue(id.Value, out key))
                    {
                        result[i] = key;
                        matched.Add(id.Value);
                    }
                }
            }
            // notInList counts distinct listed IDs no screen row carries. Example: list IDs 1, 2,
            // 3 and screen IDs 1, 1, null give result {0, 1} and notInList 2.
            notInList = 0;
            foreach (uint id in byId.Keys)
            {
                if (!matched.Contains(id)) notInList++;
            }
            return result;
        }

        public static string Summary(int set, int notInList, int problemCount)
        {
            // Summary(3, 1, 2) gives "3 keys set, 1 not in the list, 2 lines could not be read".
            string text = string.Format(CultureInfo.InvariantCulture, "{0} keys set, {1} not in the list", set, notInList);
            if (problemCount > 0) text += string.Format(CultureInfo.InvariantCulture, ", {0} lines could not be read", problemCount);
            return text;
        }

        /// A title bar wants the whole statement on one line, the header note included.
        public static string Summary(int set, int notInList, int problemCount, bool headerSkipped)
        {
            string text = Summary(set, notInList, problemCount);
            return headerSkipped ? text + ", first line read as a header" : text;
        }

        private static string Unquote(string cell)
        {
            string text = (cell ?? "").Trim();
            // A cell fully wrapped in double quotes loses them and doubled inner quotes collapse:
            // "ab""c" becomes ab"c.
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"') text = text.Substring(1, text.Length - 2).Replace("\"\"", "\"").Trim();
            return text;
        }

        private static string CleanDeviceId(string cell)
        {
            string text = (cell ?? "").Trim();
            // Only a leading "0x" is removed here, unlike LorvotroAesKeys.Clean.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            StringBuilder builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Separators inside the ID are dropped too: "0x00-1A:2B" becomes "001A2B", which
                // Parse then pads to eight digits.
                if (char.IsWhiteSpace(c) || c == ':' || c == '-') continue;
                builder.Append(c);
            }
            return builder.ToString();
        }

        private static bool HasLetter(string text)
        {
            foreach (char c in text)
            {
                if (char.IsLetter(c)) return true;
            }
            return false;
        }

        /// Semicolon, tab or comma; a comma only when the row has none of the others.
        private static string[] Split(string line)
        {
            char separator = line.IndexOf(';') >= 0 ? ';' : (line.IndexOf('\t') >= 0 ? '\t' : ',');
            return line.Split(separator);
        }

        /// <summary>
        /// Lines and Problems hand out these same lists, filled in file order by Parse.
        /// </summary>
        private readonly List<LorvotroKeyLine> lines = new List<LorvotroKeyLine>();
        private readonly List<string> problems = new List<string>();
    }
}
