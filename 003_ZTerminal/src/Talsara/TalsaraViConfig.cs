/*
 * Describes the bit fields of the V-I configuration registers and converts between a 16-bit
 * register value and one integer per field. Each TalsaraConfigField names a bit range; the static
 * arrays group them per register from high bit to low, and Encode and Decode pair their value
 * arrays with a field array index by index. UncoveredBits reports set bits an encode would clear,
 * which TalsaraViGuards uses for its warning.
 */
using System;

namespace ZTerminal.Talsara
{
    /// One named value inside one config register: `Width` bits starting at `Bit`.
    public sealed class TalsaraConfigField
    {
        public TalsaraConfigField(int bit, int width, string name, string[] choices)
        {
            // Bit must be 0 to 15 and Width 1 to 16; out-of-range values throw at construction, so
            // a bad entry in the static tables below fails when the class is first used.
            if (bit < 0 || bit > 15) throw new ArgumentOutOfRangeException("bit");
            if (width < 1 || width > 16) throw new ArgumentOutOfRangeException("width");
            Bit = bit;
            Width = width;
            Name = name ?? "";
            // Choices is stored as passed, not copied; null is kept, since it marks a flag.
            Choices = choices;
        }

        public int Bit { get; private set; }
        public int Width { get; private set; }
        public string Name { get; private set; }
        /// null for an on/off flag; otherwise the value labels, index by value.
        public string[] Choices { get; private set; }

        /// <summary>
        /// A one-bit field with Choices, as in MeteringMode, is not a flag; only a null Choices
        /// makes one.
        /// </summary>
        public bool IsFlag { get { return Choices == null; } }
        /// <summary>
        /// All ones across the field's width: width 1 gives 1, width 2 gives 3, width 16 gives
        /// 0xFFFF.
        /// </summary>
        public int Mask { get { return (1 << Width) - 1; } }

        /// "bits 7-6" for a two bit field, "bit 13" for a flag.
        public string BitText
        {
            // The high bit is Bit + Width - 1, so Digital PGA at bit 14, width 2 reads "bits
            // 15-14".
            get { return Width == 1 ? "bit " + Bit : string.Format(System.Globalization.CultureInfo.InvariantCulture, "bits {0}-{1}", Bit + Width - 1, Bit); }
        }

        public override string ToString() { return BitText + " " + Name; }
    }

    /// Pure decoding and encoding of the V-I configuration registers; no device code, so it tests offline.
    public static class TalsaraViConfig
    {
        /// The warning threshold levels, in page order.
        public const int FirstThresholdOffset = 6;
        /// <summary>
        /// Offsets FirstThresholdOffset up to FirstThresholdOffset + ThresholdCount - 1, that is 6
        /// to 11; ThresholdNames has one entry for each.
        /// </summary>
        public const int ThresholdCount = 6;

        /// Bits of FunctionEnable_1 that are never shown or written.
        public const ushort FunctionEnable1VolatileReserved = 1 << 8 | 1 << 12 | 1 << 13;

        /// Builds the register value from the field values.
        public static ushort Encode(TalsaraConfigField[] fields, int[] values)
        {
            if (fields == null) throw new ArgumentNullException("fields");
            if (values == null) throw new ArgumentNullException("values");
            // values[i] belongs to fields[i], so both arrays must be in the same order.
            if (values.Length != fields.Length) throw new ArgumentException("one value per field", "values");
            int register = 0;
            // Each value is masked to its width before shifting, so 5 in a two-bit field writes 1,
            // and bits no field covers come out 0. With PgaGain, Digital PGA 1 and I1 PGA 2 give
            // 0x4000 | 0x0002 = 0x4002.
            for (int i = 0; i < fields.Length; i++) register |= (values[i] & fields[i].Mask) << fields[i].Bit;
            return (ushort)register;
        }

        /// The values of the listed fields, in field order.
        public static int[] Decode(TalsaraConfigField[] fields, ushort register)
        {
            if (fields == null) throw new ArgumentNullException("fields");
            int[] values = new int[fields.Length];
            // Shift the field down to bit 0, then mask: 0x4002 with PgaGain gives 1 for Digital
            // PGA, 2 for I1 PGA and 0 for the rest.
            for (int i = 0; i < fields.Length; i++) values[i] = (register >> fields[i].Bit) & fields[i].Mask;
            return values;
        }

        /// Every bit the listed fields cover.
        public static ushort CoveredMask(TalsaraConfigField[] fields)
        {
            int mask = 0;
            // For FunctionEnable0, bits 10, 7, 6, 3 and 2 give 0x04CC.
            foreach (TalsaraConfigField field in fields) mask |= field.Mask << field.Bit;
            return (ushort)mask;
        }

        /// Bits currently set that no field covers; writing the register would switch them off.
        public static ushort UncoveredBits(TalsaraConfigField[] fields, ushort register)
        {
            // Example: FunctionEnable0 with register 0x0405 (bits 10, 2 and 0) leaves 0x0001,
            // because bit 0 has no field.
            return (ushort)(register & ~CoveredMask(fields));
        }

