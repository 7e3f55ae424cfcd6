using System;
using System.Globalization;

namespace ZTerminal.Oblero
{
    /// <summary>
    /// The register map as the firmware defines it (PROTOCOL.md §4.2, OBLERO_Communication.c),
    /// and the address convention of the device's function code 04 (0xSSRR: meter in the
    /// high byte, register in the low byte).
    /// </summary>
    public static class ObleroRegisters
    {
        /// <summary>Measured values of a meter: registers 0..126.</summary>
        public const ushort DataStart = 0;
        /// <summary>
        /// Register 127 lies between the data block and P1Start and has no name here.
        /// </summary>
        public const ushort DataEnd = 126;

        /// <summary>P1 setting block (current status = nonvolatile defaults).</summary>
        public const ushort P1Start = 128;
        /// <summary>
        /// P1 spans 128..137. The write key at 138 lies just outside it.
        /// </summary>
        public const int P1Count = 10;

        public const ushort ModbusAddress = P1Start;
        public const ushort ReadPeriod = 129;
        public const ushort TableId = 130;
        public const ushort BccMode = 131;
        public const ushort InitStringSends = 132;
        public const ushort MeterCount = 133;
        public const ushort ModemFraming = 134;
        public const ushort BroadcastMode = 135;
        public const ushort Fc04WordOrder = 136;
        /// <summary>H.18: 1 = FC06/FC10 answer exception 4 until unlocked.</summary>
        public const ushort WriteLockEnabled = 137;

        /// <summary>H.18: writing WriteKeyValue here opens a write window; 0 closes it.</summary>
        public const ushort WriteKey = 138;
        /// <summary>H.18: the value that opens the write window.</summary>
        public const ushort WriteKeyValue = 0x4C4B;
        /// <summary>H.18: the window closes on its own after this many seconds idle.</summary>
        public const int WriteWindowSeconds = 120;

        /// <summary>Address text: 8 registers = 16 ASCII characters.</summary>
        public const ushort AddressTextStart = 144;
        /// <summary>
        /// Registers 144..151 hold the text at two characters per register, and 152 is its cursor.
        /// </summary>
        public const int AddressTextRegisters = 8;
        /// <summary>Cursor into that text.</summary>
        public const ushort AddressTextCursor = 152;
        public const int AddressTextChars = 16;

        /// <summary>P2 block: 30 registers from 160.</summary>
        public const ushort P2Start = 160;
        /// <summary>
        /// P2 spans 160..189. The meters' numeric addresses at 160 and 172..188 lie inside it.
        /// </summary>
        public const int P2Registers = 30;
        public const ushort IecAddress1 = P2Start;
        public const ushort ReadCounter = 162;
        public const ushort DayCounter = 164;
        /// <summary>H.13: it clears itself only after ~24 h without a question.</summary>
        public const uint DayCounterSelfResetSeconds = 24 * 60 * 60;
        public const ushort FirmwareOriginal = 166;
        public const ushort FirmwareRunning = 168;
        public const ushort InitString = 170;
        public const ushort IecAddress2 = 172;

        /// <summary>Diagnostics from 192: capabilities, OBIS summary, OTA state.</summary>
        public const ushort DiagStart = 192;
        /// <summary>
        /// Diagnostics span 192..222. DiagCountWithHwType adds register 223 for cards from cap 9.
        /// </summary>
        public const int DiagCount = 31;

        public const ushort Caps = DiagStart;
        public const ushort BlCaps = 206;
        public const ushort BuildId = 207;

        /// <summary>Meter protocol register (cards with cap 13).</summary>
        public const ushort MeterProtocol = 159;
        public const ushort ObisTable = 214;
        /// <summary>
        /// H.18: write-lock status. From cap 9 (HwTypeMinCaps) register 223
        /// holds the card's hardware type.
        /// </summary>
        public const ushort WrLock = 222;
        public const ushort HwType = 223;
        public const int HwTypeMinCaps = 9;
        public const ushort OtaState = 224;
        public const ushort OtaAccepted = 225;
        public const ushort OtaTotal = 226;
        public const ushort OtaReason = 227;

        /// <summary>Health counters from 228: seven, ten with cap 12.</summary>
        public const ushort HealthStart = 228;
        /// <summary>
        /// Seven registers cover 228..234, and ten with cap 12 cover 228..237.
        /// </summary>
        public const int HealthCount = 7;
        /// <summary>
        /// Health registers a card with `caps` answers: seven, or ten with cap 12 (health errors).
        /// </summary>
        public static int HealthCountFor(int caps)
        {
            // Example: caps 11 gives 7, and caps 12 gives 10.
            return ObleroCaps.HasHealthErrors(caps) ? HealthCountWithErrors : HealthCount;
        }

        /// <summary>OBIS table edit: rows from 240, then cursor, command, row count and status.</summary>
        public const ushort ObisRowStart = 240;
        /// <summary>
        /// Registers 240..245 lie between the row start and the cursor.
        /// </summary>
        public const ushort ObisCursor = 246;
        public const ushort ObisCommand = 247;
        public const ushort ObisRowCount = 248;
        public const ushort ObisStatus = 249;

