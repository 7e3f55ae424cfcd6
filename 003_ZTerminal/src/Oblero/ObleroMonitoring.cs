/*
 * Decodes the 30-register monitoring block into 15 unsigned 32-bit values and exposes them by
 * index, by named property and as display text. Names, Note and Text share the same 15-row index,
 * and RegisterOf maps that index back to its device register. The firmware rows decode through
 * ObleroFirmwareStamp. The IEC address rows are split between slot 0 and slots 6 to 14.
 */
namespace ZTerminal.Oblero;

using System;
using System.Globalization;

/// <summary>
/// The monitoring block from register 0xA0 on: 15 32-bit values, high word first.
/// </summary>
public sealed class ObleroMonitoring
{
    public const int Count = 15;

    public ObleroMonitoring(ushort[] registers)
    {
        if (registers == null) throw new ArgumentNullException(nameof(registers));
        // Each value takes two registers, so any other length is refused before values is filled.
        if (registers.Length != 30) throw new ArgumentException($"P2 block is 30 registers, got {registers.Length}", nameof(registers));
        // Registers 0x0001 and 0x0002 at positions 4 and 5 give values[2] = 0x00010002 = 65538.
        for (int i = 0; i < Count; i++)
            values[i] = ((uint)registers[2 * i] << 16) | registers[2 * i + 1];
    }

    public uint this[int index] => values[index];

    public uint IecReadsOk => values[1];
    // Seconds since the last restart.
    public uint UptimeSeconds => values[2];
    public ObleroFirmwareStamp FirmwareOriginal => ObleroFirmwareStamp.FromRaw(values[3]);
    public ObleroFirmwareStamp FirmwareRunning => ObleroFirmwareStamp.FromRaw(values[4]);
    public uint InitString => values[5];
    public uint IecAddress(int meter)
    {
        if (meter < 0 || meter >= 10) throw new ArgumentOutOfRangeException(nameof(meter));
        // Meter 0 sits at slot 0 and meter m at slot 5+m, so meter 1 reads slot 6 and meter 9
        // reads slot 14.
        return values[meter == 0 ? 0 : 5 + meter];
    }

    /// <summary>
    /// Index 3 lies at 0xA0 + 6 = 0xA6.
    /// </summary>
    public static ushort RegisterOf(int index) => (ushort)(0xA0 + 2 * index);

    private readonly uint[] values = new uint[Count];

    /// <summary>Row names, in order; meter address i is at name index 0 (meter 1) or 5+i.</summary>
    public static readonly string[] Names =
    {
        "IEC address 1", "IEC reads OK", "Uptime", "Firmware original", "Firmware running",
        "Init string", "IEC address 2", "IEC address 3", "IEC address 4", "IEC address 5",
        "IEC address 6", "IEC address 7", "IEC address 8", "IEC address 9", "IEC address 10",
    };

    /// <summary>A row's role beside its number: only the interesting ones get one.</summary>
    public static string Note(int index)
    {
        if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
        if (index == 0) return ObleroSettingsScreen.MeterName(0);
        if (index == 1) return "correct IEC reads";
        if (index == 2) return UptimeNote;
        // This test comes before index 5, so slots 6 to 14 map to meters 1 to 9, while indexes 3
        // and 4 fall through to an empty note.
        if (index >= 6) return ObleroSettingsScreen.MeterName(index - 5);
        if (index == 5) return "hex";
        return "";
    }

    public const string UptimeNote = "since last restart (self-restarts at 86400 s)";

    public string Text(int index)
    {
        uint value = values[index];
        return index switch
        {
            2 => UptimeText(value),
            3 or 4 => (ObleroFirmwareStamp.FromRaw(value)?.ToString() ?? "") + " (" + value.ToString("X8", CultureInfo.InvariantCulture) + ")",
            5 => "0x" + value.ToString("X8", CultureInfo.InvariantCulture),
            _ => value.ToString(CultureInfo.InvariantCulture),
        };
    }

    public static string UptimeText(uint seconds)
    {
        var span = TimeSpan.FromSeconds(seconds);
        // Days appear only from 86400 s up, so 90061 prints "90061 s (1 d 01:01:01)".
        return seconds + " s (" + (span.Days > 0 ? span.Days + " d " : "")
            + span.Hours.ToString("00", CultureInfo.InvariantCulture) + ":"
            + span.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":"
            + span.Seconds.ToString("00", CultureInfo.InvariantCulture) + ")";
    }
}
