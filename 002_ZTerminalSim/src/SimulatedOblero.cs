namespace ZTerminal.Sim;

// Placeholder while the card is written.
public sealed class SimulatedOblero
{
    public bool InRawPacketMode => false;
    public byte[] Handle(byte[] frame) => null;
    public byte[] HandlePacket(byte[] frame) => null;
    public byte[] TakeModemOutput() => null;
}
