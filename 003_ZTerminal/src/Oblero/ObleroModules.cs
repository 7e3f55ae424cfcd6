namespace ZTerminal.Oblero;

public enum ObleroOtaOutcome
{
    /// <summary>
    /// Unknown is the zero value: no outcome is set yet, so a run that stops before one is set
    /// never reads as committed.
    /// </summary>
    Unknown,
    Committed,
    ImageRejected,
    NoStaging,
    StartRefused,
    PacketFailed,
    Interrupted,
    /// <summary>
    /// Stopped after COMMIT was sent: the device may be committing.
    /// </summary>
    CommitUnknown,
    CompleteMissing,
    CommitRefused,
    VerifyFailed,
    Stopped
}

public enum ObleroSettingCard
{
    MeterReading,
    ModbusAndDevice,
    InitString
}

public enum ObleroSettingKind
{
    Number,
    Check,
    Choice
}

public enum ObleroValuesTrigger
{
    TabShown,
    AutoRefresh,
    MeterChoice,
    ReadValuesButton
}
