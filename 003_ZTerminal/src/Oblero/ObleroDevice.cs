using System;
using System.Collections.Generic;
using System.Threading;
using ZTerminal.Modbus;

namespace ZTerminal.Oblero
{
    /// <summary>
    /// The card: the one Modbus master every OBLERO tool shares. Only this layer
    /// touches the bus, so its numbers can be checked against the register map.
    /// One WriteGroup takes the lock once, sends the key 19531 on entry and 0
    /// on exit.
    /// </summary>
    public sealed class ObleroDevice
    {
        /// <summary>Read attempts before a silent card is given up on, in
        /// StopTrace and in the diagnostics probe of ReadIdentity.</summary>
        public const int TraceStopReadTries = 3;

        /// <summary>The message an address row shows for a card with no
        /// ADDRESS_TEXT block: the number is all it has.</summary>
        public const string NumericOnly = "This device takes numeric addresses only.";

        public ObleroDevice(ModbusMaster master, byte unitId)
        {
            if (master == null)
                throw new ArgumentNullException("master");
            Master = master;
            UnitId = unitId;
            // This is set on the master object itself, not per device, so it stays set for every
            // other user of that master.
            master.RetryFirstSilence = true;
        }

        public ModbusMaster Master { get; private set; }
        /// <summary>Changes when a settings group writes 0x0080: from that moment
        /// the card answers to the new number.</summary>
        public byte UnitId { get; private set; }

        /// <summary>The unit id register (128) as read at address 255.
        /// Read-only. Throws if nothing answers.</summary>
        public static int Discover(ModbusMaster master)
        {
            // It is set here too because Discover runs without a device, straight on the master.
            master.RetryFirstSilence = true;
            return master.ReadHoldingRegisters(ModbusRequest.ObleroBroadcast, ObleroRegisters.ModbusAddress, 1)[0];
        }

        /// <summary>
        /// Every Modbus address from first to last that answers an FC03 of
        /// register 128. Read-only throughout; a silent address only ever
        /// gets timeouts. Blocking.
        /// </summary>
        public static AddressSearchResult SearchAddresses(ModbusMaster master, int first, int last,
            Action<int, int> progress, CancellationToken stop)
        {
            master.RetryFirstSilence = true;
            return ModbusAddressSearch.Run(master, ObleroRegisters.ModbusAddress, first, last, progress, stop);
        }

        /// <summary>
        /// Remembers, per link and unit id, the cards whose diagnostics read
        /// stayed silent, so later identity reads skip that probe. Null: the
        /// probe is always sent.
        /// </summary>
        public ObleroGenerationCache GenerationCache { get; set; }

        /// <summary>Which bus the master drives; the key GenerationCache
        /// files its cards under.</summary>
        public object LinkKey { get; set; }

        /// <summary>
        /// Both firmware ids with one read of four registers from 166. An
        /// exception reply to that read falls back to two two-register reads.
        /// </summary>
        public ObleroIdentity ReadIdentity()
        {
            ushort[] r;
            try
            {
                // The four words run from 166 to 169: the first stamp is at 166..167 and the
                // second at 168..169.
                r = Master.ReadHoldingRegisters(UnitId, 166, 4);
            }
            catch (ModbusException)
            {
                // Both fallback reads fill the same four-word layout, so the stamp code below does
                // not depend on which path ran.
                ushort[] bl = Master.ReadHoldingRegisters(UnitId, 166, 2);
                ushort[] fw = Master.ReadHoldingRegisters(UnitId, 168, 2);
                r = new ushort[] { bl[0], bl[1], fw[0], fw[1] };
            }
            ObleroDiagnostics d = null;
            // A card whose diagnostics read stays silent is v2; it is
            // remembered so that later reads skip the probe.
            bool knownV2 = GenerationCache != null
                           && GenerationCache.IsKnownV2(LinkKey, UnitId);
            // With no cache, or with the card not filed as v2 yet, the probe costs up to
            // TraceStopReadTries silent reads.
            if (!knownV2)
            {
                d = ReadDiagnosticsOrNullIfV2();
                // Only a probe that stayed silent on every attempt files the card as v2. A probe
                // that fails in any other way throws out of ReadIdentity first.
                if (d == null && GenerationCache != null)
                    GenerationCache.RememberV2(LinkKey, UnitId);
            }
            return new ObleroIdentity(
                ObleroFirmwareStamp.FromRegisters(r[0], r[1]),
                ObleroFirmwareStamp.FromRegisters(r[2], r[3]),
                d);
        }

        // No reply on every attempt means the card has no diagnostics block:
        // null.
        private ObleroDiagnostics ReadDiagnosticsOrNullIfV2()
        {
            // The loop has no exit condition of its own. It ends on a block read, on the last
            // silent attempt, or on any other exception.
            for (int attempt = 1; ; attempt++)
            {
                try { return ReadDiagnostics(); }
                catch (ModbusNoReplyException)
                {
                    // Only silence is retried. An exception reply or a bad frame propagates on the
                    // first attempt.
                    if (attempt >= TraceStopReadTries) return null;
                }
            }
        }

