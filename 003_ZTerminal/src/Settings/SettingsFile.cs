using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZTerminal.Settings
{
    /// <summary>
    /// The settings file is one screen of plain text: one "key=value" per line,
    /// UTF-8, a "#" header. No sections, no quoting, no nesting. Values are
    /// strings - the callers do the conversion to a number or a checkbox. Blank
    /// lines are skipped and so are "#" comments; a line without "=" or losing
    /// its key is recorded in Problems rather than failing the load.
    /// </summary>
    public sealed class SettingsFile
    {
        /// <summary>
        /// ToText writes this as the first line. On load, Parse skips it like any other "#" line,
        /// so the trailing number is never checked.
        /// </summary>
        public const string Header = "# ZTerminal settings 1";

        /// <summary>
        /// keys keeps the order keys were first set in, for ToText, and values does the lookup. Set
        /// keeps the two holding the same key set.
        /// </summary>
        private readonly List<string> keys = new List<string>();
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so "Port" and "port" are two different
        /// settings.
        /// </summary>
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> problems = new List<string>();

        public IList<string> Keys
        {
            get { return keys.AsReadOnly(); }
        }

        public IList<string> Problems
        {
            get { return problems.AsReadOnly(); }
        }

        public int Count
        {
            get { return keys.Count; }
        }

        /// <summary>
        /// Add or replace a value. The key keeps its first position.
        /// </summary>
        public void Set(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("key is empty", "key");
            }
            // Parse trims keys and cuts the line at the first "=", so a key with any of these
            // characters could be saved but not read back under the same name.
            if (key.IndexOf('=') >= 0 || key.IndexOf('\r') >= 0 || key.IndexOf('\n') >= 0 || key.Trim() != key)
            {
                throw new ArgumentException("key may not contain '=', line breaks or outer spaces: \"" + key + "\"", "key");
            }
            if (!values.ContainsKey(key))
            {
                keys.Add(key);
            }
            // A null value is stored as "", so TryGet never hands out null for a stored key.
            values[key] = value ?? "";
        }

        public bool TryGet(string key, out string value)
        {
            return values.TryGetValue(key, out value);
        }

        public static SettingsFile Parse(string text)
        {
            SettingsFile file = new SettingsFile();
            if (string.IsNullOrEmpty(text))
            {
                return file;
            }
            // Without this, a leading byte-order mark would become part of the first key.
            if (text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }
            // Splitting on "\n" and then dropping one trailing "\r" reads both CRLF and LF files.
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.EndsWith("\r", StringComparison.Ordinal))
                {
                    line = line.Substring(0, line.Length - 1);
                }
                // Numbering starts at 1 and counts blank and comment lines too, so problem
                // messages match the lines as seen in an editor.
                int number = i + 1;
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    file.problems.Add("line " + number + " ignored (no '=')");
                    continue;
                }
                // Only the key is trimmed. The value keeps its spaces, so "port = 3" reads as "
                // 3", which TryParseInt then rejects.
                string key = line.Substring(0, equals).Trim();
                if (key.Length == 0)
                {
                    file.problems.Add("line " + number + " ignored (empty key)");
                    continue;
                }
                // This check has to come before Set, because Set overwrites without a word. A
                // repeated key keeps the position of its first line.
                if (file.values.ContainsKey(key))
                {
                    file.problems.Add("line " + number + ": " + key + " repeated, the last value is used");
                }
                file.Set(key, Unescape(line.Substring(equals + 1)));
            }
            return file;
        }

        public string ToText()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Header).Append("\r\n");
            foreach (string key in keys)
            {
                builder.Append(key).Append('=').Append(Escape(values[key])).Append("\r\n");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Values are free text, so a value may contain a line break. A
        /// two-character escape keeps a multi-line value on one line of the
        /// file and back to the same text when it is read. Round-trip only
        /// holds if the backslash itself is escaped too.
        /// </summary>
        public static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            StringBuilder builder = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    builder.Append("\\\\");
                }
                else if (c == '\r')
                {
                    builder.Append("\\r");
                }
                else if (c == '\n')
                {
                    builder.Append("\\n");
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        public static string Unescape(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf('\\') < 0)
            {
                return value ?? "";
            }
            StringBuilder builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // A lone trailing backslash, or one before any other character, is kept as
                // written, so "C:\temp" reads back unchanged.
                if (c != '\\' || i == value.Length - 1)
                {
                    builder.Append(c);
                    continue;
                }
                char next = value[i + 1];
                if (next == '\\')
                {
                    builder.Append('\\');
                    i++;
                }
                else if (next == 'r')
                {
                    builder.Append('\r');
                    i++;
                }
                else if (next == 'n')
                {
                    builder.Append('\n');
                    i++;
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Read a file; a missing one is an empty settings set, not an error -
        /// the first start has no file yet.
        /// </summary>
        public static SettingsFile Load(string path)
        {
            if (!File.Exists(path))
            {
                return new SettingsFile();
            }
            return Parse(File.ReadAllText(path, new UTF8Encoding(false)));
        }

        /// <summary>
        /// Write the file atomically - through a ".tmp" next to it - so an
        /// interrupted write never leaves half a settings file.
        /// </summary>
        public static void Save(string path, string text)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("path is empty", "path");
            }
            // GetFullPath lets a bare file name still yield a folder. The folder is created on the
            // first save.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // The temporary file sits next to the target, so the replace stays within one folder.
            // A ".tmp" left over from an earlier run is overwritten.
            string temp = path + ".tmp";
            File.WriteAllText(temp, text ?? "", new UTF8Encoding(false));
            // File.Replace needs the destination to exist, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }

        /// <summary>
        /// A checkbox reads as "true" or "false" (any case) and nothing else;
        /// any other text, "1" and "ON" included, fails to parse.
        /// </summary>
        public static string FormatBool(bool value)
        {
            return value ? "true" : "false";
        }

        public static bool TryParseBool(string text, out bool value)
        {
            // value is false whenever the method returns false.
            value = false;
            if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }
            return string.Equals(text, "false", StringComparison.OrdinalIgnoreCase);
        }

        public static string FormatInt(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParseInt(string text, int min, int max, out int value)
        {
            // Only a leading sign is accepted: no spaces, thousands separators or decimal point.
            // If the text parses but is out of range, value still holds the number while the
            // result is false.
            if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }
            return value >= min && value <= max;
        }

        /// <summary>
        /// Position of a name inside a list of names, or -1.
        /// </summary>
        public static int IndexOfName(IList<string> names, string name)
        {
            if (names == null || name == null)
            {
                return -1;
            }
            // Comparison is ordinal and case-sensitive. With duplicate names, the first match
            // wins.
            for (int i = 0; i < names.Count; i++)
            {
                if (string.Equals(names[i], name, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
