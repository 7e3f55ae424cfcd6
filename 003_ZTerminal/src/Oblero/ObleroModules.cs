namespace ZTerminal.Oblero;

public enum ObleroOtaOutcome
{
    /// <summary>
    /// Committed is the zero value, so a default outcome reads as committed.
    /// </summary>
    Committed,
    ImageRejected,
    NoStaging,
    StartRefused,
    PacketFailed,
    Interrupted,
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
