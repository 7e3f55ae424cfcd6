using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZTerminal.Lorvotro
{
    /// The small decisions around the LORVOTRO AES key editor, pure so tests run them.
    /// The editor itself is UI (MainForm.LorvotroDialogs.cs); this holds no controls.
    public static class LorvotroAesKeys
    {
        /// Sixteen bytes, thirty two hex digits.
        public const int HexDigits = 32;
        public const string ChangedLabel = "Changed";
        public const string NoFrameLabel = "No frame yet";

        /// Normalises what the box holds into sixteen upper case hex byte pairs separated by dashes.
        /// Empty text and an all-zero key give an empty result. A wrong count is rejected, never padded.
        public static bool TryNormalize(string text, out string normalized)
        {
            normalized = "";
            string clean = Clean(text);
            // Empty input counts as valid and means "no key". The all-zero key below gives the
            // same empty result.
            if (clean.Length == 0) return true;
            // On refusal, normalized stays empty.
            if (clean.Length != HexDigits || !IsHex(clean)) return false;
            bool allZero = true;
            foreach (char c in clean)
            {
                if (c != '0') { allZero = false; break; }
            }
            if (allZero) return true;
            // The capacity is 32 digits plus 15 dashes, which is 47 characters.
            StringBuilder builder = new StringBuilder(HexDigits + 15);
            for (int i = 0; i < HexDigits; i += 2)
            {
                if (i > 0) builder.Append('-');
                // Example: "0a1b..." becomes "0A-1B-...". The output goes back through Clean
                // unchanged.
                builder.Append(char.ToUpperInvariant(clean[i])).Append(char.ToUpperInvariant(clean[i + 1]));
            }
            normalized = builder.ToString();
            return true;
        }

        /// True when the key text is empty or blank.
        public static bool NeedsKey(string keyText)
        {
            return string.IsNullOrWhiteSpace(keyText);
        }

        /// Searching the table: a case insensitive substring match over the row's cells; an empty query shows every row.
        public static bool MatchesSearch(string query, params string[] fields)
        {
            string trimmed = (query ?? "").Trim();
            if (trimmed.Length == 0) return true;
            if (fields == null) return false;
            foreach (string field in fields)
            {
                // Null cells are skipped, and matching ignores case by ordinal rules.
                if (field != null && field.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// The message when a typed key is refused and the previous key is restored.
        public static string RejectedKeyMessage(int rowIndex, string tail)
        {
            string text = string.Format(CultureInfo.InvariantCulture,
                "Row {0}: AES key needs {1} hex digits - the previous key is back", rowIndex + 1, HexDigits);
            return string.IsNullOrEmpty(tail) ? text + "." : text + ", " + tail;
        }

        /// The same message, naming the device when its ID is known.
        public static string RejectedKeyMessage(string deviceIdText, int rowIndex, string tail)
        {
            string id = (deviceIdText ?? "").Trim();
            if (id.Length == 0) return RejectedKeyMessage(rowIndex, tail);
            string text = string.Format(CultureInfo.InvariantCulture,
                "Device {0}: AES key needs {1} hex digits - the previous key is back", id, HexDigits);
            return string.IsNullOrEmpty(tail) ? text + "." : text + ", " + tail;
        }

        /// The status badges of a row, in order.
        public static IList<string> StatusLabels(bool changed, bool fromCsv, bool hasPackets)
        {
            List<string> labels = new List<string>();
            if (changed) labels.Add(ChangedLabel);
            else if (fromCsv) labels.Add(CsvLabel);
            if (!hasPackets) labels.Add(NoFrameLabel);
            return labels;
        }

        internal static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A "0x" or "0X" pair is dropped wherever it sits, so lists such as "0x0A 0x1B"
                // parse. 'x' is not a hex digit, so no valid key loses digits this way.
                if ((c == '0') && i + 1 < text.Length && (text[i + 1] == 'x' || text[i + 1] == 'X'))
                {
                    i++;
                    continue;
                }
                // Colons, dashes and whitespace are separators. This also lets TryNormalize accept
                // its own output.
                if (char.IsWhiteSpace(c) || c == ':' || c == '-') continue;
                builder.Append(c);
            }
            return builder.ToString();
        }

        internal static bool IsHex(string text)
        {
            foreach (char c in text)
            {
                bool digit = c >= '0' && c <= '9';
                // Only ASCII 0-9, a-f and A-F pass; other Unicode digits fail.
                bool letter = (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!digit && !letter) return false;
            }
            return true;
        }

        public const string CsvLabel = "Key from CSV";
    }
}