        public ObleroDiagnostics ReadDiagnostics()
        {
            // The 31 words cover 192..222. The hardware type at 223 is left out, so
            // HasHardwareType is false on this block.
            return new ObleroDiagnostics(Master.ReadHoldingRegisters(UnitId, 192, 31));
        }

        /// <summary>The hardware type at register 223 exists only from caps
        /// 0x09 on; below that the card reports type 8.</summary>
        public int ReadHardwareType(int caps)
        {
            // Below caps 0x09 there is no bus read at all, and 8 comes back.
            return caps < 0x09 ? 8 : Master.ReadHoldingRegisters(UnitId, 223, 1)[0];
        }

        /// <summary>
        /// When the caps promise a hardware type, one FC03 of 192..223. If the
        /// card refuses that read, or the caps promise none, the 31-word block
        /// completed by CompleteDiagnostics.
        /// </summary>
        public ObleroDiagnostics ReadDiagnostics(int knownCaps)
        {
            if (ObleroCaps.HasHardwareType(knownCaps))
                try
                {
                    // The 32 words, 192..223, arrive in one round trip, and the block reports
                    // HasHardwareType.
                    return new ObleroDiagnostics(Master.ReadHoldingRegisters(UnitId, 192, 32));
                }
                catch (ModbusException)
                {
                    // Refused: fall through to the 31-word read.
                }
            // This fallback is two reads, the 31-word block and then register 223 if the caps
            // promise it.
            return CompleteDiagnostics(ReadDiagnostics());
        }

        /// <summary>
        /// A 31-word block whose caps promise a hardware type comes back
        /// completed with the type read on its own; anything else as given.
        /// </summary>
        public ObleroDiagnostics CompleteDiagnostics(ObleroDiagnostics diagnostics)
        {
            if (diagnostics == null)
                throw new ArgumentNullException("diagnostics");
            // A block that already has the type, or whose caps promise none, is returned as the
            // same instance.
            if (diagnostics.HasHardwareType || !ObleroCaps.HasHardwareType(diagnostics.Caps))
                return diagnostics;
            // This builds a new block. The one passed in keeps its 31 words, because the
            // constructor copies its array.
            var registers = new ushort[32];
            for (int i = 0; i < 31; i++) registers[i] = diagnostics[i];
            registers[31] = (ushort)ReadHardwareType(diagnostics.Caps);
            return new ObleroDiagnostics(registers);
        }

        /// <summary>The meter protocol from register 0x009F, on a card whose
        /// caps have it. Null on older cards.</summary>
        public int? ReadMeterProtocol(int caps)
        {
            // No bus read is made when the caps lack the meter protocol.
            if (!ObleroCaps.HasMeterProtocol(caps))
                return null;
            return Master.ReadHoldingRegisters(UnitId, 159, 1)[0];
        }

        public ObleroRowMask ReadRowMask(int meter)
        {
            return new ObleroRowMask(Master.ReadHoldingRegisters(
                UnitId, ObleroRegisters.Address(153, meter), 4));
        }

        public ObleroHealth ReadHealth(int meter, int caps)
        {
            // The word count depends on the caps. The overload without caps always reads seven.
            ushort[] r = Master.ReadHoldingRegisters(
                UnitId, ObleroRegisters.Address(228, meter),
                (ushort)ObleroRegisters.HealthCountFor(caps));
            return new ObleroHealth(meter, r);
        }

        /// <summary>
        /// What the data page shows for one meter: the raw rows and, where
        /// the caps allow, the scaled values and the row mask.
        /// </summary>
        public ObleroDataView ReadDataView(int meter, ObleroIdentity identity)
        {
            // An identity read here is fresh, so its diagnostics give the
            // OBIS status; a caller's identity may be stale, so then the
            // status register is read again.
            bool bound = identity == null;
            // The id is needed only for IsV2 and Caps, plus the OBIS status when it was read just
            // now.
            ObleroIdentity id = identity ?? ReadIdentity();
            var view = new ObleroDataView();
            view.Meter = meter;
            // This default row count applies to v2 cards and to caps without OBIS.
            int rows = 24;
            if (!id.IsV2 && ObleroCaps.HasObis(id.Caps))
            {
                // High byte the source, low byte the row count: ROM means
                // 64 rows, and a pending table is not read at all.
                int o = bound ? id.Diagnostics.ObisSource << 8 | id.Diagnostics.ObisRows
                              : Master.ReadHoldingRegisters(UnitId, 214, 1)[0];
                // A pending table returns an empty Raw with no data read, no scaled values and no
                // mask.
                if (o >> 8 == ObleroDiagnostics.ObisSourcePending)
                {
                    view.TablePending = true;
                    view.Raw = new uint[0];
                    return view;
                }
                // For example, word 0x010C (EEPROM, 12 rows) gives 12 rows, while any word with
                // source 0 gives 64 whatever its low byte says.
                rows = (o >> 8) == ObleroDiagnostics.ObisSourceRom ? 64 : o & 0xFF;
                // An empty EEPROM table also returns an empty Raw, but without TablePending set.
                if (rows == 0)
                {
                    view.Raw = new uint[0];
                    return view;
                }
            }
            // This read is outside the try, so a line error here propagates instead of being
            // recorded in the view.
            view.Raw = ReadDataBlock(meter, rows);
            if (ObleroCaps.HasFc04(id.Caps))
            {
                try
                {
                    // The word order comes from holding register 136 and is applied to every row
                    // decoded below.
                    int wordOrder = Master.ReadHoldingRegisters(UnitId, 136, 1)[0];
                    int count = view.Raw.Length;
                    // For example, 64 rows make 256 input registers read as 124, 124 and 8 words,
                    // at row offsets 0, 31 and 62.
                    var span = new ushort[count * 4];
                    // Four input registers per row, 31 rows (124 words) per FC04.
                    for (int o = 0; o < count; o += 31)
                    {
                        int n = Math.Min(31, count - o);
                        Array.Copy(Master.ReadInputRegisters(UnitId,
                            ObleroRegisters.Address((ushort)(o * 4), meter), (ushort)(n * 4)),
                            0, span, o * 4, n * 4);
                    }
                    // Each scaled value is decoded from its own four words, starting at i * 4.
                    var scaled = new double[count];
                    for (int i = 0; i < count; i++)
                        scaled[i] = ObleroScaled.Decode(span, i * 4, wordOrder);
                    view.WordOrder = wordOrder;
                    view.Scaled = scaled;
                }
                catch (Exception ex)
                {
                    // A line-level failure is a reading, not a stop cause;
                    // a programming error is not.
                    if (!IsLineError(ex))
                        throw;
                    // On a line error WordOrder and Scaled stay unset and only the message is
                    // kept, while Raw is still filled.
                    view.ScaledError = ex.Message;
                }
            }
            if (ObleroCaps.HasRowMask(id.Caps))
            {
                // A mask failure is kept apart from a scaled failure, so one can fail while the
                // other is shown.
                try { view.Mask = ReadRowMask(meter); }
                catch (Exception ex)
                {
                    if (!IsLineError(ex))
                        throw;
                    view.MaskError = ex.Message;
                }
            }
            return view;
        }

