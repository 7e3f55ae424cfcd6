/*
 * Holds one decoded HCI message. FromBody builds it from a SLIP frame body, but only after the CRC
 * over the whole body checks out.
 */
using System;

namespace ZTerminal.Modules
{
    /// A decoded HCI message, SAP MSG Payload.
    public sealed class HciMessage
    {
        public HciMessage(byte sapId, byte msgId, byte[] payload)
        {
            SapId = sapId;
            MsgId = msgId;
            Payload = payload ?? new byte[0];
        }

        public byte SapId { get; private set; }

        public byte MsgId { get; private set; }

        public byte[] Payload { get; private set; }

        /// From a received body, SAP MSG Payload CrcLow CrcHigh. Null when the CRC is wrong.
        public static HciMessage FromBody(byte[] body)
        {
            // Four bytes is the smallest body: SAP, MSG and two CRC bytes with an empty payload.
            if (body == null || body.Length < 4)
            {
                return null;
            }
            if (!WiModHci.CrcOk(body, 0, body.Length))
            {
                return null;
            }
            // The payload is what lies between the two header bytes and the two CRC bytes, so a
            // 7-byte body gives 3 payload bytes from index 2.
            var payload = new byte[body.Length - 4];
            Array.Copy(body, 2, payload, 0, payload.Length);
            return new HciMessage(body[0], body[1], payload);
        }

        public override string ToString()
        {
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "SAP 0x{0:X2} MSG 0x{1:X2} ({2} bytes)",
                SapId,
                MsgId,
                Payload.Length);
        }
    }
}
