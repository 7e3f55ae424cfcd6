/*
 * Turns one diagnostics counter into display text. The four indexes that pack several values are
 * spelled out from named ObleroDiagnostics members, and every other index prints the value read
 * through its indexer. All numbers use the invariant culture.
 */
namespace ZTerminal.Oblero;

using System;
using System.Globalization;

/// <summary>The value of each of the 31 counters written out.</summary>
public static class ObleroDiagnosticsText
{
    public static string ValueText(ObleroDiagnostics d, int index)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));
        // Index 14 pads the caps to four hex digits, so caps 0x12 shows as "0x0012", followed by
        // the HasAbStaging choice.
        return index switch
        {
            2 => ObleroDiagnostics.ResetCauseText(d.ResetCause),
            14 => $"0x{d.BlCaps:X4}, {(d.HasAbStaging ? "A/B staging" : "legacy bootloader")}",
            22 => ObleroDiagnostics.ObisSourceText(d.ObisSource) + ", " + d.ObisRows.ToString(CultureInfo.InvariantCulture) + " rows",
            30 => d.WriteLockOff ? "off" : $"{d.WriteWindowSecondsLeft.ToString(CultureInfo.InvariantCulture)} s left, {d.WriteRefusals.ToString(CultureInfo.InvariantCulture)} refused",
            _ => d[index].ToString(CultureInfo.InvariantCulture),
        };
    }
}
