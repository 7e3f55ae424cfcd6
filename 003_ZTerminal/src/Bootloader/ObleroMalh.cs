/*
 * Enumerations for the legacy upload path: how the bootloader is entered and how an attempt ended.
 */
namespace ZTerminal.Bootloader;

public enum ObleroUploadPath
{
    Legacy,
    AB
}

public enum LegacyEntry
{
    PowerCycle,
    Triggered,
    TriggerThenPowerCycle
}

public enum LegacyOutcome
{
    Loaded,
    ImageRejected,
    NotTriggered,
    Packet0Refused,
    BodyFailed
}
