using System;
using System.Linq;

namespace ZTerminal.Modbus
{
    // A parsed reply.
    //
    // A slave that refuses a request answers with the same function code with
    // 0x80 added and one more byte, the exception code. That is kept as data
    // here, not as an exception to throw, because most callers want to show
    // "illegal data address" rather than stop: it tells the user they have
    // the right card at the right address and they asked for something the
    // card does not have.
    //
    // Parsing and checking are one step. A reply that does not pass its CRC
    // or says something impossible is thrown, and is not returned as a value
    // the caller might use by mistake.
    public sealed class ModbusReply
    {
        private ModbusReply(byte unitId, byte function, byte exceptionCode, byte[] data)
        {
            UnitId = unitId;
            Function = function;
            ExceptionCode = exceptionCode;
            Data = data;
        }

        // Unit id that answered. The card echoes the request, so on the bus
        // this is a confirmation; over TCP it is the only address there is.
        public byte UnitId { get; private set; }

        // Function code of the request; for an exception reply without the
        // 0x80 bit.
        public byte Function { get; private set; }

        public bool IsException { get { return ExceptionCode != 0; } }

        // 0 when there is no exception.
        public byte ExceptionCode { get; private set; }

        // The reply minus the unit id, the function byte and, on RTU, the
        // CRC. For an exception reply the data is empty.
        public byte[] Data { get; private set; }

        // --- Parsing ---

        // Parse an RTU reply. The frame is everything to and including the
        // two CRC bytes; nothing may come before it or after it.
        public static ModbusReply ParseRtu(byte[] frame)
        {
            // The shortest valid RTU reply is an exception: unit id, function, exception code and
            // two CRC bytes, so five bytes in all.
            if (frame == null || frame.Length < 5)
                throw new ModbusFrameException(
                    "Reply too short (" + (frame == null ? 0 : frame.Length) + " bytes)", frame);
            // The CRC is checked before any byte is read, so a function byte corrupted on the line
            // never turns into a reply.
            if (!Crc16.Check(frame))
                throw new ModbusFrameException("CRC mismatch in reply", frame);

            // The PDU is the frame minus the unit id in front and the two CRC bytes at the end. A
            // 7-byte frame gives a 4-byte PDU.
            var pdu = new byte[frame.Length - 3];
            Array.Copy(frame, 1, pdu, 0, pdu.Length);
            return FromPdu(frame[0], pdu, frame);
        }

        // Parse a Modbus/TCP reply. The unit id comes from the MBAP header and
        // there is no checksum; TCP does that job.
        public static ModbusReply ParseTcp(byte[] frame, out ushort transactionId)
        {
            // Nine bytes is the seven-byte MBAP header plus function and exception code, the
            // shortest reply TCP can carry.
            if (frame == null || frame.Length < 9)
                throw new ModbusFrameException(
                    "Reply too short (" + (frame == null ? 0 : frame.Length) + " bytes)", frame);

            transactionId = (ushort)((frame[0] << 8) | frame[1]);
            // The MBAP length counts the unit id and the PDU, which is everything after the first
            // six bytes. An 11-byte frame must say 5.
            int length = (frame[4] << 8) | frame[5];
            if (length != frame.Length - 6)
                throw new ModbusFrameException(
                    "MBAP length " + length + " does not match frame (" + (frame.Length - 6) + ")", frame);

            // The PDU starts after the seven-byte header, which ends with the unit id.
            var pdu = new byte[frame.Length - 7];
            Array.Copy(frame, 7, pdu, 0, pdu.Length);
            return FromPdu(frame[6], pdu, frame);
        }

        // Parse a PDU and the unit id that carried it.
        //
        // For RTU responses this is the same parser as TCP, minus the MBAP
        // header and the checksum. Both transports carry the same function
        // codes and the same data layout; only the framing around them
        // differs. Keeping one parser for both means an exception decodes
        // the same way on the bus as it does over TCP.
        public static ModbusReply FromPdu(byte unitId, byte[] pdu, byte[] wholeFrame)
        {
            if (pdu == null || pdu.Length < 2)
                throw new ModbusFrameException("PDU too short", wholeFrame);

            byte fc = pdu[0];
            // The top bit of the function code marks an exception reply.
            if ((fc & 0x80) != 0)
            {
                // An exception PDU is exactly the function and the code. Anything longer or
                // shorter is thrown rather than guessed at.
                if (pdu.Length != 2)
                    throw new ModbusFrameException(
                        "Exception PDU must be 2 bytes, got " + pdu.Length, wholeFrame);
                // The function is stored without 0x80 so that it compares equal to the function of
                // the request.
                return new ModbusReply(unitId, (byte)(fc & 0x7F), pdu[1], new byte[0]);
            }

            var data = new byte[pdu.Length - 1];
            Array.Copy(pdu, 1, data, 0, data.Length);
            return new ModbusReply(unitId, fc, 0, data);
        }

