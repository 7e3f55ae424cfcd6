/*
 * Holds one device entry and converts it to and from a 24-byte little-endian record. The record
 * has the manufacturer ID in bytes 0-1, the device ID in bytes 2-5, the version at byte 6, the
 * type at byte 7 and a 16-byte AES key at bytes 8-23. The LastFrame, PacketCount and RSSI
 * properties are never written to the record. ParseHex turns text into fixed-length byte arrays,
 * and SameDevice compares the identity fields.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZTerminal.Lorvotro
{
    public sealed class LorvotroDeviceEntry
    {
        public const int WireSize = 24;
        public const int AesKeySize = 16;

        public LorvotroDeviceEntry()
        {
            // The key starts as 16 zero bytes, which HasAesKey reports as no key.
            AesKey = new byte[AesKeySize];
            LastFrame = "";
            LastFrameDate = "";
            LastFrameRssi = "";
        }

        public ushort ManufacturerId { get; set; }
        public uint DeviceId { get; set; }
        public byte Version { get; set; }
        public byte DeviceType { get; set; }
        public byte[] AesKey { get; set; }

        public string LastFrame { get; set; }
        public int PacketCount { get; set; }
        public string LastFrameDate { get; set; }
        public string LastFrameRssi { get; set; }

        public string ManufacturerIdText
        {
            get { return "0x" + ManufacturerId.ToString("X4", CultureInfo.InvariantCulture); }
        }

        public string DeviceIdText
        {
            get { return "0x" + DeviceId.ToString("X8", CultureInfo.InvariantCulture); }
        }

        public string AesKeyText
        {
            get
            {
                // Produces dash-separated uppercase pairs such as "0A-1B", or "" when HasAesKey is
                // false.
                if (!HasAesKey)
                    return "";
                var builder = new StringBuilder(AesKey.Length * 3);
                for (int i = 0; i < AesKey.Length; i++)
                {
                    if (i > 0)
                        builder.Append('-');
                    builder.Append(AesKey[i].ToString("X2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Writes exactly WireSize bytes at offset, low byte first. Example: ManufacturerId 0x1234
        /// is written as 0x34 then 0x12. A null or short key is padded with zeros, and key bytes
        /// beyond 16 are not written.
        /// </summary>
        public void WriteTo(byte[] buffer, int offset)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (offset + WireSize > buffer.Length)
                throw new ArgumentException("buffer too small", "buffer");

            buffer[offset + 0] = (byte)(ManufacturerId & 0xFF);
            buffer[offset + 1] = (byte)((ManufacturerId >> 8) & 0xFF);
            buffer[offset + 2] = (byte)(DeviceId & 0xFF);
            buffer[offset + 3] = (byte)((DeviceId >> 8) & 0xFF);
            buffer[offset + 4] = (byte)((DeviceId >> 16) & 0xFF);
            buffer[offset + 5] = (byte)((DeviceId >> 24) & 0xFF);
            buffer[offset + 6] = Version;
            buffer[offset + 7] = DeviceType;
            for (int i = 0; i < AesKeySize; i++)
                buffer[offset + 8 + i] = (AesKey != null && i < AesKey.Length) ? AesKey[i] : (byte)0;
        }

        public byte[] ToWire()
        {
            var wire = new byte[WireSize];
            WriteTo(wire, 0);
            return wire;
        }

        /// <summary>
        /// Inverse of WriteTo. The key is copied into a new array, so the entry does not share
        /// memory with the buffer.
        /// </summary>
        public static LorvotroDeviceEntry ReadFrom(byte[] buffer, int offset)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (offset + WireSize > buffer.Length)
                throw new ArgumentException("buffer too small", "buffer");

            var entry = new LorvotroDeviceEntry();
            entry.ManufacturerId = (ushort)(buffer[offset + 0] | (buffer[offset + 1] << 8));
            entry.DeviceId = (uint)buffer[offset + 2]
                | ((uint)buffer[offset + 3] << 8)
                | ((uint)buffer[offset + 4] << 16)
                | ((uint)buffer[offset + 5] << 24);
            entry.Version = buffer[offset + 6];
            entry.DeviceType = buffer[offset + 7];
            entry.AesKey = new byte[AesKeySize];
            Array.Copy(buffer, offset + 8, entry.AesKey, 0, AesKeySize);
            return entry;
        }

        /// <summary>
        /// Accepts hex with spaces, dashes, underscores and an optional 0x prefix. Short input is
        /// left-padded with zeros, and only the rightmost digits of long input are kept. Example
        /// with byteCount 2: "1-23" becomes "0123", giving 0x01 and 0x23, while "AABBCC" keeps
        /// "BBCC". Empty text gives all zeros, and a non-hex digit makes byte.Parse throw
        /// FormatException.
        /// </summary>
        public static byte[] ParseHex(string text, int byteCount)
        {
            var result = new byte[byteCount];
            if (string.IsNullOrEmpty(text))
                return result;

            var cleaned = text.Replace(" ", "").Replace("-", "").Replace("_", "");
            if (cleaned.StartsWith("0x", StringComparison.Ordinal) || cleaned.StartsWith("0X", StringComparison.Ordinal))
                cleaned = cleaned.Substring(2);
            while (cleaned.Length < byteCount * 2)
                cleaned = "0" + cleaned;
            if (cleaned.Length > byteCount * 2)
                cleaned = cleaned.Substring(cleaned.Length - byteCount * 2);

            for (int i = 0; i < byteCount; i++)
                result[i] = byte.Parse(cleaned.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return result;
        }

        /// <summary>
        /// Compares only manufacturer, device ID, version and type, so entries that differ only in
        /// key or last-frame data count as the same device.
        /// </summary>
        public bool SameDevice(LorvotroDeviceEntry other)
        {
            return other != null
                && other.ManufacturerId == ManufacturerId
                && other.DeviceId == DeviceId
                && other.Version == Version
                && other.DeviceType == DeviceType;
        }

        /// <summary>
        /// True only when a key array exists and at least one of its bytes is non-zero.
        /// </summary>
        public bool HasAesKey
        {
            get
            {
                if (AesKey == null)
                    return false;
                for (int i = 0; i < AesKey.Length; i++)
                {
                    if (AesKey[i] != 0)
                        return true;
                }
                return false;
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} v{2} type {3}",
                ManufacturerIdText, DeviceIdText, Version, DeviceType);
        }
    }
}
