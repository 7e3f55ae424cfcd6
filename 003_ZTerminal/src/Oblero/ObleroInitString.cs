namespace ZTerminal.Oblero;

using System;
using System.Globalization;

/// <summary>
/// The init string setting: a 32-bit value, read and shown as eight hex digits.
/// </summary>
public static class ObleroInitString
{
    /// <summary>
    /// Eight hex digits, an optional 0x or spaces between the bytes, as the
    /// device's status shows the value. False on anything else.
    /// </summary>
    public static bool TryParse(string text, out uint value)
    {
        value = 0;
        if (text == null) return false;
        string hex = text.Trim();
        // "0x12345678" and "12 34 56 78" both give 0x12345678. Spaces are removed anywhere, not
        // only between bytes.
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
        hex = hex.Replace(" ", "");
        if (hex.Length != 8) return false;
        // Each character is checked, so signs and other non-hex characters are refused before
        // parsing.
        foreach (char c in hex) if (!Uri.IsHexDigit(c)) return false;
        return uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>The value as the device's status line shows it, byte by byte.</summary>
    public static string Format(uint value) =>
        string.Format(CultureInfo.InvariantCulture, "{0:X2} {1:X2} {2:X2} {3:X2}",
            (value >> 24) & 0xFF, (value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
}
