namespace ZTerminal.Oblero;

using System;
using System.Globalization;
using System.Text;

/// <summary>
/// The value one IEC address field holds: a numeric address of up to
/// <see cref="MaxNumericDigits"/> digits (kept as typed, leading zeroes
/// included) or a text one of up to 16 ASCII letters and digits.
/// </summary>
public sealed class ObleroIecAddress
{
    public const int MaxNumericDigits = 10;

    private ObleroIecAddress(IecAddressKind kind, string text, uint numeric)
    {
        Kind = kind; Text = text; Numeric = numeric;
    }

    public IecAddressKind Kind { get; }

    /// <summary>The text as typed.</summary>
    public string Text { get; }

    /// <summary>The number; 0 for a text with letters.</summary>
    public uint Numeric { get; }

    /// <summary>Nothing was typed.</summary>
    public bool IsClear => Kind == IecAddressKind.Numeric && Numeric == 0 && Text.Length == 0;

    /// <summary>
    /// Turns typed text into the address to store. Digits alone mean a
    /// number, up to 10 of them that fit 32 bits; anything else can only be
    /// text, up to 16 ASCII characters (a 17th character is refused, so
    /// "1234567891234567890" is an error, not a text address). Letters are
    /// accepted as IEC 62056-21 addresses.
    /// </summary>
    public static ObleroIecAddress Plan(string input)
    {
        // Null and whitespace count as empty, which gives a clear address.
        string text = (input ?? "").Trim();
        if (text.Length == 0) return new ObleroIecAddress(IecAddressKind.Numeric, "", 0);
        bool allDigits = true;
        foreach (char c in text)
        {
            // Only ASCII letters and digits pass, so the char.IsDigit call below only ever sees
            // ASCII.
            if (!IsDigitOrLetter(c))
                throw new ArgumentException($"IEC address may contain only digits and letters (A-Z, a-z); found '{c}'");
            if (!char.IsDigit(c)) allDigits = false;
        }
        // Examples: "00123" is Numeric with Text "00123" and Numeric 123. "ABC12" is Text with
        // Numeric 0.
        if (allDigits && text.Length <= MaxNumericDigits)
        {
            ulong value = ulong.Parse(text, CultureInfo.InvariantCulture);
            if (value <= uint.MaxValue)
                // The value as typed, leading zeroes included.
                return new ObleroIecAddress(IecAddressKind.Numeric, text, (uint)value);
        }
        // All digits land here too when there are more than 10 of them or
        // their value exceeds 32 bits: the text path is the only one left.
        if (text.Length > 16) throw new ArgumentException($"IEC address text is at most 16 characters, got {text.Length}");
        // An all-digit text keeps its number, capped at 32 bits.
        return new ObleroIecAddress(IecAddressKind.Text, text, allDigits ? (uint)Math.Min(ulong.Parse(text, CultureInfo.InvariantCulture), uint.MaxValue) : 0);
    }

    /// <summary>The 8 registers this address writes, MSB of the first first.</summary>
    public ushort[] TextRegisters()
    {
        // Sixteen zero-padded bytes, two per register. Example: "AB" gives 0x4142 followed by
        // seven zero registers.
        byte[] buf = new byte[16];
        byte[] ascii = Encoding.ASCII.GetBytes(Text);
        // The copy is capped at 16 bytes, so a longer Text cannot overrun the buffer.
        Array.Copy(ascii, buf, Math.Min(ascii.Length, buf.Length));
        var regs = new ushort[8];
        for (int i = 0; i < regs.Length; i++) regs[i] = (ushort)((buf[i * 2] << 8) | buf[i * 2 + 1]);
        return regs;
    }

    /// <summary>
    /// What an address register block holds as text: ASCII up to the first
    /// NUL, at most 8 registers.
    /// </summary>
    public static string DecodeText(ushort[] registers)
    {
        if (registers == null) throw new ArgumentNullException(nameof(registers));
        var sb = new StringBuilder();
        for (int i = 0; i < Math.Min(registers.Length, 8); i++)
        {
            // The first zero byte ends the text. A full 16-character text has no zero byte, so the
            // loop stops after 8 registers.
            char hi = (char)(registers[i] >> 8);
            char lo = (char)(registers[i] & 0xFF);
            if (hi == 0) break;
            sb.Append(hi);
            if (lo == 0) break;
            sb.Append(lo);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Text wins over the number. A numeric address of 0 displays as "", the same as a clear one.
    /// </summary>
    public static string Display(string text, uint numeric) =>
        !string.IsNullOrEmpty(text) ? text : numeric != 0 ? numeric.ToString(CultureInfo.InvariantCulture) : "";

    private static bool IsDigitOrLetter(char c) =>
        (c is >= '0' and <= '9') || (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z');
}

public sealed class ObleroIecAddressResult
{
    public ObleroIecAddressResult(int meter, string wanted)
    {
        Meter = meter;
        Wanted = wanted;
    }

    public int Meter { get; }
    public string Wanted { get; }   // what was asked
    public string? Shown { get; set; }   // what the device holds now; null if not shown
    public string? Error { get; set; }   // why the write or read failed
}
