using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZTerminal.Bootloader;

namespace ZTerminal.Oblero
{
    // Text for the OBLERO page's scaled values, meter mask and counters, in
    // Core so a unit test can hold it without a window, and so the page
    // cannot say the same thing different ways.
    public static class ObleroA3Text
    {
        // What the page says for its headers, counters and empty values.
        public static readonly string ScaledHeader = "Scaled value";
        public static readonly string FoundHeader = "Found";
        public static readonly string NoScaled = "-";
        public static readonly string NoScaledNote = "This card does not give scaled values.";
        public static readonly string CheckErrors = "Check errors";
        public static readonly string CheckErrorsNote = "Telegrams with a wrong check value.";
        public static readonly string ParityErrors = "Parity errors";
        public static readonly string ParityErrorsNote = "Characters with a parity error.";
        public static readonly string DroppedLines = "Dropped lines";
        public static readonly string DroppedLinesNote = "Lines dropped while reading.";
        public static readonly string RowsFound = "Rows found";
        public static readonly string RowsFoundNote = "Rows with a value in the last good round.";
        public static readonly string CardRevision = "Card revision";

        // What the hardware type means, as the page shows it.
        public static string CardRevisionNote(int hardwareType)
        {
            // Type 8 is tested before the family check, so it always reads as a field card.
            if (hardwareType == 8) return "Field card.";
            if (HardwareType.IsObleroFamily(hardwareType)) return "New production card.";
            return "Revision not known.";
        }
        public static readonly string MeterProtocol = "Meter protocol";
        public static readonly string MeterProtocolNote = "Applied when the card restarts.";

        // The meter protocol setting in words.
        public static string MeterProtocolText(int value)
        {
            switch (value)
            {
                case 0: return "Automatic";
                case 1: return "Mode D";
                // Settings without a name are shown by number, e.g. "Setting 2".
                default: return "Setting " + value.ToString(CultureInfo.InvariantCulture);
            }
        }

        // How many rows the card has to give:
        //   an OBIS source is set   ObisRows from the card
        //   no OBIS source          the card's own fixed 64-row table
        public const int BuiltInTableRows = 64;
        public static int TableRows(ObleroDiagnostics diagnostics)
        {
            if (diagnostics == null) throw new ArgumentNullException("diagnostics");
            // Any nonzero OBIS source takes the card's own row count. Zero falls back to the 64
            // built-in rows.
            return diagnostics.ObisSource != 0
                ? diagnostics.ObisRows
                : BuiltInTableRows;
        }

        // Adds the card revision line to the Identity group, or a new
        // Identity group when there is none. The groups stay as they are
        // while the card has not given its hardware type.
        public static IList<CounterGroup> WithCardRevision(
            IList<CounterGroup> groups,
            ObleroDiagnostics diagnostics)
        {
            if (groups == null) throw new ArgumentNullException("groups");
            if (diagnostics == null) throw new ArgumentNullException("diagnostics");
            // Without a hardware type the same list instance is returned, not a copy.
            if (!diagnostics.HasHardwareType) return groups;
            int type = diagnostics.HardwareType;
            var line = new CounterLine
            {
                Info = new CounterInfo(31, "Identity", CardRevision, "Hardware revision of this card.", false, false),
                Number = type,
                ValueText = type.ToString(CultureInfo.InvariantCulture),
                ChangeText = "",
                Note = CardRevisionNote(type),
                Severity = CounterSeverity.Info,
            };
            // A new list is built. The caller's list and its groups other than Identity are left
            // as they are.
            var result = new List<CounterGroup>(groups.Count + 1);
            bool placed = false;
            foreach (var group in groups)
            {
                // Only the first group titled "Identity" gets the line.
                if (!placed && group.Title == "Identity")
                {
                    // The lines are copied so that the caller's Identity group is not changed.
                    var lines = new List<CounterLine>(group.Lines);
                    lines.Add(line);
                    result.Add(new CounterGroup(group.Title, lines));
                    placed = true;
                }
                else result.Add(group);
            }
            // With no Identity group, a new one is appended after all the others.
            if (!placed)
                result.Add(new CounterGroup("Identity", new List<CounterLine> { line }));
            return result;
        }

        // The meter-row mask the page shows: a checkmark or a dash in the
        // "Found" column.
        public static string FoundMark
        {
            get { return '✓'.ToString(); }
        }

        public static string NotFoundMark
        {
            get { return '–'.ToString(); }
        }

        public static readonly string FoundNote = "Found: the meter gave this value in its last good round.";

        // The note under the scaled values, naming the card's word order.
        public static string ScaledNote(int wordOrder)
        {
            return "Scaled values use the card's own word order (setting: "
                + ObleroScaled.WordOrderName(wordOrder) + ").";
        }
    }
}
