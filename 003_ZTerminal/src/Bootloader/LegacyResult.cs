namespace ZTerminal.Bootloader;

// Everything a legacy upload knows when it ends.
public sealed class LegacyResult
{
    public LegacyOutcome Outcome { get; set; }
    public string Message { get; set; }
    /// <summary>Acknowledged packets only.</summary>
    public int PacketsSent { get; set; }
    public int Retries { get; set; }
    public TimeSpan Duration { get; set; }
    public bool LinkLost { get; set; }
    /// <summary>The device entered update mode and has not left it with a loaded image.</summary>
    public bool LeftInBootloader { get; set; }

    public bool Succeeded => Outcome == LegacyOutcome.Loaded;

    public override string ToString() => $"{Outcome}: {Message}";
}
