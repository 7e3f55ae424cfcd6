namespace ZTerminal.Oblero;

public enum ObleroTraceKind
{
    Unmatched,
    Matched,
    Stamp,
    Event,
    Other
}

public enum ReportSeverity
{
    /// <summary>
    /// Values ascend from Green (0) to Red (2).
    /// </summary>
    Green,
    Yellow,
    Red
}

public enum ObleroTraceStopReason
{
    Cancelled,
    TimeLimit
}
