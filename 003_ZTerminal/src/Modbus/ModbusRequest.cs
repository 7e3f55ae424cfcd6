using System;
using System.Linq;

namespace ZTerminal.Modbus
{
    // Request frames for the common Modbus functions and the RTU and TCP
    // framing around them.
    //
    // Requests only; replies are parsed by ModbusReply.
    public static class ModbusRequest
    {
        public const byte ObleroBroadcast = 255;
        public const byte Broadcast = 255;

        // The most registers one read asks for.
        public const int MaxRegistersPerRead = 124;

        // Functions 1 and 2, reading coils and status bits. Same shape as the
        // register reads; the bits come back packed least significant bit first.
        public static byte[] ReadCoils(ushort address, ushort count)
        {
            return ReadPdu(1, address, count);
        }

        public static byte[] ReadDiscreteInputs(ushort address, ushort count)
        {
            return ReadPdu(2, address, count);
        }

        public static byte[] ReadHoldingRegisters(ushort address, ushort count)
        {
            // A count of zero is refused as well as one above MaxRegistersPerRead.
            if (count < 1 || count > MaxRegistersPerRead)
                throw new ArgumentOutOfRangeException("count");
            return ReadPdu(3, address, count);
        }

        public static byte[] ReadInputRegisters(ushort address, ushort count)
        {
            if (count < 1 || count > MaxRegistersPerRead)
                throw new ArgumentOutOfRangeException("count");
            return ReadPdu(4, address, count);
        }

        // Function 5. The value is FF00 for on and 0000 for off and
        // nothing else.
        public static byte[] WriteSingleCoil(ushort address, bool on)
        {
            // On is FF 00 and off is 00 00. The low byte is always zero.
            return new byte[] { 5, Hi(address), Lo(address), (byte)(on ? 0xFF : 0x00), 0x00 };
        }

        // Function 6, one register.
        public static byte[] WriteSingleRegister(ushort address, ushort value)
        {
            return new byte[] { 6, Hi(address), Lo(address), Hi(value), Lo(value) };
        }

        // Function 15, packing the coils least significant bit first the way
        // function 1 gives them back.
        public static byte[] WriteMultipleCoils(ushort address, bool[] coils)
        {
            if (coils == null || coils.Length == 0)
                throw new ArgumentException("no coils", "coils");
            // The byte count is rounded up. 10 coils need 2 bytes.
            int bytes = (coils.Length + 7) / 8;
            byte[] pdu = new byte[6 + bytes];
            pdu[0] = 15;
            pdu[1] = Hi(address); pdu[2] = Lo(address);
            pdu[3] = Hi((ushort)coils.Length); pdu[4] = Lo((ushort)coils.Length);
            pdu[5] = (byte)bytes;
            for (int i = 0; i < coils.Length; i++)
                if (coils[i]) pdu[6 + i / 8] |= (byte)(1 << (i % 8));
            return pdu;
        }

        // Function 16. Keeps the PDU under 256 bytes, a 123-register limit.
        public static byte[] WriteMultipleRegisters(ushort address, ushort[] values)
        {
            if (values == null || values.Length == 0)
                throw new ArgumentException("no registers", "values");
            // 123 registers are 246 data bytes, which still fit the one-byte count below.
            if (values.Length > 0x7B) // 123, the most a PDU will say
                throw new ArgumentOutOfRangeException("values");
            byte[] pdu = new byte[6 + values.Length * 2];
            pdu[0] = 16;
            pdu[1] = Hi(address); pdu[2] = Lo(address);
            pdu[3] = Hi((ushort)values.Length); pdu[4] = Lo((ushort)values.Length);
            pdu[5] = (byte)(values.Length * 2);
            for (int i = 0; i < values.Length; i++)
            {
                pdu[6 + i * 2] = Hi(values[i]);
                pdu[7 + i * 2] = Lo(values[i]);
            }
            return pdu;
        }

        // The 32-bit signed point figure convention: high register first.
        public static byte[] WriteInt32(ushort address, int value)
        {
            // The uint cast makes the shift fill with zeros. -2 becomes 0xFFFF, 0xFFFE.
            return WriteMultipleRegisters(address, new ushort[] { (ushort)((uint)value >> 16), (ushort)(value & 0xFFFF) });
        }

        // --- Framing ---

        // RTU: unit id, the PDU, and the two CRC bytes.
        public static byte[] Rtu(byte unitId, byte[] pdu)
        {
            if (pdu == null || pdu.Length == 0)
                throw new ArgumentException("empty pdu", "pdu");
            var frame = new byte[pdu.Length + 1];
            frame[0] = unitId;
            Array.Copy(pdu, 0, frame, 1, pdu.Length);
            // The CRC covers the unit id and the PDU, and is appended after them.
            return Crc16.Append(frame);
        }

        // TCP: seven byte MBAP header with the unit id after the length,
        // then the PDU. No checksum; TCP checks its own delivery.
        public static byte[] Tcp(ushort transactionId, byte unitId, byte[] pdu)
        {
            if (pdu == null || pdu.Length == 0)
                throw new ArgumentException("empty pdu", "pdu");
            var frame = new byte[7 + pdu.Length];
            // The length counts the unit id and the PDU, not itself.
            ushort length = (ushort)(pdu.Length + 1);
            frame[0] = Hi(transactionId); frame[1] = Lo(transactionId);
            frame[2] = 0; frame[3] = 0; // protocol id: always zero
            frame[4] = Hi(length); frame[5] = Lo(length);
            frame[6] = unitId;
            Array.Copy(pdu, 0, frame, 7, pdu.Length);
            return frame;
        }

        // --- internals ---

        private static byte[] ReadPdu(byte function, ushort address, ushort count)
        {
            return new byte[] { function, Hi(address), Lo(address), Hi(count), Lo(count) };
        }

        /// <summary>
        /// Modbus puts every 16-bit field on the wire high byte first.
        /// </summary>
        internal static byte Hi(ushort value) { return (byte)(value >> 8); }
        internal static byte Lo(ushort value) { return (byte)(value & 0xFF); }
    }
}