        /// <summary>
        /// What the health page decodes for one meter: the diagnostics block
        /// (read unless one is given), its table-row count, the health words
        /// and, where the caps allow, the row mask - null on a line error.
        /// </summary>
        public ObleroHealthView ReadHealthView(int meter, ObleroDiagnostics known)
        {
            // A given block is used as it is and not read again, so its caps decide the health
            // word count and whether a mask is read.
            var d = known ?? ReadDiagnostics();
            var view = new ObleroHealthView { Diagnostics = d };
            view.TableRows = ObleroA3Text.TableRows(d);
            view.Health = ReadHealth(meter, d.Caps);
            // Unlike ReadDataView, a line error here leaves Mask null and records no message.
            if (ObleroCaps.HasRowMask(d.Caps))
                try { view.Mask = ReadRowMask(meter); }
                catch (Exception ex) { if (!IsLineError(ex)) throw; view.Mask = null; }
            return view;
        }

        /// <summary>A fault of the line or the card, as opposed to an error
        /// in our own code: an exception reply, no reply, or a bad frame.</summary>
        internal static bool IsLineError(Exception ex)
        {
            // Callers catch these three to show a message and rethrow anything else.
            return ex is ModbusException || ex is ModbusNoReplyException
                || ex is ModbusFrameException;
        }

        /// <summary>The write lock the card publishes at register 222: high
        /// byte 0xFF when the lock is off, otherwise the seconds left in the
        /// write window; low byte the refusal count. Read-only, no key
        /// needed.</summary>
        public int ReadWrLock()
        {
            // For example, 0xFF00 means the lock is off, and 0x1E03 means 30 seconds are left with
            // 3 refusals.
            return Master.ReadHoldingRegisters(UnitId, 222, 1)[0];
        }

        /// <summary>
        /// The P1 settings from register 128, as many words as the caps give.
        /// </summary>
        public ObleroP1Settings ReadP1(int caps)
        {
            // The caps decide how many words from 128 are read.
            int count = ObleroCaps.P1Registers(caps);
            return new ObleroP1Settings(Master.ReadHoldingRegisters(UnitId,
                128, (ushort)count));
        }

        public ObleroP1Settings ReadP1()
        {
            // Caps 0x08 are fixed here, whatever the card reports.
            return ReadP1(0x08);
        }

        /// <summary>The 30 words from register 160 as fifteen 32-bit values,
        /// high word first. Reads only.</summary>
        public int[] ReadP2()
        {
            // Registers 160..189 form the same window that ReadMonitoring reads.
            ushort[] window = Master.ReadHoldingRegisters(UnitId, 160, 30);
            var p2 = new int[window.Length / 2];
            // Shifting the high word into an int gives a negative value once it is 0x8000 or more.
            // For example, 0x0001 and 0x0002 give 65538.
            for (int i = 0; i < p2.Length; i++)
                p2[i] = (window[i * 2] << 16) | window[i * 2 + 1];
            return p2;
        }

        /// <summary>All 30 words of the monitoring window from register 160
        /// in one read.</summary>
        public ObleroMonitoring ReadMonitoring()
        {
            return new ObleroMonitoring(Master.ReadHoldingRegisters(
                UnitId, 160, 30));
        }

        /// <summary>One meter's first 24 rows.</summary>
        public uint[] ReadDataBlock(int meter)
        {
            return ReadDataBlock(meter, 24);
        }

