using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Talsara
{
    /// Wording and rules of the TALSARA config dialogs, pure so they test without a device.
    public static class TalsaraViGuards
    {
        /// A phase sitting under this is treated as not driven.
        public const double VoltagePresentVolts = 10.0;
        public const double CurrentPresentAmps = 0.01;
        /// Shown next to the gain-scaled fields so nobody presses Apply on an unchanged value.
        public const string GainScaledNote =
            "Read-back depends on how the card booted (chip gain at start-up) - change the value to write.";
        /// The calibration rows that may be written.
        public const int FirstPersistentCalibration = 97;
        public const int LastPersistentCalibration = 110;
        public const string OffsetStatusWillWrite = "will be written";
        public const string OffsetStatusLoaded = "loaded - not written";

        /// Thresholds whose read-back value carries already-applied gains.
        public static bool IsGainScaledThreshold(int offset)
        {
            // These are the sag and phase loss thresholds (ThresholdNames entries 0 and 1).
            return offset == 6 || offset == 7;
        }

        /// A gain-scaled row may be written only when the wanted value differs from the read-back value.
        public static bool RowWriteAllowed(int offset, int readBack, string wanted)
        {
            // A negative readBack means nothing was read, and the write is allowed. Text that is
            // not a plain integer also passes this check.
            if (!IsGainScaledThreshold(offset) || readBack < 0) return true;
            int value;
            if (!int.TryParse((wanted ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return true;
            // Example: with a read-back of 1500, "1500" is refused and "1501" is allowed.
            return value != readBack;
        }

        public static bool IsCalibrationRowWritable(int offset)
        {
            // Both ends are inclusive, which makes 14 rows.
            return offset >= FirstPersistentCalibration && offset <= LastPersistentCalibration;
        }

        /// What replaces Apply on the other calibration rows.
        public static string CalibrationRowNote(int offset)
        {
            if (IsCalibrationRowWritable(offset)) return "";
            // 96 and 111 are the rows just outside the writable range.
            if (offset == 96 || offset == 111) return "Not writable here: a wrong lock or checksum value stops metering until the next restart.";
            return "Not writable here: the device does not keep this block after a restart, and one write may reset the rest of it.";
        }

        /// Harmonics and THD of a phase with no signal are meaningless.
        public static string HarmonicsNote(bool current, int phase, double urms, double irms)
        {
            if (phase < 0 || phase > 2) throw new ArgumentOutOfRangeException("phase");
            char letter = "ABC"[phase];
            if (current)
            {
                // The test is strict, so a reading of exactly 0.01 A counts as no current. The
                // absolute value makes negative readings count by their size.
                if (Math.Abs(irms) > CurrentPresentAmps) return "";
                return string.Format(CultureInfo.InvariantCulture, "No current on phase {0} (Irms{0} {1:0.###} A): current harmonics and THD are meaningless without current.", letter, irms);
            }
            if (Math.Abs(urms) > VoltagePresentVolts) return "";
            return string.Format(CultureInfo.InvariantCulture, "No voltage on phase {0} (Urms{0} {1:0.#} V): voltage harmonics and THD are meaningless without voltage.", letter, urms);
        }

        /// Offsets are calibrated with no load; returns the reason when the line is loaded, otherwise empty.
        /// `rawRms` is one decoded raw RMS reading: voltages x100 V, currents x1000 A.
        public static string OffsetLoadNote(ushort[] rawRms)
        {
            if (rawRms == null) throw new ArgumentNullException("rawRms");
            for (int phase = 0; phase < 3; phase++)
            {
                // Raw layout: indexes 1..3 hold Urms A..C in 0.01 V and indexes 5..7 hold Irms
                // A..C in mA. For example, 23000 is 230.00 V.
                int index = 1 + phase;
                // A short array ends the scan quietly rather than throwing, unlike PhaseUnloaded,
                // which needs at least eight entries.
                if (index >= rawRms.Length) break;
                double volts = rawRms[index] / 100.0;
                if (volts > VoltagePresentVolts)
                {
                    return string.Format(CultureInfo.InvariantCulture,
                        "The line is loaded (Urms{0} {1:0.00} V): offsets are calibrated with no load - Write offsets is disabled.", "ABC"[phase], volts);
                }
            }
            for (int phase = 0; phase < 3; phase++)
            {
                int index = 5 + phase;
                if (index >= rawRms.Length) break;
                // Example: 15 gives 0.015 A, which is above 0.01 A, so the line counts as loaded.
                double amps = rawRms[index] / 1000.0;
                if (amps > CurrentPresentAmps)
                {
                    return string.Format(CultureInfo.InvariantCulture,
                        "The line is loaded (Irms{0} {1:0.000} A): offsets are calibrated with no load - Write offsets is disabled.", "ABC"[phase], amps);
                }
            }
            return "";
        }

        /// True when phase `phase` (0..2) carries no measurable voltage and no measurable current.
        public static bool PhaseUnloaded(ushort[] rawRms, int phase)
        {
            if (rawRms == null) throw new ArgumentNullException("rawRms");
            if (phase < 0 || phase > 2) throw new ArgumentOutOfRangeException("phase");
            return rawRms[1 + phase] / 100.0 <= VoltagePresentVolts
                && rawRms[5 + phase] / 1000.0 <= CurrentPresentAmps;
        }

        /// Allowed flags for the seven offset rows, in page order: Val12, 13, 14, 20, 21, 22, IoffsetN. Every reading must see a row's phase unloaded.
        public static bool[] OffsetRowsAllowed(IList<ushort[]> readings)
        {
            if (readings == null) throw new ArgumentNullException("readings");
            if (readings.Count == 0) throw new ArgumentException("at least one raw RMS reading", "readings");
            // Every row starts allowed and is ANDed over all readings, so a single loaded reading
            // blocks that row.
            bool[] allowed = { true, true, true, true, true, true, true };
            foreach (ushort[] raw in readings)
            {
                for (int phase = 0; phase < 3; phase++)
                {
                    bool unloaded = PhaseUnloaded(raw, phase);
                    allowed[phase] &= unloaded;
                    // Rows phase and 3 + phase (Val12..14 and Val20..22) depend on the same phase.
                    allowed[3 + phase] &= unloaded;
                    // IoffsetN needs all three currents at zero whatever the voltages are.
                    allowed[6] &= (raw[5 + phase] / 1000.0 <= CurrentPresentAmps);
                }
            }
            return allowed;
        }

        /// The Write offsets button has candidates to write.
        public static bool OffsetWriteOpen(bool[] allowed)
        {
            if (allowed == null || allowed.Length < 7) throw new ArgumentException("seven row permissions", "allowed");
            // Rows 3..5 mirror rows 0..2, so the first three flags are enough.
            return allowed[0] || allowed[1] || allowed[2];
        }

        /// The per phase explanation under the offset editor.
        public static string OffsetPhaseNote(bool[] allowed)
        {
            if (allowed == null || allowed.Length < 7) throw new ArgumentException("seven row permissions", "allowed");
            string loaded = "";
            int count = 0;
            for (int phase = 0; phase < 3; phase++)
            {
                if (allowed[phase]) continue;
                // Example: phases A and C loaded give "A, C".
                loaded += (count == 0 ? "" : ", ") + "ABC"[phase];
                count++;
            }
            // With no phase loaded there is nothing to explain. With all three loaded nothing can
            // be written, and the per phase wording does not apply.
            if (count == 0 || count == 3) return "";
            return "Phase " + loaded + " loaded: " + (count == 1 ? "its" : "their") + " offsets are not written"
                + (allowed[6] ? "" : ", nor IoffsetN (a phase carries current)")
                + ". Calibrate one phase at a time with that phase's voltage and current at zero; the other phases may stay on.";
        }

        /// Empty when every set bit is shown.
        public static string ConfigUncoveredNote(ushort functionEnable0, ushort functionEnable1)
        {
            int uncovered0 = TalsaraViConfig.UncoveredBits(TalsaraViConfig.FunctionEnable0, functionEnable0);
            // The reserved bits are removed first, so a set reserved bit never raises the note.
            int uncovered1 = TalsaraViConfig.UncoveredBits(TalsaraViConfig.FunctionEnable1, functionEnable1) & ~TalsaraViConfig.FunctionEnable1VolatileReserved;
            if (uncovered0 == 0 && uncovered1 == 0) return "";
            return "Note: the device has more options on than these fields show; writing the register turns them off.";
        }
    }
}