        /// <summary>Modbus trace level (0..TraceLevelMax) and its drop counter.</summary>
        public const ushort TraceLevel = 157;
        public const ushort TraceDrop = 158;
        /// <summary>
        /// Level 4 is the top trace level. ObleroTraceStop holds the state that was in place when it
        /// started.
        /// </summary>
        public const int TraceLevelMax = 4;
        public const int TraceLevelDiscovery = 2;
        public const int TraceWindowSeconds = 600;
        /// <summary>Diagnostics count including the hardware type register.</summary>
        public const int DiagCountWithHwType = 32;
        /// <summary>Requester mask: RowMaskCount registers from 153.</summary>
        public const ushort RowMaskStart = 153;
        /// <summary>
        /// The mask spans 153..156, just below TraceLevel at 157.
        /// </summary>
        public const int RowMaskCount = 4;
        /// <summary>Health registers with cap 12.</summary>
        public const int HealthCountWithErrors = 10;
        /// <summary>The answer holds four registers per table row.</summary>
        public const int Fc04RowRegisters = 4;
        /// <summary>
        /// 31 rows × 4 registers = 124 registers in one answer.
        /// </summary>
        public const int Fc04MaxRows = 31;
        /// <summary>Device bounds: at most 10 meters, rows × meters at most 256 (exception 03 past that).</summary>
        public const int MaxMeters = 10;
        /// <summary>
        /// Example: 25 rows × 10 meters = 250 fits, and 26 × 10 = 260 gets exception 03.
        /// </summary>
        public const int MaxTableCells = 256;

        public static ushort Address(ushort register, int meter)
        {
            // The register must fit the low byte of 0xSSRR, so only 0..255 can be addressed per
            // meter.
            if (register > 0xFF) throw new ArgumentOutOfRangeException("register");
            if (meter < 0 || meter >= ObleroRegisters.MaxMeters) throw new ArgumentOutOfRangeException("meter");
            // Example: meter 2, register 0x05 gives 0x0205. Meter 0 leaves the plain register
            // number.
            return (ushort)((meter << 8) | register);
        }

        /// <summary>
        /// Where a meter's numeric address is written, for all ten meters: the first meter at
        /// 160, the others one per meter at 172, 174, ..., 188.
        /// </summary>
        public static ushort NumericAddressRegister(int meter)
        {
            if (meter < 0 || meter >= ObleroRegisters.MaxMeters) throw new ArgumentOutOfRangeException("meter");
            // Example: meter 0 is 160, meter 1 is 172, meter 3 is 172 + 2 × 2 = 176, and meter 9
            // is 188. Each address takes two registers.
            return meter == 0 ? ObleroRegisters.IecAddress1 : (ushort)(ObleroRegisters.IecAddress2 + 2 * (meter - 1));
        }

        /// <summary>Names of the P1 registers, as the diagnostics screen shows them.</summary>
        public static string P1Name(ushort register)
        {
            switch (register)
            {
                case ObleroRegisters.ModbusAddress: return "Modbus address";
                case ObleroRegisters.ReadPeriod: return "Read period (s)";
                case ObleroRegisters.TableId: return "Table id";
                case ObleroRegisters.BccMode: return "BCC mode";
                case ObleroRegisters.InitStringSends: return "Init string sends";
                case ObleroRegisters.MeterCount: return "Meter count";
                case ObleroRegisters.ModemFraming: return "Modem framing";
                case ObleroRegisters.BroadcastMode: return "Broadcast mode";
                case ObleroRegisters.Fc04WordOrder: return "FC04 word order";
                case ObleroRegisters.WriteLockEnabled: return "Write lock enabled";
                // Unknown registers show as hex: 138 shows as 0x8A.
                default: return "0x" + register.ToString("X2", CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Capability levels of FC04 register 192 (what the firmware does, PROTOCOL.md §4.2.2).
    /// A function is offered only when the device's caps reach its level.
    /// </summary>
    public static class ObleroCaps
    {
        /// <summary>
        /// The levels are cumulative. Each Has check tests caps at or above its level, so a higher
        /// caps value implies every lower function.
        /// </summary>
        public const int V2 = 0;
        public const int SingleImageAndObis = 4;
        public const int Fc04Float = 5;
        public const int WriteLock = 6;
        public const int AddressText = 7;
        public const int ModeAB = 8;
        public const int HardwareType = 9;
        public const int RowMask = 10;
        public const int Trace = 11;
        public const int HealthErrors = 12;
        public const int MeterProtocol = 13;
        public const int RowMaskLastGoodRound = 14;
        public const int TraceMatchedLines = 15;
        public static bool HasObis(int caps) { return caps >= ObleroCaps.SingleImageAndObis; }
        public static bool HasFc04(int caps) { return caps >= ObleroCaps.Fc04Float; }
        public static bool HasWriteLock(int caps) { return caps >= ObleroCaps.WriteLock; }
        public static bool HasAddressText(int caps) { return caps >= ObleroCaps.AddressText; }
        public static bool HasModeAB(int caps) { return caps >= ObleroCaps.ModeAB; }
        public static bool HasTrace(int caps) { return caps >= Trace; }
        /// <summary>
        /// Cap 9: register 223 is the card's hardware type, not write lock status.
        /// </summary>
        public static bool HasHardwareType(int caps) { return caps >= ObleroCaps.HardwareType; }
        /// <summary>Cap 10: the requester mask.</summary>
        public static bool HasRowMask(int caps) { return caps >= ObleroCaps.RowMask; }
        /// <summary>
        /// Cap 12: the health block grows from seven to ten registers.
        /// </summary>
        public static bool HasHealthErrors(int caps) { return caps >= ObleroCaps.HealthErrors; }
        public static bool HasMeterProtocol(int caps) { return caps >= ObleroCaps.MeterProtocol; }

        /// <summary>
        /// P1 registers a device with `caps` has: six when caps is 0 (V2), nine below the
        /// write lock level, ten from it.
        /// </summary>
        public static int P1Registers(int caps)
        {
            if (caps == 0) return 6;
            // Example: caps 0 gives 6, caps 5 gives 9, and caps 6 or more gives 10. A negative
            // caps value falls into the nine-register branch.
            return caps < ObleroCaps.WriteLock ? 9 : 10;
        }
    }
}
