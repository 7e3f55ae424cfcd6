/*
 * Distinguishes two device generations; V2 is the zero value and so the default.
 */
namespace ZTerminal.Oblero;

public enum ObleroGeneration
{
    V2,
    Gen3
}