        // --- How long to wait for the rest of a frame ---

        // How many bytes an RTU reply will be, given what has come in so far.
        //
        // Returns -1 when there is not enough to tell yet or the function is
        // not one of these:
        //
        //   an exception reply is 5 bytes
        //   a function 1-4 reply is 3 + count + 2 bytes, and the count is
        //     the third byte of the reply, so three bytes have to be in
        //     before anything can be said
        //   a write reply is 8 bytes and says which register it wrote; it
        //     echoes the address back, so there is no length byte to count
        public static int ExpectedRtuLength(byte[] partial, int count)
        {
            // The unit id and the function byte must both be in before the length can be told.
            if (partial == null || count < 2) return -1;

            byte fc = partial[1];
            // Unit id, function, exception code and two CRC bytes.
            if ((fc & 0x80) != 0) return 5;

            switch (fc)
            {
                case 1:    // read coils
                case 2:    // read discrete inputs
                case 3:    // read holding registers
                case 4:    // read input registers
                    if (count < 3) return -1;
                    // Unit id, function and count byte, then the data, then the CRC. Two registers
                    // give a count of 4, so 3 + 4 + 2 = 9 bytes.
                    return 3 + partial[2] + 2;

                case 5:    // write single coil
                case 6:    // write single register
                case 15:   // write multiple coils
                case 16:   // write multiple registers
                    // Unit id, function, two address bytes, two value or quantity bytes and two
                    // CRC bytes.
                    return 8;

                default:
                    return -1;
            }
        }

        // How many bytes a Modbus/TCP reply will be, given at least the first
        // six bytes of the MBAP header.
        public static int ExpectedTcpLength(byte[] partial, int count)
        {
            if (partial == null || count < 6) return -1;
            // The length field counts every byte after the first six. A length of 5 means an
            // 11-byte reply.
            return 6 + ((partial[4] << 8) | partial[5]);
        }

        // --- Data accessors for the common cases ---

        // Function 3 and 4: the data is one length byte and the registers.
        // A length that does not match the frame is a defect, not a reading:
        // the card is echoing something other than what we asked for.
        public ushort[] Registers()
        {
            RequireData();
            int count = Data[0];
            // The count must cover the rest of the data exactly and be even, because each register
            // takes two bytes.
            if (count != Data.Length - 1 || count % 2 != 0)
                throw new ModbusFrameException(
                    "Register byte count " + count + " does not match data (" + (Data.Length - 1) + ")", Data);
            var regs = new ushort[count / 2];
            for (int i = 0; i < regs.Length; i++)
                regs[i] = (ushort)((Data[1 + i * 2] << 8) | Data[2 + i * 2]);
            return regs;
        }

        // Functions 1 and 2: one byte count, then coils packed least
        // significant bit first, exactly as they were requested.
        // "Least significant bit first" means the first coil, the
        // one at the lowest address, is the bottom bit of the first byte.
        public bool[] Coils(int count)
        {
            RequireData();
            int bytes = Data[0];
            // The count byte must match the data, and the caller may ask for no more coils than
            // the bytes can hold. Unused bits in the last byte are ignored.
            if (bytes != Data.Length - 1 || count > bytes * 8)
                throw new ModbusFrameException(
                    "Coil byte count " + bytes + " cannot hold " + count + " coils", Data);
            var coils = new bool[count];
            for (int i = 0; i < count; i++)
                coils[i] = (Data[1 + i / 8] & (1 << (i % 8))) != 0;
            return coils;
        }

        // Functions 5 and 6 echo the request: address, then value.
        // For a write, "the value asked for" is already what the caller
        // holds, so what matters is whether the echo agrees with it.
        // Whether it agrees is the caller's decision, so the value is
        // reported and not compared here.
        public ushort EchoAddress
        {
            // Both the address and the value are sent high byte first.
            get { RequireEcho(); return (ushort)((Data[0] << 8) | Data[1]); }
        }

        public ushort EchoValue
        {
            get { RequireEcho(); return (ushort)((Data[2] << 8) | Data[3]); }
        }

        private void RequireData()
        {
            // An exception reply is a valid reply, so asking it for data is the caller's mistake
            // and not a frame defect.
            if (IsException)
                throw new InvalidOperationException("Exception reply carries no data");
            if (Data.Length < 1)
                throw new ModbusFrameException("Reply has no data", Data);
        }

        private void RequireEcho()
        {
            if (IsException)
                throw new InvalidOperationException("Exception reply carries no echo");
            if (Data.Length < 4)
                throw new ModbusFrameException(
                    "Echo needs 4 bytes, got " + Data.Length, Data);
        }

    }
}
