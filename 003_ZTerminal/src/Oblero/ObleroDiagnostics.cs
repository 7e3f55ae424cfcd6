using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Oblero
{
    /// <summary>
    /// The card's own record, registers 192..222, with the hardware type at
    /// 223 on a 32-word read. Field names are the device map's own, so the
    /// numbers can be checked against it.
    /// </summary>
    public sealed class ObleroDiagnostics
    {
        /// <summary>The staging flag in BL_CAPS, see HasAbStaging.</summary>
        public const int BlCapsAbStagingBit = 0x0008;
        /// <summary>OBIS_SOURCE 2: a staged table that is not loaded yet.</summary>
        public const int ObisSourcePending = 2;
        /// <summary>
        /// The length is 31 or 32, fixed by the constructor. Index i is register 192 + i.
        /// </summary>
        private readonly ushort[] values;
        /// <summary>The note shown beside word 1.</summary>
        public const string UptimeMinutesNote = "since last restart, max 1440";
        public const int ObisSourceRom = 0;
        public const int ObisSourceEeprom = 1;

        public ObleroDiagnostics(ushort[] registers)
        {
            if (registers == null)
                throw new ArgumentNullException("registers");
            // For example, a 30-word read would shift no field, it is refused here instead.
            if (registers.Length != 31 && registers.Length != 32)
                // 31 words, or 32 with the hardware type.
                throw new ArgumentException(
                    "Diagnostics block is " + 31
                    + " or " + 32
                    + " registers, got " + registers.Length, "registers");
            // The block is copied, so later changes to the caller's array do not reach it.
            values = (ushort[])registers.Clone();
        }

        // <summary>Raw value of register 192+index.</summary>
        public ushort this[int index]
        {
            // Index 31 exists only on a 32-word block. Elsewhere it throws like any out-of-range
            // array index.
            get { return values[index]; }
        }

        /// <summary>The raw block, in address order.</summary>
        public IList<ushort> Values
        {
            // This is a read-only wrapper over the internal array, not a copy.
            get { return Array.AsReadOnly(values); }
        }

        /// <summary>Capability bitmask: which optional features this firmware has.</summary>
        public int Caps
        {
            get { return values[0]; }
        }

        /// <summary>Whole minutes since the last restart, capped at 1440.</summary>
        public int UptimeMinutes
        {
            get { return values[1]; }
        }

        /// <summary>Raw reset cause. 12 is power-on and 0 a software restart;
        /// anything else is kept as the number.</summary>
        public int ResetCause
        {
            get { return values[2]; }
        }
        public int IecCycles
        {
            get { return values[8]; }
        }
        /// <summary>The MB_OK counter.</summary>
        public int ModbusOk
        {
            get { return values[10]; }
        }
        /// <summary>The MB_CRC counter: requests with a bad CRC.</summary>
        public int ModbusCrcErrors
        {
            get { return values[11]; }
        }
        /// <summary>The BL_CAPS word.</summary>
        public int BlCaps
        {
            get { return values[14]; }
        }
        public int BuildId
        {
            get { return values[15]; }
        }
        public int IecNoReply
        {
            get { return values[26]; }
        }
        /// <summary>The WR_LOCK word: high byte 0xFF when the lock is off,
        /// otherwise the seconds left in the write window; low byte the
        /// refusal count.</summary>
        public int WrLockRaw
        {
            get { return values[30]; }
        }
        /// <summary>Whether the block holds the hardware type, that is, came
        /// from a 32-word read or was completed with it.
        /// </summary>
        public bool HasHardwareType
        {
            // A 31-word block completed by CompleteDiagnostics also has 32 words.
            get { return values.Length == 32; }
        }
        public int HardwareType
        {
            get
            {
                // On a 31-word block this throws instead of returning a default.
                if (!HasHardwareType)
                    throw new InvalidOperationException("The card revision was not read.");
                return values[31];
            }
        }
        /// <summary>BL_CAPS high byte 1 with the staging flag set.</summary>
        public bool HasAbStaging
        {
            // For example, 0x0108 gives true, 0x0208 gives false whatever the flag, and 0x0100
            // gives false.
            get { return (BlCaps & 0xFF00) == 0x0100 && (BlCaps & ObleroDiagnostics.BlCapsAbStagingBit) != 0; }
        }
        public int ObisSource
        {
            // Word 22 is register 214, the same word ReadDataView reads when the identity is not
            // fresh.
            get { return values[22] >> 8; }
        }
        public int ObisRows
        {
            // This row count means nothing when the source is ROM, where the data page reads 64
            // rows.
            get { return values[22] & 0xFF; }
        }
        /// <summary>True while a staged table is not loaded yet.</summary>
        public bool ObisTablePending
        {
            get { return ObisSource == ObleroDiagnostics.ObisSourcePending; }
        }
        public bool WriteLockOff
        {
            // For example, 0xFF05 means off, 0 seconds left and 5 refusals, while 0x1E03 means 30
            // seconds and 3 refusals.
            get { return WrLockRaw >> 8 == 0xFF; }
        }
        /// <summary>Seconds left in the write window while the lock is active;
        /// 0 when the lock is off.</summary>
        public int WriteWindowSecondsLeft
        {
            get { return WriteLockOff ? 0 : WrLockRaw >> 8; }
        }
        /// <summary>The refusal count, the low byte of WR_LOCK.</summary>
        public int WriteRefusals
        {
            get { return WrLockRaw & 0xFF; }
        }
        /// <summary>
        /// The name of a diagnostics word, or its register number in hex for
        /// an index without one.
        /// </summary>
        public static string NameOf(int index)
        {
            // Index 31, the hardware type, has no name and gives "0xDF". An index of -1 gives
            // "0xBF".
            if (index < 0 || index >= Names.Length)
                return "0x" + (192 + index).ToString(
                    "X2", CultureInfo.InvariantCulture);
            return Names[index];
        }

        /// <summary>Text for the named reset causes, 0 and 12; any other
        /// cause as its number.</summary>
        public static string ResetCauseText(int cause)
        {
            // Only 0 and 12 are named. Every other cause keeps its number.
            switch (cause)
            {
                case 0:
                    return "software reset";
                case 12:
                    return "power-on";
                default:
                    return "cause " + cause;
            }
        }

        /// <summary>What the OBIS source word means.</summary>
        public static string ObisSourceText(int source)
        {
            // The cases match ObisSourceRom, ObisSourceEeprom and ObisSourcePending.
            switch (source)
            {
                case 0: return "ROM";
                case 1: return "EEPROM";
                case 2: return "table pending";
                default: return "source " + source;
            }
        }

        /// <summary>Names of the 31 words of the block, from register
        /// 192.</summary>
        public static readonly string[] Names = new[]
        {
            // 192..207
            "CAPS", "UPTIME_MIN", "RESET_CAUSE", "ERR_FLAGS",
            "OERR_EVENTS", "RING_EVENTS", "LOOP_MAX_MS", "EEPROM_WRITES",
            "IEC_CYCLES", "IEC_DROP", "MB_OK", "MB_CRC",
            "MB_FC03_REJ", "CLEARS", "BL_CAPS", "BUILD_ID",
            // 208..219
            "U1_WAIT_TO", "MB_RESYNC", "MB_EXC", "U2_OERR",
            "U2_DROP", "U2_PERR", "OBIS_TBL", "IEC_PERR",
            "IEC_LINE_LONG", "IEC_FERR", "IEC_NOREPLY", "IEC_BCC_ERR",
            // 220..222
            "TX_RING_DROP", "IEC_FILTER_REJ", "WR_LOCK"
        };
    }
}
