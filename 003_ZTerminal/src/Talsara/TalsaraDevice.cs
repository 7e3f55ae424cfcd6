using System;
using ZTerminal.Modbus;

namespace ZTerminal.Talsara
{
    /// <summary>MODBUS layer for TALSARA cards. A poll belongs to one card, so
    /// the bus and the card are passed in together.</summary>
    public sealed class TalsaraDevice
    {
        /// <summary>Minimum gap between requests to a TALSARA card.</summary>
        public const int RequestGapMs = 25;

        /// <summary>
        /// Takes the bus and the unit id together because every request addresses one card. A null
        /// master is rejected before the gap is raised on it.
        /// </summary>
        public TalsaraDevice(ModbusMaster master, byte unitId)
        {
            if (master == null) throw new ArgumentNullException("master");
            Master = master;
            UnitId = unitId;
            UseTalsaraGap(master);
        }

        // Raises the master's gap to the TALSARA minimum and keeps a floor that is already higher.
        static void UseTalsaraGap(ModbusMaster master)
        {
            // Example: a master at 10 ms rises to 25, and one already at 50 stays at 50.
            master.MinRequestGapMs = Math.Max(master.MinRequestGapMs, RequestGapMs);
        }

        public ModbusMaster Master { get; private set; }
        public byte UnitId { get; private set; }

        // Operator text for a failed request: no answer, write lock and refusals get fixed wording, every other failure keeps its message.
        public static string ExplainFault(Exception ex)
        {
            if (ex == null) return "";
            // A missing reply is tested first and gets its own wording, apart from an actual
            // refusal.
            if (ex is ModbusNoReplyException) return "No answer - this model may not have it. Check the variant and the unit id.";
            ModbusException modbus = ex as ModbusException;
            // The write-lock test must come before the general ModbusException branch, or a locked
            // card would get the "Refused" text.
            if (modbus != null && modbus.IsWriteLocked) return "The device is write-locked.";
            if (ex is ModbusException) return "Refused - this model may not have it. Check the variant and the unit id.";
            return ex.Message;
        }

        /// <summary>Unit id of the device that answers on the given master.</summary>
        public static int Discover(ModbusMaster master)
        {
            // The gap is set here as well, because this read can be the first request on a fresh
            // master.
            UseTalsaraGap(master);
            // Reads the address register at unit 255; its low byte is the card's unit id.
            return master.ReadHoldingRegisters(ModbusRequest.Broadcast, TalsaraRegisters.ModbusAddress, 1)[0] & 0xFF;
        }

        /// <summary>Answering devices across a range of unit ids, reported through progress; the token stops the run.</summary>
        public static AddressSearchResult SearchAddresses(ModbusMaster master, int first, int last,
            Action<int, int> progress, System.Threading.CancellationToken stop)
        {
            UseTalsaraGap(master);
            // 0x0080 is the address register, the same one Discover reads.
            return ModbusAddressSearch.Run(master, TalsaraRegisters.ModbusAddress, first, last, progress, stop);
        }

        // -1 when the card does not answer the register or refuses it; any
        // other failure reaches the caller.
        /// <summary>Register map version, the high byte at 0x00CC, or -1 when that register is not answered.</summary>
        public int ReadMapVersion()
        {
            // 0x00CC is diagnostics word 12 (0x00C0 + 12). Example: 0x0400 gives version 4.
            try { return Master.ReadHoldingRegisters(UnitId, 0x00CC, 1)[0] >> 8; }
            catch (ModbusNoReplyException) { return -1; }
            catch (ModbusException) { return -1; }
        }

        /// <summary>The diagnostics block, or null on a card whose map is older than 4.</summary>
        public TalsaraDiagnostics ReadV3Diagnostics()
        {
            // Every version below 4, including the -1 for no answer, gives null.
            if (ReadMapVersion() < 4) return null;
            return new TalsaraDiagnostics(Master.ReadHoldingRegisters(UnitId, 0x00C0, RequestGapMs));
        }

        /// <summary>As above, but -1 without asking the card unless the settings say it runs v3 firmware.</summary>
        public int ReadMapVersion(TalsaraSettings settings)
        {
            // Returns without any bus traffic, so cards without the v3 flag are never asked.
            if (settings == null || !settings.IsV3Firmware) return -1;
            return ReadMapVersion();
        }

