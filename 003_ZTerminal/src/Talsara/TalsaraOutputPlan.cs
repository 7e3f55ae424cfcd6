using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// Builds the output register changes for the TALSARA IO type: which outputs, what value,
    /// and the writes in the order they are sent.
    /// </summary>
    public static class TalsaraOutputPlan
    {
        /// <summary>Display names for the general write registers, shown in the Changes column.</summary>
        public const string WatchdogName = "Watchdog seconds";
        public const string StartName = "Start outputs from the power-up values";
        public const string RestoreName = "Restore outputs after the daily restart";

        /// <summary>Note shown beside the start switch when it was set on the operator's behalf.</summary>
        public const string TickedForYou = "ticked for you";

        /// <summary>A wanted value that leaves the register as it is.</summary>
        private const int Unchanged = -1;

        /// <summary>A wanted value that was entered wrongly.</summary>
        private const int Invalid = -2;

        /// <summary>Display name for the power-up value of output <paramref name="number"/> (1-based).</summary>
        public static string PowerUpName(int number)
        {
            return "Power-up value " + number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Display name for the safe value of output <paramref name="number"/> (1-based).</summary>
        public static string SafeName(int number)
        {
            return "Safe value " + number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tells the first problem with the values in <paramref name="wanted"/>, and <c>null</c> when
        /// there is none and the plan can be made.
        /// </summary>
        public static string Validate(TalsaraVariant variant, TalsaraOutputState wanted)
        {
            // With no wanted values there is nothing to check, so this counts as no problem. Build
            // also returns an empty plan for null.
            if (wanted == null)
            {
                return null;
            }
            // Only Invalid (-2) is an error here. Unchanged (-1) passes, because it means the
            // register is left alone.
            if (wanted.Watchdog == Invalid)
            {
                return "Enter 0 (off) or 1-3600 seconds.";
            }
            if (wanted.Safe != null)
            {
                // Only the first bad entry is reported. Safe values are checked before power-up
                // values, so the operator fixes them in that order.
                for (int i = 0; i < wanted.Safe.Length; i++)
                {
                    if (wanted.Safe[i] == Invalid)
                    {
                        return TalsaraIoScreen.OutputName(i + 1) + " safe value: enter 0-1000 or choose Keep last.";
                    }
                }
            }
            if (wanted.PowerUp != null)
            {
                for (int i = 0; i < wanted.PowerUp.Length; i++)
                {
                    if (wanted.PowerUp[i] == Invalid)
                    {
                        // The wording follows the variant: the analog output takes a number, the
                        // others take a switch.
                        return TalsaraIoScreen.OutputName(i + 1)
                            + (variant == TalsaraVariant.AnalogOut
                                ? " power-up value: enter 0-1000."
                                : " power-up value: choose Off or On.");
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The writes for the values in <paramref name="wanted"/>, in order. A value is written only
        /// when it is set and differs from the one read.
        /// </summary>
        public static IList<TalsaraOutputStep> Build(TalsaraOutputState read, TalsaraOutputState wanted)
        {
            // The result is never null. It is empty when either state is missing.
            List<TalsaraOutputStep> steps = new List<TalsaraOutputStep>();
            if (read == null || wanted == null)
            {
                return steps;
            }
            // This sequence is the send order: power-up values, start switch, restore switch, safe
            // values, then the watchdog. Changes lists rows in a different order (watchdog first),
            // so the display order is not the write order.
            AddArray(steps, TalsaraOutputStepKind.PowerUp, read.PowerUp, wanted.PowerUp);
            AddOne(steps, TalsaraOutputStepKind.StartFromPowerUp, read.StartFromPowerUp, wanted.StartFromPowerUp);
            AddOne(steps, TalsaraOutputStepKind.RestoreAfterRestart, read.RestoreAfterRestart, wanted.RestoreAfterRestart);
            AddArray(steps, TalsaraOutputStepKind.SafeValue, read.Safe, wanted.Safe);
            AddOne(steps, TalsaraOutputStepKind.Watchdog, read.Watchdog, wanted.Watchdog);
            return steps;
        }

        /// <summary>
        /// One row per touched value, for the Changes column: the name, the value the unit
        /// reported and the value to write. A switch reads Off and On.
        /// </summary>
        public static IList<PendingChange> Changes(TalsaraVariant variant, TalsaraOutputState read, TalsaraOutputState wanted, bool startTickedForYou)
        {
            List<PendingChange> rows = new List<PendingChange>();
            if (read == null || wanted == null)
            {
                return rows;
            }
            // An invalid entry still gets a row showing "invalid" so the operator can see it.
            // Build drops it because it is negative.
            if (wanted.Watchdog != Unchanged)
            {
                PendingChanges.Add(rows, WatchdogName, Number(read.Watchdog), wanted.Watchdog == Invalid ? "invalid" : Number(wanted.Watchdog));
            }
            if (read.Safe != null && wanted.Safe != null)
            {
                // Only indexes present in both arrays get rows. Extra wanted entries are ignored.
                for (int i = 0; i < read.Safe.Length && i < wanted.Safe.Length; i++)
                {
                    if (wanted.Safe[i] != Unchanged)
                    {
                        PendingChanges.Add(rows, SafeName(i + 1), SafeText(variant, read.Safe[i]), wanted.Safe[i] == Invalid ? "invalid" : SafeText(variant, wanted.Safe[i]));
                    }
                }
            }
            if (wanted.StartFromPowerUp != Unchanged)
            {
                PendingChanges.Add(rows, StartName, Flag(read.StartFromPowerUp), Flag(wanted.StartFromPowerUp), startTickedForYou ? TickedForYou : "");
            }
            if (read.PowerUp != null && wanted.PowerUp != null)
            {
                for (int i = 0; i < read.PowerUp.Length && i < wanted.PowerUp.Length; i++)
                {
                    if (wanted.PowerUp[i] != Unchanged)
                    {
                        PendingChanges.Add(rows, PowerUpName(i + 1), PowerUpText(variant, read.PowerUp[i]), wanted.PowerUp[i] == Invalid ? "invalid" : PowerUpText(variant, wanted.PowerUp[i]));
                    }
                }
            }
            if (wanted.RestoreAfterRestart != Unchanged)
            {
                PendingChanges.Add(rows, RestoreName, Flag(read.RestoreAfterRestart), Flag(wanted.RestoreAfterRestart));
            }
            return rows;
        }

        /// <summary>Writes a single value when it is set and changes.</summary>
        private static void AddOne(List<TalsaraOutputStep> steps, TalsaraOutputStepKind kind, int read, int wanted)
        {
            // The test wanted >= 0 skips both Unchanged (-1) and Invalid (-2), so a bad entry
            // never becomes a write even when Validate was not called first.
            if (wanted >= 0 && wanted != read)
            {
                // Single registers have no channel, so the index is always 0.
                steps.Add(new TalsaraOutputStep(kind, 0, wanted));
            }
        }

        /// <summary>Writes the channels whose set value differs from the device.</summary>
        private static void AddArray(List<TalsaraOutputStep> steps, TalsaraOutputStepKind kind, int[] read, int[] wanted)
        {
            if (read == null || wanted == null)
            {
                return;
            }
            // The shorter array bounds the loop. i is the 0-based channel index, while the display
            // names use i + 1.
            for (int i = 0; i < read.Length && i < wanted.Length; i++)
            {
                if (wanted[i] >= 0 && wanted[i] != read[i])
                {
                    steps.Add(new TalsaraOutputStep(kind, i, wanted[i]));
                }
            }
        }

        /// <summary>A number: blank when it is negative.</summary>
        private static string Number(int v)
        {
            // A negative read, such as the -1 marker, shows as blank.
            return v >= 0 ? v.ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>An on/off switch, Off and On instead of 0 and 1.</summary>
        private static string Flag(int v)
        {
            // Any other value shows as its number: 2 gives "2", and a negative value gives blank.
            if (v == 1)
            {
                return "On";
            }
            if (v == 0)
            {
                return "Off";
            }
            return Number(v);
        }

        /// <summary>A safe value in the unit shown for the variant.</summary>
        private static string SafeText(TalsaraVariant variant, int v)
        {
            // The range check comes before the cast because (ushort)-1 is 65535, which is
            // SafeKeepLast, and would wrongly read as Keep last.
            return v >= 0 && v <= 0xFFFF ? TalsaraIoScreen.SafeValueText(variant, (ushort)v) : Number(v);
        }

        /// <summary>A power-up value in the unit shown for the variant.</summary>
        private static string PowerUpText(TalsaraVariant variant, int v)
        {
            return v >= 0 && v <= 0xFFFF ? TalsaraIoScreen.PowerUpText(variant, (ushort)v) : Number(v);
        }
    }
}
