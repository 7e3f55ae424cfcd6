/*
 * Terminal send options: how a line is read, its line ending, and the frame kinds.
 */
namespace ZTerminal.Terminal;

public enum LineMode
{
    Auto,
    Hex,
    Text
}

public enum LineEnd
{
    None,
    Cr,
    Lf,
    CrLf
}

public enum SendFrame
{
    Raw,
    LorvotroWmBusTx
}

public enum FrameEntryKind
{
    Hex,
    Text,
    Problem
}