        /// <summary>As above, gated on the settings' v3 firmware flag.</summary>
        public TalsaraDiagnostics ReadV3Diagnostics(TalsaraSettings settings)
        {
            if (ReadMapVersion(settings) < 4) return null;
            return new TalsaraDiagnostics(Master.ReadHoldingRegisters(UnitId, 0x00C0, RequestGapMs));
        }

        /// <summary>V3 general settings and network block, or null on a card whose map is older than 4.</summary>
        public TalsaraV3Settings ReadV3Settings(TalsaraSettings settings)
        {
            if (ReadMapVersion(settings) < 4) return null;
            ushort[] units = Master.ReadHoldingRegisters(UnitId, 0x0084, 3);
            ushort[] network = Master.ReadHoldingRegisters(UnitId, 0x0089, 9);
            return new TalsaraV3Settings(units, network);
        }

        /// <summary>Safe values from 0x0048 on digital and analog output cards. Null for other variants and on a card whose register map predates the block.</summary>
        public ushort[] ReadSafeValues(TalsaraSettings settings, TalsaraVariant variant)
        {
            switch (variant)
            {
                case TalsaraVariant.DigitalOut:
                case TalsaraVariant.AnalogOut:
                    // The -1 from the gate counts as older than 4, so null is returned without
                    // reading 0x0048.
                    return ReadMapVersion(settings) < 4
                        ? null
                        : Master.ReadHoldingRegisters(UnitId, 0x0048, (ushort)TalsaraRegisters.ChannelCount(variant));
                default: return null;
            }
        }

        /// <summary>Analog input card block, or null without one.</summary>
        public TalsaraAnalogChecks ReadAnalogChecks(TalsaraSettings settings, TalsaraVariant variant)
        {
            if (variant != TalsaraVariant.AnalogIn) return null;
            if (ReadMapVersion(settings) < 4) return null;
            return new TalsaraAnalogChecks(Master.ReadHoldingRegisters(UnitId, 0x0050, 16));
        }

        /// <summary>Zeroes one of the eight counters. The rest keep their values.</summary>
        public void ClearCounter(int index)
        {
            // Counters sit at 0x40..0x47, so index 0..7 maps to one register each.
            if (index < 0 || index >= 8) throw new ArgumentOutOfRangeException("index");
            Master.WriteSingleRegister(UnitId, (ushort)(0x40 + index), 0);
        }

        /// <summary>Zeroes all eight.</summary>
        public void ClearAllCounters()
        {
            // A new ushort[8] is all zeros, so the eight counters are cleared in one request.
            Master.WriteMultipleRegisters(UnitId, 0x40, new ushort[8]);
        }


        /// <summary>Opens a group of writes that sends the write key when the card is locked.</summary>
        public TalsaraWriteGroup BeginWrites(TalsaraSettings settings)
        {
            return new TalsaraWriteGroup(this, settings);
        }

        private static void CheckP1(ushort register, int value)
        {
            // The first settings block is 0x80..0x84, and each value must fit in one byte, 0..255.
            if (register < 0x80 || register >= 0x85) throw new ArgumentOutOfRangeException("register");
            if (value < 0 || value > 255) throw new ArgumentOutOfRangeException("value");
        }

        // One register.
        /// <summary>Clears the V3 diagnostics counters by writing 0 to the block's first register.</summary>
        public void ClearV3Counters()
        {
            Master.WriteSingleRegister(UnitId, 0x00C0, 0);
        }

        public TalsaraSettings ReadSettings()
        {
            // Two separate reads: 5 words from 0x0080 and 8 words from 0x00A0.
            ushort[] part1 = Master.ReadHoldingRegisters(UnitId, 0x0080, 5);
            ushort[] part2 = Master.ReadHoldingRegisters(UnitId, 0x00A0, 8);
            return new TalsaraSettings(part1, part2);
        }

        public void WriteP1(ushort register, int value)
        {
            CheckP1(register, value);
            Master.WriteSingleRegister(UnitId, register, (ushort)value);
        }

        /// <summary>Staging a new address. The register takes effect after a restart of the device.</summary>
        public void WriteModbusAddress(int newAddress)
        {
            // 1..247 is the Modbus unicast address range. The write goes through WriteP1, which
            // also enforces 0..255.
            if (newAddress < 1 || newAddress > 247) throw new ArgumentOutOfRangeException("newAddress");
            WriteP1(TalsaraRegisters.ModbusAddress, newAddress);
        }


