using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// The General page settings: the shared settings registers as read, their validation
    /// and the writes and pending rows for changed values.
    /// </summary>
    public sealed class TalsaraV3Settings
    {
        /// <summary>
        /// What the Filter column means, printed under the table.
        /// </summary>
        public const string FilterNote = "Smooths the analog readings; a step shows about two thirds of its size after the selected time.";

        /// <summary>
        /// Note printed under the settings that apply at the next power-up.
        /// </summary>
        public const string NextPowerUpNote = "Applied at next power-up; reconnect with the new settings.";

        /// <summary>
        /// Tooltip behind the speed button.
        /// </summary>
        public const string SpeedHelp = "Serial speed; \"As built\" is the speed the firmware came with. Applies at the next power-up; reconnect at the new speed.";

        /// <summary>
        /// Tooltip behind the frame button.
        /// </summary>
        public const string FramingHelp = "Data bits, parity and stop bits. Applies at the next power-up.";

        /// <summary>Tooltip behind the broadcast button.</summary>
        public const string BroadcastHelp = "How the device answers a request sent to all units. Find unit id needs an answer.";

        /// <summary>Tooltip behind the daily restart box.</summary>
        public const string DailyRestartHelp = "The device restarts itself after this many hours; 0 = never (0..255).";

        /// <summary>Tooltip behind the write lock switch.</summary>
        public const string WriteLockHelp = "On: other Modbus masters need the write key; ZTerminal sends it for you.";

        /// <summary>Tooltip behind the debounce box on the digital input.</summary>
        public const string DebounceHelp = "An input change counts only after it stays steady this long; 0 = off (0..255 ms).";

        /// <summary>Tooltip behind the wire-break threshold box on the analog input.</summary>
        public const string WireThresholdHelp = "A ticked 4-20 mA input shows Wire break when its current is below this value (2.00 mA by default). The filter does not delay it.";

        /// <summary>
        /// Longer arrays are accepted; only the first 3 and 9 entries are read.
        /// </summary>
        public TalsaraV3Settings(ushort[] low, ushort[] high)
        {
            if (low == null || low.Length < 3)
            {
                throw new ArgumentException("0x84 x3 expected", "low");
            }
            if (high == null || high.Length < 9)
            {
                throw new ArgumentException("0x89 x9 expected", "high");
            }
            // Low block (132..134): broadcast, baud, framing. High block (137..145): write lock,
            // turnaround, watchdog, daily restart, debounce, filter and wire-break threshold.
            BroadcastMode = low[0];
            BaudCode = low[1];
            FramingCode = low[2];
            // high[n] is register 137 + n. Entries 1 (138, write key) and 3 (140) are not kept.
            WriteLockEnabled = high[0];
            Turnaround = high[2];
            Watchdog = high[4];
            DailyRestartHours = high[5];
            Debounce = high[6];
            Filter = high[7];
            WireThreshold = high[8];
        }

        /// <summary>Broadcast rule, register 132.</summary>
        public int BroadcastMode { get; private set; }

        /// <summary>Baud rate code, register 133.</summary>
        public int BaudCode { get; private set; }

        /// <summary>Data bits, parity and stop bits code, register 134.</summary>
        public int FramingCode { get; private set; }

        /// <summary>Register 137: write lock on (1).</summary>
        public int WriteLockEnabled { get; private set; }

        /// <summary>Register 139.</summary>
        public int Turnaround { get; private set; }

        /// <summary>Register 141: watchdog seconds.</summary>
        public int Watchdog { get; private set; }

        /// <summary>Register 142: hours between automatic restarts.</summary>
        public int DailyRestartHours { get; private set; }

        /// <summary>Register 143: digital input debounce in ms; 0 = off.</summary>
        public int Debounce { get; private set; }

        /// <summary>Analog filter, index of <see cref="FilterNames"/>.</summary>
        public int Filter { get; private set; }

        /// <summary>
        /// Analog input wire-break threshold, 0..65535 = 0.00..20.00 mA.
        /// </summary>
        public int WireThreshold { get; private set; }

        /// <summary>
        /// Formats the register as milliamps with two decimals.
        /// </summary>
        public static string ThresholdText(int raw)
        {
            // Example: raw 6553 gives 20 x 6553 / 65535 = 1.99985, shown "2.00". Raw 65535 shows
            // "20.00".
            return (20.0 * raw / 65535.0)
                .ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text of milliamps back to the register, or -1 when the text is empty or not a value in 0..20 mA.
        /// </summary>
        public static int ThresholdRaw(string milliamps)
        {
            if (string.IsNullOrEmpty(milliamps))
            {
                return -1;
            }
            double value;
            // The allowed styles take no sign, group separator or exponent, so "-1" or "1e1" fails
            // to parse and returns -1.
            if (!double.TryParse(milliamps,
                    NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                    CultureInfo.InvariantCulture, out value)
                || value < 0
                || value > 20.0)
            {
                return -1;
            }
            // This truncates rather than rounds. "2" gives 6553.5, stored as 6553, which reads
            // back as "2.00". "20" gives 65535.
            return (int)(value * 65535.0 / 20.0);
        }

        /// <summary>
        /// Checks the variant's own values: the debounce on the digital input, the filter and
        /// the wire-break threshold on the analog input. Returns null when they can be sent.
        /// </summary>
        public static string ValidateP9b(TalsaraVariant variant, int debounceMs, int filterCode, int thresholdRaw)
        {
            // Only the variant's own values are checked. For other variants the arguments are
            // ignored.
            if (variant == TalsaraVariant.DigitalIn)
            {
                if (debounceMs < 0 || debounceMs > 255)
                {
                    return "Debounce is 0..255 ms (0 = off).";
                }
            }
            if (variant == TalsaraVariant.AnalogIn)
            {
                // Valid filter codes are 0..6, the FilterNames indexes.
                if (filterCode < 0 || filterCode >= FilterNames.Count)
                {
                    return "Choose a filter.";
                }
                if (thresholdRaw < 0 || thresholdRaw > 65535)
                {
                    return "Wire-break threshold is 0.00..20.00 mA.";
                }
            }
            return null;
        }

        /// <summary>
        /// Names for register 132, in code order.
        /// </summary>
        public static readonly IList<string> BroadcastModeNames = Array.AsReadOnly<string>(
            new[]
            {
                "Answers broadcast reads",
                "Broadcast reads only",
                "No broadcast answers",
            });

        /// <summary>
        /// Filter levels; the index is the code written.
        /// </summary>
        public static readonly IList<string> FilterNames = Array.AsReadOnly<string>(
            new[] { "Off", "0.16 s", "0.32 s", "0.64 s", "1.3 s", "2.6 s", "5.1 s" });

        /// <summary>Speed code list; index is the code written.</summary>
        public static readonly IList<string> BaudNames = Array.AsReadOnly<string>(
            new[] { "As built", "9600", "19200", "57600", "115200", "230400" });

        /// <summary>
        /// Data bits, parity and stop bits code names; index is the code written.
        /// </summary>
        public static readonly IList<string> FramingNames = Array.AsReadOnly<string>(
            new[] { "8N1", "8E1", "8O1" });

        public static string BaudText(int code)
        {
            return Name(BaudNames, code);
        }

        public static string FramingText(int code)
        {
            return Name(FramingNames, code);
        }

        public static string BroadcastModeText(int code)
        {
            return Name(BroadcastModeNames, code);
        }

        public static string FilterText(int code)
        {
            return Name(FilterNames, code);
        }

        private static string Name(IList<string> names, int code)
        {
            // An unknown code shows as, for example, "code 7", not as an error.
            return code >= 0 && code < names.Count
                ? names[code]
                : "code " + code.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks the values before the send. Returns null for a sendable list, else the reason in
        /// one line of text.
        /// </summary>
        public static string Validate(int baud, int framing, int broadcastMode, int dailyHours)
        {
            // An unselected list passes -1, which fails here.
            if (baud < 0 || baud >= BaudNames.Count)
            {
                return "Choose a speed.";
            }
            if (framing < 0 || framing >= FramingNames.Count)
            {
                return "Choose a frame format.";
            }
            if (broadcastMode < 0 || broadcastMode >= BroadcastModeNames.Count)
            {
                return "Choose a broadcast mode.";
            }
            if (dailyHours < 0 || dailyHours > 255)
            {
                return "Daily restart is 0..255 hours (0 = off).";
            }
            return null;
        }

        /// <summary>
        /// The registers with their new values, in the order they are written: broadcast, baud,
        /// frame and daily restart, then the write lock, or empty when nothing changed.
        /// </summary>
        public IList<KeyValuePair<ushort, int>> Changes(int baud, int framing, int broadcastMode, int dailyHours,
            bool writeLockOn)
        {
            // No validation happens here. Out-of-range values go into the list as given, so
            // Validate must run first.
            List<KeyValuePair<ushort, int>> changes = Plan(baud, framing, broadcastMode, dailyHours);
            AddLock(changes, writeLockOn);
            return changes;
        }

        /// <summary>
        /// As the other overload, with the debounce of the digital input or the filter and
        /// wire-break threshold of the analog input before the write lock.
        /// </summary>
        public IList<KeyValuePair<ushort, int>> Changes(int baud, int framing, int broadcastMode, int dailyHours,
            bool writeLockOn, TalsaraVariant variant, int debounceMs, int filterCode, int thresholdRaw)
        {
            // The order is the general values, then the variant values, and the write lock always
            // last.
            List<KeyValuePair<ushort, int>> changes = Plan(baud, framing, broadcastMode, dailyHours);
            // The debounce register (143) is only compared and written for the digital input, and
            // the filter and threshold only for the analog input.
            if (variant == TalsaraVariant.DigitalIn && debounceMs != Debounce)
            {
                changes.Add(new KeyValuePair<ushort, int>(TalsaraRegisters.Debounce, debounceMs));
            }
            if (variant == TalsaraVariant.AnalogIn)
            {
                if (filterCode != Filter)
                {
                    changes.Add(new KeyValuePair<ushort, int>(TalsaraRegisters.AiFilter, filterCode));
                }
                if (thresholdRaw != WireThreshold && thresholdRaw != ThresholdRaw(ThresholdText(WireThreshold)))
                {
                    changes.Add(new KeyValuePair<ushort, int>(TalsaraRegisters.WireThreshold, thresholdRaw));
                }
            }
            AddLock(changes, writeLockOn);
            return changes;
        }

        /// <summary>
        /// The rows for the Changes column: the value read and the value on screen.
        /// </summary>
        public IList<PendingChange> Pending(int baud, int framing, int broadcastMode, string dailyHoursText,
            bool writeLockOn, TalsaraVariant variant, string debounceText, int filterCode, string thresholdText)
        {
            List<PendingChange> rows = new List<PendingChange>();
            // A negative code means nothing is selected, so no row is added.
            if (baud >= 0)
            {
                PendingChanges.Add(rows, "Speed",
                    BaudText(BaudCode), BaudText(baud));
            }
            if (framing >= 0)
            {
                PendingChanges.Add(rows, "Frame format",
                    FramingText(FramingCode), FramingText(framing));
            }
            if (broadcastMode >= 0)
            {
                PendingChanges.Add(rows, "Broadcast",
                    BroadcastModeText(BroadcastMode), BroadcastModeText(broadcastMode));
            }
            AddNumber(rows, "Daily restart (hours)", DailyRestartHours, dailyHoursText);
            PendingChanges.Add(rows, "Write lock",
                WriteLockEnabled != 0 ? "On" : "Off",
                writeLockOn ? "On" : "Off");
            if (variant == TalsaraVariant.DigitalIn)
            {
                AddNumber(rows, "Debounce (ms)", Debounce, debounceText);
            }
            if (variant == TalsaraVariant.AnalogIn)
            {
                if (filterCode >= 0)
                {
                    PendingChanges.Add(rows, "Filter", FilterText(Filter), FilterText(filterCode));
                }
                // Comparing raw values means "2" and "2.00" match the stored 6553. Text that fails
                // to parse gives -1, which never matches, so a row appears.
                if (ThresholdRaw(thresholdText) != ThresholdRaw(ThresholdText(WireThreshold)))
                {
                    PendingChanges.Add(rows, "Wire-break threshold (mA)",
                        ThresholdText(WireThreshold), (thresholdText ?? "").Trim());
                }
            }
            return rows;
        }

        /// <summary>
        /// Adds a row to <paramref name="c"/> unless the box holds the number read.
        /// </summary>
        private static void AddNumber(List<PendingChange> c, string name, int card, string text)
        {
            int value;
            // Empty or non-numeric text never equals the number read, so it always gets a row.
            string now = (text ?? "").Trim();
            if (int.TryParse(now, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                && value == card)
            {
                return;
            }
            PendingChanges.Add(c, name, card.ToString(CultureInfo.InvariantCulture), now);
        }

        /// <summary>
        /// The changed general values, in the order they are written, or empty.
        /// </summary>
        private List<KeyValuePair<ushort, int>> Plan(int baud, int framing, int broadcastMode, int dailyHours)
        {
            List<KeyValuePair<ushort, int>> changes = new List<KeyValuePair<ushort, int>>();
            // Baud and framing take effect only at the next power-up (see NextPowerUpNote), so
            // these writes do not change the current link.
            if (broadcastMode != BroadcastMode)
            {
                changes.Add(new KeyValuePair<ushort, int>(TalsaraRegisters.BroadcastMode, broadcastMode));
            }
            if (baud != BaudCode)
            {
                changes.Add(new KeyValuePair<ushort, int>(TalsaraRegisters.Baud, baud));
            }
            if (framing != FramingCode)
            {
                changes.Add(new KeyValuePair<ushort, int>(TalsaraRegisters.Framing, framing));
            }
            if (dailyHours != DailyRestartHours)
            {
                changes.Add(new KeyValuePair<ushort, int>(TalsaraRegisters.DailyRestartHours, dailyHours));
            }
            return changes;
        }

        /// <summary>
        /// The write lock switch as a written change, or none when unchanged.
        /// </summary>
        private void AddLock(List<KeyValuePair<ushort, int>> c, bool writeLockOn)
        {
            // A read value other than 0 or 1 differs from both, so a write follows whichever way
            // the switch is set.
            int card = writeLockOn ? 1 : 0;
            if (card != WriteLockEnabled)
            {
                c.Add(new KeyValuePair<ushort, int>(TalsaraRegisters.WriteLockEnabled, card));
            }
        }
    }
}
