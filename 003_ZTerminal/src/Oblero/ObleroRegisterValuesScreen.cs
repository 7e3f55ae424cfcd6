using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Oblero
{
    /// <summary>
    /// The text rules of the Register values screen, with no widgets so a test
    /// can hold the screen's own rules.
    /// </summary>
    public static class ObleroRegisterValuesScreen
    {
        /// <summary>One-based slot number for counts, hints and bars — slot 11 is index 10.</summary>
        public static string SlotText(int index) { return ScreenNumber.FromOne(index); }

        /// <summary>
        /// The All-registers address tip: the word's 0xSSRR address, the way FC04 names it
        /// on the wire — like the values screen's header.
        /// </summary>
        public static string SlotTip(int meter, int index)
        {
            // Each slot takes two registers, so the register byte is twice the index. Example:
            // meter 1, index 3 gives 0x0106.
            return "Address 0x"
                + ((meter << 8) | (2 * index))
                .ToString("X4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The Values-tab header tip: where the whole block starts on the wire plus its size,
        /// from the view itself. Empty while no answer has arrived.
        /// </summary>
        public static string HeaderTip(ObleroDataView view)
        {
            if (view == null) throw new ArgumentNullException("view");
            // Returns an empty string, not null, so the tip shows nothing until an answer arrives.
            if (view.TablePending || view.Raw == null) return "";
            // Each raw element counts as two registers. Meter 2 with 24 elements reads "Address
            // 0x0200, 48 registers".
            return "Address 0x" + (view.Meter << 8).ToString("X4", CultureInfo.InvariantCulture)
                + ", " + (view.Raw.Length * 2).ToString(CultureInfo.InvariantCulture)
                + " registers";
        }

        /// <summary>
        /// The table's real codes, when the card answered and the count is right: search
        /// text and header tooltips name a cell by its code, never by its number.
        /// </summary>
        public static IList<string> SearchCodes(IList<string> tableRows, int rows)
        {
            // A null result means the caller falls back to slot numbers. That happens when the
            // table was not read, when its count differs from the rows shown, or when it is empty.
            if (tableRows == null || tableRows.Count != rows || rows == 0) return null;
            // The unprogrammed table names its row "9.9.9" (OBLERO_CardTable.cs): that is
            // not a code, and search boxes and tooltips must not offer it.
            if (tableRows.Count == 1 && tableRows[0] == "9.9.9") return null;
            // Returns a copy, so later changes to the caller's list do not reach the search codes.
            return new List<string>(tableRows);
        }

        public static string NoGoodRoundText(ObleroDataView view, int? healthOk, int periodSeconds)
        {
            if (view == null || view.TablePending || view.Mask == null || view.Raw == null
                || view.Raw.Length == 0) return null;
            // Any Found mark means the meter already has data, so no message is shown.
            if (view.Mask.CountFound(view.Raw.Length) != 0) return null;
            // Health byte 0 set means the firmware completed a good round since boot, so
            // the device has everything this filter was looking for.
            if (healthOk.HasValue && healthOk.Value != 0) return null;
            return "No good round yet for this meter. Values fill in after the card's "
                + "next good read (every " + periodSeconds.ToString(CultureInfo.InvariantCulture) + " s).";
        }

        /// <summary>
        /// The mask-only message when the Health answer is not in hand.
        /// </summary>
        public static bool NoGoodRoundFromMaskOnly(ObleroDataView view, int? healthOk)
        {
            // The period passed here only decides whether text exists. The text itself is
            // discarded, so DefaultSeconds never shows.
            return healthOk.HasValue ? false : NoGoodRoundText(view, null, ObleroAutoRefresh.DefaultSeconds) != null;
        }

        /// <summary>
        /// The window's bottom line: how many values per meter, and where they come from.
        /// </summary>
        public static string ValuesPerMeterNote(int rows, bool v2)
        {
            return v2
                ? "24 values per meter. Which OBIS value is in which slot depends on the device's OBIS table."
                : rows.ToString(CultureInfo.InvariantCulture) + " values per meter, one for each row of the card's OBIS table.";
        }

        /// <summary>
        /// Pre-check: whether the Values button reads the card's OBIS table first,
        /// testable without a device.
        /// </summary>
        public static bool ShouldReadCardTable(bool userPressed, ObleroIdentity identity,
                                               bool tableKnown, bool tried)
        {
            if (!userPressed) return false;
            // V2 cards and cards below cap 4 have no OBIS table to read.
            if (identity == null || identity.IsV2 || !ObleroCaps.HasObis(identity.Caps)) return false;
            // tried stops a second read once one has been made, whether or not it succeeded.
            return !tableKnown && !tried;
        }

        /// <summary>
        /// The typed orchestration of the Values button: the extra FC04 read is asked for by
        /// the USER, never by the auto-refresh walk. The read itself goes through
        /// <see cref="TryReadCardTable"/>.
        /// </summary>
        public static bool ShouldReadCardTable(ObleroValuesTrigger trigger, ObleroIdentity identity,
                                               bool tableKnown, bool tried)
        {
            return ShouldReadCardTable(trigger == ObleroValuesTrigger.ReadValuesButton, identity,
                tableKnown, tried);
        }

        /// <summary>Give the tab its basis; a line failure stays the caller's to report.</summary>
        public static ObleroObisCardRead TryReadCardTable(ObleroDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");
            try
            {
                // Only line errors become a Failed result. Any other exception reaches the caller.
                return device.ReadObisCard();
            }
            catch (Exception ex) when (ObleroDevice.IsLineError(ex))
            {
                return ObleroObisCardRead.Failed(ex.Message);
            }
        }

        /// <summary>The session-log line for one card-table read.</summary>
        public static string CardTableLogText(ObleroObisCardRead read)
        {
            if (read == null) throw new ArgumentNullException("read");
            if (read.Error != null) return "register values: card table not read for the codes: " + read.Error;
            if (read.Rows != null) return "register values: card table read for the codes ("
                + read.Rows.Count.ToString(CultureInfo.InvariantCulture) + " rows)";
            // Neither an error nor rows: the read went through, and the diagnostics' OBIS source
            // is named instead.
            return "register values: card table read for the codes ("
                + ObleroDiagnostics.ObisSourceText(read.Diagnostics.ObisSource) + ", no rows to read)";
        }

        public static readonly string ReadTableFirst =
            "Read the table on the OBIS tab to see the codes.";
        public static readonly string MaskOnlyNote =
            "Based on the Found marks; the Health tab tells for sure.";
    }
}