        /// <summary>One meter's first <paramref name="rows"/> rows, at most 64;
        /// fewer than one is refused. Read-only.</summary>
        public uint[] ReadDataBlock(int meter, int rows)
        {
            // Zero or negative counts throw, while counts above 64 are cut to 64 without an error.
            if (rows < 1)
                throw new ArgumentOutOfRangeException("rows");
            if (rows > 64)
                rows = 64;
            // Split at the 124-word limit (62 rows per FC03).
            int registers = rows * 2;
            // Two words per row.
            var raw = new ushort[registers];
            const int limit = 124;
            for (int offset = 0; offset < registers; offset += limit)
            {
                // For example, 64 rows make 128 registers, read as 124 and then 4, and 24 rows fit
                // in one read of 48.
                int count = Math.Min(limit, registers - offset);
                Array.Copy(Master.ReadHoldingRegisters(UnitId,
                    ObleroRegisters.Address((ushort)offset, meter), (ushort)count),
                    0, raw, offset, count);
            }
            // Each row is the high word first, so 0x0001 and 0x0000 give 65536.
            var rows32 = new uint[raw.Length / 2];
            for (int i = 0; i < rows32.Length; i++)
                rows32[i] = ((uint)raw[i * 2] << 16) | raw[i * 2 + 1];
            return rows32;
        }

        /// <summary>Write one P1 register of a v2 card, without a write group.
        /// Values the validation refuses are never sent. A new unit id is used
        /// from then on. Returns the settings read back.</summary>
        public ObleroP1Settings WriteP1V2(ushort register, int value)
        {
            // The validation runs before any bus traffic. A refused value sends nothing and leaves
            // UnitId unchanged.
            string why = ObleroV2.ValidateP1(register, value);
            if (why != null)
                throw new ArgumentException(ObleroV2.P1Name(register) + ": " + why);
            // Without a write group the key is never sent here, so a locked card refuses this
            // write with a ModbusException.
            Master.WriteSingleRegister(UnitId, register, (ushort)value);
            // This switch happens only after the write succeeded, and the read-back below already
            // goes to the new id.
            if (register == ObleroRegisters.ModbusAddress)
                UnitId = (byte)value;
            // Read back what was stored.
            return ReadP1(0);
        }

        public uint WriteIecAddressV2(int meter, string input)
        {
            uint value;
            // A refused input throws before any write.
            string why = ObleroV2.ValidateIecAddress(input, out value);
            if (why != null)
                throw new ArgumentException(why);
            // The address is sent as one 32-bit value through the meter's numeric register pair,
            // then read back from the same pair.
            Master.WriteInt32(UnitId, ObleroRegisters.NumericAddressRegister(meter), (int)value);
            return ReadIecAddressNumeric(meter);
        }

        /// <summary>One meter's seven health words.</summary>
        public ObleroHealth ReadHealth(int meter)
        {
            // Seven words are read, whatever the caps say.
            return new ObleroHealth(meter, Master.ReadHoldingRegisters(
                UnitId, ObleroRegisters.Address(228, meter),
                7));
        }

        // <summary>One meter's address, decoded per the firmware's own scheme.</summary>
        public string ReadIecAddressText(int meter)
        {
            // The cursor write needs the key, so even this read opens and closes its own write
            // group.
            using (WriteGroup g = BeginWrites())
                return ReadIecAddressText(g, meter);
        }

        private string ReadIecAddressText(WriteGroup g, int meter)
        {
            // Point the cursor: the TEXT block then serves this meter.
            g.WriteSingle(152, (ushort)meter);
            // Registers 144..152 are read: the text block followed by the cursor itself.
            ushort[] b = Master.ReadHoldingRegisters(UnitId, 144, 9);
            // A cursor that does not echo the meter means the text belongs to another meter. The
            // frame exception makes this count as a line error.
            if (b[8] != meter)
                throw new ModbusFrameException("Address cursor reads " + b[8] + ", expected " + meter, null);
            return ObleroIecAddress.DecodeText(b);
        }

        /// <summary>
        /// The IEC addresses of up to ten meters: the text where the card has
        /// it (never on v2), else empty, and always the number from the
        /// monitoring window. Returns that monitoring read on v2 cards, else
        /// null.
        /// </summary>
        public ObleroMonitoring ReadIecAddresses(ObleroIdentity id, int meterCount,
            List<string> texts, List<uint> numerics)
        {
            if (id == null) throw new ArgumentNullException("id");
            if (texts == null) throw new ArgumentNullException("texts");
            if (numerics == null) throw new ArgumentNullException("numerics");
            // One monitoring read supplies every numeric address.
            var monitoring = ReadMonitoring();
            bool hasText = !id.IsV2 && ObleroCaps.HasAddressText(id.Caps);
            // At most ten meters are read, and a count of zero or less adds nothing. The lists are
            // appended to, not cleared.
            for (int m = 0; m < Math.Min(meterCount, 10); m++)
            {
                // Each text read opens its own write group, so on a locked card the key goes out
                // once per meter.
                texts.Add(hasText ? ReadIecAddressText(m) : "");
                numerics.Add(monitoring.IecAddress(m));
            }
            // Only v2 callers get the monitoring block back.
            return id.IsV2 ? monitoring : null;
        }

