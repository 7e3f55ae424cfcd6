/*
 * Decodes the 10-register OBIS status block and bundles the results of one card read.
 * ObleroObisStatus reads the first six registers as the cursor row's text through
 * ObleroObisTable.DecodeRow, the next three as plain numbers, and the last as a bit set behind
 * five flag properties. ObleroObisCardRead holds the diagnostics, status and rows of a read.
 * Failed builds one with all three null and only an error set.
 */
namespace ZTerminal.Oblero;

using System;
using System.Collections.Generic;

/// <summary>The OBIS status block, 10 registers: cursor row as 6 ASCII registers, then cursor, last command, table size and one bit per state flag.</summary>
public sealed class ObleroObisStatus
{
    public ObleroObisStatus(ushort[] block)
    {
        // A null block and a block of the wrong length both raise the same ArgumentException.
        if (block == null || block.Length != 10) throw new ArgumentException("OBIS block is 10 registers");
        var row = new ushort[6];
        Array.Copy(block, row, 6);
        CursorRow = ObleroObisTable.DecodeRow(row);
        Cursor = block[6];
        LastCommand = block[7];
        RowCount = block[8];
        Status = block[9];
    }

    public string CursorRow { get; }
    public int Cursor { get; }
    public int LastCommand { get; }
    public int RowCount { get; }
    public int Status { get; }

    public bool EepromActive => (Status & 0x01) != 0;
    public bool Draft => (Status & 0x02) != 0;
    public bool Error => (Status & 0x04) != 0;
    public bool Busy => (Status & 0x08) != 0;
    public bool TablePending => (Status & 0x10) != 0;

    public override string ToString()
    {
        var flags = new List<string>();
        if (EepromActive) flags.Add("EEPROM active");
        if (Draft) flags.Add("draft");
        if (Error) flags.Add("error");
        if (Busy) flags.Add("busy");
        if (TablePending) flags.Add("table pending");
        // With no flag set the text ends in ROM, for example "N=12 cursor=3 · ROM". Status 0x11
        // lists "EEPROM active, table pending".
        return $"N={RowCount} cursor={Cursor} · {(flags.Count > 0 ? string.Join(", ", flags.ToArray()) : "ROM")}";
    }
}

public sealed class ObleroObisCardRead
{
    public ObleroObisCardRead(ObleroDiagnostics? diagnostics, ObleroObisStatus? status, IList<string>? rows)
    {
        Diagnostics = diagnostics;
        Status = status;
        Rows = rows;
    }

    public static ObleroObisCardRead Failed(string error) => new(null, null, null) { Error = error };

    public ObleroDiagnostics? Diagnostics { get; }
    public ObleroObisStatus? Status { get; }
    public IList<string>? Rows { get; }
    public string? Error { get; private set; }
}
