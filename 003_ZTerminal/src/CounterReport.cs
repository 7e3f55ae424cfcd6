using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal
{
    /// <summary>One register, as the register reference describes it.</summary>
    public sealed class CounterInfo
    {
        public CounterInfo(int index, string group, string label, string meaning, bool cumulative, bool shouldBeZero)
        {
            Index = index;
            Group = group;
            Label = label;
            Meaning = meaning;
            Cumulative = cumulative;
            ShouldBeZero = shouldBeZero;
        }

        /// <summary>Offset from the table's base address.</summary>
        public int Index { get; private set; }
        /// <summary>Section heading the register is printed under.</summary>
        public string Group { get; private set; }
        /// <summary>Short register name used in screen rows.</summary>
        public string Label { get; private set; }
        /// <summary>Short explanation of the register.</summary>
        public string Meaning { get; private set; }
        /// <summary>True when this value keeps increasing over the boot.</summary>
        public bool Cumulative { get; private set; }
        /// <summary>True for counters whose healthy value is zero.</summary>
        public bool ShouldBeZero { get; private set; }
    }

    /// <summary>One line of the report, ready to show.</summary>
    public sealed class CounterLine
    {
        /// <summary>Catalogue entry for this register.</summary>
        public CounterInfo Info { get; set; }
        /// <summary>The value as the caller's formatter wrote it.</summary>
        public string ValueText { get; set; }
        /// <summary>Raw register value.</summary>
        public int? Number { get; set; }
        /// <summary>Increase over the baseline read; null without one or after a reset.</summary>
        public int? Change { get; set; }
        /// <summary>True when the value went backwards since the baseline read.</summary>
        public bool ResetSinceBaseline { get; set; }
        /// <summary>Change phrase displayed beside the value.</summary>
        public string ChangeText { get; set; }
        /// <summary>Longer explanation shown in the right-hand column.</summary>
        public string Note { get; set; }
        /// <summary>How the line should be shown.</summary>
        public CounterSeverity Severity { get; set; }
    }

    /// <summary>
    /// Builds the Diagnostics counter report from one read of the counter group.
    /// </summary>
    public static class CounterReport
    {
        /// <summary>Fixed section heading for communication counters.</summary>
        public const string GroupCommunication = "Communication";
        /// <summary>Fixed section heading for meter-link counters.</summary>
        public const string GroupMeterLink = "Meter link";
        /// <summary>Fixed section heading for hardware-health counters.</summary>
        public const string GroupHealth = "Health";
        /// <summary>Fixed section heading for identity registers.</summary>
        public const string GroupIdentity = "Identity";
        /// <summary>Fixed section heading for lock and watchdog registers.</summary>
        public const string GroupLock = "Lock and watchdog";
        /// <summary>Fixed section heading for reserved registers.</summary>
        public const string GroupReserved = "Reserved";

        /// <summary>
        /// Display order of the groups; a register must name one of these exactly.
        /// </summary>
        public static readonly IList<string> Groups = Array.AsReadOnly(new string[]
        {
            GroupCommunication, GroupMeterLink, GroupHealth, GroupIdentity, GroupLock, GroupReserved
        });

        /// <summary>
        /// Turns one read of the group into the report lines.
        /// </summary>
        /// <param name="catalog">The board's counter catalogue.</param>
        /// <param name="raw">Registers read, starting at table offset 0; at least as long as the catalogue needs.</param>
        /// <param name="valueText">Formats register <c>n</c> for display.</param>
        /// <param name="baseline">Registers from the same group read earlier, or null for no comparison.</param>
        /// <returns>One line per catalogue entry, in catalogue order.</returns>
        public static IList<CounterLine> Build(IList<CounterInfo> catalog, ushort[] raw, Func<int, string> valueText, ushort[] baseline)
        {
            if (catalog == null) { throw new ArgumentNullException("catalog"); }
            if (raw == null) { throw new ArgumentNullException("raw"); }
            if (valueText == null) { throw new ArgumentNullException("valueText"); }

            // With an empty catalogue, highest stays -1. Any raw array, even an empty one, then
            // passes, and the result is an empty list.
            int highest = -1;
            foreach (CounterInfo info in catalog) { if (info.Index > highest) { highest = info.Index; } }
            // The longest needed length comes from the largest Index, not from the catalogue size.
            // Indexes {0, 14, 15} need 16 registers.
            if (raw.Length <= highest)
            {
                throw new ArgumentException("expected at least " + (highest + 1).ToString(CultureInfo.InvariantCulture)
                    + " registers, got " + raw.Length.ToString(CultureInfo.InvariantCulture), "raw");
            }
            // A baseline of a different length is treated as no baseline, without an exception.
            bool haveBaseline = baseline != null && baseline.Length == raw.Length;

            List<CounterLine> lines = new List<CounterLine>(catalog.Count);
            foreach (CounterInfo info in catalog)
            {
                CounterLine line = new CounterLine();
                line.Info = info;
                line.Number = raw[info.Index];
                line.ValueText = valueText(info.Index);
                // ChangeText is "" when there is no comparison, so the display can bind it without
                // a null check.
                line.ChangeText = "";

                // Non-cumulative registers never get a Change, so their notes never carry a "since
                // the baseline" suffix.
                if (info.Cumulative && haveBaseline)
                {
                    // A value lower than the baseline means the counter restarted. With baseline
                    // 40 and raw 3, the line says "reset since baseline" and Change stays null.
                    if (raw[info.Index] < baseline[info.Index])
                    {
                        line.ResetSinceBaseline = true;
                        line.ChangeText = "reset since baseline";
                    }
                    else
                    {
                        // Both ushorts widen to int, and the check above keeps the result at zero
                        // or more. 120 against 100 gives "+20", and equal values give "+0".
                        line.Change = raw[info.Index] - baseline[info.Index];
                        line.ChangeText = "+" + line.Change.Value.ToString(CultureInfo.InvariantCulture);
                    }
                }

                if (info.ShouldBeZero)
                {
                    // The suffix is empty without a baseline and after a reset, because Change is
                    // null in both cases.
                    string since = line.Change.HasValue ? " (+" + line.Change.Value.ToString(CultureInfo.InvariantCulture) + " since the baseline)" : "";
                    // Severity follows the raw value, not the change. A counter already non-zero
                    // at the baseline stays Warn even at +0.
                    if (raw[info.Index] == 0)
                    {
                        line.Severity = CounterSeverity.Good;
                        line.Note = "0 as expected - " + info.Meaning;
                    }
                    else
                    {
                        line.Severity = CounterSeverity.Warn;
                        line.Note = "Expected 0 - " + info.Meaning + since;
                    }
                }
                else
                {
                    line.Severity = CounterSeverity.Info;
                    line.Note = info.Meaning;
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}