        /// <summary>
        /// Only bits 10, 7, 6, 3 and 2 are described; Encode with this table clears every other bit
        /// of the register.
        /// </summary>
        public static readonly TalsaraConfigField[] FunctionEnable0 = new TalsaraConfigField[]
        {
            new TalsaraConfigField(10, 1, "Interrupt when CS2Err", null),
            new TalsaraConfigField(7, 1, "Interrupt when URevWn", null),
            new TalsaraConfigField(6, 1, "Interrupt when IRevWn", null),
            new TalsaraConfigField(3, 1, "Voltage sag interrupt when SagWarn", null),
            new TalsaraConfigField(2, 1, "Interrupt when PhaseLoseWn", null),
        };

        public static readonly TalsaraConfigField[] FunctionEnable1 = new TalsaraConfigField[]
        {
            new TalsaraConfigField(15, 1, "Interrupt when INOv1", null),
            new TalsaraConfigField(14, 1, "Interrupt when INOv0", null),
            new TalsaraConfigField(11, 1, "Interrupt when THDUOv", null),
            new TalsaraConfigField(10, 1, "Interrupt when THDIOv", null),
            new TalsaraConfigField(9, 1, "Interrupt when DFTDone", null),
            new TalsaraConfigField(7, 1, "Reactive energy direction changed - all-phase sum", null),
            new TalsaraConfigField(6, 1, "Reactive energy direction changed - phase A", null),
            new TalsaraConfigField(5, 1, "Reactive energy direction changed - phase B", null),
            new TalsaraConfigField(4, 1, "Reactive energy direction changed - phase C", null),
            new TalsaraConfigField(3, 1, "Active energy direction changed - all-phase sum", null),
            new TalsaraConfigField(2, 1, "Active energy direction changed - phase A", null),
            new TalsaraConfigField(1, 1, "Active energy direction changed - phase B", null),
            new TalsaraConfigField(0, 1, "Active energy direction changed - phase C", null),
        };

        /// <summary>
        /// Each entry is a single bit whose Choices give the label for 0 and for 1; bits 15, 14 and
        /// 5 have no field, so Encode writes them as 0.
        /// </summary>
        public static readonly TalsaraConfigField[] MeteringMode = new TalsaraConfigField[]
        {
            new TalsaraConfigField(13, 1, "Phase mapping for I1 and I3 (I2 always maps to phase B)", new string[] { "I1 maps to phase A, I3 maps to phase C", "I1 maps to phase C, I3 maps to phase A" }),
            new TalsaraConfigField(12, 1, "Grid operating line frequency", new string[] { "50Hz", "60Hz" }),
            new TalsaraConfigField(11, 1, "HPF in the signal processing path", new string[] { "Enable", "Disable" }),
            new TalsaraConfigField(10, 1, "Integrator for di/dt current sensor", new string[] { "Disable", "Enable" }),
            new TalsaraConfigField(9, 1, "Energy register LSB configuration", new string[] { "0.1CF", "0.01CF" }),
            new TalsaraConfigField(8, 1, "Voltage/current phase sequence detection mode", new string[] { "3P4W", "3P3W (Ua is Uab, Uc is Ucb, Ub is not used)" }),
            new TalsaraConfigField(7, 1, "CF2 pin source", new string[] { "Apparent energy", "Reactive energy" }),
            new TalsaraConfigField(6, 1, "Apparent energy type in power factor calibration", new string[] { "All-phase apparent energy arithmetic sum", "All-phase apparent energy vector sum" }),
            new TalsaraConfigField(4, 1, "Total reactive energy and power calculation", new string[] { "Arithmetic sum", "Absolute sum" }),
            new TalsaraConfigField(3, 1, "Total active energy and power calculation", new string[] { "Arithmetic sum", "Absolute sum" }),
            new TalsaraConfigField(2, 1, "Phase A counted into the all-phase sum", new string[] { "Not counted", "Counted" }),
            new TalsaraConfigField(1, 1, "Phase B counted into the all-phase sum", new string[] { "Not counted", "Counted" }),
            new TalsaraConfigField(0, 1, "Phase C counted into the all-phase sum", new string[] { "Not counted", "Counted" }),
        };

        /// Two bits per input, from bit 14 down to bit 0.
        public static readonly TalsaraConfigField[] PgaGain = new TalsaraConfigField[]
        {
            new TalsaraConfigField(14, 2, "Digital PGA", new string[] { "1", "2", "4", "8" }),
            new TalsaraConfigField(12, 2, "V3 PGA", new string[] { "1", "2", "4" }),
            new TalsaraConfigField(10, 2, "V2 PGA", new string[] { "1", "2", "4" }),
            new TalsaraConfigField(8, 2, "V1 PGA", new string[] { "1", "2", "4" }),
            new TalsaraConfigField(6, 2, "IN PGA", new string[] { "1", "2", "4" }),
            new TalsaraConfigField(4, 2, "I3 PGA", new string[] { "1", "2", "4" }),
            new TalsaraConfigField(2, 2, "I2 PGA", new string[] { "1", "2", "4" }),
            new TalsaraConfigField(0, 2, "I1 PGA", new string[] { "1", "2", "4" }),
        };

        /// <summary>
        /// Six names, matching ThresholdCount; each name carries the unit of its register value.
        /// </summary>
        public static readonly string[] ThresholdNames =
        {
            "Voltage sag threshold (0.01 V)",
            "Voltage phase loss threshold (0.01 V)",
            "Neutral current (calculated) warning threshold (1 mA)",
            "Neutral current (sampled) warning threshold (1 mA)",
            "Voltage THD warning threshold (0.01 %)",
            "Current THD warning threshold (0.01 %)",
        };
    }
}
