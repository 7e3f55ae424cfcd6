using System;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// TALSARA register map shared by the IO variants and the V-I unit.
    /// </summary>
    public static class TalsaraRegisters
    {
        /// <summary>Modbus address of most units.</summary>
        public const byte DefaultUnitId = 1;

        /// <summary>Holding register 128: the Modbus address.</summary>
        public const ushort ModbusAddress = 128;

        /// <summary>Holding register 129.</summary>
        public const ushort SaveOnResetConfig = 129;

        /// <summary>Holding register 130.</summary>
        public const ushort OutputSettingOnRepower = 130;

        /// <summary>Holding register 131.</summary>
        public const ushort IsReset = 131;

        /// <summary>Holding registers 128..132: the first block group.</summary>
        public const int P1Count = 5;

        /// <summary>Holding register 160.</summary>
        public const ushort P2Start = 160;

        /// <summary>First diagnostic register.</summary>
        public const ushort DiagStart = 192;

        /// <summary>Number of diagnostic registers read from an IO unit.</summary>
        public const int DiagCountIo = 25;

        /// <summary>Input register 204: the map version.</summary>
        public const ushort MapRegister = 204;

        /// <summary>Value of <see cref="MapRegister"/> for the V3 map.</summary>
        public const int MapV3 = 4;

        /// <summary>Holding register 137: write protection on.</summary>
        public const ushort WriteLockEnabled = 137;

        /// <summary>Holding register 138: write the key to unlock for writing.</summary>
        public const ushort WriteKey = 138;

        /// <summary>Value written to <see cref="WriteKey"/>.</summary>
        public const ushort WriteKeyValue = 19531;

        /// <summary>Input register 209: whether writing is currently allowed.</summary>
        public const ushort WriteLockState = 209;

        /// <summary>
        /// The low settings block 132..134 read by the General page: broadcast, baud and framing.
        /// </summary>
        public const ushort BroadcastMode = 132;
        public const ushort Baud = 133;
        public const ushort Framing = 134;

        /// <summary>Holding register 142: hours between automatic restarts, 0 = none.</summary>
        public const ushort DailyRestartHours = 142;

        /// <summary>Holding register 141: communications watchdog seconds, 0 = off.</summary>
        public const ushort Watchdog = 141;

        /// <summary>
        /// Holding register 72 onward: the safe value each channel takes when the watchdog has run out.
        /// </summary>
        public const ushort SafeValueStart = 72;

        /// <summary>Value of a safe value register that means the channel keeps its last state.</summary>
        public const ushort SafeKeepLast = 0xFFFF;

        /// <summary>Input register 224: update state of the firmware engine.</summary>
        public const ushort OtaState = 0xE0;

        /// <summary>Holding register 143: digital input debounce in ms; 0 = off.</summary>
        public const ushort Debounce = 143;

        /// <summary>Holding register 144: analog input filter level.</summary>
        public const ushort AiFilter = 144;

        /// <summary>Holding register 145: analog input wire-break threshold.</summary>
        public const ushort WireThreshold = 145;

        /// <summary>
        /// The mode and status blocks are 8 registers apart (80..87 and 88..95), matching
        /// AiCheckChannels.
        /// </summary>
        public const ushort AiModeStart = 80;
        public const ushort AiStatusStart = 88;
        public const int AiCheckChannels = 8;

        /// <summary>The settings block read by the General page: 132..134 and 137..145.</summary>
        public const ushort V3SettingsLowStart = 132;
        /// <summary>
        /// The low block is 3 registers (132..134) and the high block is 9 (137..145). The
        /// TalsaraV3Settings constructor rejects shorter arrays and reads high[0]..high[8] by position,
        /// so these counts and those indexes change together.
        /// </summary>
        public const int V3SettingsLowCount = 3;
        public const ushort V3SettingsHighStart = 137;
        public const int V3SettingsHighCount = 9;

        /// <summary>
        /// The P2 values are 2 registers apart from P2Start (160): 160, 162, 164, 166. P2Registers
        /// = 8 covers 160..167.
        /// </summary>
        public const ushort ReadCounter = 160;
        public const ushort UptimeSeconds = 162;
        public const ushort FirmwareOriginal = 164;
        public const ushort FirmwareUpgraded = 166;
        public const int P2Registers = 8;

        /// <summary>Seconds in one day.</summary>
        public const uint SelfResetSeconds = 86400u;

        /// <summary>Holding register 64 onward: the repower registers.</summary>
        public const ushort RepowerStart = 64;
        /// <summary>
        /// 8 repower registers cover 64..71, ending just before SafeValueStart (72). The analog
        /// output uses only 5 (64..68).
        /// </summary>
        public const int RepowerCount = 8;
        public const int RepowerCountAnalogOut = 5;

        /// <summary>
        /// Channel numbers passed to the device reads are 1-based.
        /// </summary>
        public const ushort FirstChannel = 1;
        public const int ChannelCountInCode = 5;
        public const int ChannelCountEight = 8;
        public const int ChannelCountFive = 5;

        /// <summary>
        /// This matches the 0-1000 range in the output validation messages.
        /// </summary>
        public const int AnalogOutMax = 1000;
        public const int AnalogCountInCode = 5;
        public const int AnalogCapAnalogIn = 8;
        public const int AnalogCapAnalogOut = 5;
        public const int AnalogMaxCount = 8;
        public const ushort AnalogOutOfRangeAnalogOut = 1032;

        /// <summary>
        /// Block numbers go into the high byte of the wire address; see Address.
        /// </summary>
        public const byte BlockMeasurement = 0;
        public const byte BlockCurrentHarmonics = 1;
        public const byte BlockVoltageHarmonics = 2;
        public const byte BlockStatusConfig = 3;
        public const byte BlockCalibration = 4;
        public const byte BlockRawRms = 5;

        /// <summary>
        /// 71 equals the length of MeasurementNames. At 2 registers each the last offset is 140,
        /// inside the 0xFF limit of Address.
        /// </summary>
        public const int MeasurementFloats = 71;
        /// <summary>
        /// 32 values x 2 registers = 64 offsets per phase, so phase 2 starts at offset 128.
        /// </summary>
        public const int HarmonicsPerPhase = 32;
        public const int StatusConfigCount = 14;
        public const int RawRmsCount = 14;

        /// <summary>
        /// The four calibration areas start 32 apart (0, 32, 64, 96), and every count is within
        /// that spacing.
        /// </summary>
        public const int CalibrationConfigOffset = 0;
        public const int CalibrationConfigCount = 12;
        public const int CalibrationCalOffset = 32;
        public const int CalibrationCalCount = 14;
        public const int CalibrationHarmOffset = 64;
        public const int CalibrationHarmCount = 8;
        public const int CalibrationAdjOffset = 96;
        public const int CalibrationAdjCount = 16;

        /// <summary>Indexes into the block 3 status/config values.</summary>
        public const int SystemStatus0 = 0;
        public const int SystemStatus1 = 1;
        public const int MeteringStatus0 = 2;
        public const int MeteringStatus1 = 3;
        public const int FunctionEnable0 = 4;
        public const int FunctionEnable1 = 5;
        public const int SagThreshold = 6;
        public const int PhaseLossThreshold = 7;
        public const int NeutralCalcWarn = 8;
        public const int NeutralSampledWarn = 9;
        public const int VoltageThdWarn = 10;
        public const int CurrentThdWarn = 11;
        public const int MMode0 = 12;
        public const int MMode1 = 13;
        /// <summary>
        /// Entries 0..3 are the status words. The first writable entry is FunctionEnable0.
        /// </summary>
        public const int FirstWritableStatusConfig = 4;

        /// <summary>
        /// Number of repower registers to read and write for the variant.
        /// </summary>
        public static int RepowerCountFor(TalsaraVariant variant)
        {
            // Every variant other than the analog output gets 8, including the V-I unit.
            return variant == TalsaraVariant.AnalogOut ? RepowerCountAnalogOut : RepowerCount;
        }

        /// <summary>The channel count of the unit.</summary>
        public static int ChannelCount(TalsaraVariant variant)
        {
            // As for the repower count, only the analog output has 5 channels.
            return variant == TalsaraVariant.AnalogOut ? ChannelCountFive : ChannelCountEight;
        }

        /// <summary>
        /// The wire address of a register: the block number in the high byte and the register
        /// offset from the block start in the low byte.
        /// </summary>
        public static ushort Address(byte block, int offset)
        {
            // The offset must fit in the low byte. Example: Address(3, 4) = 0x0304 = 772.
            if (offset < 0 || offset > 0xFF)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            return (ushort)((block << 8) | offset);
        }

        /// <summary>
        /// The wire address of one 4-byte measurement inside a block.
        /// </summary>
        public static ushort FloatAddress(byte block, int floatIndex)
        {
            // Each measurement takes 2 registers. Float 23 (Frequency) gives offset 46, so address
            // 0x002E in block 0. Indexes above 127 push the offset past 0xFF and throw.
            return Address(block, floatIndex * 2);
        }

        /// <summary>
        /// The wire address of one phase's 32 harmonic values in a block.
        /// </summary>
        public static ushort HarmonicsAddress(byte block, int phase)
        {
            if (phase < 0 || phase > 2)
            {
                throw new ArgumentOutOfRangeException("phase");
            }
            // Example: phase 1 in block 1 gives offset 64, so address 0x0140.
            return Address(block, phase * HarmonicsPerPhase * 2);
        }

        /// <summary>The 71 measurements of register block 0, in order and with their base names.</summary>
        public static readonly string[] MeasurementNames = new[]
        {
            "PmeanT","PmeanA","PmeanB","PmeanC","QmeanT","QmeanA","QmeanB","QmeanC",
            "SmeanT","SmeanA","SmeanB","SmeanC","PFmeanT","PFmeanA","PFmeanB","PFmeanC",
            "UrmsA","UrmsB","UrmsC","IrmsN0","IrmsA","IrmsB","IrmsC","Frequency",
            "PAngleA","PAngleB","PAngleC","Temperature","UangleA","UangleB","UangleC",
            "PmeanTF","PmeanAF","PmeanBF","PmeanCF","PmeanTH","PmeanAH","PmeanBH","PmeanCH",
            "THDNUA","THDNUB","THDNUC","THDNIA","THDNIB","THDNIC",
            "FwdActiveT","FwdActiveA","FwdActiveB","FwdActiveC",
            "RevActiveT","RevActiveA","RevActiveB","RevActiveC",
            "FwdReactiveT","FwdReactiveA","FwdReactiveB","FwdReactiveC",
            "RevReactiveT","RevReactiveA","RevReactiveB","RevReactiveC",
            "ApparentT","ApparentA","ApparentB","ApparentC",
            "UrmsA_LSB","UrmsB_LSB","UrmsC_LSB","IrmsA_LSB","IrmsB_LSB","IrmsC_LSB"
        };

        /// <summary>The 14 configuration values of register block 3, in order.</summary>
        public static readonly string[] StatusConfigNames = new[]
        {
            "System status 0","System status 1","Metering status 0","Metering status 1",
            "Function enable 0","Function enable 1",
            "Voltage sag threshold (0.01 V)","Phase loss threshold (0.01 V)",
            "Neutral current warning, calculated (mA)","Neutral current warning, sampled (mA)",
            "Voltage THD warning (0.01 %)","Current THD warning (0.01 %)",
            "MMode0 (metering method)","MMode1 (PGA gain)"
        };

        /// <summary>The 16 calibration adjust values of block 4.</summary>
        public static readonly string[] CalibrationAdjNames = new[]
        {
            "AdjStart","UgainA","IgainA","UoffsetA","IoffsetA","UgainB","IgainB","UoffsetB","IoffsetB",
            "UgainC","IgainC","UoffsetC","IoffsetC","IgainN","IoffsetN","CS3"
        };

        /// <summary>The 14 raw RMS values of register block 5.</summary>
        public static readonly string[] RawRmsNames = new[]
        {
            "IrmsN1","UrmsA","UrmsB","UrmsC","IrmsN0","IrmsA","IrmsB","IrmsC",
            "UrmsA_LW","UrmsB_LW","UrmsC_LW","IrmsA_LW","IrmsB_LW","IrmsC_LW"
        };
    }
}