        /// <summary>Repower registers at 0x40..0x47; the count is fixed at eight.</summary>
        public ushort[] ReadRepowerRegisters() { return Master.ReadHoldingRegisters(UnitId, 0x0040, 8); }

        /// <summary>As above, with the variant's count instead of the fixed eight.</summary>
        public ushort[] ReadRepowerRegisters(TalsaraVariant variant)
        {
            // The register count comes from the variant, not the fixed eight.
            return Master.ReadHoldingRegisters(UnitId, 0x0040, (ushort)TalsaraRegisters.RepowerCountFor(variant));
        }

        public void WriteRepowerRegister(int index, ushort value)
        {
            if (index < 0 || index >= 8) throw new ArgumentOutOfRangeException("index");
            Master.WriteSingleRegister(UnitId, (ushort)(0x0040 + index), value);
        }

        /// <summary>Coils from address 1.</summary>
        public bool[] ReadDigitalOutputs(int count) { return Master.ReadCoils(UnitId, 1, (ushort)count); }
        /// <summary>Discrete inputs from address 1.</summary>
        public bool[] ReadDigitalInputs(int count) { return Master.ReadDiscreteInputs(UnitId, 1, (ushort)count); }

        /// <summary>Forces one coil; outputs are numbered from 1.</summary>
        public void WriteDigitalOutput(int output, bool on)
        {
            // Only the lower bound is checked here; there is no upper limit on the output number.
            if (output < 1) throw new ArgumentOutOfRangeException("output");
            Master.WriteSingleCoil(UnitId, (ushort)output, on);
        }

        public void WriteDigitalOutputs(bool[] outputs)
        {
            Master.WriteMultipleCoils(UnitId, 1, outputs);
        }

        /// <summary>Input registers from address 1.</summary>
        public ushort[] ReadAnalog(int count) { return Master.ReadInputRegisters(UnitId, 1, (ushort)count); }

        // Same output-number check as WriteDigitalOutput above.
        /// <summary>Writes one output register, 0..1000.</summary>
        public void WriteAnalogOutput(int output, int value)
        {
            if (output < 1) throw new ArgumentOutOfRangeException("output");
            if (value < 0 || value > 1000) throw new ArgumentOutOfRangeException("value", "0.." + 1000.ToString());
            Master.WriteSingleRegister(UnitId, (ushort)output, (ushort)value);
        }

        /// <summary>One block of the measurement section, two registers per value.</summary>
        public float[] ReadMeasurements(int first, int count)
        {
            // Each value takes two registers. Example: first 35 with count 36 reads 72 registers.
            return Floats(Master.ReadInputRegisters(UnitId, TalsaraRegisters.FloatAddress(0, first), (ushort)(count * 2)));
        }

