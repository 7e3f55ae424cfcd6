namespace ZTerminal.Oblero;

using System;

/// <summary>A meter link's counters.</summary>
public sealed class ObleroHealth
{
    public ObleroHealth(int meter, ushort[] registers)
    {
        if (registers == null) throw new ArgumentNullException(nameof(registers));
        // The block is 7 registers without error counters or 10 with them; any other length is
        // refused.
        if (registers.Length != 7 && registers.Length != 10)
            throw new ArgumentException($"Health block is 7 or 10 registers, got {registers.Length}", nameof(registers));
        Meter = meter;
        Ok = registers[0];
        Fail = registers[1];
        Consecutive = registers[2];
        AgeSeconds = registers[3];
        Lost = registers[4];
        Mode = registers[5];
        IecMode = registers[6];
        if (registers.Length == 10)
        {
            HasErrorBreakdown = true;
            CheckErrors = registers[7];
            ParityErrors = registers[8];
            DroppedLines = registers[9];
        }
    }

    public int Meter { get; }
    public int Ok { get; }
    public int Fail { get; }
    public int Consecutive { get; }

    /// <summary>The link has never produced a value.</summary>
    public const int NeverRead = 0xFFFF;
    /// <summary>
    /// Age 0xFFFF is a sentinel, not 65535 seconds.
    /// </summary>
    public bool HasNeverRead => AgeSeconds == NeverRead;

    /// <summary>Seconds since the last good read (0xFFFF = never read).</summary>
    public int AgeSeconds { get; }
    public int Lost { get; }
    public int Mode { get; }
    public int IecMode { get; }

    /// <summary>Set when the 10-register block carries the error counters;
    /// the 7-register block has none.</summary>
    public bool HasErrorBreakdown { get; }
    public int CheckErrors { get; }
    public int ParityErrors { get; }
    public int DroppedLines { get; }

    public string ModeText => Mode switch
    {
        0 => "BCC verified",
        1 => "line mode",
        2 => "fallback",
        3 => "strict reject",
        _ => "mode " + Mode,
    };
    public string IecModeText => IecMode switch
    {
        0 => "C",
        1 => "A",
        2 => "B",
        _ => "mode " + IecMode,
    };

    /// <summary>
    /// Did the link deliver a new good read between two samples: OK grew,
    /// the link has been read and the age did not grow.
    /// </summary>
    public static bool Progressed(ObleroHealth earlier, ObleroHealth later)
    {
        if (earlier == null || later == null) throw new ArgumentNullException();
        // Comparing two different meters throws, so callers such as Verdict must check the meter
        // first.
        if (earlier.Meter != later.Meter) throw new ArgumentException("different meters");
        // A never read card has no age, so nothing to call evidence: it is
        // "not yet", never "OK".
        return later.Ok > earlier.Ok && !later.HasNeverRead && later.AgeSeconds <= earlier.AgeSeconds;
    }
}
