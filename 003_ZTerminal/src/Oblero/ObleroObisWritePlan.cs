using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Oblero
{
    /// <summary>
    /// Single-row OBIS write: how the change is written when the device's EEPROM table
    /// is active and the new table is the same size as it.
    ///
    /// A one-cell change is checked first against the full table read from the device and
    /// then sent through a one-cell FC16. The full path stays for any other change and for
    /// the built-in table.
    /// </summary>
    public sealed class ObleroObisWritePlan
    {
        /// <summary>
        /// Private: plans come only from Choose, which keeps RowIndex at -1 for every FullTable
        /// plan and a real row for SingleRow.
        /// </summary>
        ObleroObisWritePlan(ObleroObisWritePath path, int row, string reason)
        {
            Path = path;
            RowIndex = row;
            Reason = reason;
        }

        public ObleroObisWritePath Path { get; private set; }
        /// <summary>The changed row (0-based), or -1 on the full path.</summary>
        public int RowIndex { get; private set; }
        /// <summary>Shown in the progress line, e.g. why the full table is being sent.</summary>
        public string Reason { get; private set; }

        /// <summary>
        /// deviceRows is null when the card's rows are unknown (the device was not read in
        /// this session); null means full.
        /// </summary>
        public static ObleroObisWritePlan Choose(IList<string> deviceRows, bool eepromActive,
                                              ObleroObisTable wanted)
        {
            if (wanted == null) throw new ArgumentNullException("wanted");
            // The checks run in this order so the reason names the first thing that rules out the
            // one-cell path. A null deviceRows is tested before the EEPROM flag.
            if (deviceRows == null) return Full("the device rows were not read in this session");
            if (!eepromActive) return Full("the device uses its built-in table");
            // Equal counts must hold before the loop, because it indexes deviceRows by wanted's
            // rows.
            if (deviceRows.Count != wanted.Count)
                return Full("row count changes (" + deviceRows.Count.ToString(CultureInfo.InvariantCulture)
                            + " -> " + wanted.Count.ToString(CultureInfo.InvariantCulture) + ")");
            // changed keeps the last differing row. It is used only when count is 1, so it is then
            // the one changed row.
            int changed = -1, count = 0;
            // The comparison is ordinal, so a change of case or a trailing space makes a row count
            // as changed.
            for (int i = 0; i < wanted.Count; i++)
                if (!string.Equals(deviceRows[i], wanted.Rows[i], StringComparison.Ordinal))
                {
                    ++count;
                    changed = i;
                }
            // RowIndex is 0-based and the text 1-based: a change at index 2 reads "only row 3
            // changed".
            if (count == 1) return new ObleroObisWritePlan(ObleroObisWritePath.SingleRow, changed,
                "only row " + (changed + 1).ToString(CultureInfo.InvariantCulture) + " changed");
            // An identical table still gets a plan, and that plan takes the full path.
            if (count == 0) return Full("no row changed");
            return Full(count.ToString(CultureInfo.InvariantCulture) + " rows changed");
        }

        static ObleroObisWritePlan Full(string reason)
        {
            return new ObleroObisWritePlan(ObleroObisWritePath.FullTable, -1, reason);
        }
    }

    /// <summary>
    /// The table limits the terminal can check before sending: rows × meters may be at most
    /// 256 (EXC 03 otherwise), and the device's own bounds (64 rows, 10 meters).
    /// </summary>
    public static class ObleroObisLimits
    {
        /// <summary>null when the size fits; otherwise the reason, for the banner.</summary>
        public static string Check(int rows, int meterCount)
        {
            // The checks run as row bounds, then meter bounds, then the product. Only the first
            // failing rule is reported.
            if (rows < 1) return "The table needs at least one row.";
            if (rows > 64)
                return "The table holds at most " + 64.ToString(CultureInfo.InvariantCulture)
                    + " rows.";
            if (meterCount < 1 || meterCount > ObleroRegisters.MaxMeters)
                return "Meter count must be 1 to " + ObleroRegisters.MaxMeters.ToString(CultureInfo.InvariantCulture) + ".";
            // Example: 30 rows for 9 meters is 270 cells, over 256. 25 rows for 10 meters is 250
            // and passes.
            if (rows * meterCount > ObleroRegisters.MaxTableCells)
                return rows.ToString(CultureInfo.InvariantCulture) + " rows for "
                    + meterCount.ToString(CultureInfo.InvariantCulture) + " meters is too many: "
                    + "rows x meters may be at most " + ObleroRegisters.MaxTableCells.ToString(CultureInfo.InvariantCulture)
                    + ".";
            return null;
        }
    }
}
