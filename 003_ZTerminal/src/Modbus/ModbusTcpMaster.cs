/*
 * Sends each PDU in a TCP frame tagged with a transaction number and rejects replies carrying a
 * different number. It then validates unit and function the same way the RTU master does.
 */
namespace ZTerminal.Modbus
{
    /// Modbus TCP framing.
    public sealed class ModbusTcpMaster : ModbusMaster
    {
        ushort nextTransaction;

        public ModbusTcpMaster(ILink link, SessionLog log)
            : base(link, log)
        {
            nextTransaction = 1;
        }

        public override ModbusReply Transact(byte unitId, byte[] pdu)
        {
            // Numbers run from 1 to 65535 and wrap back to 1, skipping 0; after 65535 the next
            // request uses 1.
            ushort transaction = nextTransaction++;
            if (nextTransaction == 0)
            {
                nextTransaction = 1;
            }

            byte[] frame = ModbusRequest.Tcp(transaction, unitId, pdu);
            byte[] reply = Exchange(frame, IsCompleteTcp);
            ushort got;
            ModbusReply parsed = ModbusReply.ParseTcp(reply, out got);
            // A mismatched number is reported as a frame error before unit or function are looked
            // at.
            if (got != transaction)
            {
                throw new ModbusFrameException(
                    "Transaction " + got + " in reply, expected " + transaction,
                    reply);
            }
            return Validate(parsed, unitId, pdu[0], reply);
        }

        static bool IsCompleteTcp(byte[] partial, int count)
        {
            int expected = ModbusReply.ExpectedTcpLength(partial, count);
            return expected > 0 && count >= expected;
        }
    }
}
