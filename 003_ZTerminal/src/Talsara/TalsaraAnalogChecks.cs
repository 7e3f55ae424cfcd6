using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// Checks of the eight analog inputs: a mode word per input (1 = checked,
    /// 0 = not checked) followed by a status word per input, sixteen
    /// registers from 0x50.
    /// </summary>
    public sealed class TalsaraAnalogChecks
    {
        /// <summary>
        /// Registers 0..7 are the modes and 8..15 the statuses. A longer block is accepted and the
        /// rest is ignored.
        /// </summary>
        public TalsaraAnalogChecks(ushort[] block)
        {
            int count = 8;
            if (block == null || block.Length < 2 * count)
                throw new ArgumentException("0x50 x16 expected", "block");
            Modes = new int[count];
            Status = new int[count];
            for (int i = 0; i < count; i++)
            {
                Modes[i] = block[i];
                Status[i] = block[count + i];
            }
        }

        public int[] Modes { get; private set; }
        public int[] Status { get; private set; }

        public static string StatusText(int code)
        {
            switch (code)
            {
                case 0: return "Normal";
                case 1: return "Wire break";
                case 3: return "At 20 mA or more";
                // Codes other than 0, 1 and 3 are shown as their number.
                default: return "Code " + code.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The inputs whose mode has to be written to reach the desired state
        /// (checked or not), with the mode to write.
        /// </summary>
        public IList<KeyValuePair<int, int>> Changes(bool[] checkOn)
        {
            List<KeyValuePair<int, int>> changes = new List<KeyValuePair<int, int>>();
            if (checkOn == null) return changes;
            // Only indexes present in both arrays are compared. Each entry is the input index and
            // the mode to write, and the list is empty when checkOn is null or nothing differs.
            for (int i = 0; i < Modes.Length && i < checkOn.Length; i++)
            {
                int desired = checkOn[i] ? 1 : 0;
                if (desired != Modes[i]) changes.Add(new KeyValuePair<int, int>(i, desired));
            }
            return changes;
        }
    }
}
