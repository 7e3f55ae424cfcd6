/*
 * Reads the fixed link-layer fields of an unescaped OMS frame, then picks a header layout by the
 * CI byte at index 10. For some layouts it re-reads device identity from fields further in. Each
 * branch advances headerOffset past its header, and the final value becomes DataIndex, where
 * record decoding starts. TooShort guards each branch's reads, so a short frame comes back partly
 * filled with IsTruncated set. The CiMaddalena branch rewrites the payload in place through
 * MaddalenaCrypt, so the caller's array changes.
 */
using System;
using System.Globalization;

namespace ZTerminal.Modules
{
    /// <summary>
    /// OMS (EN 13757-3) link-layer header parser, including the Apator,
    /// Maddalena and Itron special frames and the Maddalena payload
    /// descrambling.
    /// </summary>
    public sealed class OmsHeader
    {
        /// <summary>
        /// CI values that select the header layout in Parse; FrameFull has the same value as
        /// CiNoData.
        /// </summary>
        public const byte CiNoData = 0x78;
        public const byte CiShort4 = 0x7A;
        public const byte CiLong12 = 0x72;
        public const byte CiHeader7 = 0x8C;
        public const byte CiHeader9 = 0x8D;
        public const byte CiApatorA0 = 0xA0;
        public const byte CiApatorA1 = 0xA1;
        public const byte CiMaddalena = 0xA2;
        public const byte FrameCompact = 0x79;
        public const byte FrameFull = 0x78;

        /// <summary>
        /// Compared against the little-endian 16-bit field at bytes 2..3. ManufacturerItronEif is
        /// 0x2695 with its bytes swapped, and Parse treats both ids alike.
        /// </summary>
        public const ushort ManufacturerApator = 0x0601;
        public const ushort ManufacturerMaddalena = 0x3424;
        public const ushort ManufacturerKamstrup = 0x2C37;
        public const ushort ManufacturerItron = 0x2695;
        public const ushort ManufacturerItronEif = 0x9526;
        public const ushort ManufacturerRelay = 0xAC48;

        private const byte ApatorVersion = 0x05;
        private const byte ApatorType = 0x07;
        private const byte ApatorDifManufacturerSpecific = 0x0F;

        public int DataLength { get; private set; }
        public ushort ManufacturerId { get; private set; }
        public uint DeviceId { get; private set; }
        public byte Version { get; private set; }
        public byte DeviceType { get; private set; }
        public byte CiField { get; private set; }
        public byte AccessNumber { get; private set; }
        public byte Status { get; private set; }
        public byte Signature1 { get; private set; }
        public byte Signature2 { get; private set; }
        /// <summary>
        /// Set only for an unknown CI, where no access number, status or signature bytes are read.
        /// </summary>
        public bool NoSignature { get; private set; }
        public bool IsCompactFrame { get; private set; }
        public bool IsTruncated { get; private set; }
        public string LogMessage { get; private set; }

        /// <summary>Index within the frame where DIF/VIF data begins.</summary>
        public int DataIndex { get; private set; }

        public string ManufacturerName
        {
            get { return ManufacturerCode.Name(ManufacturerId); }
        }

        /// <summary>
        /// Parses an unescaped OMS frame (length byte through 16-bit checksum).
        /// </summary>
        public static OmsHeader Parse(byte[] frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException("frame");
            }
            // Eleven bytes are the minimum needed to read the fixed fields through the CI at index
            // 10; anything shorter yields null, not a truncated header.
            if (frame.Length < 11)
            {
                return null;
            }

            OmsHeader h = new OmsHeader();
            h.LogMessage = "";

            int headerOffset = 0;
            h.DataLength = frame[headerOffset];
            // Little-endian: bytes 0x01, 0x06 at indexes 2 and 3 give 0x0601. DeviceId likewise
            // takes index 4 as its lowest byte.
            h.ManufacturerId = (ushort)((frame[headerOffset + 3] << 8) + frame[headerOffset + 2]);
            h.DeviceId = ((uint)frame[headerOffset + 7] << 24) + ((uint)frame[headerOffset + 6] << 16) + ((uint)frame[headerOffset + 5] << 8) + frame[headerOffset + 4];
            h.Version = frame[headerOffset + 8];
            h.DeviceType = frame[headerOffset + 9];
            h.CiField = frame[headerOffset + 10];