        /// <summary>The plain 32-bit view of one meter's address; enough on
        /// cards without ADDRESS_TEXT.</summary>
        public uint ReadIecAddressNumeric(int meter)
        {
            ushort[] w = Master.ReadHoldingRegisters(UnitId,
                ObleroRegisters.NumericAddressRegister(meter), 2);
            // The high word comes first.
            return ((uint)w[0] << 16) | w[1];
        }

        // <summary>One FC03 of 240..249: the OBIS status words.</summary>
        public ObleroObisStatus ReadObisStatus()
        {
            return new ObleroObisStatus(Master.ReadHoldingRegisters(
                UnitId, 240, 10));
        }

        /// <summary>Diagnostics, the ten status words, and, when the table
        /// comes from EEPROM, its rows (at most 64).</summary>
        public ObleroObisCardRead ReadObisCard()
        {
            var d = ReadDiagnostics();
            var st = ReadObisStatus();
            // Only an EEPROM table has rows to read, capped at 64. ROM and pending tables give
            // null rows.
            IList<string> rows = d.ObisSource == ObleroDiagnostics.ObisSourceEeprom
                ? ReadObisRows(Math.Min(st.RowCount, 64)) : null;
            return new ObleroObisCardRead(d, st, rows);
        }

        public IList<string> ReadObisRows(int count)
        {
            var rows = new List<string>();
            // One group serves all rows. Even a count of zero reads WR_LOCK and may send the key.
            using (WriteGroup g = BeginWrites())
                for (int i = 0; i < count; i++)
                {
                    // The row index goes to 246 first, and then 240..245 hold that row.
                    g.WriteSingle(246, (ushort)i);
                    rows.Add(ObleroObisTable.DecodeRow(
                        Master.ReadHoldingRegisters(UnitId, 240, 6)));
                }
            return rows;
        }

        /// <summary>
        /// The verified table-load sequence: command 4, the row count and
        /// every row, a wait of up to a second while the card is busy,
        /// command 2, then a read-back of the source, the status and every
        /// row against the table.
        /// </summary>
        public ObleroObisLoadResult LoadObisTable(ObleroObisTable table, Action<int, int> progress)
        {
            if (table == null) throw new ArgumentNullException("table");
            var result = new ObleroObisLoadResult();
            result.TableName = table.Name;
            // The start time is local and covers the load and the verify, because Duration is
            // taken at the end of Verify.
            var started = DateTime.Now;
            // Verify stays outside this block because ReadObisRows opens its own group. Inside,
            // that group would see an open window as locked, send the key, and write 0 on exit,
            // closing this group's window.
            using (WriteGroup g = BeginWrites())
            {
                result.LockWasOn = g.LockWasOn;
                // Command 4 goes out before the count and the rows.
                g.WriteSingle(247, 4);
                WriteAllRows(g, table, progress, result);
                // Command 2 only goes out once the card has reported not busy, or after the wait
                // runs out.
                WaitNotBusy();
                g.WriteSingle(247, 2);
            }
            // The read-back happens after the window has closed.
            Verify(result, table, started);
            return result;
        }

        private void WriteAllRows(WriteGroup g, ObleroObisTable table,
                                  Action<int, int> progress, ObleroObisLoadResult result)
        {
            // The row count goes to 248 before any row.
            g.WriteSingle(248, (ushort)table.Count);
            for (int i = 0; i < table.Count; i++)
            {
                WriteRow(g, table, i);
                // RowsWritten is updated after each row, so a failure partway through leaves the
                // number of rows that got through.
                result.RowsWritten = i + 1;
                if (progress != null) progress(i + 1, table.Count);
            }
        }

        private void WriteRow(WriteGroup g, ObleroObisTable table, int i)
        {
            // Six words per row, written as three two-word writes after the index.
            ushort[] r = table.RowRegisters(i);
            g.WriteSingle(246, (ushort)i);
            g.WriteMultiple(240, new[] { r[0], r[1] });
            g.WriteMultiple(242, new[] { r[2], r[3] });
            g.WriteMultiple(244, new[] { r[4], r[5] });
        }

        private void WaitNotBusy()
        {
            // This makes at most 20 polls 50 ms apart, about a second. After that it goes on
            // whether or not Busy cleared, and throws nothing.
            for (int i = 0; i < 20 && ReadObisStatus().Busy; i++)
                Thread.Sleep(50);
        }

        private void Verify(ObleroObisLoadResult result, ObleroObisTable table, DateTime started)
        {
            // The source is read from the diagnostics block, not taken from the status words.
            result.SourceAfter = ReadDiagnostics().ObisSource;
            result.StatusAfter = ReadObisStatus();
            // This reads as many rows as the table has, whatever row count the card now reports.
            IList<string> back = ReadObisRows(table.Count);
            // Rows must match with ordinal comparison; any difference in case or spacing counts as
            // a mismatch.
            for (int i = 0; i < table.Count; i++)
                if (!string.Equals(back[i], table.Rows[i], StringComparison.Ordinal))
                    result.Mismatches.Add("row " + i + ": device \"" + back[i]
                                          + "\", csv \"" + table.Rows[i] + "\"");
            result.Duration = DateTime.Now - started;
        }

