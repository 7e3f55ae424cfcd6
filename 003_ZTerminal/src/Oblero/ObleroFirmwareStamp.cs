namespace ZTerminal.Oblero;

using System;
using System.Globalization;

/// <summary>
/// The firmware stamp, four bytes: the day, then the month in the high
/// nibble and the year's high 4 bits in the low one, the year's low byte,
/// then major x16 + minor. 0xFFFFFFFF or 0 means not stamped.
/// </summary>
public sealed class ObleroFirmwareStamp : IEquatable<ObleroFirmwareStamp>
{
    public ObleroFirmwareStamp(int major, int minor, int day, int month, int year, uint raw)
    {
        Major = major;
        Minor = minor;
        Day = day;
        Month = month;
        Year = year;
        Raw = raw;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Day { get; }
    public int Month { get; }
    public int Year { get; }
    public uint Raw { get; }

    /// <summary>
    /// Both all-ones and zero mean not stamped. Equality still compares Raw, so two blank stamps
    /// with different raw values are not equal.
    /// </summary>
    public bool IsBlank => Raw == 0xFFFFFFFF || Raw == 0;

    public string Version => "v" + Major + "." + Minor;

    /// <summary>dd.mm.yyyy.</summary>
    public string Date => Day.ToString("00", CultureInfo.InvariantCulture)
        + '.' + Month.ToString("00", CultureInfo.InvariantCulture)
        + '.' + Year.ToString("0000", CultureInfo.InvariantCulture);

    /// <summary>Splits the four stamp bytes.</summary>
    public static ObleroFirmwareStamp FromRaw(uint raw)
    {
        int day = (int)((raw >> 24) & 0xFF);
        int month = (int)((raw >> 16) & 0xFF);
        int yearLow = (int)((raw >> 8) & 0xFF);
        int rev = (int)(raw & 0xFF);
        // Example: 0x0F37E912 is day 0x0F = 15, month 3 from the high nibble of 0x37, year 0x7E9 =
        // 2025 from its low nibble plus 0xE9, and 0x12 = v1.2, giving "v1.2 15.03.2025". The
        // 12-bit year tops out at 4095.
        return new ObleroFirmwareStamp(rev >> 4, rev & 0x0F, day, month >> 4, ((month & 0x0F) << 8) | yearLow, raw);
    }

    /// <summary>From two consecutive 16-bit registers, high first.</summary>
    public static ObleroFirmwareStamp FromRegisters(ushort hi, ushort lo) =>
        FromRaw(((uint)hi << 16) | lo);

    /// <summary>
    /// Equality and the hash both use only Raw, so they stay consistent.
    /// </summary>
    public bool Equals(ObleroFirmwareStamp? other) => other != null && other.Raw == Raw;
    public override bool Equals(object? obj) => Equals(obj as ObleroFirmwareStamp);
    public override int GetHashCode() => (int)Raw;

    public const string BlankText = "not stamped";

    /// <summary>
    /// Both a missing value and the blank text give "", so callers never treat "not stamped" as a
    /// firmware string.
    /// </summary>
    public static string StampOrEmpty(string? firmware)
        => string.IsNullOrEmpty(firmware) || firmware == BlankText ? "" : firmware!;

    public override string ToString() => IsBlank ? BlankText : Version + " " + Date;

    public string Hex => Raw.ToString("X8", CultureInfo.InvariantCulture);
}
