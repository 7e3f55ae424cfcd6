/*
 * Simulates a text-command radio module on a byte link. Feed gathers bytes into a line buffer that
 * persists across calls, and each newline ends a command for Handle. Handle strips the "at+ab "
 * prefix and routes the rest to a configuration read or write, a discovery report or a connect
 * reply. Replies come back as ASCII byte arrays in command order. A line Handle rejects produces
 * no reply and only raises UnknownCommands.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZTerminal.Lorvotro;

namespace ZTerminal.Sim
{
    /// <summary>A Bluetooth module on the bench that answers "at+ab" text commands:
    /// configuration reads and writes, a discovery with two neighbours, and connect.</summary>
    public sealed class SimulatedAtModule
    {
        /// <summary>
        /// HandleConfig reads and overwrites these values. Values exposes this same dictionary, so
        /// changes made through it show up in later replies.
        /// </summary>
        private readonly Dictionary<LorvotroBtField, string> values = new Dictionary<LorvotroBtField, string>();
        private readonly List<string> neighbours = new List<string>();
        /// <summary>
        /// Holds an unfinished line between Feed calls, so a command split over several writes is
        /// answered once its newline arrives.
        /// </summary>
        private readonly StringBuilder input = new StringBuilder();

        public SimulatedAtModule()
        {
            values[LorvotroBtField.ProfileRole] = "central";
            values[LorvotroBtField.ClassOfDevice] = "0x001F00";
            values[LorvotroBtField.DeviceAddress] = "00:16:A4:0A:BC:DE";
            values[LorvotroBtField.DeviceName] = "LORVOTRO-BT43H";
            values[LorvotroBtField.DefaultAuth] = "4";
            values[LorvotroBtField.BleModemMode] = "1";
            values[LorvotroBtField.BatteryEnable] = "true";
            values[LorvotroBtField.CharacteristicMax] = "3";

            neighbours.Add("00:16:A4:11:22:33 LORVOTRO-METER-1 -62");
            neighbours.Add("00:16:A4:44:55:66 LORVOTRO-METER-2 -71");
        }

        public bool RefuseConnect { get; set; }

        public int UnknownCommands { get; private set; }
        public string LastConnectAddress { get; private set; }
        public IDictionary<LorvotroBtField, string> Values { get { return values; } }
        public IList<string> Neighbours { get { return neighbours; } }

        public List<byte[]> Feed(byte[] data, int offset, int count)
        {
            List<byte[]> replies = new List<byte[]>();
            for (int i = 0; i < count; i++)
            {
                // Each byte becomes one char with no decoding. Trim then removes a trailing "\r"
                // and spaces, so both "\n" and "\r\n" endings work.
                char c = (char)data[offset + i];
                input.Append(c);
                if (c != '\n') continue;
                string line = input.ToString().Trim();
                input.Length = 0;
                string reply = Handle(line);
                // A bare "\r\n" becomes an empty line and is also counted here as an unknown
                // command.
                if (reply == null) { UnknownCommands++; continue; }
                replies.Add(Encoding.ASCII.GetBytes(reply));
            }
            return replies;
        }

        /// <summary>Answers one command line; null when the line is not a known command.</summary>
        public string Handle(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            const string pre = "at+ab ";
            // The prefix check ignores case but needs exactly one space after it, so "AT+AB config
            // x" is accepted.
            if (!line.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return null;
            string command = line.Substring(pre.Length).Trim();
            // The trailing space is part of the match, so a bare "config" with no key falls
            // through to null.
            if (command.StartsWith("config ", StringComparison.OrdinalIgnoreCase))
                return HandleConfig(command.Substring("config ".Length).Trim());
            if (command.Equals("LeDiscovery", StringComparison.OrdinalIgnoreCase)) return Discovery();
            // StartsWith matches any suffix, so "LeConnect" alone gives an empty address and
            // "LeConnectXYZ" gives "XYZ".
            if (command.StartsWith("LeConnect", StringComparison.OrdinalIgnoreCase))
            {
                return ConnectReply(command.Length > "LeConnect".Length
                    ? command.Substring("LeConnect".Length).Trim() : "");
            }
            return null;
        }

        private string HandleConfig(string argument)
        {
            string key = argument;
            string value = null;
            // Only the first '=' splits the argument. "a=b=c" gives key "a" and value "b=c", and
            // "a=" stores an empty value.
            int equals = argument.IndexOf('=');
            if (equals >= 0)
            {
                key = argument.Substring(0, equals).Trim();
                value = argument.Substring(equals + 1).Trim();
            }
            // Only keys listed in LorvotroBt.ReadOrder are reachable.
            foreach (LorvotroBtField field in LorvotroBt.ReadOrder)
            {
                if (!LorvotroBt.Key(field).Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                // The write happens before the lookup, so a write of a listed key always succeeds
                // and echoes the new value.
                if (value != null) values[field] = value;
                // A listed field that was never seeded or written reads as null, which Feed counts
                // as unknown.
                if (!values.ContainsKey(field)) return null;
                // The key is echoed as LorvotroBt.Key spells it, not as typed, for example
                // "\r\n<key>=central\r\n".
                return "\r\n" + LorvotroBt.Key(field) + "=" + values[field] + "\r\n";
            }
            return null;
        }

        private string Discovery()
        {
            // With the two seeded neighbours the report is "device found", then "items 2", then
            // one line each, all ending in CRLF. The count follows the list, which Neighbours
            // makes editable.
            StringBuilder report = new StringBuilder();
            report.Append("device found\r\n");
            report.Append("items " + neighbours.Count.ToString(
                System.Globalization.CultureInfo.InvariantCulture) + "\r\n");
            foreach (string neighbour in neighbours) report.Append(neighbour + "\r\n");
            return report.ToString();
        }

        private string ConnectReply(string address)
        {
            // The address is recorded before the refusal check, so a refused attempt still updates
            // LastConnectAddress.
            LastConnectAddress = address;
            if (RefuseConnect) return "ConnectFail\r\n";
            return "Connect\r\nConnectionUp\r\n";
        }
    }
}
