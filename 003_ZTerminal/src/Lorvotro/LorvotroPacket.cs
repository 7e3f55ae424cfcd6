using System;
using System.Globalization;
using System.Text;
using ZTerminal.Modules;

namespace ZTerminal.Lorvotro
{
    /// <summary>
    /// A packet as the module passes it on in a WMBUS_CMD_RSP_MSG, while receive
    /// notification is switched on.
    ///
    /// The response carries 8 bytes before the frame - the Unix time of the reception,
    /// the decryption status, the encryption mode, the packet info and the RSSI - and
    /// then the wM-Bus frame.
    /// </summary>
    public sealed class LorvotroPacket
    {
        private LorvotroPacket() { }

        public DateTime Timestamp { get; private set; }
        public byte DecryptionStatus { get; private set; }
        public byte EncryptionMode { get; private set; }
        public byte PacketInfo { get; private set; }
        public int Rssi { get; private set; }
        public byte[] Frame { get; private set; }
        public OmsHeader Header { get; private set; }

        /// <summary>Every record the payload carries - the consumption and the alarms.</summary>
        public OmsParseResult Records { get; private set; }

        /// <summary>
        /// The payload's records. Parsed on first ask and kept, so the row and the hex
        /// inspector read the same result and the list parses each packet once.
        /// </summary>
        public OmsParseResult ParseRecords(OmsCompactCache cache)
        {
            // The result is kept after the first call, so a later call gets it whatever cache it
            // passes.
            if (Records == null) { Records = OmsRecords.ParseDecoded(Frame, DecryptionStatus, cache); }
            return Records;
        }

        public string DecryptionStatusText { get { return DecryptionStatusName(DecryptionStatus); } }
        public string EncryptionModeText { get { return EncryptionModeName(EncryptionMode); } }
        public string PacketInfoText { get { return PacketInfoName(PacketInfo); } }

        public string TimestampText
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0:D2}.{1:D2}.{2:D4} {3:D2}:{4:D2}:{5:D2}", Timestamp.Day, Timestamp.Month, Timestamp.Year, Timestamp.Hour, Timestamp.Minute, Timestamp.Second); }
        }

        public static LorvotroPacket Parse(HciMessage message)
        {
            if (message == null || message.Payload.Length < 8) { return null; }

            byte[] p = message.Payload;
            LorvotroPacket packet = new LorvotroPacket();
            // The time is little-endian, p[0] lowest: bytes 01 00 00 00 give 1 second.
            uint seconds = (uint)p[0] | (uint)(p[1] << 8) | (uint)(p[2] << 16) | (uint)(p[3] << 24);
            packet.Timestamp = LorvotroWmBus.FromUnixSeconds(seconds);
            packet.DecryptionStatus = p[4];
            packet.EncryptionMode = p[5];
            packet.PacketInfo = p[6];
            // The RSSI byte is signed: 0xB5 reads as -75.
            packet.Rssi = (sbyte)p[7];

            int length = p.Length - 8;
            // Exactly 8 bytes give an empty frame rather than null.
            packet.Frame = new byte[length < 0 ? 0 : length];
            if (length > 0) { Array.Copy(p, 8, packet.Frame, 0, length); }
            // A frame shorter than 11 bytes gets no header, so its device entry leaves the
            // identity fields unset.
            if (packet.Frame.Length >= 11) { packet.Header = OmsHeader.Parse(packet.Frame); }
            return packet;
        }

        /// <summary>
        /// The packet as the row it adds to the device list: the identity from the
        /// frame's header, when it has one, and the packet's monitoring data.
        /// </summary>
        public LorvotroDeviceEntry ToDeviceEntry()
        {
            LorvotroDeviceEntry entry = new LorvotroDeviceEntry();
            if (Header != null)
            {
                entry.ManufacturerId = Header.ManufacturerId;
                entry.DeviceId = Header.DeviceId;
                entry.Version = Header.Version;
                entry.DeviceType = Header.DeviceType;
            }
            entry.LastFrame = Hex(Frame);
            // The count of 1 means a new device added through Merge counts this packet.
            entry.PacketCount = 1;
            entry.LastFrameDate = TimestampText;
            entry.LastFrameRssi = Rssi.ToString(CultureInfo.InvariantCulture);
            return entry;
        }

        // The manual test program's names for these bytes, in the same order.
        public static string DecryptionStatusName(byte status)
        {
            switch (status)
            {
                case 0x00: return "Packet is Not Encrypted";
                case 0x01: return "Packet Decryption Successful";
                case 0x02: return "Packet not Decrypted, No Key Found for WM-Bus Address";
                case 0x03: return "Packet not Decrypted, Decryption Mode Not Supported";
                case 0x04: return "Packet not Decrypted, Decryption Error, Key Might Be Wrong";
                default: return "UNKNOWN STATUS";
            }
        }

        public static string EncryptionModeName(byte mode)
        {
            switch (mode)
            {
                case 0x00: return "None";
                case 0x05: return "Mode 5";
                case 0x07: return "Mode 7";
                case 0x80: return "Extended Link Layer AES Counter Mode";
                case 0x81: return "Custom Encryption Mode";
                case 0xFF: return "Mode not supported";
                default: return "UNKNOWN STATUS";
            }
        }

        public static string PacketInfoName(byte info)
        {
            switch (info)
            {
                case 0x01: return "S-Mode";
                case 0x02: return "T-Mode";
                case 0x04: return "C-Mode, 50.000 bps, Format A";
                case 0x05: return "C-Mode, 100.000 bps, Format A";
                case 0x14: return "C-Mode, 50.000 bps, Format B";
                case 0x15:
                // 0x15 and 0xFF share the same name.
                case 0xFF: return "C-Mode, 100.000 bps, Format B";
                default: return "UNKNOWN STATUS";
            }
        }

        private static string Hex(byte[] data)
        {
            if (data == null || data.Length == 0) { return ""; }
            StringBuilder sb = new StringBuilder(data.Length * 3);
            for (int i = 0; i < data.Length; i++)
            {
                // Bytes are separated by spaces: {0x0A, 0xFF} gives "0A FF".
                if (i > 0) { sb.Append(' '); }
                sb.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }
}
