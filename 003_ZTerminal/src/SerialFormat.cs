/*
 * Holds one immutable serial framing and converts it to and from text. Create checks each part
 * against the choice arrays and hands back the matching named constant when one exists. TryParse
 * trims and upper-cases the text, matches it against the grammar and feeds the captured pieces
 * through the private letter and stop-bit helpers into Create. ToString reverses those helpers, so
 * `Parse(f.ToString())` gives back an equal framing. The two integer mappers always return one of
 * the named constants.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace ZTerminal
{
    /// <summary>
    /// Serial line framing: data bits, parity, stop bits, and its text form (for example 8N1).
    /// </summary>
    /// <remarks>
    /// One value carries one framing through the whole program: SerialLink applies it to SerialPort.DataBits/
    /// Parity/StopBits, the settings dialog offers the choices below, and settings record it as text.
    /// </remarks>
    public sealed class SerialFormat : IEquatable<SerialFormat>
    {
        /// <summary>
        /// Create returns these same instances for equal framings, so a parsed `8E1` is the
        /// Format8E1 object itself.
        /// </summary>
        public static readonly SerialFormat Format8N1 = new SerialFormat(8, Parity.None, StopBits.One);
        public static readonly SerialFormat Format8E1 = new SerialFormat(8, Parity.Even, StopBits.One);
        public static readonly SerialFormat Format8O1 = new SerialFormat(8, Parity.Odd, StopBits.One);
        public static readonly SerialFormat Format7E1 = new SerialFormat(7, Parity.Even, StopBits.One);
        public static readonly SerialFormat Default = Format8N1;

        // The choices offered for each part of the framing, in order.
        public static readonly int[] DataBitsChoices = { 5, 6, 7, 8 };
        public static readonly Parity[] ParityChoices = { Parity.None, Parity.Even, Parity.Odd, Parity.Mark, Parity.Space };
        public static readonly StopBits[] StopBitsChoices = { StopBits.One, StopBits.OnePointFive, StopBits.Two };

        /// <summary>
        /// Anchored at both ends, so `8N1x` fails. For `8N1.5` the first alternative `1` leaves
        /// `.5` before `$`, so the regex backtracks to `1\.5`.
        /// </summary>
        private static readonly Regex Grammar = new Regex(@"^([5-8])([NEOMS])(1|1\.5|2)$");

        /// <summary>
        /// Does no validation; values come only from the named constants and from Create, which
        /// checks first.
        /// </summary>
        private SerialFormat(int dataBits, Parity parity, StopBits stopBits)
        {
            DataBits = dataBits;
            Parity = parity;
            StopBits = stopBits;
        }

        public int DataBits { get; private set; }
        public Parity Parity { get; private set; }
        public StopBits StopBits { get; private set; }

        /// <summary>True for 7/8 data bits with none/even/odd parity and 1 or 2 stop bits.</summary>
        public bool IsCommon
        {
            get
            {
                // For example, 8N1 and 8N2 are common, while 5N1, 8M1 and 8N1.5 are not.
                return (DataBits == 7 || DataBits == 8)
                    && (Parity == Parity.None || Parity == Parity.Even || Parity == Parity.Odd)
                    && (StopBits == StopBits.One || StopBits == StopBits.Two);
            }
        }

        /// <summary>Validated construction from the choices; a framing equal to one of the named formats resolves to that constant.</summary>
        public static SerialFormat Create(int dataBits, Parity parity, StopBits stopBits)
        {
            // Refuse any value outside the offered choices.
            if (Array.IndexOf(DataBitsChoices, dataBits) < 0)
                throw new ArgumentOutOfRangeException("dataBits", dataBits, "Data bits must be 5, 6, 7 or 8");
            // A number cast to Parity that is not in the choices, such as `(Parity)9`, is rejected
            // here.
            if (Array.IndexOf(ParityChoices, parity) < 0)
                throw new ArgumentOutOfRangeException("parity", parity, "Unknown parity");
            if (Array.IndexOf(StopBitsChoices, stopBits) < 0)
                throw new ArgumentOutOfRangeException("stopBits", stopBits, "Stop bits must be 1, 1.5 or 2");

            // Framings outside the four named ones get a new instance on every call, so compare
            // them with Equals, not by reference.
            var result = new SerialFormat(dataBits, parity, stopBits);
            foreach (SerialFormat named in new SerialFormat[] { Format8N1, Format8E1, Format8O1, Format7E1 })
            {
                if (named.Equals(result)) return named;
            }
            return result;
        }

        /// <summary>Throws FormatException when the text is not a framing.</summary>
        public static SerialFormat Parse(string text)
        {
            SerialFormat format;
            // A null text gives empty quotes in the message, because string concatenation treats
            // null as empty.
            if (TryParse(text, out format)) return format;
            throw new FormatException("\"" + text + "\" is not a serial format - expected <data bits 5-8><N|E|O|M|S><stop 1|1.5|2>, e.g. 8N1, 7E1, 8N2");
        }

        public static bool TryParse(string text, out SerialFormat format)
        {
            format = null;
            if (text == null) return false;
            // Invariant upper-casing lets ` 7e1 ` match the same way whatever the culture.
            Match m = Grammar.Match(text.Trim().ToUpperInvariant());
            if (!m.Success) return false;
            // The grammar only admits digits 5-8, the letters N/E/O/M/S and 1/1.5/2, so Create
            // cannot throw here. For `7E1`, `'7' - '0'` gives 7.
            format = Create(m.Groups[1].Value[0] - '0', ParityFromLetter(m.Groups[2].Value[0]), StopBitsFromText(m.Groups[3].Value));
            return true;
        }

        /// <summary>A legacy framing index: 0 = 7E1, 2 = 8E1, else 8N1.</summary>
        public static SerialFormat FromLegacyIndex(int index)
        {
            // Index 1, a negative index and any index above 2 all give 8N1.
            switch (index)
            {
                case 0: return Format7E1;
                case 2: return Format8E1;
                default: return Format8N1;
            }
        }

        /// <summary>A framing code: 1 = 8E1, 2 = 8O1, else 8N1.</summary>
        public static SerialFormat FromObleroFraming(int value)
        {
            switch (value)
            {
                case 1: return Format8E1;
                case 2: return Format8O1;
                default: return Format8N1;
            }
        }

        /// <summary>The parity's name.</summary>
        public static string ParityName(Parity parity)
        {
            // Gives the enum member's name, such as `Even`, not the single letter ToString uses.
            return parity.ToString();
        }

        public static string StopBitsText(StopBits stopBits)
        {
            if (stopBits == StopBits.One) return "1";
            if (stopBits == StopBits.OnePointFive) return "1.5";
            if (stopBits == StopBits.Two) return "2";
            // StopBits.None and any other value end here, so ToString throws for them.
            throw new ArgumentOutOfRangeException("stopBits", stopBits, "Stop bits must be 1, 1.5 or 2");
        }

        private static char ParityLetter(Parity parity)
        {
            if (parity == Parity.None) return 'N';
            if (parity == Parity.Even) return 'E';
            if (parity == Parity.Odd) return 'O';
            if (parity == Parity.Mark) return 'M';
            // Every value other than the four tested ones reads as `S`.
            return 'S';
        }

        private static Parity ParityFromLetter(char c)
        {
            if (c == 'N') return Parity.None;
            if (c == 'E') return Parity.Even;
            if (c == 'O') return Parity.Odd;
            if (c == 'M') return Parity.Mark;
            // Only letters the grammar matched arrive here, so the fallthrough is always `M`'s
            // neighbour `S`.
            return Parity.Space;
        }

        private static StopBits StopBitsFromText(string s)
        {
            if (s == "1") return StopBits.One;
            if (s == "2") return StopBits.Two;
            // Given the grammar, only `1.5` reaches this line.
            return StopBits.OnePointFive;
        }

        public bool Equals(SerialFormat other)
        {
            return other != null && other.DataBits == DataBits && other.Parity == Parity && other.StopBits == StopBits;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SerialFormat);
        }

        public override int GetHashCode()
        {
            // For 8N1, Parity.None is 0 and StopBits.One is 1: (8*31+0)*31+1 = 7689. Equal
            // framings get equal codes, as Equals requires.
            return (DataBits * 31 + (int)Parity) * 31 + (int)StopBits;
        }

        public override string ToString()
        {
            // For example, 7 bits, Even, One gives `7E1`, and 8 bits, Space, OnePointFive gives
            // `8S1.5`.
            return DataBits.ToString(CultureInfo.InvariantCulture) + ParityLetter(Parity) + StopBitsText(StopBits);
        }
    }
}
