namespace ZTerminal.Bootloader;

/// <summary>
/// Outcome of one block sent by PacketChannel
/// </summary>
public enum PacketReply
{
    /// <summary>
    /// 0x11 arrived together with 0x06 - block accepted
    /// </summary>
    Acknowledged,

    /// <summary>
    /// 0x11 arrived without 0x06 - block discarded, resend
    /// </summary>
    Resend,

    /// <summary>
    /// no 0x11 within the wait
    /// </summary>
    Silent
}
