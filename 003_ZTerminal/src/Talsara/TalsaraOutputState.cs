using System;
using System.Globalization;

namespace ZTerminal.Talsara
{
    /// <summary>One write a screen's write command sends to a card: its kind,
    /// the row index and the value.</summary>
    public struct TalsaraOutputStep
    {
        public TalsaraOutputStep(TalsaraOutputStepKind kind, int index, int value) : this()
        {
            Kind = kind; Index = index; Value = value;
        }

        public TalsaraOutputStepKind Kind { get; private set; }
        public int Index { get; private set; }
        public int Value { get; private set; }
        public override string ToString()
        {
            // Example: a kind, then "3 = 500".
            return Kind + " " + Index.ToString(CultureInfo.InvariantCulture) + " = " + Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The output settings read from a card: restore flags, power-up
    /// values, the watchdog and safe values.</summary>
    public sealed class TalsaraOutputState
    {
        /// <summary>No value read.</summary>
        public const int None = -1;
        /// <summary>A value that does not parse.</summary>
        public const int Invalid = -2;

        public TalsaraOutputState()
        {
            // Starts at None because the int default of 0 would look like a read value. PowerUp
            // and Safe stay null until set.
            RestoreAfterRestart = None;
            StartFromPowerUp = None;
            Watchdog = None;
        }

        public int RestoreAfterRestart { get; set; }
        public int StartFromPowerUp { get; set; }
        public int[] PowerUp { get; set; }
        public int Watchdog { get; set; }
        public int[] Safe { get; set; }
    }
}
