using System;
using System.Collections.Generic;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// Front-end calibration of the measurement channels: seven gains and
    /// seven offsets in the configuration block. The offsets are computed
    /// from averaged raw RMS readings.
    /// </summary>
    public static class TalsaraCalibration
    {
        /// <summary>
        /// Number of raw RMS readings taken for the offsets.
        /// </summary>
        public const int OffsetReadCount = 10;

        /// <summary>
        /// Indexes here match GainNames and the index passed to GainAddress.
        /// </summary>
        public static readonly int[] GainOffsets = { 0x61, 0x62, 0x65, 0x66, 0x69, 0x6A, 0x6D };
        public static readonly string[] GainNames = { "UgainA", "IgainA", "UgainB", "IgainB", "UgainC", "IgainC", "IgainN" };
        //the offsets in the order of OffsetNames
        public static readonly int[] OffsetOffsets = { 0x63, 0x67, 0x6B, 0x64, 0x68, 0x6C, 0x6E };
        public static readonly string[] OffsetNames = { "UoffsetA", "UoffsetB", "UoffsetC", "IoffsetA", "IoffsetB", "IoffsetC", "IoffsetN" };

        //raw RMS register and its LSB register for each offset; IoffsetN has
        //no LSB register and takes the last reading as it is
        public static readonly int[] RawRmsIndexForOffset = { 1, 2, 3, 5, 6, 7, 0 };
        /// <summary>
        /// -1 marks a channel with no LSB register, and OffsetMeasurements skips it when summing.
        /// </summary>
        public static readonly int[] RawRmsLsbIndexForOffset = { 8, 9, 10, 11, 12, 13, -1 };

        /// <summary>
        /// Default gain plus the user offset, clamped to 0..65535.
        /// </summary>
        public static ushort NewGain(ushort defaultValue, int userOffset)
        {
            // Computed in int so the sum can leave 0..65535 before clamping: 65000 + 1000 gives
            // 65535 and 100 - 200 gives 0.
            int sum = defaultValue + userOffset;
            if (sum > 65535) return 65535;
            if (sum < 0) return 0;
            return (ushort)sum;
        }

        /// <summary>
        /// Offset from an averaged measurement: the negated value shifted
        /// right by 7, in 16 bits.
        /// </summary>
        public static ushort OffsetValue(int averageMeasurement)
        {
            // Two's complement negation of the shifted value: 1280 >> 7 = 10, which gives -10 =
            // 0xFFF6. Any average from 0 to 127 gives 0.
            return (ushort)(((~(averageMeasurement >> 7)) + 1) & 0xFFFF);
        }

        public static ushort GainAddress(int index)
        {
            if (index < 0 || index >= GainOffsets.Length) throw new ArgumentOutOfRangeException("index");
            return TalsaraRegisters.Address(4, GainOffsets[index]);
        }

        public static ushort OffsetAddress(int index)
        {
            if (index < 0 || index >= OffsetOffsets.Length) throw new ArgumentOutOfRangeException("index");
            return TalsaraRegisters.Address(4, OffsetOffsets[index]);
        }

        /// <summary>
        /// Averages each channel over the readings, most significant word
        /// first; IoffsetN takes its value from the last reading.
        /// </summary>
        public static long[] OffsetMeasurements(IList<ushort[]> readings)
        {
            if (readings == null) throw new ArgumentNullException("readings");
            if (readings.Count == 0) throw new ArgumentException("at least one raw RMS reading", "readings");
            long[] sums = new long[OffsetOffsets.Length];
            foreach (ushort[] raw in readings)
            {
                if (raw == null || raw.Length < 14)
                    throw new ArgumentException("a raw RMS reading has 14 registers", "readings");
                for (int o = 0; o < sums.Length; o++)
                {
                    int lsbIndex = RawRmsLsbIndexForOffset[o];
                    if (lsbIndex < 0) continue;             //In: has no LSB
                    long msb = raw[RawRmsIndexForOffset[o]];
                    long lsb = raw[lsbIndex];
                    // Each reading is a 32-bit value with the MSB word high. The sums are long so
                    // many readings cannot overflow.
                    sums[o] += (msb << 16) | lsb;
                }
            }
            long[] averages = new long[sums.Length];
            for (int o = 0; o < averages.Length; o++)
                averages[o] = RawRmsLsbIndexForOffset[o] < 0
                    ? readings[readings.Count - 1][RawRmsIndexForOffset[o]]
                    : sums[o] / readings.Count;
            return averages;
        }

        /// <summary>
        /// The seven offsets from the readings; a channel that averages to
        /// zero gives -1.
        /// </summary>
        public static int[] OffsetsFromReadings(IList<ushort[]> readings)
        {
            long[] averages = OffsetMeasurements(readings);
            int[] offsets = new int[averages.Length];
            for (int o = 0; o < offsets.Length; o++)
                offsets[o] = averages[o] == 0 ? -1 : OffsetValue((int)averages[o]);
            return offsets;
        }

        /// <summary>
        /// The seven offsets a single raw RMS block gives; a channel that
        /// reads zero gives -1.
        /// </summary>
        public static int[] OffsetsFromRawRms(ushort[] rawRms)
        {
            if (rawRms == null) throw new ArgumentNullException("rawRms");
            // One block is treated as a single reading, so the averages are that block's own
            // values.
            return OffsetsFromReadings(new ushort[][] { rawRms });
        }

        /// <summary>
        /// Checksum over the bytes of the registers: their sum in the low
        /// byte and their exclusive or in the high byte.
        /// </summary>
        public static ushort Checksum(ushort[] registers, int first, int count)
        {
            if (registers == null) throw new ArgumentNullException("registers");
            if (first < 0 || count < 0 || first + count > registers.Length)
                throw new ArgumentOutOfRangeException("count");
            int sum = 0;
            int xor = 0;
            for (int i = first; i < first + count; i++)
            {
                // Example: 0x1234 adds 0x12 + 0x34 = 0x46 to the sum and 0x12 ^ 0x34 = 0x26 to the
                // xor, giving 0x2646. An empty range gives 0.
                int hi = (registers[i] >> 8) & 0xFF;
                int lo = registers[i] & 0xFF;
                sum += hi + lo;
                xor ^= hi ^ lo;
            }
            // Only the low byte of the sum is kept, so it wraps at 256.
            return (ushort)(((xor & 0xFF) << 8) | (sum & 0xFF));
        }
    }
}
