using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZTerminal.Bootloader;
using ZTerminal.Talsara;
using ZTerminal.Oblero;

namespace ZTerminal.Modbus
{
    // The text of the Survey screen (the address search on Overview).
    //
    // The screen searches unit ids 1..247 on the bus. Whatever answers is
    // listed with a stamp and a type; an OBLERO or TALSARA reply can open that
    // card's page. Everything else stays in the list.
    //
    // Core-only: no window type appears in this file.
    public sealed class SurveyListItem
    {
        public int Unit { get; internal set; }              // 1..247
        public string UnitText { get; internal set; }       // "17"
        public string Product { get; internal set; }
        public string Firmware { get; internal set; }       // a dash when not shown
        public string Type { get; internal set; }           // a dash when not shown
        // The card page this row can open - "OBLERO RTU" or "TALSARA IO" or "TALSARA V-I"; null
        // when it is not one of ours to open, a card of another maker found
        // on the bus opens nothing.
        public string OpenTarget { get; internal set; }
        public bool CanOpen { get; internal set; }          // OpenTarget != null
        public string OpenText { get; internal set; }       // "Open in TALSARA V-I"; "" when there is none
        public string OpenName { get; internal set; }       // button name: "Open unit 17 in TALSARA V-I"
        // The TALSARA variant of a TALSARA IO row; null for anything else.
        public TalsaraVariant? Variant { get; internal set; }

        // The Update column: the short text of the bootloader probe's answer.
        public string Update { get; internal set; }

        // The longer version shown on hover
        public string UpdateTip { get; internal set; }

        public SurveyRow Row { get; internal set; }          // the row itself, for copying
    }

    // One answer the card can give: a unit word for the "Use …" button and
    // the unit number it stands for.
    public sealed class FoundUnit
    {
        public int Unit { get; internal set; }
        public string Text { get; internal set; }            // "Use 17", with the card added when known
    }

    public static class SurveyScreen
    {
        // The note at search time: only what answers at this speed is found.
        public const string SpeedNote = "Only devices at the current speed answer.";

        // A row that one address answered as two different cards; it says
        // exactly that, never "OBLERO RTU" or "TALSARA IO"
        public const string ConflictProduct = "Unknown - possible address conflict";

        // The Survey card page's note
        public const string PageNote = "From Search all addresses on Overview.";

        // The card pages a row can open. These exist because the open check
        // compares Product against something; a separate spelling of the
        // same page is exactly the drift the engine keeps in one place.
        public const string TalsaraIoPage = "TALSARA IO";
        public const string ObleroPage = "OBLERO RTU";

        private const string Empty = "-";

        // Row -> list-item mapping. Column contents:
        //   Unit | Product | Firmware | Type | Open | Update
        //
        // Open carries both text and button name; they always hold the same
        // words, and a caller that shows the text as a button needs the
        // name as little as a screen reader needs the text.
        public static SurveyListItem Item(SurveyRow row)
        {
            // Null rows are refused here, while OpenTargetOf returns null for them.
            if (row == null) throw new ArgumentNullException("row");
            string target = OpenTargetOf(row);
            string unit = row.Unit.ToString(CultureInfo.InvariantCulture);
            return new SurveyListItem
            {
                Unit = row.Unit,
                UnitText = unit,
                Product = row.Note == "possible address conflict" ? ConflictProduct : row.Product,
                Firmware = Cell(row.Firmware),
                Type = Cell(row.TypeText),
                OpenTarget = target,
                CanOpen = target != null,
                OpenText = target != null ? "Open in " + target : "",
                OpenName = target != null ? "Open unit " + unit + " in " + target : "",
                Update = UpdateMethodText.Short(row.InPlace),
                UpdateTip = row.UpdateTip,
                Row = row,
                Variant = row.Product == TalsaraIoPage ? row.Variant : null,
            };
        }

