/*
 * Builds the ASCII command bytes for a LORVOTRO Bluetooth module and interprets its text replies.
 * Each config field maps to a wire key, which is used both to form "at+ab config" read and write
 * commands and to find the value in the reply. The same field also drives a display normalisation
 * whose outputs match the entries of its choice list. LorvotroBtSettings stores raw values per
 * field and renders them through that normalisation. LorvotroBtReadResult bundles those settings
 * with the discovered-device lines and the point where a read sequence stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZTerminal.Lorvotro
{
    public static class LorvotroBt
    {
        /// <summary>
        /// Every command starts with this prefix and ends with CR LF; Discover writes the CR LF
        /// literally instead of using LineEnd.
        /// </summary>
        public const string Prefix = "at+ab ";
        public const string LineEnd = "\r\n";
        public const int CommandGapMs = 50;
        /// <summary>
        /// The session matches this case-insensitively against the LeDiscovery reply before it
        /// parses a device count.
        /// </summary>
        public const string DiscoverKey = "device found";
        public const string ConnectedKey = "Connect";
        public const string ConnectFailedKey = "ConnectFail";
        public const string ConnectionDownKey = "ConnectionDown";

        /// <summary>
        /// Fields in the order the session reads them; a failure on one field ends the sequence, so
        /// the fields after it stay unset.
        /// </summary>
        public static readonly LorvotroBtField[] ReadOrder = new[]
        {
            LorvotroBtField.ProfileRole,
            LorvotroBtField.ClassOfDevice,
            LorvotroBtField.DeviceAddress,
            LorvotroBtField.DeviceName,
            LorvotroBtField.DefaultAuth,
            LorvotroBtField.BleModemMode,
            LorvotroBtField.BatteryEnable,
            LorvotroBtField.CharacteristicMax
        };

        /// <summary>
        /// The wire key is sent after "config " and searched for in the reply. Unknown enum values
        /// throw here, unlike Label, which falls back to the enum name.
        /// </summary>
        public static string Key(LorvotroBtField field)
        {
            switch (field)
            {
                case LorvotroBtField.ProfileRole: return "ProfileRole";
                case LorvotroBtField.ClassOfDevice: return "COD";
                case LorvotroBtField.DeviceAddress: return "BD_ADDR";
                case LorvotroBtField.DeviceName: return "DeviceName";
                case LorvotroBtField.DefaultAuth: return "DefaultAuth";
                case LorvotroBtField.BleModemMode: return "BLEModemMode";
                case LorvotroBtField.BatteryEnable: return "BatteryEnable";
                case LorvotroBtField.CharacteristicMax: return "CharacteristicMax";
                default: throw new ArgumentOutOfRangeException("field");
            }
        }

        public static string Label(LorvotroBtField field)
        {
            switch (field)
            {
                case LorvotroBtField.ProfileRole: return "Profile role";
                case LorvotroBtField.ClassOfDevice: return "Class of device";
                case LorvotroBtField.DeviceAddress: return "Device address";
                case LorvotroBtField.DeviceName: return "Device name";
                case LorvotroBtField.DefaultAuth: return "Default auth";
                case LorvotroBtField.BleModemMode: return "BLE modem mode";
                case LorvotroBtField.BatteryEnable: return "Battery enable";
                case LorvotroBtField.CharacteristicMax: return "Characteristic max";
                default: return field.ToString();
            }
        }

        public static byte[] Read(LorvotroBtField field)
        {
            return Ascii(Prefix + "config " + Key(field) + LineEnd);
        }

        /// <summary>
        /// The value is inserted as given, so DeviceName with "abc" yields "at+ab config
        /// DeviceName=abc" plus CR LF.
        /// </summary>
        public static byte[] WriteCommand(LorvotroBtField field, string value)
        {
            return Ascii(Prefix + "config " + Key(field) + "=" + value + LineEnd);
        }

        public static byte[] Discover()
        {
            return Ascii(Prefix + "LeDiscovery\r\n");
        }

        public static byte[] Connect(string address)
        {
            return Ascii(Prefix + "LeConnect " + address + LineEnd);
        }

        /// <summary>
        /// Splits the reply at CR, LF and '=' and returns the trimmed piece that follows the first
        /// piece containing the key. Example: "ProfileRole=Central\r\n" splits into "ProfileRole",
        /// "Central", "", "" and yields "Central". Returns "" for empty input, when the key is
        /// absent, or when the key is in the last piece.
        /// </summary>
        public static string ValueOf(string response, string key)
        {
            if (string.IsNullOrEmpty(response) || string.IsNullOrEmpty(key))
                return "";

            var parts = response.Split(new[] { '\r', '\n', '=' });
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].IndexOf(key, StringComparison.Ordinal) < 0)
                    continue;
                if (i + 1 >= parts.Length)
                    break;
                return parts[i + 1].Trim();
            }
            return "";
        }

        public static string ValueOf(string response, LorvotroBtField field)
        {
            return ValueOf(response, Key(field));
        }

        /// <summary>
        /// Returns -1 when no count is found. It first tries the second space-separated word of the
        /// third split piece, then falls back to the first integer word anywhere. Example: "device
        /// found 3\r\n" splits into "device found 3", "", "". The third piece has no second word,
        /// so the scan reaches "3" and returns 3.
        /// </summary>
        public static int DiscoveredCount(string response)
        {
            if (string.IsNullOrEmpty(response))
                return -1;

            var parts = response.Split(new[] { '\r', '\n', '=' });
            if (parts.Length > 2)
            {
                var counted = parts[2].Split(' ');
                if (counted.Length > 1)
                {
                    int wanted;
                    if (int.TryParse(counted[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out wanted))
                        return wanted;
                }
            }

            foreach (var line in parts)
            {
                foreach (var word in line.Split(' ', '\t'))
                {
                    int value;
                    if (int.TryParse(word.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                        return value;
                }
            }
            return -1;
        }

        /// <summary>
        /// ConnectFail and ConnectionDown both contain "Connect", so they are tested first to keep
        /// those replies from reading as Connected. An empty reply, or one with none of the keys,
        /// is Unknown.
        /// </summary>
        public static LorvotroBtConnectResult ConnectResult(string response)
        {
            if (string.IsNullOrEmpty(response))
                return LorvotroBtConnectResult.Unknown;
            if (response.IndexOf(ConnectFailedKey, StringComparison.Ordinal) >= 0)
                return LorvotroBtConnectResult.Failed;
            if (response.IndexOf(ConnectionDownKey, StringComparison.Ordinal) >= 0)
                return LorvotroBtConnectResult.ConnectionDown;
            if (response.IndexOf(ConnectedKey, StringComparison.Ordinal) >= 0)
                return LorvotroBtConnectResult.Connected;
            return LorvotroBtConnectResult.Unknown;
        }

        /// <summary>
        /// Maps a raw reply value to one of the strings Choices returns for the field, so a list
        /// can select it. Other fields pass through unchanged, and null becomes "".
        /// </summary>
        public static string Display(LorvotroBtField field, string value)
        {
            var raw = value ?? "";
            switch (field)
            {
                case LorvotroBtField.ProfileRole:
                    // Any 'c' in either case picks Master, so "Central" maps to Master and
                    // "Peripheral", which has no 'c', maps to Slave.
                    return raw.IndexOf("c", StringComparison.OrdinalIgnoreCase) < 0 ? "BLE Slave - Peripheral" : "BLE Master - Central";
                case LorvotroBtField.DefaultAuth:
                    return raw.Contains("4") ? "4" : "5";
                case LorvotroBtField.BleModemMode:
                    // Digits are tested in order, so a value holding several returns the first
                    // tested: "10" gives "0", and a value with neither 0 nor 1 gives "2".
                    if (raw.Contains("0")) return "0";
                    if (raw.Contains("1")) return "1";
                    return "2";
                case LorvotroBtField.BatteryEnable:
                    return raw.IndexOf("false", StringComparison.OrdinalIgnoreCase) < 0 ? "true" : "false";
                case LorvotroBtField.CharacteristicMax:
                    // The same ordering applies here: "12" gives "1", and a value with none of 0
                    // to 4 becomes "more".
                    if (raw.Contains("0")) return "0";
                    if (raw.Contains("1")) return "1";
                    if (raw.Contains("2")) return "2";
                    if (raw.Contains("3")) return "3";
                    if (raw.Contains("4")) return "4";
                    return "more";
                default:
                    return raw;
            }
        }

        /// <summary>
        /// ClassOfDevice, DeviceAddress, DeviceName and unknown fields return null, which means no
        /// fixed option list.
        /// </summary>
        public static string[] Choices(LorvotroBtField field)
        {
            switch (field)
            {
                case LorvotroBtField.ProfileRole:
                    return new[] { "BLE Master - Central", "BLE Slave - Peripheral" };
                case LorvotroBtField.DefaultAuth:
                    return new[] { "4", "5" };
                case LorvotroBtField.BleModemMode:
                    return new[] { "0", "1", "2" };
                case LorvotroBtField.BatteryEnable:
                    return new[] { "false", "true" };
                case LorvotroBtField.CharacteristicMax:
                    return new[] { "0", "1", "2", "3", "4", "more" };
                default:
                    return null;
            }
        }

        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }
    }

    public sealed class LorvotroBtDiscovered
    {
        public LorvotroBtDiscovered(string line)
        {
            Line = (line ?? "").Trim();
            Address = FirstAddress(Line);
        }

        public string Line { get; private set; }
        public string Address { get; private set; }

        /// <summary>
        /// Splits at space, tab and comma and removes ':' and '-' from each token. A token with
        /// exactly 12 hex digits is accepted and returned as written, separators included, so
        /// "AA:BB:CC:DD:EE:FF" comes back unchanged. Returns "" when no token qualifies.
        /// </summary>
        private static string FirstAddress(string line)
        {
            foreach (var word in line.Split(' ', '\t', ','))
            {
                var bare = word.Replace(":", "").Replace("-", "").Trim();
                if (bare.Length != 12)
                    continue;
                bool hex = true;
                foreach (char c in bare)
                {
                    if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    {
                        hex = false;
                        break;
                    }
                }
                if (hex)
                    return word.Trim();
            }
            return "";
        }

        public override string ToString()
        {
            return Line;
        }
    }

    /// <summary>
    /// A field missing from the map was never set; Has reports this, and Raw and Display both
    /// return "" for it.
    /// </summary>
    public sealed class LorvotroBtSettings
    {
        private readonly Dictionary<LorvotroBtField, string> values = new Dictionary<LorvotroBtField, string>();

        public string Raw(LorvotroBtField field)
        {
            string value;
            return values.TryGetValue(field, out value) ? value : "";
        }

        public string Display(LorvotroBtField field)
        {
            return values.ContainsKey(field) ? LorvotroBt.Display(field, values[field]) : "";
        }

        public bool Has(LorvotroBtField field)
        {
            return values.ContainsKey(field);
        }

        public void Set(LorvotroBtField field, string value)
        {
            values[field] = value ?? "";
        }

        public int Count
        {
            get { return values.Count; }
        }
    }

    /// <summary>
    /// Outcome of a ReadAll run. Settings holds only the fields read before any stop, and StoppedAt
    /// and StopReason are meaningful only when Stopped is true.
    /// </summary>
    public sealed class LorvotroBtReadResult
    {
        public LorvotroBtReadResult()
        {
            Settings = new LorvotroBtSettings();
            Discovered = new List<LorvotroBtDiscovered>();
        }

        public LorvotroBtSettings Settings { get; private set; }
        public List<LorvotroBtDiscovered> Discovered { get; private set; }

        public bool Stopped { get; set; }
        public LorvotroBtField StoppedAt { get; set; }
        public string StopReason { get; set; }
    }
}
