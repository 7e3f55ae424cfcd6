using System.Globalization;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// The on/off flags of the repower registers: 1 is on, 0 is off.
    /// </summary>
    public static class TalsaraRepowerFlag
    {
        public static ushort ToRaw(bool on)
        {
            return on ? (ushort)1 : (ushort)0;
        }

        public static bool IsOn(ushort raw)
        {
            // Only exactly 1 is on. Any other value, such as 2, is off here, yet Text shows it as
            // its number.
            return raw == 1;
        }

        /// <summary>On, Off, or the number for any other value.</summary>
        public static string Text(ushort raw)
        {
            if (raw == 1)
            {
                return "On";
            }
            if (raw == 0)
            {
                return "Off";
            }
            return raw.ToString(CultureInfo.InvariantCulture);
        }
    }
}