        // The card page a row opens, or null when there is none to open.
        // Rules:
        //   OBLERO RTU  -> open the OBLERO RTU card page
        //   TALSARA IO   -> open the TALSARA IO card page
        //   TALSARA V-I  -> open the TALSARA V-I card page
        //   a conflict has its own product text and opens no page
        //   a card of another maker is only reported, there is
        //     no page of ours to open
        public static string OpenTargetOf(SurveyRow row)
        {
            if (row == null) return null;
            // The match is exact and case-sensitive. Any other product text yields null.
            if (row.Product == ObleroPage || row.Product == TalsaraIoPage || row.Product == "TALSARA V-I")
                return row.Product;
            return null;
        }

        // One suggested value for the connection form's unit id box: the
        // number only. This returns words and never sets anything; whether
        // they are used is the action's decision.
        public static FoundUnit UseItem(int unit)
            => new FoundUnit
            {
                Unit = unit,
                Text = "Use " + unit.ToString(CultureInfo.InvariantCulture),
            };

        // The caption when the row is known: a TALSARA IO row adds its variant
        // (or "TALSARA IO" when the variant is not known), any other row the
        // first word of its firmware stamp.
        public static FoundUnit UseItem(SurveyRow row)
        {
            if (row == null) throw new ArgumentNullException("row");
            FoundUnit f = UseItem(row.Unit);
            // A TALSARA IO caption gets the short variant name, or "TALSARA IO" when the variant is not
            // known, for example "Use 17 · TALSARA IO".
            if (row.Product == TalsaraIoPage)
                f.Text = f.Text + Dot + (row.Variant.HasValue ? TalsaraVariantNames.Short(row.Variant.Value) : TalsaraIoPage);
            else
            {
                string stamp = ObleroFirmwareStamp.StampOrEmpty(row.Firmware);
                // Only the text up to the first space of the stamp is added. An empty stamp adds
                // nothing.
                if (stamp.Length > 0) f.Text = f.Text + Dot + stamp.Split(' ')[0];
            }
            return f;
        }

        // One caption per row of the given page, in row order; only the
        // TALSARA IO and OBLERO pages get any.
        public static IList<FoundUnit> UseItems(IEnumerable<SurveyRow> rows, string page)
        {
            var list = new List<FoundUnit>();
            // Any page other than TALSARA IO or OBLERO RTU, and null rows, give an empty list and never
            // null.
            if (rows == null || (page != TalsaraIoPage && page != ObleroPage)) return list;
            foreach (var row in rows)
                if (row != null && row.Product == page) list.Add(UseItem(row));
            return list;
        }

        // Whether the address list is on screen: from Overview any one unit
        // shows it, elsewhere only a choice of more than one.
        public static bool ShowUseList(int count, bool fromOverview)
            => count > (fromOverview ? 0 : 1);

        // Progress line while the search runs: "120 / 247 · 3 found so far".
        public static string ProgressText(int scanned, int total, int found)
            => Pair(scanned, total) + Dot + found.ToString(CultureInfo.InvariantCulture) + " found so far";

        // The line after the search; starts with "Stopped at " when it was stopped
        public static string Summary(int scanned, int total, int found, bool stopped)
        {
            // Zero, one and more each get their own wording, so there is never "1 devices".
            string outcome = found == 1 ? "1 device found"
                           : found == 0 ? "nothing answered"
                           : found.ToString(CultureInfo.InvariantCulture) + " devices found";
            // For example "Stopped at 120 / 247 · 3 devices found" or "247 / 247 · nothing
            // answered".
            return (stopped ? "Stopped at " : "") + Pair(scanned, total) + Dot + outcome;
        }

        private static string Pair(int scanned, int total)
            => scanned.ToString(CultureInfo.InvariantCulture) + " / " + total.ToString(CultureInfo.InvariantCulture);

        private static string Cell(string value)
            => string.IsNullOrEmpty(value) ? Empty : value;

        private static readonly string Dot = " · ";
    }
}
