using System.Globalization;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// Scaling of the raw analog readings: 0..65535 spans 0..20 mA for
    /// current inputs and 0..10 V for all others.
    /// </summary>
    public static class TalsaraAnalogScale
    {
        public const double FullScale = 65535.0;

        /// <summary>
        /// 0..65535 over the span of the input type.
        /// </summary>
        public static double ToEngineering(ushort raw, TalsaraAnalogInputType type)
        {
            switch (type)
            {
                // Full scale maps exactly: raw 65535 gives 20 mA and raw 32768 about 10.0002 mA.
                case TalsaraAnalogInputType.Current0To20mA: return 20.0 * raw / FullScale;
                // Any type other than Current0To20mA is treated as a 0..10 V input.
                default: return 10.0 * raw / FullScale;
            }
        }

        public static string Unit(TalsaraAnalogInputType type)
        {
            switch (type)
            {
                case TalsaraAnalogInputType.Current0To20mA: return "mA";
                default: return "V";
            }
        }

        public static string Format(ushort raw, TalsaraAnalogInputType type)
        {
            return ToEngineering(raw, type).ToString("0.00", CultureInfo.InvariantCulture) + " " + Unit(type);
        }

        public static string AoMilliampsText(int value)
        {
            // Values outside 0..1000 give an empty string; 500 gives 4 + 8 = 12 mA.
            if (value < 0 || value > 1000) return "";
            double mA = 4.0 + 16.0 * value / 1000.0;    //thousandths in, 4 to 20 mA
            return "≈ " + mA.ToString("0.0", CultureInfo.InvariantCulture) + " mA";
        }

        public static string Label(TalsaraAnalogInputType type)
        {
            switch (type)
            {
                case TalsaraAnalogInputType.Current0To20mA: return "0 - 20 mA";
                default: return "0 - 10 V";
            }
        }
    }
}
