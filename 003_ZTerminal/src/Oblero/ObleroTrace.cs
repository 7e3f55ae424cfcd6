/*
 * Classifies trace lines and records why a trace stopped: cancelled or time limit.
 */
namespace ZTerminal.Oblero;

public enum ObleroTraceKind
{
    Unmatched,
    Matched,
    Stamp,
    Event,
    Other
}

public enum ObleroTraceStopReason
{
    Cancelled,
    TimeLimit
}