        /// <summary>The whole measurement section, read as two blocks of 35 and 36 values.</summary>
        public float[] ReadAllMeasurements()
        {
            // 71 values need 142 registers, more than one Modbus register read may return (125).
            // The 35 + 36 split keeps each read at 70 and 72.
            float[] first = ReadMeasurements(0, 35);
            float[] second = ReadMeasurements(35, 36);
            float[] result = new float[71];
            Array.Copy(first, result, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            return result;
        }

        /// <summary>One harmonics block of 32 values for the given phase, current or voltage.</summary>
        public float[] ReadHarmonics(bool current, int phase)
        {
            // Section 1 holds currents and section 2 holds voltages.
            byte section = current ? (byte)1 : (byte)2;
            // 64 registers decode to 32 floats.
            return Floats(Master.ReadInputRegisters(UnitId, TalsaraRegisters.HarmonicsAddress(section, phase), 64));
        }

        /// <summary>Status and configuration block, 14 registers.</summary>
        public ushort[] ReadStatusConfig() { return Master.ReadInputRegisters(UnitId, TalsaraRegisters.Address(3, 0), 14); }

        /// <summary>The writable words only: offsets 4..13.</summary>
        public void WriteStatusConfig(int offset, ushort value)
        {
            // Offsets 0..3 of the 14-word block can be read but are rejected for writing.
            if (offset < 4 || offset >= 14) throw new ArgumentOutOfRangeException("offset", "writable offsets are 4..13");
            Master.WriteSingleRegister(UnitId, TalsaraRegisters.Address(3, offset), value);
        }

        /// <summary>Count registers of the calibration block, from blockOffset.</summary>
        public ushort[] ReadCalibration(int blockOffset, int count)
        {
            return Master.ReadInputRegisters(UnitId, TalsaraRegisters.Address(4, blockOffset), (ushort)count);
        }

        public void WriteCalibration(int offset, ushort value)
        {
            // The same offset rule as IsCalibrationOffset, checked before anything is sent.
            if (!IsCalibrationOffset(offset)) throw new ArgumentOutOfRangeException("offset", "calibration offsets are 0x00-0x0B, 0x20-0x2D, 0x40-0x47, 0x60-0x6F");
            Master.WriteSingleRegister(UnitId, TalsaraRegisters.Address(4, offset), value);
        }

        /// <summary>Offsets 0x00..0x0B, 0x20..0x2D, 0x40..0x47 and 0x60..0x6F of the calibration block.</summary>
        public static bool IsCalibrationOffset(int offset)
        {
            // Each range is a start and a count. Example: 0x20 with 14 covers 0x20..0x2D.
            return InRange(offset, 0x00, 12) || InRange(offset, 0x20, 14)
                || InRange(offset, 0x40, 8) || InRange(offset, 0x60, 16);
        }

        private static bool InRange(int offset, int first, int count)
        {
            // Half-open range. Example: first 0x00, count 12 accepts 0x0B and rejects 0x0C.
            return offset >= first && offset < first + count;
        }

        /// <summary>Raw RMS block, 14 registers.</summary>
        public ushort[] ReadRawRms() { return Master.ReadInputRegisters(UnitId, TalsaraRegisters.Address(5, 0), 14); }

        /// <summary>Values sent most significant register first.</summary>
        public static float[] Floats(ushort[] regs)
        {
            if (regs == null) throw new ArgumentNullException("regs");
            // An odd count would leave half a float, so it is rejected rather than truncated.
            if (regs.Length % 2 != 0) throw new ArgumentException("float block needs an even register count");
            float[] result = new float[regs.Length / 2];
            byte[] word = new byte[4];
            for (int i = 0; i < result.Length; i++)
            {
                // The first register is the high word. Example: 0x3F80, 0x0000 gives bits
                // 0x3F800000, which is 1.0f.
                uint bits = ((uint)regs[i * 2] << 16) | regs[i * 2 + 1];
                // BitConverter's bytes are LSB first.
                word[0] = (byte)bits; word[1] = (byte)(bits >> 8); word[2] = (byte)(bits >> 16); word[3] = (byte)(bits >> 24);
                result[i] = BitConverter.ToSingle(word, 0);
            }
            return result;
        }

        public static ushort[] Registers(float[] values)
        {
            ushort[] result = new ushort[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                // Inverse of Floats, high word first. Example: 1.0f gives 0x3F80 then 0x0000.
                uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(values[i]), 0);
                result[i * 2] = (ushort)(bits >> 16);
                result[i * 2 + 1] = (ushort)(bits & 0xFFFF);
            }
            return result;
        }

        /// <summary>Writes that send the write key when the card refuses them as locked,
        /// and close the write window again on Dispose unless KeepWindowOpen is set.</summary>
        public sealed class TalsaraWriteGroup : IDisposable
        {
            private readonly TalsaraDevice device;
            /// <summary>
            /// Set once the key has been written, so Dispose closes the window only when this group
            /// opened it.
            /// </summary>
            private bool keySent;

            internal TalsaraWriteGroup(TalsaraDevice device, TalsaraSettings settings)
            {
                this.device = device;
                if (settings != null && settings.IsV3Firmware)
                {
                    // 0x00D1 is diagnostics word 17 (0x00C0 + 17). A high byte of 0xFF means the
                    // lock is off.
                    int lockWord = device.Master.ReadHoldingRegisters(device.UnitId, 0x00D1, 1)[0];
                    LockWasOn = (lockWord >> 8) != 0xFF;
                    // The key is sent up front so the first write is not refused. Without v3
                    // settings, the key is sent only after a refusal.
                    if (LockWasOn) SendKey();
                }
            }

            public bool LockWasOn { get; private set; }
            public int Retries { get; private set; }
            public bool KeepWindowOpen { get; set; }

