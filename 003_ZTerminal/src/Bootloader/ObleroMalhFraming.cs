/*
 * Two tri-state verdicts; each first member is the zero value, so an unset field reads as not
 * checked or unknown.
 */
namespace ZTerminal.Bootloader;

public enum BuildIdVerdict
{
    NotChecked,
    Equal,
    Different
}

public enum FileMatch
{
    Unknown,
    Matches,
    Mismatch
}