            // This header carries its own identity, which replaces the link-layer values; it reads
            // up to index 22, hence the 23-byte minimum.
            if (h.CiField == CiLong12)
            {
                if (TooShort(h, frame, 23, "long header"))
                {
                    return h;
                }
                headerOffset += 10;
                h.ManufacturerId = (ushort)((frame[headerOffset + 6] << 8) + frame[headerOffset + 5]);
                h.DeviceId = ((uint)frame[headerOffset + 4] << 24) + ((uint)frame[headerOffset + 3] << 16) + ((uint)frame[headerOffset + 2] << 8) + frame[headerOffset + 1];
                h.Version = frame[headerOffset + 7];
                h.DeviceType = frame[headerOffset + 8];
                h.AccessNumber = frame[headerOffset + 9];
                h.Status = frame[headerOffset + 10];
                h.Signature1 = frame[headerOffset + 11];
                h.Signature2 = frame[headerOffset + 12];
                // Leaves headerOffset, and so DataIndex, at 22.
                headerOffset += 12;
            }
            else if (h.CiField == CiShort4)
            {
                if (TooShort(h, frame, 15, "short header"))
                {
                    return h;
                }
                headerOffset += 10;
                // The short header holds access number, status and two signature bytes at indexes
                // 11..14; headerOffset ends at 14.
                h.AccessNumber = frame[headerOffset + 1];
                h.Status = frame[headerOffset + 2];
                h.Signature1 = frame[headerOffset + 3];
                h.Signature2 = frame[headerOffset + 4];
                headerOffset += 4;
                // The frame.Length test keeps the read of index 17 in range. A match flags the
                // frame compact and moves DataIndex to 18.
                if (h.ManufacturerId == ManufacturerApator && h.Version == ApatorVersion
                    && h.DeviceType == ApatorType && frame.Length > headerOffset + 3
                    && frame[headerOffset + 3] == ApatorDifManufacturerSpecific)
                {
                    h.IsCompactFrame = true;
                    h.LogMessage = "Apator Special Frame with CI Field 0x7A.";
                    headerOffset += 4;
                }
            }
            else if (h.CiField == CiHeader7)
            {
                bool itron = h.ManufacturerId == ManufacturerItron || h.ManufacturerId == ManufacturerItronEif;
                bool itronExtended = itron && h.DataLength > 43;
                // Each minimum is one past the highest index its path reads. Extended Itron
                // reaches index 43, plain Itron index 12, and other manufacturers also peek at
                // index 13 for an inner CI.
                if (TooShort(h, frame, itronExtended ? 44 : itron ? 13 : 14, itronExtended ? "Itron 8C header" : "8C header"))
                {
                    return h;
                }
                headerOffset += 10;
                h.Status = frame[headerOffset + 1];
                h.AccessNumber = frame[headerOffset + 2];
                if (h.ManufacturerId == ManufacturerItron || h.ManufacturerId == ManufacturerItronEif)
                {
                    if (h.DataLength > 43)
                    {
                        // Inner block: little-endian id at 31..34, manufacturer at 35..36, version
                        // at 37 and type at 38. headerOffset ends at 43, the byte shown in the
                        // log.
                        headerOffset += 21;
                        h.DeviceId = ((uint)frame[headerOffset + 3] << 24) + ((uint)frame[headerOffset + 2] << 16) + ((uint)frame[headerOffset + 1] << 8) + frame[headerOffset];
                        h.ManufacturerId = (ushort)((frame[headerOffset + 5] << 8) + frame[headerOffset + 4]);
                        headerOffset += 6;
                        h.Version = frame[headerOffset];
                        h.DeviceType = frame[headerOffset + 1];
                        headerOffset += 6;
                        h.LogMessage = string.Format(CultureInfo.InvariantCulture, "Itron Frame with 8C header: 0x{0:X2}", frame[headerOffset]);
                    }
                    else
                    {
                        h.LogMessage = "Itron Unknown Frame with 8C header";
                        headerOffset += 7;
                    }
                }
                else if (frame[headerOffset + 3] == CiLong12)
                {
                    // CiField is rewritten to the inner CI so callers see the inner layout; the
                    // skip ends at 25 for the long form and 17 for the short one.
                    h.CiField = CiLong12;
                    headerOffset += 15;
                }
                else if (frame[headerOffset + 3] == CiShort4)
                {
                    h.CiField = CiShort4;
                    headerOffset += 7;
                }
                else
                {
                    h.LogMessage = "8C header · unknown frame";
                    headerOffset += 7;
                }
            }
            else if (h.CiField == CiHeader9)
            {
                if (TooShort(h, frame, 20, "8D header"))
                {
                    return h;
                }
                headerOffset += 10;
                h.Status = frame[headerOffset + 1];
                h.AccessNumber = frame[headerOffset + 2];
                // Indexes 13..16 form a little-endian word, and Signature2 keeps only its top
                // three bits. For example, 0xA0 at index 16 gives (0xA0000000 & 0xE0000000) >> 29
                // = 5.
                uint encoder = ((uint)frame[headerOffset + 6] << 24) + ((uint)frame[headerOffset + 5] << 16) + ((uint)frame[headerOffset + 4] << 8) + frame[headerOffset + 3];
                h.Signature2 = (byte)((encoder & 0xE0000000) >> 29);
                headerOffset += 9;
                // Index 19 is tested. The compact case skips five more bytes to 24, so
                // buf[DataIndex - 5] is FrameCompact, as OmsCompactCache.Decode checks for its
                // index.
                if (frame[headerOffset] == FrameCompact)
                {
                    h.LogMessage = "8D header · compact frame · ENC " + h.Signature2.ToString();
                    headerOffset += 5;
                    h.IsCompactFrame = true;
                }
                else
                {
                    h.LogMessage = "8D header · full frame · ENC " + h.Signature2.ToString();
                }
            }
            else if (h.CiField == CiMaddalena)
            {
                if (h.ManufacturerId == ManufacturerMaddalena)
                {
                    if (TooShort(h, frame, 14, "Maddalena header"))
                    {
                        return h;
                    }
                    // Identity comes from fixed offsets: version at 4, type at 5, little-endian id
                    // at 6..9, then status and signatures at 11..13.
                    h.IsCompactFrame = true;
                    h.LogMessage = "Maddalena special Frame with CI Field 0xA2";
                    h.DeviceId = ((uint)frame[headerOffset + 9] << 24) + ((uint)frame[headerOffset + 8] << 16) + ((uint)frame[headerOffset + 7] << 8) + frame[headerOffset + 6];
                    h.Version = frame[headerOffset + 4];
                    h.DeviceType = frame[headerOffset + 5];
                    h.Status = frame[headerOffset + 11];
                    h.Signature1 = frame[headerOffset + 12];
                    h.Signature2 = frame[headerOffset + 13];
                    byte[] ecKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                    // The seed serial begins with ManufacturerMaddalena in little-endian order,
                    // then the version, type and id bytes; rfBlock is the CI followed by bytes
                    // 11..13.
                    byte[] serial = { 0x24, 0x34, frame[headerOffset + 4], frame[headerOffset + 5], frame[headerOffset + 6], frame[headerOffset + 7], frame[headerOffset + 8], frame[headerOffset + 9] };
                    byte[] rfBlock = { 0xA2, frame[headerOffset + 11], frame[headerOffset + 12], frame[headerOffset + 13] };
                    // Descrambles DataLength - 14 bytes starting at index 15. MaddalenaCrypt
                    // itself skips the work if that range runs past the array.
                    if (h.DataLength >= 14)
                    {
                        MaddalenaCrypt(frame, headerOffset + 15, h.DataLength - 14, ecKey, serial, rfBlock);
                    }
                    // DataIndex for this layout becomes 13.
                    headerOffset += 13;
                }
                else
                {
                    h.LogMessage = "Unknown spcl. Frm. CI Field 0xA2";
                    headerOffset += 10;
                }
            }
            else if (h.CiField == CiApatorA0 || h.CiField == CiApatorA1)
            {
                if (h.ManufacturerId == ManufacturerApator)
                {
                    if (TooShort(h, frame, 12, "Apator header"))
                    {
                        return h;
                    }
                    h.IsCompactFrame = true;
                    h.LogMessage = string.Format(CultureInfo.InvariantCulture, "Apator special Frame with CI Field 0x{0:X2}.", h.CiField);
                    // The access number sits at index 11, and DataIndex becomes 13.
                    headerOffset += 10;
                    h.AccessNumber = frame[headerOffset + 1];
                    headerOffset += 3;
                }
                else
                {
                    h.LogMessage = string.Format(CultureInfo.InvariantCulture, "Spcl. Frm. CI Field 0xA0-0xA1. ManID 0x{0:X4}.", h.ManufacturerId);
                    headerOffset += 10;
                }
            }
            else
            {
                h.LogMessage = string.Format(CultureInfo.InvariantCulture, "Unknown CI Field 0x{0:X2}, ManID 0x{1:X4}.", h.CiField, h.ManufacturerId);
                headerOffset += 10; // skip manufacturer+fab, CI already consumed
                // DataIndex stays at 10, the CI position.
                h.NoSignature = true;
            }

