/*
 * Wraps a firmware file's bytes together with the fields the bootloader tools check before
 * flashing. The constructor reads a seven-byte header (a uint32 size, a uint16 CRC and one
 * hardware-type byte) and, when the file name matches the stamp pattern, a version and build date;
 * Load also records the path. Check compares these fields with a device's hardware type and, for
 * A/B staging, with the slot bounds, and returns readable problems instead of throwing.
 * HardwareType supplies the names used in those messages and the range tests for OBLERO
 * sub-variants and TALSARA A/B boards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZTerminal.Bootloader
{
    // Hardware type codes for the M-Host bootloaders.

    public static class HardwareType
    {
        public const byte Kmk118 = 3;
        public const byte Kmk119 = 5;
        public const byte Talsara = 7;
        public const byte Oblero = 8;
        public const byte Kmk179 = 9;

        /// <summary>
        /// Unknown codes fall back to "hw N", so the mismatch text in Check still shows the raw
        /// value.
        /// </summary>
        public static string Name(int hw)
        {
            switch (hw)
            {
                case Kmk118: return "KMK118";
                case Kmk119: return "KMK119";
                case Talsara: return "TALSARA IO";
                case Oblero: return "OBLERO RTU";
                case Kmk179: return "KMK179";
                default: return "hw " + hw;
            }
        }

        // Hardware types 10 through 14 are the sub-variants this tool accepts
        // on an OBLERO loader.
        public static bool IsObleroFamily(int hw)
        {
            // For example, 8 and 12 pass, while 9 and 15 do not.
            return hw == Oblero || (hw >= 10 && hw <= 14);
        }

        // TALSARA board types with an A/B loader: 15 DO, 16 DI, 17 AI, 18 AO.
        public static bool IsTalsaraAb(int hw)
        {
            return hw >= 15 && hw <= 18;
        }

        /// <summary>
        /// Each known board type keeps its number in brackets, so 17 gives "8AI (17)"; any other
        /// value reads "hw N".
        /// </summary>
        public static string TalsaraBoardName(int hw)
        {
            switch (hw)
            {
                case 15: return "8DO (" + hw.ToString(CultureInfo.InvariantCulture) + ")";
                case 16: return "8DI (" + hw.ToString(CultureInfo.InvariantCulture) + ")";
                case 17: return "8AI (" + hw.ToString(CultureInfo.InvariantCulture) + ")";
                case 18: return "5AO (" + hw.ToString(CultureInfo.InvariantCulture) + ")";
                case 19: return "V-I (" + hw.ToString(CultureInfo.InvariantCulture) + ")";
                default: return "hw " + hw.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    // A firmware image file: its header (size, CRC, hardware type) and an optional version stamp
    // in its name.
    public sealed class FirmwareImage
    {
        /// <summary>
        /// This is the transfer unit: Packets counts these blocks, and Check requires the file
        /// length to be a whole number of them.
        /// </summary>
        public const int BlockSize = 64;

        // Staged (A/B) images: the application starts at 0x500 and the staging slot holds 30 KiB.
        public const int ObleroApplicationStart = 0x500;
        /// <summary>
        /// 30 × 0x400 = 30720 bytes (0x7800); Check rejects a staged image whose header size is
        /// larger than this.
        /// </summary>
        public const int ObleroStagingCapacity = 30 * 0x400;

        // Version stamp in the file name: <product>_v<major>.<minor>_DDMMYY[_OTA|_LEGACY|_hwNN_OTA].bin
        private static readonly Regex NamePattern = new Regex(
            @"^(?<product>[A-Za-z0-9]+(?:_[A-Za-z0-9]+)*?)_v(?<major>\d+)\.(?<minor>\d+)_(?<dd>\d\d)(?<mm>\d\d)(?<yy>\d\d)(?:_OTA|_LEGACY|_hw\d+_OTA)?\.bin$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Cache for Sha256Prefix; it stays null until the first read, and the hash is not computed
        /// again after that.
        /// </summary>
        private string sha256Prefix;

        public FirmwareImage(string fileName, byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            FileName = fileName ?? "";
            Bytes = bytes;

            // A file shorter than the seven header bytes leaves HeaderSize, HeaderCrc and
            // HeaderHardwareType at zero; such a file is also under one block, so Check returns on
            // its length before it looks at them.
            if (bytes.Length >= 7)
            {
                // BitConverter reads in the host's byte order: bytes 0–3 are the size, bytes 4–5
                // the CRC and byte 6 the hardware type.
                HeaderSize = BitConverter.ToUInt32(bytes, 0);
                HeaderCrc = BitConverter.ToUInt16(bytes, 4);
                HeaderHardwareType = bytes[6];
            }

            // The product group is lazy, so underscores stay inside the product name and the
            // trailing _vM.N_DDMMYY part supplies the stamp; without a match, HasNameStamp stays
            // false and the version and date fields stay zero.
            var m = NamePattern.Match(FileName);
            if (m.Success)
            {
                VersionMajor = int.Parse(m.Groups["major"].Value, CultureInfo.InvariantCulture);
                VersionMinor = int.Parse(m.Groups["minor"].Value, CultureInfo.InvariantCulture);
                BuildDay = int.Parse(m.Groups["dd"].Value, CultureInfo.InvariantCulture);
                BuildMonth = int.Parse(m.Groups["mm"].Value, CultureInfo.InvariantCulture);
                // The two-digit year is read as 2000 + yy, so 00..99 covers 2000..2099.
                BuildYear = 2000 + int.Parse(m.Groups["yy"].Value, CultureInfo.InvariantCulture);
                HasNameStamp = true;
            }
        }

        public static FirmwareImage Load(string path)
        {
            // File.ReadAllBytes loads the whole file into memory; FilePath is set only on this
            // route and stays null for images built directly from bytes.
            var image = new FirmwareImage(Path.GetFileName(path), File.ReadAllBytes(path));
            image.FilePath = path;
            return image;
        }

        public string FileName { get; private set; }
        public string FilePath { get; private set; }

        /// <summary>First eight bytes of the SHA-256, lowercase hex.</summary>
        public string Sha256Prefix
        {
            get
            {
                // Hashes the whole of Bytes once; the first 8 digest bytes, at two hex digits
                // each, give a 16-character string.
                if (sha256Prefix == null)
                {
                    byte[] hash;
                    using (var sha = SHA256.Create()) hash = sha.ComputeHash(Bytes);
                    var sb = new System.Text.StringBuilder(16);
                    for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                    sha256Prefix = sb.ToString();
                }
                return sha256Prefix;
            }
        }

        public byte[] Bytes { get; private set; }
        public int Length { get { return Bytes.Length; } }

        public uint HeaderSize { get; private set; }
        public ushort HeaderCrc { get; private set; }
        public int HeaderHardwareType { get; private set; }

        public bool HasNameStamp { get; private set; }
        public int VersionMajor { get; private set; }
        public int VersionMinor { get; private set; }
        public int BuildDay { get; private set; }
        public int BuildMonth { get; private set; }
        public int BuildYear { get; private set; }

        public string NameStampText
        {
            get
            {
                if (!HasNameStamp) return null;
                return "v" + VersionMajor + "." + VersionMinor + " "
                    + BuildDay.ToString("00", CultureInfo.InvariantCulture) + "."
                    + BuildMonth.ToString("00", CultureInfo.InvariantCulture) + "."
                    + BuildYear.ToString("0000", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Ceiling division by BlockSize: 130 bytes gives (130 + 63) / 64 = 3 packets, and 128
        /// bytes gives 2.
        /// </summary>
        public int Packets { get { return (Bytes.Length + BlockSize - 1) / BlockSize; } }

        /// <summary>
        /// Problems found in the image for a device of the given hardware type; empty when there
        /// are none.
        /// </summary>
        public IList<string> Check(byte expectedHardwareType, bool forStagedSlot)
        {
            // Collects every problem that applies instead of stopping at the first one, except for
            // a file that is too short.
            var problems = new List<string>();
            if (Bytes.Length < BlockSize)
            {
                problems.Add("file is shorter than one " + BlockSize + "-byte block (" + Bytes.Length + " bytes)");
                return problems;
            }
            if (Bytes.Length % BlockSize != 0)
                problems.Add("file length " + Bytes.Length + " is not a multiple of " + BlockSize);
            // The header's own size field must equal the actual file length exactly.
            if (HeaderSize != Bytes.Length)
                problems.Add("header size " + HeaderSize + " does not match file length " + Bytes.Length);
            // The comparison is exact and IsObleroFamily is not applied here, so an image for hw
            // 12 checked against an expected 8 is reported.
            if (HeaderHardwareType != expectedHardwareType)
                problems.Add("image is for " + HardwareType.Name(HeaderHardwareType) + " (hw " + HeaderHardwareType
                    + "), device is " + HardwareType.Name(expectedHardwareType) + " (hw " + expectedHardwareType + ")");
            // For a staged slot, the header size must be above 0x500 (1280) and at most 30720:
            // 1280 fails the first test, 30720 passes, and 30784 fails the second.
            if (forStagedSlot)
            {
                if (HeaderSize <= ObleroApplicationStart)
                    problems.Add("image size " + HeaderSize + " is not above the application start address 0x"
                        + ObleroApplicationStart.ToString("X", CultureInfo.InvariantCulture));
                if (HeaderSize > ObleroStagingCapacity)
                    problems.Add("image size " + HeaderSize + " exceeds the staging slot (0x"
                        + ObleroStagingCapacity.ToString("X", CultureInfo.InvariantCulture) + " = "
                        + ObleroStagingCapacity + " bytes)");
            }
            return problems;
        }

        public override string ToString()
        {
            // A 1024-byte file shows 16 packets; the version stamp is appended only when
            // HasNameStamp is set.
            return FileName + " · " + Bytes.Length + " B · " + Packets + " packets · hw " + HeaderHardwareType
                + (HasNameStamp ? " · " + NameStampText : "");
        }
    }
}
