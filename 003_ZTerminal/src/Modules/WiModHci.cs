/*
 * Builds and checks WiMOD HCI frames. A frame is a body of SAP, MSG, payload and a complemented
 * CRC-16 sent low byte first, SLIP-encoded between END bytes. Body and Frame produce outgoing
 * bytes, while CrcOk checks received bodies for HciMessage.FromBody. All CRC work runs through one
 * table built once when the type loads.
 */
using System;
using System.Collections.Generic;

namespace ZTerminal.Modules
{
    /// WiMOD HCI wire format.
    public static class WiModHci
    {
        public const byte SlipEnd = 0xC0;
        public const byte SlipEsc = 0xDB;
        public const byte SlipEscEnd = 0xDC;
        public const byte SlipEscEsc = 0xDD;

        // CRC-16/X-25, init 0xFFFF, complemented, transmitted LSB first.
        // Good message residue 0xF0B8, 0x0F47 once complemented.
        public const ushort CrcInit = 0xFFFF;
        /// <summary>
        /// Receivers run the CRC over the body including its two CRC bytes and compare the
        /// complement with this value.
        /// </summary>
        public const ushort CrcGood = 0x0F47;

        static ushort[] BuildTable()
        {
            var table = new ushort[256];
            for (int i = 0; i < 256; ++i)
            {
                int d = i;
                for (int j = 0; j < 8; ++j)
                {
                    // 0x8408 is the bit-reversed polynomial, so each table entry is the effect of
                    // eight LSB-first shifts on one byte value.
                    d = (d & 1) != 0 ? (d >> 1) ^ 0x8408 : d >> 1;
                }
                table[i] = (ushort)d;
            }
            return table;
        }

        static readonly ushort[] Table = BuildTable();

        /// Running CRC over data, using the table-driven loop.
        public static ushort Crc(byte[] data, int offset, int length, ushort init)
        {
            ushort accumulator = init;
            for (int i = 0; i < length; ++i)
            {
                // Each byte is XORed into the low byte of the accumulator to select a table entry.
                // The accumulator then shifts right eight bits before that entry is XORed in.
                accumulator = (ushort)((accumulator >> 8) ^ Table[(accumulator ^ data[offset + i]) & 0xFF]);
            }
            return accumulator;
        }

        /// Running CRC over all of data, not complemented.
        public static ushort Crc(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            return Crc(data, 0, data.Length, CrcInit);
        }

        /// Check a frame body, SAP MSG Payload CrcLow CrcHigh.
        public static bool CrcOk(byte[] body, int offset, int length)
        {
            // A null body or a length below 3 returns false before any CRC work.
            if (body == null || length < 3)
            {
                return false;
            }
            return (ushort)~Crc(body, offset, length, CrcInit) == CrcGood;
        }

        /// Build a body, SAP MSG Payload CRC.
        public static byte[] Body(byte sap, byte msg, byte[] payload, int payloadLength)
        {
            if (payloadLength < 0)
            {
                throw new ArgumentOutOfRangeException("payloadLength");
            }
            // payload may be null only when payloadLength is 0. With a longer payload, only its
            // first payloadLength bytes are used.
            if (payloadLength > 0 && payload == null)
            {
                throw new ArgumentNullException("payload");
            }
            // Example: payloadLength 3 gives a 7-byte body with the CRC at indexes 5 and 6.
            var body = new byte[2 + payloadLength + 2];
            body[0] = sap;
            body[1] = msg;
            for (int i = 0; i < payloadLength; ++i)
            {
                body[2 + i] = payload[i];
            }
            // The CRC covers SAP, MSG and payload, and its complement is stored low byte first.
            ushort fcs = (ushort)~Crc(body, 0, 2 + payloadLength, CrcInit);
            body[body.Length - 2] = (byte)(fcs & 0xFF);
            body[body.Length - 1] = (byte)((fcs >> 8) & 0xFF);
            return body;
        }

        public static byte[] Body(byte sap, byte msg, byte[] payload)
        {
            return Body(sap, msg, payload, payload == null ? 0 : payload.Length);
        }

        /// SLIP encode a body, bracketed by C0.
        public static byte[] SlipEncode(byte[] body, int offset, int length)
        {
            var frame = new List<byte>(length + 8);
            frame.Add(SlipEnd);
            for (int i = 0; i < length; ++i)
            {
                byte b = body[offset + i];
                // Only END and ESC need escaping: an END becomes DB DC and an ESC becomes DB DD,
                // so 01 C0 encodes as C0 01 DB DC C0.
                if (b == SlipEnd)
                {
                    frame.Add(SlipEsc);
                    frame.Add(SlipEscEnd);
                }
                else if (b == SlipEsc)
                {
                    frame.Add(SlipEsc);
                    frame.Add(SlipEscEsc);
                }
                else
                {
                    frame.Add(b);
                }
            }
            frame.Add(SlipEnd);
            return frame.ToArray();
        }

        public static byte[] SlipEncode(byte[] body)
        {
            if (body == null)
            {
                throw new ArgumentNullException("body");
            }
            return SlipEncode(body, 0, body.Length);
        }

        public static byte[] Frame(byte sap, byte msg, byte[] payload, int payloadLength)
        {
            return SlipEncode(Body(sap, msg, payload, payloadLength));
        }

        public static byte[] Frame(byte sap, byte msg, byte[] payload)
        {
            return SlipEncode(Body(sap, msg, payload));
        }

        public static byte[] Frame(byte sap, byte msg)
        {
            return SlipEncode(Body(sap, msg, null, 0));
        }
    }
}
