using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Oblero
{
    /// <summary>
    /// The P1 setting block, as read (registers 128..137) or as it should be written (a map).
    /// A card answers six registers (OBLERO v2.x) or nine to ten: the registers a card does not
    /// have are absent, not blank.
    /// </summary>
    public sealed class ObleroP1Settings
    {
        readonly ushort[] raw; // indexed by register - 128

        public ObleroP1Settings(ushort[] registers)
        {
            if (registers == null) throw new ArgumentNullException("registers");
            // Accepted lengths are 6, 9 and 10. Seven, eight and anything over ten are rejected,
            // matching ObleroCaps.P1Registers.
            if (registers.Length != 6 &&
                (registers.Length < 9 ||
                 registers.Length > 10))
                throw new ArgumentException("P1 block is 6 (OBLERO v2.x) or 9..10 registers, got "
                                            + registers.Length, "registers");
            // raw is always ten long, and registers past Count stay 0. The named getters therefore
            // read 0 for a register the card did not answer, so check HasRegister first.
            raw = new ushort[ObleroRegisters.P1Count];
            Array.Copy(registers, raw, registers.Length);
            Count = registers.Length;
            // Only a full ten-register read carries register 137.
            HasLockRegister = registers.Length == ObleroRegisters.P1Count;
        }

        /// <summary>Registers read: 6, 9 or 10 (see ObleroCaps.P1Registers).</summary>
        public int Count { get; private set; }
        /// <summary>True when register 137 (write lock enabled) was read.</summary>
        public bool HasLockRegister { get; private set; }

        public bool HasRegister(ushort register)
        {
            // Example: a six-register block holds 128..133, so 134 returns false.
            return register >= ObleroRegisters.P1Start && register < ObleroRegisters.P1Start + Count;
        }

        public int this[ushort register]
        {
            // Index checks only the 128..137 span, not Count. An unread register inside that span
            // returns 0 rather than throwing.
            get { return raw[Index(register)]; }
        }

        public int ModbusAddress { get { return raw[0]; } }
        public int ReadPeriodSeconds { get { return raw[1]; } }
        public int TableId { get { return raw[2]; } }
        public int BccMode { get { return raw[3]; } }
        public int InitStringSends { get { return raw[4]; } }
        public int MeterCount { get { return raw[5]; } }
        public int ModemFraming { get { return raw[6]; } }
        public int BroadcastMode { get { return raw[7]; } }
        public int Fc04WordOrder { get { return raw[8]; } }
        /// <summary>1 = MCU writes locked; everything else reads as off.</summary>
        public bool WriteLockEnabled { get { return raw[9] == 1; } }

        /// <summary>0xFF is the firmware's "never programmed" value.</summary>
        public bool IsUnprogrammed(ushort register)
        {
            // As with the indexer, an unread register reads 0 here, so it never counts as
            // unprogrammed.
            return raw[Index(register)] == 0xFF;
        }

        /// <summary>
        /// Checks one value against the firmware ranges. The messages name the range, so the
        /// settings screen does not need its own table. Meter count is checked against the
        /// table (rows × meters may not exceed 256: the device answers EXC 03).
        /// </summary>
        public static string Validate(ushort register, int value, int tableRows)
        {
            switch (register)
            {
                case ObleroRegisters.ModbusAddress: return Range(value, 1, 247);
                case ObleroRegisters.ReadPeriod: return Range(value, 5, 254);
                case ObleroRegisters.TableId: return Range(value, 48, 64);
                case ObleroRegisters.BccMode: return Range(value, 0, 2);
                case ObleroRegisters.InitStringSends: return Range(value, 0, 4);
                case ObleroRegisters.MeterCount:
                    string meters = Range(value, 1, ObleroRegisters.MaxMeters);
                    if (meters != null) return meters;
                    // A tableRows of 0 or less means the table size is unknown, and only the 1..10
                    // range is checked. Example: 30 rows × 9 meters = 270 is refused, and 25 × 10
                    // = 250 passes.
                    if (tableRows > 0 && tableRows * value > ObleroRegisters.MaxTableCells)
                        return "table rows × meters = " + tableRows + " × " + value + " = "
                            + (tableRows * value) + " exceeds " + ObleroRegisters.MaxTableCells
                            + " (device answers exception 03)";
                    return null;
                case ObleroRegisters.ModemFraming: return Range(value, 0, 2);
                case ObleroRegisters.BroadcastMode: return Range(value, 0, 2);
                case ObleroRegisters.Fc04WordOrder: return Range(value, 0, 1);
                case ObleroRegisters.WriteLockEnabled: return Range(value, 0, 1);
                default:
                    // The write key at 138 and every register outside 128..137 land here.
                    return "0x" + register.ToString("X2", CultureInfo.InvariantCulture) + " is not a P1 register";
            }
        }

        /// <summary>
        /// The registers where this block differs from the wanted map, each with its wanted
        /// value. Registers the block did not read are left out.
        /// </summary>
        public IList<KeyValuePair<ushort, int>> DiffTo(IDictionary<ushort, int> wanted)
        {
            var result = new List<KeyValuePair<ushort, int>>();
            // Walks all ten P1 registers in address order, so the result comes back sorted by
            // register.
            for (ushort register = ObleroRegisters.P1Start; register < ObleroRegisters.P1Start + ObleroRegisters.P1Count; register++)
            {
                int target;
                int value;
                // A register missing from wanted is left alone, whatever the device holds.
                if (!wanted.TryGetValue(register, out target)) continue;
                if (!HasRegister(register)) continue;
                value = raw[Index(register)];
                // The device reads "never programmed" (0xFF); the screen sends 0 then.
                if (value == 0xFF) value = 0;
                // Example: the device reads 0xFF for BCC mode and the map wants 0, so no write is
                // listed.
                if (value != target) result.Add(new KeyValuePair<ushort, int>(register, target));
            }
            return result;
        }

        /// <summary>Address (128) last: changing it moves the device away mid-sequence.</summary>
        public static IList<KeyValuePair<ushort, int>> AddressLast(IEnumerable<KeyValuePair<ushort, int>> writes)
        {
            // Stable partition: the other writes keep their order, and any address writes follow
            // them in their own order.
            var rest = new List<KeyValuePair<ushort, int>>();
            var address = new List<KeyValuePair<ushort, int>>();
            foreach (var write in writes)
                (write.Key == ObleroRegisters.ModbusAddress ? address : rest).Add(write);
            rest.AddRange(address);
            return rest;
        }

        /// <summary>The framing a banner reports, following the firmware's default.</summary>
        public static string FramingText(int value)
        {
            // 0xFF is shown as framing 0, the firmware default.
            return SerialFormat.FromObleroFraming(value == 0xFF ? 0 : value).ToString();
        }

        public static string BccModeText(int value)
        {
            switch (value)
            {
                case 0: return "verified + fallback";
                case 1: return "line mode + filter";
                case 2: return "strict";
                default: return "mode " + value;
            }
        }

        public static string BroadcastModeText(int value)
        {
            switch (value)
            {
                case 0: return "discovery";
                case 1: return "answers reads";
                case 2: return "silent";
                default: return "mode " + value;
            }
        }

        static string Range(int value, int min, int max)
        {
            // Both bounds are inclusive: 5 passes for 5..254, while 4 gives "must be 5..254, got
            // 4".
            return value >= min && value <= max
                ? null
                : "must be " + min.ToString(CultureInfo.InvariantCulture) + ".."
                  + max.ToString(CultureInfo.InvariantCulture) + ", got "
                  + value.ToString(CultureInfo.InvariantCulture);
        }

        static int Index(ushort register)
        {
            // Rejects registers outside 128..137. How many registers the block actually read is
            // not consulted here.
            if (register < ObleroRegisters.P1Start || register >= ObleroRegisters.P1Start + ObleroRegisters.P1Count)
                throw new ArgumentOutOfRangeException("register");
            return register - ObleroRegisters.P1Start;
        }
    }

    /// <summary>What one settings write cost.</summary>
    public sealed class ObleroP1WriteResult
    {
        /// <summary>Registers written and verified.</summary>
        public int Written { get; set; }
        /// <summary>How many retries the whole procedure needed.</summary>
        public int Retries { get; set; }
        /// <summary>True when the lock was on before the procedure.</summary>
        public bool LockWasOn { get; set; }
    }
}
