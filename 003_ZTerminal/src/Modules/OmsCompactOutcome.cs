/*
 * Outcomes of rebuilding a compact frame: success or why it was not rebuilt.
 */
namespace ZTerminal.Modules;

public enum OmsCompactOutcome
{
    Rebuilt,
    NotLearned,
    LengthDiffers,
    CrcMismatch,
    NotACompactFrame,
    TooLong
}
