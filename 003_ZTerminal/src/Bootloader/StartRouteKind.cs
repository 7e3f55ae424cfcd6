/*
 * Three ways a start can be routed: read, recover or refuse.
 */
namespace ZTerminal.Bootloader;

public enum StartRouteKind
{
    Read,
    Recover,
    Refuse
}
