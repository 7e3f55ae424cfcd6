using System;

namespace ZTerminal.Modbus
{
    // Validation for the Modbus unit id of a connection.
    //
    // One rule and one message, so the app and the tests show the same
    // text wherever a unit id is asked for.
    public static class ModbusUnit
    {
        public const int Min = 1;
        public const int Max = 247;    // 0xF7; 248..255 are reserved
        public const string RangeMessage = "Unit id must be 1..247.";

        /// <summary>
        /// 0 is the Modbus broadcast address and is never a unit that answers, so it is outside the
        /// range.
        /// </summary>
        public static bool IsValid(int unit)
            => unit >= Min && unit <= Max;

        public static byte ToByte(int unit)
        {
            if (!IsValid(unit)) throw new ArgumentException(RangeMessage);
            // After the range check the value fits in a byte unchanged.
            return (byte)unit;
        }
    }
}