            // Truncated paths return earlier; their DataIndex was already set to frame.Length by
            // TooShort.
            h.DataIndex = headerOffset;
            return h;
        }

        // Length guard for the CI-based offset walk above: a frame too short
        // for its header is marked truncated instead of being read past its end.
        private static bool TooShort(OmsHeader h, byte[] frame, int needed, string what)
        {
            // needed is one past the highest index the caller's branch will read.
            if (frame.Length >= needed)
            {
                return false;
            }
            h.IsTruncated = true;
            h.LogMessage = string.Format(CultureInfo.InvariantCulture, "frame too short for CI 0x{0:X2} {1} ({2} of {3} bytes)", h.CiField, what, frame.Length, needed);
            // Points DataIndex at the end so no data records are taken from a truncated frame.
            h.DataIndex = frame.Length;
            return true;
        }

        /// <summary>
        /// XORs 'length' bytes of 'data' from 'start' with a shift-register
        /// keystream seeded from the key, serial number and RF block. Mutates
        /// 'data' in place.
        /// </summary>
        public static void MaddalenaCrypt(byte[] data, int start, int length, byte[] rfKey, byte[] serialNumber, byte[] rfBlock)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (length <= 0)
            {
                return;
            }
            // An empty, negative or out-of-range span leaves data unchanged and reports nothing.
            if (start < 0 || start + length > data.Length)
            {
                return;
            }

