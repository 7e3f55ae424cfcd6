/*
 * Collects what an OBIS table load reported: the row count, the path, the source and status read
 * back afterward, and any mismatched rows. Verified holds only when source 1 was read back and the
 * status shows EEPROM active with no pending table or error. It also requires that no row
 * differed.
 */
namespace ZTerminal.Oblero;

using System;
using System.Collections.Generic;
using System.Globalization;

public sealed class ObleroObisLoadResult
{
    public ObleroObisLoadResult()
    {
        Mismatches = new List<string>();
        // RowIndex starts at -1 until a row is set. PathText adds one, so index 4 prints as row 5.
        RowIndex = -1;
    }

    public string? TableName { get; set; }

    public int RowsWritten { get; set; }

    public int SourceAfter { get; set; }

    public ObleroObisStatus? StatusAfter { get; set; }

    /// <summary>Whether the write lock was on when the load started.</summary>
    public bool LockWasOn { get; set; }

    public TimeSpan Duration { get; set; }

    public ObleroObisWritePath Path { get; set; }

    public int RowIndex { get; set; }

    public bool FellBack { get; set; }

    public string? PlanReason { get; set; }

    public string PathText => Path == ObleroObisWritePath.SingleRow
        ? "Only row " + (RowIndex + 1).ToString(CultureInfo.InvariantCulture) + " was written."
        : "The whole table was written (" + RowsWritten.ToString(CultureInfo.InvariantCulture) + " rows).";

    /// <summary>Rows whose read-back differs from the programmed bytes.</summary>
    public IList<string> Mismatches { get; private set; }

    public bool Verified => SourceAfter == 1
        && StatusAfter != null && StatusAfter.EepromActive && !StatusAfter.TablePending
        && !StatusAfter.Error && Mismatches.Count == 0;
}