            public void WriteOtaCommand(int command)
            {
                if (command < 1 || command > 4) throw new ArgumentOutOfRangeException("command");
                Retrying(() => device.Master.WriteSingleRegister(device.UnitId, 0x00E0, (ushort)command));
            }

            public void WriteP1(ushort register, int value)
            {
                CheckP1(register, value);
                Retrying(() => device.Master.WriteSingleRegister(device.UnitId, register, (ushort)value));
                // Later writes in this group, and later calls on the device, address the new unit
                // id.
                if (register == TalsaraRegisters.ModbusAddress) device.UnitId = (byte)value;
            }

            public void WriteModbusAddress(int newAddress)
            {
                if (newAddress < 1 || newAddress > 247) throw new ArgumentOutOfRangeException("newAddress");
                WriteP1(TalsaraRegisters.ModbusAddress, newAddress);
            }

            public void WriteRepowerRegister(int index, ushort value)
            {
                if (index < 0 || index >= 8) throw new ArgumentOutOfRangeException("index");
                Retrying(() => device.Master.WriteSingleRegister(device.UnitId, (ushort)(0x0040 + index), value));
            }

            public void WriteV3Setting(ushort register, int value)
            {
                int max;
                // Only these registers are accepted, each with its own upper bound; 0x0091 takes
                // the full 0..65535.
                switch (register)
                {
                    case 0x0084:
                    case 0x0086: max = 2; break;
                    case 0x0085: max = 5; break;
                    case 0x0089: max = 1; break;
                    case 0x008E: max = 255; break;
                    case 0x008D: max = 3600; break;
                    case 0x008F: max = 255; break;
                    case 0x0090: max = 6; break;
                    case 0x0091: max = 65535; break;
                    default: throw new ArgumentOutOfRangeException("register");
                }
                if (value < 0 || value > max) throw new ArgumentOutOfRangeException("value");
                Retrying(() => device.Master.WriteSingleRegister(device.UnitId, register, (ushort)value));
            }

            public void WriteSafeValue(TalsaraVariant variant, int index, ushort value)
            {
                switch (variant)
                {
                    case TalsaraVariant.DigitalOut:
                    case TalsaraVariant.AnalogOut:
                        if (index < 0 || index >= TalsaraRegisters.ChannelCount(variant)) throw new ArgumentOutOfRangeException("index");
                        // 65535 is the "keep last" flag on both variants. Otherwise digital takes
                        // 0 or 1 and analog takes 0..1000.
                        bool valid = value == 65535 || (variant == TalsaraVariant.DigitalOut ? value <= 1 : value <= 1000);
                        if (!valid) throw new ArgumentOutOfRangeException("value");
                        Retrying(() => device.Master.WriteSingleRegister(device.UnitId, (ushort)(0x0048 + index), value));
                        return;
                }
                throw new ArgumentOutOfRangeException("variant");
            }

            public void WriteAnalogMode(int index, int mode)
            {
                if (index < 0 || index >= 8) throw new ArgumentOutOfRangeException("index");
                if (mode < 0 || mode > 1) throw new ArgumentOutOfRangeException("mode");
                // Modes sit at 0x0050 + index, and mode 1 is the one the screens treat as checked.
                Retrying(() => device.Master.WriteSingleRegister(device.UnitId, (ushort)(0x0050 + index), (ushort)mode));
            }

            private ushort Retrying(Func<ushort> write)
            {
                try
                {
                    return write();
                }
                catch (ModbusException ex)
                {
                    // Only a write-locked refusal leads to a retry; every other Modbus error
                    // reaches the caller unchanged.
                    if (!ex.IsWriteLocked) throw;
                    Retries++;
                    SendKey();
                    // Exactly one retry after sending the key. If this attempt fails too, the
                    // error propagates.
                    return write();
                }
            }

            private void SendKey()
            {
                // Writing the key to 0x008A opens the write window.
                device.Master.WriteSingleRegister(device.UnitId, 0x008A, 0x4C4B);
                keySent = true;
            }

            public void Dispose()
            {
                // Clearing keySent first makes a second Dispose do nothing.
                if (!keySent || KeepWindowOpen) return;
                keySent = false;
                try
                {
                    // Writing 0 closes the window. A Modbus failure here is swallowed so Dispose
                    // does not throw one.
                    device.Master.WriteSingleRegister(device.UnitId, 0x008A, 0);
                }
                catch (ModbusException)
                {
                }
            }
        }
    }
}