            // Seed is the XOR of five 32-bit words: key bytes 0..7, serial bytes 0..7 and rfBlock
            // bytes 0..3. Shorter arrays make Word throw.
            ulong ec = Word(rfKey, 0);
            ec ^= Word(rfKey, 4);
            ec ^= Word(serialNumber, 0);
            ec ^= Word(serialNumber, 4);
            ec ^= Word(rfBlock, 0);

            for (int i = 0; i < length; i++)
            {
                byte o = 0;
                // Each output byte collects eight feedback bits, the first one ending up as the
                // most significant bit.
                for (int k = 0; k < 8; k++)
                {
                    byte f = 0;
                    // Feedback is the parity of register bits 1, 2, 11 and 31. Bits shifted above
                    // 31 never feed back, so only the low 32 bits matter.
                    if ((ec & 0x0000000000000002UL) != 0) f ^= 1;
                    if ((ec & 0x0000000000000004UL) != 0) f ^= 1;
                    if ((ec & 0x0000000000000800UL) != 0) f ^= 1;
                    if ((ec & 0x0000000080000000UL) != 0) f ^= 1;
                    ec = (ec << 1) + f;
                    o = (byte)((o << 1) + f);
                }
                // The keystream depends only on the seed, not on data, so a second call with the
                // same seed restores the bytes.
                data[start] = (byte)(data[start] ^ o);
                start++;
            }
        }

        /// <summary>
        /// Big-endian, unlike the frame fields: bytes 0x12, 0x34, 0x56, 0x78 give 0x12345678.
        /// </summary>
        private static ulong Word(byte[] data, int offset)
        {
            return ((ulong)data[offset] << 24) + ((ulong)data[offset + 1] << 16) + ((ulong)data[offset + 2] << 8) + data[offset + 3];
        }

        public override string ToString()
        {
            // DeviceId is printed in decimal and the manufacturer as four hex digits, both in the
            // invariant culture.
            return string.Format(CultureInfo.InvariantCulture, "0x{0:X4} {1} v{2} type {3} CI 0x{4:X2}{5}", ManufacturerId, DeviceId, Version, DeviceType, CiField, IsCompactFrame ? " compact" : "");
        }
    }
}
