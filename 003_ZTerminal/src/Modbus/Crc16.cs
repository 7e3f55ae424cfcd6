/*
 * Computes the CRC-16 used on Modbus RTU frames bit by bit. It serves both ways: Append builds
 * outgoing frames by adding the two CRC bytes, and Check tests incoming frames whose last two
 * bytes carry the CRC. Both place the low byte before the high byte.
 */
using System;

namespace ZTerminal.Modbus
{
    /// CRC-16/MODBUS. reflection-in 0xA001, init 0xFFFF, residue 0x0000.
    public static class Crc16
    {
        public static ushort Modbus(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            return Modbus(data, 0, data.Length);
        }

        public static ushort Modbus(byte[] data, int offset, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // The range must lie inside data. A count of zero is allowed and returns the initial
            // 0xFFFF unchanged.
            if (offset < 0 || count < 0 || offset + count > data.Length)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; ++i)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; ++bit)
                {
                    bool lsb = (crc & 1) != 0;
                    crc >>= 1;
                    if (lsb)
                    {
                        crc ^= 0xA001;
                    }
                }
            }
            return crc;
        }

        /// Frame with the CRC appended, low byte first.
        public static byte[] Append(byte[] data)
        {
            ushort crc = Modbus(data);
            // Two extra bytes hold the CRC, so for a CRC of 0x1234 the frame ends 0x34, 0x12.
            var frame = new byte[data.Length + 2];
            Array.Copy(data, frame, data.Length);
            frame[data.Length] = (byte)(crc & 0xFF);
            frame[data.Length + 1] = (byte)(crc >> 8);
            return frame;
        }

        /// True when the trailing two bytes are a valid CRC for the rest of the frame.
        public static bool Check(byte[] frame)
        {
            // Three bytes is the shortest frame kept: at least one data byte before the two CRC
            // bytes.
            if (frame == null || frame.Length < 3)
            {
                return false;
            }
            ushort crc = Modbus(frame, 0, frame.Length - 2);
            return frame[frame.Length - 2] == (byte)(crc & 0xFF)
                && frame[frame.Length - 1] == (byte)(crc >> 8);
        }
    }
}