        /// <summary>Write <paramref name="wanted"/> by the path ObleroObisWritePlan
        /// chooses from the rows read this session and whether the EEPROM
        /// table is active: one row, or the whole table.
        /// </summary>
        public ObleroObisLoadResult WriteObisTable(ObleroObisTable wanted,
            IList<string> rowsReadThisSession, Action<int, int> progress)
        {
            if (wanted == null) throw new ArgumentNullException("wanted");
            var before = ReadObisStatus();
            var plan = ObleroObisWritePlan.Choose(rowsReadThisSession, before.EepromActive, wanted);
            // The plan only picks the path. WriteObisRow can still switch to the whole table.
            var result = plan.Path == ObleroObisWritePath.SingleRow
                ? WriteObisRow(wanted, plan.RowIndex, progress)
                : LoadObisTable(wanted, progress);
            // A reason set by WriteObisRow's fallback is kept instead of the plan's.
            if (result.PlanReason == null)
                result.PlanReason = plan.Reason;
            return result;
        }

        /// <summary>
        /// Write one row. The row count the device holds is read first, and
        /// the whole table is written when it differs from the table's.
        /// </summary>
        public ObleroObisLoadResult WriteObisRow(ObleroObisTable table, int index, Action<int, int> progress)
        {
            if (table == null) throw new ArgumentNullException("table");
            // The index is checked before the write group, so a bad index sends nothing.
            if (index < 0 || index >= table.Count)
                throw new ArgumentOutOfRangeException("index");
            var result = new ObleroObisLoadResult();
            result.TableName = table.Name;
            result.Path = ObleroObisWritePath.SingleRow;
            result.RowIndex = index;
            var started = DateTime.Now;
            using (WriteGroup g = BeginWrites())
            {
                result.LockWasOn = g.LockWasOn;
                g.WriteSingle(247, 4);
                // The count is read after command 4, inside the open window, and compared with the
                // table's count.
                int held = Master.ReadHoldingRegisters(UnitId, 248, 1)[0];
                // For example, a card holding 12 rows with a 13-row table gets all 13 rows and a
                // new count.
                if (held != table.Count)
                {
                    result.FellBack = true;
                    result.Path = ObleroObisWritePath.FullTable;
                    result.RowIndex = -1;
                    result.PlanReason = "the device holds " + held.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        + " rows, not " + table.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        + " - whole table written";
                    WriteAllRows(g, table, progress, result);
                }
                else
                {
                    // When the counts match, 248 is not written, and only the one row changes.
                    WriteRow(g, table, index);
                    result.RowsWritten = 1;
                    if (progress != null) progress(1, 1);
                }
                WaitNotBusy();
                g.WriteSingle(247, 2);
            }
            Verify(result, table, started);
            return result;
        }

        /// <summary>
        /// The EEPROM table with every row, or no table when the EEPROM table
        /// is not active.
        /// </summary>
        public ObleroObisBackup ReadObisBackup()
        {
            var st = ReadObisStatus();
            // Without an active EEPROM table no rows are read and the backup holds no table.
            if (!st.EepromActive)
                return new ObleroObisBackup(st, null);
            return new ObleroObisBackup(st, new ObleroObisTable("OBIS_BACKUP", ReadObisRows(st.RowCount)));
        }

        /// <summary>Load the discovery table, verified like any load.</summary>
        public ObleroObisLoadResult WriteDiscoveryTable(Action<int, int> progress)
        {
            return LoadObisTable(ObleroObisTable.Discovery(), progress);
        }

        public ObleroTraceStop ReadTrace()
        {
            ushort[] r = Master.ReadHoldingRegisters(UnitId,
                157, 2);
            return new ObleroTraceStop(r[0], r[1]);
        }

        public void StartTrace(int level)
        {
            // Level 0 is allowed here. StopTrace uses it to switch the trace off.
            if (level < 0 || level > 4)
                throw new ArgumentOutOfRangeException("level");
            using (WriteGroup g = BeginWrites())
                g.WriteSingle(157, (ushort)level);
        }

        /// <summary>Set the trace level (1..4) without a write group: a write
        /// refused as locked gets the key and one more try.</summary>
        public void RearmTrace(int level)
        {
            // Level 0 is refused here, so this method cannot switch the trace off.
            if (level < 1 || level > 4)
                throw new ArgumentOutOfRangeException("level");
            try
            {
                Master.WriteSingleRegister(UnitId, 157, (ushort)level);
            }
            catch (ModbusException ex)
            {
                // Any refusal other than the write lock propagates. The key write and the second
                // try are not caught, and no 0 is written to 138 afterwards.
                if (!ex.IsWriteLocked) throw;
                // Locked: send the key and write again.
                Master.WriteSingleRegister(UnitId, 138,
                                           19531);
                Master.WriteSingleRegister(UnitId, 157, (ushort)level);
            }
        }

