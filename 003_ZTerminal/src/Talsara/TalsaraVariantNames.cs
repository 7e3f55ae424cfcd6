using System;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// Each switch below must list every TalsaraVariant member. A member without a case compiles but
    /// throws ArgumentOutOfRangeException when shown, instead of returning an empty string.
    /// </summary>
    public static class TalsaraVariantNames
    {
        /// The device name shown to the user.
        public static string Text(TalsaraVariant variant)
        {
            switch (variant)
            {
                case TalsaraVariant.DigitalOut: return "8DO - digital output";
                case TalsaraVariant.DigitalIn: return "8DI - digital input";
                case TalsaraVariant.AnalogIn: return "8AI - analog input";
                case TalsaraVariant.AnalogOut: return "5AO - analog output";
                case TalsaraVariant.Vi3: return "V-I - 3 voltage, 3 current";
                // The three switches must stay in step: a variant that has a name here also needs
                // a short label and a firmware macro, or only some screens will throw.
                default: throw new ArgumentOutOfRangeException("variant");
            }
        }

        /// A short label for the variant (for example in the device ID column).
        public static string Short(TalsaraVariant variant)
        {
            switch (variant)
            {
                case TalsaraVariant.DigitalOut: return "8DO";
                case TalsaraVariant.DigitalIn: return "8DI";
                case TalsaraVariant.AnalogIn: return "8AI";
                case TalsaraVariant.AnalogOut: return "5AO";
                case TalsaraVariant.Vi3: return "V-I";
                default: throw new ArgumentOutOfRangeException("variant");
            }
        }

        /// The firmware build macro of the variant.
        public static string FirmwareMacro(TalsaraVariant variant)
        {
            switch (variant)
            {
                case TalsaraVariant.DigitalOut: return "TALSARA8OUTDIGITAL";
                case TalsaraVariant.DigitalIn: return "TALSARA8INDIGITAL";
                case TalsaraVariant.AnalogIn: return "TALSARA8INANALOG";
                case TalsaraVariant.AnalogOut: return "TALSARA5OUTANALOG";
                case TalsaraVariant.Vi3: return "TALSARA3VIN3IIN";
                default: throw new ArgumentOutOfRangeException("variant");
            }
        }
    }
}
