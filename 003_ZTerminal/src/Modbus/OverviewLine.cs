using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Modbus
{
    // Names and readings for the card page's Overview tab.
    //
    // One implementation of each line, shared by the page and by every
    // other place that shows it. All Core; a test can hold these without
    // a window.
    public sealed class OverviewLine
    {
        // value may be empty; note is the short line under the reading;
        // tip is the long hint that shows as a tooltip over the whole row,
        // and may be null.
        public OverviewLine(string name, string value, string note, string tip)
        {
            Name = name;
            Value = value;
            // Note is never null, so the page can always print it. Tip may stay null.
            Note = note ?? "";
            Tip = tip;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
        public string Note { get; private set; }
        public string Tip { get; private set; }
    }

    public static class OverviewLines
    {
        public const string UptimeNote = "since the last restart; the card also restarts itself once a day";
        public const string IecCyclesNote = "meter read rounds since the last restart or counter clear";
        public const string ModbusOkNote = "valid requests to this card (its unit id or broadcast) since the last restart or counter clear";
        public const string ModbusCrcNote = "frames to this card with a bad checksum; grows with line noise or a wrong speed";

        // 00:11:00 (11 min)
        public static string UptimeText(int minutes)
        {
            // Hours are not wrapped at 24, and seconds are always ":00" because the reading is
            // whole minutes. 671 gives "11:11:00 (671 min)", and 1440 gives "24:00:00 (1440 min)".
            int h = minutes / 60, m = minutes % 60;
            return h.ToString("00", CultureInfo.InvariantCulture) + ":" + m.ToString("00", CultureInfo.InvariantCulture)
                + ":00 (" + minutes.ToString(CultureInfo.InvariantCulture) + " min)";
        }

        // A longer reason for the reset causes that have one
        public static string ResetCauseNote(int cause)
        {
            switch (cause)
            {
                case 0:
                    return "restarted by itself: the daily restart or after an update";
                case 12:   // 0x0C
                    return "the card started because power came on";
                default:
                    // Any other cause gets the generic line. Its number is still shown in the tip.
                    return "why the card last restarted";
            }
        }

        // The five lines one card's health rows become
        public static IList<OverviewLine> ObleroHealth(Oblero.ObleroDiagnostics d)
        {
            // The list order is the row order on the page.
            return new List<OverviewLine>
            {
                new OverviewLine("Uptime", UptimeText(d.UptimeMinutes), UptimeNote, "address 0xC1" + Dot + "counts up to 1440 min"),
                new OverviewLine("Reset cause", Oblero.ObleroDiagnostics.ResetCauseText(d.ResetCause), ResetCauseNote(d.ResetCause), "value " + d.ResetCause.ToString(CultureInfo.InvariantCulture) + Dot + "address 0xC2"),
                new OverviewLine("IEC cycles", Num(d.IecCycles), IecCyclesNote, "address 0xC8"),
                new OverviewLine("Modbus OK", Num(d.ModbusOk), ModbusOkNote, "address 0xCA"),
                new OverviewLine("Modbus CRC errors", Num(d.ModbusCrcErrors), ModbusCrcNote, "address 0xCB"),
            };
        }

        // One line for how this OBLERO card is updated
        public static OverviewLine ObleroUpdateMethod(Oblero.ObleroIdentity identity)
        {
            // The same value feeds the text and the note, so the two cannot disagree about the
            // method.
            bool? inPlace = Bootloader.UpdateMethodText.ForOblero(identity);
            return new OverviewLine(
                "Update method",
                Bootloader.UpdateMethodText.Long(inPlace),
                Bootloader.UpdateMethodText.Note(inPlace),
                Bootloader.UpdateMethodText.ObleroTip(identity));
        }

        // One line for how a TALSARA card is updated
        public static OverviewLine TalsaraUpdateMethod(bool answered, Talsara.TalsaraDiagnostics diagnostics)
        {
            bool? inPlace = Bootloader.UpdateMethodText.ForTalsara(answered, diagnostics);
            return new OverviewLine(
                "Update method",
                Bootloader.UpdateMethodText.Long(inPlace),
                Bootloader.UpdateMethodText.Note(inPlace),
                Bootloader.UpdateMethodText.TalsaraTip(answered, diagnostics));
        }

        private static string Num(int v)
        {
            // Invariant culture, so counts never get a locale's group separator.
            return v.ToString(CultureInfo.InvariantCulture);
        }

        private static readonly string Dot = " · ";
    }
}