        /// <summary>Read the trace state, with up to three tries on a bad or
        /// missing reply, then switch the trace off. On the last attempt the
        /// error reaches the caller. Returns the state read before the
        /// stop.</summary>
        public ObleroTraceStop StopTrace()
        {
            ObleroTraceStop fire = null;
            // An exception reply is not caught and propagates on the first attempt.
            for (int attempt = 1; fire == null; attempt++)
            {
                try { fire = ReadTrace(); }
                // Read-side faults only: bad frame and no reply.
                catch (ModbusFrameException) { if (attempt >= TraceStopReadTries) throw; }
                catch (ModbusNoReplyException) { if (attempt >= TraceStopReadTries) throw; }
            }
            // The stop happens only after a successful read, so a card that never answered is left
            // tracing.
            using (WriteGroup g = BeginWrites())
                g.WriteSingle(157, 0);
            // This is the state from before the stop, not the state after it.
            return fire;
        }

        /// <summary>Zero the diagnostics block: a write of 0 to register
        /// 192.</summary>
        public void ClearDiagnostics()
        {
            using (WriteGroup g = BeginWrites())
                g.WriteSingle(192, 0);
        }

        public void WriteP1(ushort register, int value)
        {
            using (WriteGroup g = BeginWrites())
                g.WriteSingle(register, (ushort)value);
        }

        /// <summary>Write the 32-bit init string value at register 170 and
        /// return what the monitoring window reads back.</summary>
        public uint WriteInitString(uint value)
        {
            // The read-back runs after the group has closed, through the monitoring window.
            using (WriteGroup g = BeginWrites())
                g.WriteInt32(170, (int)value);
            return ReadMonitoring().InitString;
        }

        /// <summary>
        /// Write the wanted P1 registers in one write group, the address
        /// last.
        /// </summary>
        public ObleroP1WriteResult WriteP1Group(IDictionary<ushort, int> wanted)
        {
            return WriteP1Group(wanted, null);
        }

        /// <param name="meterProtocol">The meter protocol for register 0x009F,
        /// written first, or null to leave it alone.</param>
        public ObleroP1WriteResult WriteP1Group(IDictionary<ushort, int> wanted, int? meterProtocol)
        {
            if (wanted == null) throw new ArgumentNullException("wanted");
            var result = new ObleroP1WriteResult();
            using (WriteGroup g = BeginWrites())
            {
                result.LockWasOn = g.LockWasOn;
                // The protocol goes first, ahead of every P1 register.
                if (meterProtocol.HasValue)
                {
                    g.WriteSingle(159, (ushort)meterProtocol.Value);
                    result.Written++;
                }
                // The address goes last, so every earlier write in the group reaches the id the
                // card had before.
                foreach (var wish in ObleroP1Settings.AddressLast(wanted))
                {
                    g.WriteSingle(wish.Key, (ushort)wish.Value);
                    result.Written++;
                }
                // Retries is copied before Dispose runs. A failure throws out with the counts
                // unreturned.
                result.Retries = g.Retries;
            }
            return result;
        }

        /// <summary>
        /// Write one meter's IEC address from page input and return the card's
        /// shown form afterwards: a number goes to the meter's numeric
        /// register pair, text through the address cursor and the text block.
        /// Text for a card without the text block is refused here, never sent.
        /// </summary>
        public string WriteIecAddress(int meter, string input, int caps)
        {
            ObleroIecAddress plan = ObleroIecAddress.Plan(input);
            bool hasText = ObleroCaps.HasAddressText(caps);
            // Text for a card without the text block throws here, before the write group opens, so
            // no key is sent.
            if (plan.Kind != IecAddressKind.Numeric && !hasText)
                throw new ArgumentException(NumericOnly);
            using (WriteGroup g = BeginWrites())
            {
                if (plan.Kind == IecAddressKind.Numeric)
                    g.WriteInt32(ObleroRegisters.NumericAddressRegister(meter), (int)plan.Numeric);
                else
                {
                    // The block is written two words at a time, so its length must be even.
                    ushort[] block = plan.TextRegisters();
                    // The cursor at 152 picks the meter; the text goes from
                    // 144 in pairs.
                    g.WriteSingle(152, (ushort)meter);
                    for (int o = 0; o < block.Length; o += 2)
                        g.WriteMultiple((ushort)(144 + o),
                                        new[] { block[o], block[o + 1] });
                }
            }
            // The read-back runs after the group has closed. The text read opens a group of its
            // own.
            return ObleroIecAddress.Display(
                hasText ? ReadIecAddressText(meter) : "",
                ReadIecAddressNumeric(meter));
        }

