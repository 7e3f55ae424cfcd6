/*
 * Wraps a snapshot of the 25-word diagnostics block and turns each word into display text. The
 * constructor copies the caller's registers. ValueText then picks a format by index: a reset-cause
 * label, hexadecimal, a decoded write-lock word or plain decimal. The typed properties read fixed
 * positions of the same copy. Names and the catalog list the 25 words in the same order, so index
 * i labels the same word in both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Talsara
{
    /// <summary>The 25 diagnostics words at 192 (0x00C0).</summary>
    public sealed class TalsaraDiagnostics
    {
        private const int WordCount = 25;

        public const string NeedsV3Note = "Needs firmware v3.0.";

        public TalsaraDiagnostics(ushort[] raw)
        {
            if (raw == null) throw new ArgumentNullException("raw");
            // Only a short array is refused; a longer one is copied whole, and the indexer can
            // reach past 24 while Count still reports 25.
            if (raw.Length < WordCount)
                throw new ArgumentException("expected " + WordCount.ToString() + " registers, got " + raw.Length.ToString(), "raw");
            // The copy keeps later changes to the caller's array out of this snapshot.
            this.raw = (ushort[])raw.Clone();
        }

        private readonly ushort[] raw;

        /// <summary>
        /// Several codes share a label: 0x03 and 0x07 both read "watchdog", 0x0B and 0x0F both read
        /// "reset pin". An unlisted code such as 5 gives "cause 5" in invariant decimal.
        /// </summary>
        public static string ResetCauseText(int cause)
        {
            switch (cause)
            {
                case 0x00: return "software reset";
                case 0x03: case 0x07: return "watchdog";
                case 0x0B: case 0x0F: return "reset pin";
                case 0x0C: return "power-on";
                case 0x0E: return "brown-out";
                default: return "cause " + cause.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Position i labels word i, so Names[i] goes with ValueText(i) and this[i].
        /// </summary>
        public static readonly IList<string> Names = Array.AsReadOnly(new string[]
        {
            "Reset cause", "Longest loop (ms)", "Frames OK", "CRC errors", "Rejected frames",
            "EEPROM count", "Build", "Error flags", "Counter clears", "Resyncs",
            "Bootloader caps", "Exceptions sent", "Map version", "Hardware type", "UART overruns",
            "RX buffer full", "TX buffer full", "Write lock", "Parity errors", "Framing errors",
            "Reserved", "Reserved", "Reserved", "Watchdog active", "Watchdog trips"
        });

        /// <summary>
        /// The index goes straight into the copied array, so an index outside it throws
        /// IndexOutOfRangeException rather than falling to the default text.
        /// </summary>
        public string ValueText(int index)
        {
            switch (index)
            {
                case 0: return ResetCauseText(raw[0]);
                // Build, capability bits and the map version word in hexadecimal.
                case 6: case 10: case 12: return "0x" + raw[index].ToString("X4", CultureInfo.InvariantCulture);
                // Word 17 is split: the high byte is the seconds left unless it is 0xFF, and the
                // low byte counts refusals. For example, 0x1E03 reads "30 s left, 3 refused",
                // while 0xFF07 reads "off" and hides its 7 refusals.
                case 17: return WriteLockOff
                    ? "off"
                    : WriteWindowSecondsLeft.ToString(CultureInfo.InvariantCulture) + " s left, "
                      + WriteRefusals.ToString(CultureInfo.InvariantCulture) + " refused";
                default: return raw[index].ToString(CultureInfo.InvariantCulture);
            }
        }

        public int Count { get { return WordCount; } }
        public ushort this[int index] { get { return raw[index]; } }
        public int ResetCause { get { return raw[0]; } }
        public int BuildId { get { return raw[6]; } }

        // Firmware capability bits.
        public int BlCaps { get { return raw[10]; } }
        /// <summary>Capability bit 0x08.</summary>
        public bool HasAbStaging { get { return (raw[10] & 0x08) != 0; } }
        // The high byte of the map word is the version.
        public int MapVersion { get { return raw[12] >> 8; } }
        public int HardwareType { get { return raw[13]; } }
        /// <summary>
        /// A high byte of exactly 0xFF means the lock is off; any other high byte, including 0,
        /// counts as on.
        /// </summary>
        public bool WriteLockOff { get { return (raw[17] >> 8) == 0xFF; } }
        /// <summary>
        /// When the lock is off, this returns 0 instead of the 0xFF marker, so 0xFF never appears
        /// as a number of seconds.
        /// </summary>
        public int WriteWindowSecondsLeft { get { return WriteLockOff ? 0 : raw[17] >> 8; } }
        /// <summary>
        /// The low byte is kept even while the lock is off and is read without checking it.
        /// </summary>
        public int WriteRefusals { get { return raw[17] & 0xFF; } }
    }

    public static class TalsaraDiagnosticsCatalog
    {
        /// <summary>
        /// The catalog holds one entry per diagnostics word, 0 through 24, and each entry's title
        /// equals Names at the same index. Entries 20 to 22 are the reserved words.
        /// </summary>
        public static readonly IList<CounterInfo> Items = Array.AsReadOnly(new CounterInfo[]
        {
            new CounterInfo(0, "Identity", "Reset cause", "Why the card last restarted.", false, false),
            new CounterInfo(1, "Health", "Longest loop (ms)", "Longest main loop pass since the last clear.", false, false),
            new CounterInfo(2, "Communication", "Frames OK", "Frames received with a correct checksum.", true, false),
            new CounterInfo(3, "Communication", "CRC errors", "Frames received with a wrong checksum.", true, true),
            new CounterInfo(4, "Communication", "Rejected frames", "Frames the card could not parse, including other traffic on the bus.", true, false),
            new CounterInfo(5, "Health", "EEPROM count", "Writes to the card's permanent memory.", true, false),
            new CounterInfo(6, "Identity", "Build", "Firmware build number.", false, false),
            new CounterInfo(7, "Health", "Error flags", "Sticky bits: receive overrun, receive buffer full, send buffer full.", false, true),
            new CounterInfo(8, "Health", "Counter clears", "How many times the counters were cleared.", true, false),
            new CounterInfo(9, "Communication", "Resyncs", "Half-received frames dropped after a pause on the bus.", true, false),
            new CounterInfo(10, "Identity", "Bootloader caps", "What the update loader on this card can do.", false, false),
            new CounterInfo(11, "Communication", "Exceptions sent", "Modbus error replies the card sent.", true, false),
            new CounterInfo(12, "Identity", "Map version", "Version of this card's register map.", false, false),
            new CounterInfo(13, "Identity", "Hardware type", "Board type of this card.", false, false),
            new CounterInfo(14, "Communication", "UART overruns", "Times the receiver was not read in time and bytes were lost.", true, true),
            new CounterInfo(15, "Communication", "RX buffer full", "Times the receive buffer was full.", true, true),
            new CounterInfo(16, "Communication", "TX buffer full", "Times the send buffer was full and a reply was dropped.", true, true),
            new CounterInfo(17, "Lock and watchdog", "Write lock", "Write protection state and writes refused while it was on.", false, false),
            new CounterInfo(18, "Communication", "Parity errors", "Received bytes with a wrong parity bit, dropped.", true, true),
            new CounterInfo(19, "Communication", "Framing errors", "Received bytes with a framing error, dropped.", true, true),
            new CounterInfo(20, "Reserved", "Reserved", "Not used, always 0.", false, false),
            new CounterInfo(21, "Reserved", "Reserved", "Not used, always 0.", false, false),
            new CounterInfo(22, "Reserved", "Reserved", "Not used, always 0.", false, false),
            new CounterInfo(23, "Lock and watchdog", "Watchdog active", "Safe outputs are applied after the bus went quiet.", false, false),
            new CounterInfo(24, "Lock and watchdog", "Watchdog trips", "Times the safe outputs were applied.", true, false)
        });
    }
}
