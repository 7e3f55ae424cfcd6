/*
 * Wraps each PDU in an RTU frame and reads the reply until IsCompleteRtu sees the length it
 * announces. The reply is then validated against the request's unit and function.
 */
namespace ZTerminal.Modbus
{
    /// RTU framing, on serial or inside TCP.
    public sealed class ModbusRtuMaster : ModbusMaster
    {
        public ModbusRtuMaster(ILink link, SessionLog log)
            : base(link, log)
        {
        }

        public override ModbusReply Transact(byte unitId, byte[] pdu)
        {
            byte[] frame = ModbusRequest.Rtu(unitId, pdu);
            byte[] reply = Exchange(frame, IsCompleteRtu);
            return Validate(ModbusReply.ParseRtu(reply), unitId, pdu[0], reply);
        }

        static bool IsCompleteRtu(byte[] partial, int count)
        {
            int expected = ModbusReply.ExpectedRtuLength(partial, count);
            // A non-positive expected length never completes the frame.
            return expected > 0 && count >= expected;
        }
    }
}