        /// <summary>
        /// Write every given meter's address in one write group. A meter whose
        /// input is refused, or whose write fails, gets the error and keeps
        /// its old address; the others get their shown form, read after all
        /// writes.
        /// </summary>
        public IList<ObleroIecAddressResult> WriteIecAddresses(
            IEnumerable<KeyValuePair<int, string>> rows, int caps)
        {
            if (rows == null) throw new ArgumentNullException("rows");
            var results = new List<ObleroIecAddressResult>();
            bool hasText = ObleroCaps.HasAddressText(caps);
            // All rows share one key. Per-row failures are caught inside, so one bad row does not
            // stop the others.
            using (WriteGroup g = BeginWrites())
            {
                foreach (var row in rows)
                {
                    var result = new ObleroIecAddressResult(row.Key, row.Value);
                    results.Add(result);
                    // Refused input, and line errors from the writes, become the row's Error, and
                    // the loop goes on.
                    try
                    {
                        ObleroIecAddress plan = ObleroIecAddress.Plan(row.Value);
                        if (plan.Kind != IecAddressKind.Numeric && !hasText)
                            throw new ArgumentException(NumericOnly);
                        if (plan.Kind == IecAddressKind.Numeric)
                            g.WriteInt32(ObleroRegisters.NumericAddressRegister(row.Key),
                                         (int)plan.Numeric);
                        else
                        {
                            ushort[] block = plan.TextRegisters();
                            g.WriteSingle(152, (ushort)row.Key);
                            for (int o = 0; o < block.Length; o += 2)
                                g.WriteMultiple((ushort)(144 + o),
                                                new[] { block[o], block[o + 1] });
                        }
                    }
                    catch (Exception ex)
                    {
                        if (IsFatal(ex)) throw;
                        result.Error = ex.Message;
                    }
                }
                // One monitoring read serves every row. If it fails, each row without an earlier
                // error gets its message.
                ObleroMonitoring display = null;
                string displayError = null;
                try { display = ReadMonitoring(); }
                catch (Exception ex)
                {
                    if (IsFatal(ex)) throw;
                    displayError = ex.Message;
                }
                foreach (var result in results)
                {
                    if (result.Error != null) continue;
                    try
                    {
                        if (display == null)
                            throw new InvalidOperationException(displayError);
                        // The private overload uses this group for the cursor write. The public
                        // one would open a nested group, whose exit writes 0 and closes this
                        // window.
                        result.Shown = ObleroIecAddress.Display(
                            hasText ? ReadIecAddressText(g, result.Meter) : "",
                            display.IecAddress(result.Meter));
                    }
                    catch (Exception ex)
                    {
                        if (IsFatal(ex)) throw;
                        result.Error = ex.Message;
                    }
                }
            }
            return results;
        }

        private static bool IsFatal(Exception ex)
        {
            // Only these two pass through the per-row catches. Everything else becomes a row
            // error.
            return ex is OutOfMemoryException || ex is ThreadAbortException;
        }

        /// <summary>
        /// Use in a using-block around a burst of config writes: sends the key
        /// 19531 to register 138 on entry unless the lock is off, and on exit
        /// writes 0 there to close the window again. A write refused as locked
        /// gets the key and one more try.
        /// </summary>
        public WriteGroup BeginWrites()
        {
            return new WriteGroup(this);
        }

        public sealed class WriteGroup : IDisposable
        {
            private readonly ObleroDevice device;
            /// <summary>
            /// This is set only when this group sent the key. Dispose writes 0 only then, so a card
            /// found with the lock off is left as it was.
            /// </summary>
            private bool keySent;

            internal WriteGroup(ObleroDevice device)
            {
                this.device = device;
                // One read of the published WrLock - folds "already unlocked?"
                // and "still locked?" into one round trip instead of a write-probe
                // per burst.
                int w = device.ReadWrLock();
                // Any high byte but 0xFF counts as locked, including a window that is still
                // counting down. For example, 0x1400 gets the key and 0xFF00 does not.
                LockWasOn = !(w >> 8 == 0xFF);
                if (LockWasOn) SendKey();
            }

            public bool LockWasOn { get; private set; }
            /// <summary>Writes refused as locked and sent again after the
            /// key.</summary>
            public int Retries { get; private set; }
            /// <summary>When set, disposal leaves the lock open.</summary>
            public bool KeepWindowOpen { get; set; }

            private void SendKey()
            {
                device.Master.WriteSingleRegister(device.UnitId, 138,
                                                  19531);
                // A key sent by Retrying sets this as well, so the window is then closed on exit.
                keySent = true;
            }

            public ushort WriteSingle(ushort register, ushort value)
            {
                // After a write to 128 the id switches, so later writes and the closing 0 go to
                // the new id.
                ushort echoed = Retrying(() => device.Master.WriteSingleRegister(
                    device.UnitId, register, value));
                // Later writes in this batch go to the new unit id.
                if (register == ObleroRegisters.ModbusAddress)
                    device.UnitId = (byte)value;
                return echoed;
            }

            public ushort WriteMultiple(ushort register, ushort[] values)
            {
                return Retrying(() => device.Master.WriteMultipleRegisters(
                    device.UnitId, register, values));
            }

            public ushort WriteInt32(ushort register, int value)
            {
                return Retrying(() => device.Master.WriteInt32(
                    device.UnitId, register, value));
            }

            /// <summary>
            /// On a locked-out refusal, send the key and try once more; any
            /// other error propagates.
            /// </summary>
            private ushort Retrying(Func<ushort> write)
            {
                // Only a write-lock refusal is retried, and only once. A second refusal
                // propagates.
                try { return write(); }
                catch (ModbusException e)
                {
                    if (!e.IsWriteLocked)
                        throw;
                    Retries++;
                    SendKey();
                    return write();
                }
            }

            public void Dispose()
            {
                if (keySent && !KeepWindowOpen)
                {
                    // This is cleared before the write, so a second Dispose sends nothing.
                    keySent = false;
                    // A reply failure other than an exception reply still propagates from Dispose.
                    try { device.Master.WriteSingleRegister(device.UnitId, 138, 0); }
                    catch (ModbusException) { /* closing the window is best effort */ }
                }
            }
        }
    }
}
