using System;
using System.Globalization;

namespace ZTerminal.Oblero
{
    // Scaled values as the OBLERO reports them and how they are shown.
    //
    // The payscale registers hold doubles as four registers each; either
    // word order appears in real cards, so both are accepted.
    public static class ObleroScaled
    {
        // Four registers of the payscale block as an IEEE 754 double.
        // wordOrder 0 reads the registers first to last, any other value
        // last to first.
        public static double Decode(ushort[] registers, int offset, int wordOrder)
        {
            if (registers == null) throw new ArgumentNullException("registers");
            // Four registers must fit from offset onwards. Offset 61 in a 64-register block is out
            // of range.
            if (offset < 0 || offset + 4 > registers.Length) throw new ArgumentOutOfRangeException("offset");
            ulong bits = 0;
            for (int i = 0; i < 4; i++)
            {
                ushort word = (wordOrder != 0) ? registers[offset + (3 - i)] : registers[offset + i];
                // The word taken first ends up as the top 16 bits. With order 0, registers[offset]
                // holds the sign and exponent.
                bits = (bits << 16) | word;
            }
            return BitConverter.Int64BitsToDouble((long)bits);
        }

        // How the page shows a scaled value: plain decimal notation, 12.5
        // rather than 1.25E+01. InvariantCulture so the decimal point is a
        // point on every machine.
        public static string Text(double value)
        {
            // Up to nine decimals with trailing zeros dropped, and no exponent: 12.50 gives
            // "12.5", and 1e20 prints all its digits.
            return value.ToString("0.#########", CultureInfo.InvariantCulture);
        }

        // The word order setting in words; any value other than 0 reads as
        // reversed.
        public static string WordOrderName(int wordOrder)
        {
            return wordOrder == 0 ? "normal" : "reversed";
        }
    }
}
