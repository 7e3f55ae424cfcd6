/*
 * Talsara module options: the analog input range, the kinds of output step and the hardware
 * variant.
 */
namespace ZTerminal.Talsara;

public enum TalsaraAnalogInputType
{
    Current0To20mA,
    Voltage0To10V
}

public enum TalsaraOutputStepKind
{
    PowerUp,
    StartFromPowerUp,
    RestoreAfterRestart,
    SafeValue,
    Watchdog
}

public enum TalsaraVariant
{
    Vi3,
    DigitalOut,
    DigitalIn,
    AnalogIn,
    AnalogOut
}
