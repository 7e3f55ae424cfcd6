using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// The safe value writes of the TALSARA IO type. Keep last (65535) is written as a normal value.
    /// </summary>
    public static class TalsaraSafeValues
    {
        /// <summary>Diagnostic index that is 1 while the safe values are applied.</summary>
        private const int OutputSolidOffIndex = 23;

        /// <summary>Diagnostic index of the watchdog trip count.</summary>
        private const int WatchdogCountIndex = 24;

        /// <summary>
        /// (index, value to write) for each safe value that differs from the one read.
        /// </summary>
        public static IList<KeyValuePair<int, ushort>> Changes(ushort[] read, ushort[] wanted)
        {
            List<KeyValuePair<int, ushort>> changes = new List<KeyValuePair<int, ushort>>();
            if (read == null || wanted == null)
            {
                return changes;
            }
            // The index is 0-based. Keep last (65535) is compared and written like any other
            // value. Entries past the shorter array are ignored.
            for (int i = 0; i < read.Length && i < wanted.Length; i++)
            {
                if (read[i] != wanted[i])
                {
                    changes.Add(new KeyValuePair<int, ushort>(i, wanted[i]));
                }
            }
            return changes;
        }

        /// <summary>Text for the safe state area: whether the safe values are applied, and the trips.</summary>
        public static string SafeStateText(TalsaraDiagnostics d)
        {
            if (d == null)
            {
                return "";
            }
            // Example: 2 trips with the safe values not applied gives "Trips: 2.". With no trips
            // and nothing applied the text is blank.
            int shutOff = d[WatchdogCountIndex];
            string count = "Trips: " + shutOff.ToString(CultureInfo.InvariantCulture) + ".";
            // Only exactly 1 means applied.
            if (d[OutputSolidOffIndex] == 1)
            {
                return "Safe values are applied. " + count;
            }
            return shutOff > 0 ? count : "";
        }
    }
}
