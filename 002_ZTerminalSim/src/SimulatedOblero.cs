/*
 * Simulates an OBLERO RTU card in memory for a test bench. Modbus frames go in through Handle and
 * raw update packets through HandlePacket, and both change one shared set of state: the p1
 * settings, the OBIS tables, the meter rows and the update progress. AdvanceMs is the only clock,
 * and it drives read rounds, session timeouts, loader announcements and the self reset. Replies
 * come back as return values, while unsolicited bytes (trace telegrams and the loader's
 * announcements) wait in a queue until TakeModemOutput drains them. Callers check InRawPacketMode
 * to decide whether the next bytes go to HandlePacket or to Handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZTerminal.Bootloader;
using ZTerminal.Modbus;
using ZTerminal.Oblero;

namespace ZTerminal.Sim;

/// <summary>
/// Simulated OBLERO RTU v3 card (BenchProfile.ObleroV30 by default): answers Modbus RTU through
/// Handle on the register map ObleroDevice reads, reads its meters every read period, mirrors
/// their lines as trace output, takes the A/B update and the legacy loader through HandlePacket.
/// All time comes from AdvanceMs.
/// </summary>
public sealed class SimulatedOblero
{
    /// <summary>
    /// The capability level reported at diagnostic 0; CapsLevel gates FC04, the trace, the meter
    /// protocol, the hardware type register and how many health registers exist.
    /// </summary>
    public const int Caps15 = ObleroCaps.TraceMatchedLines;
    /// <summary>BL_CAPS of a loader with A/B staging (bit 0x0008); 0 is the legacy loader only.</summary>
    public const ushort BlCapsAb = 0x0108;
    /// <summary>
    /// The A/B states as read at register 224.
    /// </summary>
    public const int OtaIdle = 0, OtaSession = 1, OtaComplete = 2, OtaCommitPending = 3;
    /// <summary>
    /// The reason codes read at register 227; a reason stays set until a START clears it.
    /// </summary>
    public const int OtaReasonHeader = 2, OtaReasonSequence = 3, OtaReasonResume = 4, OtaReasonCrc = 5,
        OtaReasonTimeout = 6, OtaReasonState = 7;
    /// <summary>
    /// Checked only inside AdvanceMs, so a session that gets no packets times out only once the
    /// clock has moved 10000 ms past the last packet.
    /// </summary>
    public const int SessionTimeoutMs = 10000;
    /// <summary>The bootloader copies the staged image after COMMIT, silent meanwhile.</summary>
    public const int CopyMsPerPacket = 20;
    /// <summary>After power-up the application takes the legacy trigger this long.</summary>
    public const int EntryWindowMs = 2000;
    /// <summary>The legacy loader repeats its 0x11 until the first packet arrives.</summary>
    public const int AnnounceIntervalMs = 1000;
    /// <summary>The legacy loader's own hardware type, whatever the board.</summary>
    public const byte LegacyHardwareType = ZTerminal.Bootloader.HardwareType.Oblero;
    /// <summary>
    /// One packet's payload; register 226 reports otaSize divided by this.
    /// </summary>
    private const int PacketBytes = PacketChannel.BlockSize;
    private const int Meters = ObleroRegisters.MaxMeters;
    private const int TableRows = ObleroObisTable.MaxRows;

    /// <summary>The codes of the card's own table in ROM (OBIS source 0).</summary>
    private static readonly string[] RomTable = { "0.0.0", "1.8.0", "1.8.1", "1.8.2", "2.8.0", "32.7.0" };

    /// <summary>
    /// Armed follows an accepted trigger while the application keeps running; a power cycle turns
    /// Armed into Running, the raw-packet loader.
    /// </summary>
    private enum Loader { Off, Armed, Running }

    /// <summary>
    /// Registers 128..137 at index reg - 128: [0] the unit address, [1] the read period in seconds,
    /// [5] the meter count, [7] the broadcast mode, [8] the word order of the input registers, [9]
    /// the write lock.
    /// </summary>
    private readonly ushort[] p1 = new ushort[ObleroRegisters.P1Count];
    /// <summary>
    /// Per-meter address text, read and written at 144..151 for the meter that addressCursor
    /// selects.
    /// </summary>
    private readonly ushort[][] addressText = new ushort[Meters][];
    /// <summary>
    /// A meter holds either a numeric address here or address text: writing one clears the other.
    /// </summary>
    private readonly uint[] iecAddress = new uint[Meters];
    private readonly List<MeterLine>[] meters = new List<MeterLine>[Meters];
    /// <summary>
    /// Per meter and table row: the raw digits of the last matched line (holding registers 0..127),
    /// its value as a double (input registers) and one bit per matched row (153..156).
    /// </summary>
    private readonly uint[,] rows = new uint[Meters, TableRows];
    private readonly double[,] scaled = new double[Meters, TableRows];
    /// <summary>
    /// Bits are only ever set by rounds and are cleared only when an OBIS edit is committed.
    /// </summary>
    private readonly ulong[] mask = new ulong[Meters];
    private readonly Health[] health = new Health[Meters];
    /// <summary>
    /// Counters read at 192..222, except the indexes that Diag computes.
    /// </summary>
    private readonly ushort[] diag = new ushort[ObleroRegisters.DiagCount];
    /// <summary>
    /// Each queued array is handed out whole by one TakeModemOutput call.
    /// </summary>
    private readonly Queue<byte[]> modem = new Queue<byte[]>();
    /// <summary>
    /// The A/B image as received; its header sits in bytes 0..6 and its CRC covers everything from
    /// byte 16.
    /// </summary>
    private readonly byte[] staging = new byte[FirmwareImage.ObleroStagingCapacity];
    private readonly List<byte> loaderImage = new List<byte>();
    /// <summary>
    /// Rows are kept in register form; draft is a copy under edit and is null when no edit is open.
    /// </summary>
    private List<ushort[]> eepromTable = new List<ushort[]>();
    private List<ushort[]> draft;
    /// <summary>
    /// Selects what ActiveCodes returns: the ROM table, nothing (while pending) or the EEPROM
    /// table.
    /// </summary>
    private int obisSource = ObleroDiagnostics.ObisSourceEeprom;
    private int obisCursor, obisLastCommand;
    private int addressCursor;
    private int traceLevel, traceDrop, meterProtocol;
    private bool traceArmed;
    private uint readsOk, initString, firmwareOriginal, firmwareRunning;
    /// <summary>
    /// All on the nowMs clock. entryUntilMs starts at 0, so until the first PowerCycle no trigger
    /// is taken unless the loader is already armed.
    /// </summary>
    private long nowMs, bootMs, nextRoundMs, windowUntilMs, busyUntilMs, entryUntilMs, nextAnnounceMs;
    private int refusals;
    /// <summary>
    /// A last counter of -1 means no packet has been taken yet, so the first packet is never
    /// mistaken for a repeat.
    /// </summary>
    private int otaState, otaIdx, otaSize, otaReason, otaLastCounter = -1;
    private long otaTickMs;
    private Loader loader;
    private int loaderIdx, loaderSize, loaderLastCounter = -1;
    /// <summary>
    /// Zero means unset: RunNewImage then keeps the running stamp and raises BuildId by one.
    /// </summary>
    private uint nextFirmware;
    private ushort nextBuildId;

    public SimulatedOblero()
        : this(BenchProfile.ObleroV30())
    {
    }

    public SimulatedOblero(BenchProfile profile)
    {
        // A null profile is refused before any state is built.
        if (profile == null)
            throw new ArgumentNullException("profile");
        HardwareType = profile.HardwareType;
        firmwareRunning = StampOf(profile.Firmware);
        // The original stamp stays fixed from here on; only the running stamp follows loaded
        // images.
        firmwareOriginal = firmwareRunning;
        // Address, read period 10 s, table 0x30, BCC line mode, no init sends, two meters,
        // framing 0, answers broadcasts, normal word order, write lock on.
        ushort[] defaults = { (ushort)profile.ModbusAddress, 10, 48, 1, 0, 2, 0, 0, 0, 1 };
        // Copies exactly p1.Length values from the defaults.
        Array.Copy(defaults, p1, p1.Length);
        CapsLevel = Caps15;
        BlCaps = BlCapsAb;
        BuildId = 1200;
        // Buffers are made for all Meters slots, not only the configured count, so the cursors and
        // writes can reach any slot.
        for (int m = 0; m < Meters; m++)
        {
            addressText[m] = new ushort[ObleroRegisters.AddressTextRegisters];
            meters[m] = new List<MeterLine>();
        }
        // Meter 0's 1.8.0 line grows by 0.125 on every round; with its step of 0, the 2.8.0 line
        // stays fixed.
        meters[0].AddRange(new[]
        {
            new MeterLine("0.0.0", 12345678, "", "0", 0),
            new MeterLine("1.8.0", 1234.567, "kWh", "000000.000", 0.125),
            new MeterLine("2.8.0", 10, "kWh", "000000.000", 0),
            new MeterLine("32.7.0", 230.1, "V", "000.0", 0),
        });
        // The second meter has no 32.7.0 or 2.8.0 line, so in the default table its rows 2 and 3
        // are never matched.
        meters[1].AddRange(new[]
        {
            new MeterLine("0.0.0", 87654321, "", "0", 0),
            new MeterLine("1.8.0", 42.5, "kWh", "000000.000", 0.25),
        });
        // The EEPROM table starts with four rows, so these codes sit at rows 0..3 and fill holding
        // registers 0..7.
        foreach (string code in new[] { "0.0.0", "1.8.0", "2.8.0", "32.7.0" })
            eepromTable.Add(CodeRegisters(code));
        // Boot leaves ResetCause unchanged, so it is set afterwards.
        Boot();
        // A power-on start, not a reset: the cause is power-on.
        ResetCause = 12;
    }

    /// <summary>The board type at register 223, and the type A/B headers must carry.</summary>
    public byte HardwareType { get; }
    public int CapsLevel { get; }
    public ushort BlCaps { get; set; }
    public ushort BuildId { get; private set; }
    public int ResetCause { get; private set; }
    /// <summary>
    /// The low byte of register 128; a change applies from the next frame on.
    /// </summary>
    public byte UnitId => (byte)p1[0];
    public int MeterCount => p1[5];
    public long NowMs => nowMs;
    public int TraceLevel => traceLevel;
    /// <summary>
    /// Decodes the committed EEPROM table, never the draft.
    /// </summary>
    public IList<string> ObisTable => eepromTable.ConvertAll(ObleroObisTable.DecodeRow);

    /// <summary>
    /// The A/B session and the legacy loader take raw packets; everything else is Modbus.
    /// </summary>
    public bool InRawPacketMode => otaState == OtaSession || loader == Loader.Running;

    /// <summary>The firmware stamp and BUILD_ID the next loaded image runs with.</summary>
    public void SetNextImage(uint firmwareRaw, ushort buildId)
    {
        nextFirmware = firmwareRaw;
        nextBuildId = buildId;
    }

    // ---- Time -------------------------------------------------------------

    public void AdvanceMs(int ms)
    {
        // A negative step is refused before any state changes.
        if (ms < 0)
            throw new ArgumentOutOfRangeException("ms");
        nowMs += ms;
        // Checked before the Running gate, so the session times out even while the card is busy.
        // For example, a last packet at 5000 ms and a clock at 15000 ms ends the session with
        // reason Timeout.
        if (otaState == OtaSession && nowMs - otaTickMs >= SessionTimeoutMs)
        {
            otaState = OtaIdle;
            otaReason = OtaReasonTimeout;
        }
        // The announcement repeats only until the loader takes its first packet.
        if (loader == Loader.Running && loaderIdx == 0 && nowMs >= nextAnnounceMs)
        {
            modem.Enqueue(new[] { PacketChannel.Xon });
            nextAnnounceMs = nowMs + AnnounceIntervalMs;
        }
        // While the loader runs or an image is being copied, neither rounds nor the self reset
        // happen.
        if (!Running)
            return;
        // The self reset reboots with cause 0 and returns, so this call runs no rounds; Boot has
        // already set the next round one period ahead.
        if (nowMs - bootMs >= ObleroRegisters.DayCounterSelfResetSeconds * 1000L)
        {
            ResetCause = 0;
            Boot();
            return;
        }
        // A large step catches up every missed round. With a 10 s period, nextRoundMs at 10000 and
        // a clock at 25000, rounds run at 10000 and 20000, and the next is due at 30000.
        while (nextRoundMs <= nowMs)
        {
            Round();
            // Math.Max keeps a period of 0 from looping forever by treating it as 1 s.
            nextRoundMs += Math.Max(1, (int)p1[1]) * 1000L;
        }
    }

    /// <summary>The application runs: no loader, no copy after a commit.</summary>
    private bool Running => loader == Loader.Off && nowMs >= busyUntilMs;

    /// <summary>Turns the card off and on. A card in update mode starts its legacy loader.</summary>
    public void PowerCycle()
    {
        // The same cause the constructor sets.
        ResetCause = 12;
        // An open A/B session is dropped with no reason recorded.
        otaState = OtaIdle;
        // Both Armed and Running restart the loader from packet 0 and queue a first announcement
        // at once.
        if (loader != Loader.Off)
        {
            // The loader starts over at packet 0 and announces itself until it gets one.
            loader = Loader.Running;
            loaderIdx = 0;
            loaderLastCounter = -1;
            loaderImage.Clear();
            modem.Enqueue(new[] { PacketChannel.Xon });
            nextAnnounceMs = nowMs + AnnounceIntervalMs;
            return;
        }
        Boot();
        // Only a power cycle that boots the application opens the trigger window.
        entryUntilMs = nowMs + EntryWindowMs;
    }

    /// <summary>
    /// Resets run-time state only: the settings, tables, meter values, mask, readsOk and refusals
    /// survive, while health and diag start over and the trace is disarmed.
    /// </summary>
    private void Boot()
    {
        bootMs = nowMs;
        nextRoundMs = nowMs + p1[1] * 1000L;
        windowUntilMs = 0;
        traceLevel = 0;
        traceArmed = false;
        for (int m = 0; m < Meters; m++)
            health[m] = new Health();
        Array.Clear(diag, 0, diag.Length);
    }

    /// <summary>One read round: every meter is asked, its rows filled from the table, its lines
    /// mirrored to the modem while a trace is armed.</summary>
    private void Round()
    {
        // Counted once per round, even when no meter is configured.
        diag[8]++;
        IList<string> codes = ActiveCodes();
        for (int m = 0; m < MeterCount; m++)
        {
            Health h = health[m];
            // A meter without lines counts as failed and is also counted in diag[26].
            if (meters[m].Count == 0)
            {
                h.Fail++;
                h.Consecutive++;
                diag[26]++;
                continue;
            }
            h.Ok++;
            h.Consecutive = 0;
            h.LastGoodMs = nowMs;
            readsOk++;
            var trace = new StringBuilder();
            foreach (MeterLine line in meters[m])
            {
                // The step is added before formatting, so even the first round shows a stepped
                // value.
                line.Value += line.Step;
                string text = line.Text;
                bool matched = false;
                // One line can match several rows, and each match fills that row and sets its mask
                // bit.
                for (int row = 0; row < codes.Count; row++)
                {
                    if (!ObleroObisMatch.Matches(codes[row], text))
                        continue;
                    matched = true;
                    rows[m, row] = line.Raw;
                    scaled[m, row] = line.Value;
                    mask[m] |= 1UL << row;
                }
                trace.Append(matched ? ObleroTraceParser.MatchedPrefix : ObleroTraceParser.UnmatchedPrefix).Append(text).Append("\r\n");
            }
            if (traceLevel == 0)
                continue;
            // The telegram starts with >R and the two-digit meter index, then the meter's lines.
            byte[] bytes = Encoding.ASCII.GetBytes(">R" + m.ToString("00", CultureInfo.InvariantCulture) + "\r\n" + trace);
            // One telegram per arming: the host arms the trace again after each one.
            if (traceArmed)
                modem.Enqueue(bytes);
            else
                traceDrop += bytes.Length;
            // Disarmed after the first meter with a trace, so in the same round the other meters'
            // bytes go to traceDrop. With two meters only meter 0's telegram is queued.
            traceArmed = false;
        }
    }

    private IList<string> ActiveCodes()
    {
        // While pending, the list is empty, so no line matches and no rows change.
        if (obisSource == ObleroDiagnostics.ObisSourceRom)
            return RomTable;
        if (obisSource == ObleroDiagnostics.ObisSourcePending)
            return new string[0];
        // The table is decoded again on every call.
        return eepromTable.ConvertAll(ObleroObisTable.DecodeRow);
    }

    /// <summary>
    /// Returns null when nothing is waiting.
    /// </summary>
    public byte[] TakeModemOutput() => modem.Count > 0 ? modem.Dequeue() : null;

    // ---- Modbus -----------------------------------------------------------

    public byte[] Handle(byte[] frame)
    {
        // A null return means no answer on the line.
        if (frame == null || frame.Length == 0)
            return null;
        // Checked before the Running gate and the CRC, so the trigger is heard even while the
        // loader is busy.
        if (IsTrigger(frame))
        {
            // In the entry window after power-up, or already in update mode: 0x11 says so.
            if (loader == Loader.Off && nowMs >= entryUntilMs)
                return null;
            loader = Loader.Armed;
            return new[] { PacketChannel.Xon };
        }
        // While the loader runs or an image is copied, Modbus frames go unanswered.
        if (!Running)
            return null;
        // Frames that are too short or fail the CRC are counted in diag[11] and never answered.
        if (frame.Length < 8 || !Crc16.Check(frame))
        {
            diag[11]++;
            return null;
        }
        // A broadcast is taken whatever the unit address is.
        bool broadcast = frame[0] == ModbusRequest.Broadcast;
        if (!broadcast && frame[0] != UnitId)
            return null;
        // The reply carries the received address byte, so a broadcast answer uses the broadcast
        // address.
        byte unit = frame[0];
        byte function = frame[1];
        // The card splits the register address: its high byte picks the meter and its low byte the
        // register. Address 0x0190 is meter 1, register 144.
        int meter = frame[2];
        int reg = frame[3];
        // The register count for reads and FC16, or the value for FC06.
        int value = (frame[4] << 8) | frame[5];
        byte[] pdu;
        switch (function)
        {
            case 0x03: pdu = Read(function, meter, reg, value, Holding); break;
            case 0x04: pdu = Read(function, meter, reg, value, Input); break;
            case 0x06: pdu = Reply(function, Write(meter, reg, value), frame, 4); break;
            case 0x10: pdu = Reply(function, WriteMultiple(frame, meter, reg, value), frame, 4); break;
            default: pdu = Exception(function, 0x01); break;
        }
        // Broadcast mode 1 answers reads only, 2 nothing; writes apply either way.
        int mode = p1[7];
        // Tested after the write has run, so in mode 1 a broadcast FC06 still applies but gets no
        // reply.
        if (broadcast && (mode == 2 || (mode == 1 && function != 0x03 && function != 0x04)))
            return null;
        // Replies that stay silent are not counted; exceptions go to diag[18] and answers to
        // diag[10].
        if ((pdu[0] & 0x80) != 0)
            diag[18]++;
        else
            diag[10]++;
        return ModbusRequest.Rtu(unit, pdu);
    }

    private static bool IsTrigger(byte[] frame) => frame.AsSpan().SequenceEqual(PacketChannel.TriggerFrame);

    /// <summary>
    /// The function code with its high bit set, followed by the exception code.
    /// </summary>
    private static byte[] Exception(byte function, int code) => new[] { (byte)(function | 0x80), (byte)code };

    /// <summary>The echo of an accepted write (address and value or count), or the exception.</summary>
    private static byte[] Reply(byte function, int exceptionCode, byte[] frame, int echoBytes)
    {
        if (exceptionCode != 0)
            return Exception(function, exceptionCode);
        // The echo is the function code plus bytes 2..5 of the request: the address and the value
        // or count.
        var pdu = new byte[1 + echoBytes];
        pdu[0] = function;
        Array.Copy(frame, 2, pdu, 1, echoBytes);
        return pdu;
    }

    private byte[] Read(byte function, int meter, int reg, int count, Func<int, int, int?> word)
    {
        // A count outside 1..MaxRegistersPerRead gets exception 3.
        if (count < 1 || count > ModbusRequest.MaxRegistersPerRead)
            return Exception(function, 0x03);
        var pdu = new byte[2 + 2 * count];
        pdu[0] = function;
        pdu[1] = (byte)(2 * count);
        for (int i = 0; i < count; i++)
        {
            // A single unmapped register fails the whole read with exception 2, and no partial
            // data is sent.
            int? v = word(meter, reg + i);
            if (v == null)
                return Exception(function, 0x02);
            // Each word goes out high byte first.
            pdu[2 + 2 * i] = (byte)(v.Value >> 8);
            pdu[3 + 2 * i] = (byte)v.Value;
        }
        return pdu;
    }

    /// <summary>One holding register of meter <paramref name="meter"/>, null where there is none.</summary>
    private int? Holding(int meter, int reg)
    {
        // Meters past the arrays have no registers at all.
        if (meter >= Meters)
            return null;
        // Two registers per table row, high word first. Register 5 is the low word of row 2.
        if (reg <= 127)
        {
            if (meter >= MeterCount || reg / 2 >= TableRows)
                return null;
            uint row = rows[meter, reg / 2];
            return (int)(reg % 2 == 0 ? row >> 16 : row & 0xFFFF);
        }
        // The 64 mask bits span four registers with the lowest bits at 153. Register 154 gives
        // bits 16..31.
        if (reg >= 153 && reg <= 156)
            return (int)((mask[meter] >> (16 * (reg - 153))) & 0xFFFF);
        // Health is per meter, and how many of these registers exist depends on the capability
        // level.
        if (reg >= 228 && reg < 228 + ObleroRegisters.HealthCountFor(CapsLevel))
            return health[meter].Word(reg - 228, nowMs);
        // Everything below this exists for meter 0 only.
        if (meter != 0)
            return null;
        if (reg >= 128 && reg <= 137)
            return p1[reg - 128];
        if (reg >= 144 && reg <= 151)
            return addressText[addressCursor][reg - 144];
        if (reg >= 160 && reg <= 189)
        {
            // Pairs of registers with the high word first: register 163 is the low word of P2
            // index 1.
            uint v = P2((reg - 160) / 2);
            return (int)((reg - 160) % 2 == 0 ? v >> 16 : v & 0xFFFF);
        }
        if (reg >= 192 && reg <= 222)
            return Diag(reg - 192);
        if (reg >= 240 && reg <= 245)
        {
            // While an edit is open this shows the draft; a cursor past the end reads 0 rather
            // than failing.
            List<ushort[]> table = draft ?? eepromTable;
            return obisCursor < table.Count ? table[obisCursor][reg - 240] : 0;
        }
        switch (reg)
        {
            case 152: return addressCursor;
            case 157: return traceLevel;
            case 158: return traceDrop;
            case 159: return meterProtocol;
            // Without the capability the register is absent, so a read of it gets exception 2.
            case 223: return ObleroCaps.HasHardwareType(CapsLevel) ? HardwareType : null;
            case 224: return otaState;
            case 225: return otaIdx;
            case 226: return otaSize / PacketBytes;
            case 227: return otaReason;
            case 246: return obisCursor;
            case 247: return obisLastCommand;
            case 248: return (draft ?? eepromTable).Count;
            case 249: return ObisStatus();
        }
        return null;
    }

    /// <summary>Input registers: each table row's value as a double in four registers, in the
    /// word order of register 136.</summary>
    private int? Input(int meter, int reg)
    {
        // Four registers per row, only for configured meters and only when FC04 is in the caps.
        if (meter >= MeterCount || !ObleroCaps.HasFc04(CapsLevel) || reg / 4 >= TableRows)
            return null;
        ulong bits = (ulong)BitConverter.DoubleToInt64Bits(scaled[meter, reg / 4]);
        // With order 0, word 0 holds the double's top 16 bits. Register 5 is row 1, word 1: bits
        // 32..47, or bits 16..31 with the order reversed.
        int word = p1[8] == 0 ? reg % 4 : 3 - reg % 4;
        return (int)((bits >> (48 - 16 * word)) & 0xFFFF);
    }

    private uint P2(int index)
    {
        switch (index)
        {
            case 0: return iecAddress[0];
            case 1: return readsOk;
            case 2: return (uint)((nowMs - bootMs) / 1000);
            case 3: return firmwareOriginal;
            case 4: return firmwareRunning;
            case 5: return initString;
            // Indexes 6..14 are the numeric addresses of meters 1..9; index 0 is meter 0.
            default: return iecAddress[index - 5];
        }
    }

    private int Diag(int index)
    {
        switch (index)
        {
            case 0: return CapsLevel;
            // Whole minutes since boot, capped at 1440.
            case 1: return (int)Math.Min(1440, (nowMs - bootMs) / 60000);
            case 2: return ResetCause;
            case 14: return BlCaps;
            case 15: return BuildId;
            // The source goes in the high byte; the low byte holds the row count for the EEPROM
            // source only.
            case 22: return obisSource << 8 | (obisSource == ObleroDiagnostics.ObisSourceEeprom ? eepromTable.Count : 0);
            case 30: return WrLock();
            default: return diag[index];
        }
    }

    /// <summary>High byte 0xFF with the lock off, else the seconds left in the write window;
    /// low byte the refusals.</summary>
    private int WrLock()
    {
        // The seconds left are rounded up, so 1500 ms left reads 2 and an expired window reads 0.
        int high = p1[9] != 1 ? 0xFF : (int)Math.Max(0, (windowUntilMs - nowMs + 999) / 1000);
        // The refusal count saturates at 0xFF in the low byte.
        return high << 8 | Math.Min(refusals, 0xFF);
    }

    private bool Locked => p1[9] == 1 && nowMs >= windowUntilMs;

    private int ObisStatus()
    {
        // Bit 0x01 is the EEPROM source, 0x02 an open edit and 0x10 a pending source.
        int status = 0;
        if (obisSource == ObleroDiagnostics.ObisSourceEeprom) status |= 0x01;
        if (draft != null) status |= 0x02;
        if (obisSource == ObleroDiagnostics.ObisSourcePending) status |= 0x10;
        return status;
    }

    /// <summary>FC06: 0 when taken, else the exception code.</summary>
    private int Write(int meter, int reg, int value)
    {
        // All writes go to meter 0; other meters get exception 2.
        if (meter != 0)
            return 0x02;
        // The key is taken even while locked. The right value opens a window and any other value
        // closes it.
        if (reg == ObleroRegisters.WriteKey)
        {
            windowUntilMs = value == ObleroRegisters.WriteKeyValue ? nowMs + ObleroRegisters.WriteWindowSeconds * 1000L : 0;
            return 0;
        }
        // Every other write, including one to an unknown register, is checked against the lock
        // first and counts as a refusal while locked.
        int locked = Refused();
        if (locked != 0)
            return locked;
        switch (reg)
        {
            case >= 128 and <= 137:
                string refusal = ObleroP1Settings.Validate((ushort)reg, value, 0);
                // The ROM table holds 64 rows whatever it names.
                int tableRows = obisSource == ObleroDiagnostics.ObisSourceRom ? TableRows : ActiveCodes().Count;
                // Besides the per-register check, the meter count times the rows in use must stay
                // within MaxTableCells.
                if (refusal != null || (reg == ObleroRegisters.MeterCount && value * tableRows > ObleroRegisters.MaxTableCells))
                    return 0x03;
                p1[reg - 128] = (ushort)value;
                // diag[7] counts setting changes and committed OBIS edits.
                diag[7]++;
                return 0;
            case 152:
                if (value >= Meters) return 0x03;
                addressCursor = value;
                return 0;
            case 157:
                if (value > ObleroRegisters.TraceLevelMax || !ObleroCaps.HasTrace(CapsLevel)) return 0x03;
                traceLevel = value;
                // Any level above 0 arms one telegram; writing the level again re-arms it, and
                // writing 0 disarms it.
                traceArmed = value > 0;
                return 0;
            case 159:
                if (value > 2 || !ObleroCaps.HasMeterProtocol(CapsLevel)) return 0x03;
                meterProtocol = value;
                return 0;
            case 192:
                // Only a 0 clears the counters; diag[13] is raised after the clear, so it reads 1
                // after each clear.
                if (value != 0) return 0x03;
                Array.Clear(diag, 0, diag.Length);
                diag[13]++;
                return 0;
            case 224:
                return OtaCommand(value);
            case 246:
                if (value >= TableRows) return 0x03;
                obisCursor = value;
                return 0;
            case 247:
                return ObisCommand(value);
            case 248:
                // Resizes the open draft, adding empty rows or dropping rows from the end; without
                // a draft the write gets exception 3.
                if (draft == null || value < 1 || value > TableRows || value * MeterCount > ObleroRegisters.MaxTableCells) return 0x03;
                while (draft.Count < value) draft.Add(new ushort[ObleroObisTable.RowRegisterCount]);
                draft.RemoveRange(value, draft.Count - value);
                return 0;
        }
        // A register with no case here gets exception 2.
        return 0x02;
    }

    /// <summary>0x04 and a counted refusal while the lock is on and no window is open; a taken
    /// write keeps an open window alive.</summary>
    private int Refused()
    {
        if (Locked)
        {
            refusals++;
            return 0x04;
        }
        // A taken write while a window is open restarts the full window length from now.
        if (windowUntilMs > nowMs)
            windowUntilMs = nowMs + ObleroRegisters.WriteWindowSeconds * 1000L;
        return 0;
    }

    /// <summary>FC16 of two registers: an address text pair, a 32-bit value or an OBIS row pair.</summary>
    private int WriteMultiple(byte[] frame, int meter, int reg, int count)
    {
        // Exactly two registers in a 13-byte frame with a byte count of 4; anything else gets
        // exception 3 before the lock is checked.
        if (meter != 0 || count != 2 || frame.Length != 13 || frame[6] != 4)
            return 0x03;
        int locked = Refused();
        if (locked != 0)
            return locked;
        ushort hi = (ushort)((frame[7] << 8) | frame[8]);
        ushort lo = (ushort)((frame[9] << 8) | frame[10]);
        // The first register is the high half of the 32-bit value.
        uint value = (uint)(hi << 16 | lo);
        // Text pairs start at the even registers 144, 146, 148 and 150 for the meter at
        // addressCursor.
        if (reg >= 144 && reg <= 150 && reg % 2 == 0)
        {
            addressText[addressCursor][reg - 144] = hi;
            addressText[addressCursor][reg - 143] = lo;
            iecAddress[addressCursor] = 0;
            return 0;
        }
        if (reg == 160 || (reg >= 172 && reg <= 188 && reg % 2 == 0))
        {
            // Register 160 is meter 0, and 172..188 are meters 1..9: (172 - 170) / 2 = 1 and (188
            // - 170) / 2 = 9.
            int m = reg == 160 ? 0 : (reg - 170) / 2;
            iecAddress[m] = value;
            Array.Clear(addressText[m], 0, addressText[m].Length);
            return 0;
        }
        if (reg == ObleroRegisters.InitString)
        {
            initString = value;
            return 0;
        }
        // Writes a register pair of the draft row at obisCursor; it needs an open edit and a
        // cursor inside the draft.
        if (reg >= 240 && reg <= 244 && reg % 2 == 0)
        {
            if (draft == null || obisCursor >= draft.Count) return 0x03;
            draft[obisCursor][reg - 240] = hi;
            draft[obisCursor][reg - 239] = lo;
            return 0;
        }
        return 0x02;
    }

    /// <summary>4 opens an edit of the EEPROM table, 2 makes the edit the active table.</summary>
    private int ObisCommand(int command)
    {
        // Each row is cloned, so draft edits do not reach the EEPROM table until command 2.
        if (command == 4)
            draft = eepromTable.ConvertAll(row => (ushort[])row.Clone());
        else if (command == 2 && draft != null)
        {
            eepromTable = draft;
            draft = null;
            obisSource = ObleroDiagnostics.ObisSourceEeprom;
            // Row indexes may now name other codes, so the mask starts over.
            mask.AsSpan().Clear();
            diag[7]++;
        }
        else
            return 0x03;
        // Only a taken command is recorded; a refused one leaves the last command as it was.
        obisLastCommand = command;
        return 0;
    }

    /// <summary>
    /// Gets a code's register form from a one-row table.
    /// </summary>
    private static ushort[] CodeRegisters(string code) =>
        new ObleroObisTable("", new[] { code }).RowRegisters(0);

    // ---- A/B update (registers 224..227, raw packets) ----------------------

    /// <summary>1 START, 2 COMMIT, 3 EXIT, 4 RESUME; a command the state does not allow is
    /// taken and reported in the reason word.</summary>
    private int OtaCommand(int command)
    {
        // Every command needs the A/B staging bit in BlCaps; without it the write gets exception
        // 3.
        if (command < 1 || command > 4 || (BlCaps & ObleroDiagnostics.BlCapsAbStagingBit) == 0)
            return 0x03;
        if (command == 1)
        {
            // START always resets progress and the reason, even in the middle of a session.
            otaState = OtaSession;
            otaIdx = otaSize = otaReason = 0;
            otaLastCounter = -1;
            otaTickMs = nowMs;
        }
        else if (command == 2)
        {
            // COMMIT outside Complete is accepted but changes nothing except the reason.
            if (otaState != OtaComplete) { otaReason = OtaReasonState; return 0; }
            // The header holds the CRC little endian in bytes 4..5, covering bytes 16 up to the
            // image size.
            int crc = staging[4] | staging[5] << 8;
            if (SimulatedTalsara.AbCrc16(staging, 16, otaSize - 16) != crc)
            {
                otaReason = OtaReasonCrc;
                otaState = OtaIdle;
                return 0;
            }
            // The card resets at once; its loader copies the image, silent meanwhile, and then
            // the new application runs.
            int packets = otaSize / PacketBytes;
            otaState = OtaIdle;
            otaIdx = otaSize = 0;
            RunNewImage();
            // The copy time grows with the image: each packet adds CopyMsPerPacket milliseconds of
            // silence.
            busyUntilMs = nowMs + packets * CopyMsPerPacket;
        }
        else if (command == 3)
            otaState = OtaIdle;
        else if (otaState == OtaIdle && otaIdx > 0 && otaSize > 0)
        {
            // RESUME needs an idle state with progress kept; it continues at otaIdx, and only the
            // repeat detection starts over.
            otaState = OtaSession;
            otaLastCounter = -1;
            otaTickMs = nowMs;
        }
        else
            otaReason = OtaReasonResume;
        return 0;
    }

    private void RunNewImage()
    {
        if (nextFirmware != 0)
            firmwareRunning = nextFirmware;
        // Without a set BUILD_ID the next image runs with the old one plus 1.
        BuildId = nextBuildId != 0 ? nextBuildId : (ushort)(BuildId + 1);
        nextFirmware = 0;
        nextBuildId = 0;
        ResetCause = 0;
        Boot();
        nextRoundMs = Math.Max(nextRoundMs, busyUntilMs);
    }

    /// <summary>Raw bytes in the A/B session or the legacy loader: one 68-byte packet per write.</summary>
    public byte[] HandlePacket(byte[] frame)
    {
        // The wire form is the start byte, the counter, the payload, and then the checksum at byte
        // 66.
        if (frame == null || frame.Length != PacketChannel.WireBytes || frame[0] != PacketChannel.Start)
            return null;
        int counter = frame[1];
        var block = new byte[PacketBytes];
        Array.Copy(frame, 2, block, 0, PacketBytes);
        // A bad checksum returns only XON: nothing is stored, and the session timer is not
        // refreshed.
        if (PacketChannel.Checksum((byte)counter, block) != frame[66])
            return new[] { PacketChannel.Xon };
        // The legacy loader takes precedence over an A/B session.
        if (loader == Loader.Running)
            return LoaderPacket(counter, block);
        if (otaState != OtaSession)
            return null;
        // Any valid packet, repeats included, keeps the session alive.
        otaTickMs = nowMs;
        // A repeat of the last counter is acknowledged again but not stored, so a lost
        // acknowledgement can be recovered.
        if (counter == otaLastCounter)
            return Ack();
        if (otaIdx == 0)
        {
            // Packet 0 is the header: the size is little endian in bytes 0..3, with bytes 2 and 3
            // zero, and byte 6 names the hardware type.
            int size = BitConverter.ToInt32(block, 0);
            if (block[2] != 0 || block[3] != 0 || block[6] != HardwareType || size % PacketBytes != 0
                || size <= FirmwareImage.ObleroApplicationStart || size > staging.Length)
            {
                otaReason = OtaReasonHeader;
                otaState = OtaIdle;
                return null;
            }
            otaSize = size;
        }
        else if (otaIdx * PacketBytes >= otaSize)
        {
            // Reached after a completed image is exited and resumed: the next new packet ends the
            // session with reason Sequence.
            otaReason = OtaReasonSequence;
            otaState = OtaIdle;
            return null;
        }
        Array.Copy(block, 0, staging, otaIdx * PacketBytes, PacketBytes);
        otaIdx++;
        otaLastCounter = counter;
        // Complete once the bytes stored reach the size; a four-packet image completes on its
        // fourth packet and then waits for COMMIT.
        if (otaIdx * PacketBytes >= otaSize)
            otaState = OtaComplete;
        return Ack();
    }

    private static byte[] Ack() => new[] { PacketChannel.Xon, PacketChannel.AckLoad };

    // ---- Legacy loader ------------------------------------------------------

    /// <summary>Packet 0 must name the loader's hardware type; the loader runs the image once
    /// its last packet is in.</summary>
    private byte[] LoaderPacket(int counter, byte[] block)
    {
        // Repeats are acknowledged again only after packet 0.
        if (loaderIdx > 0 && counter == loaderLastCounter)
            return Ack();
        // The counter must match the packet index modulo CounterWrap; otherwise a lone XON asks
        // for the packet again.
        if (counter != loaderIdx % PacketChannel.CounterWrap)
            return new[] { PacketChannel.Xon };
        if (loaderIdx == 0)
        {
            int size = BitConverter.ToInt32(block, 0);
            // Here bytes 2 and 3 are not checked, only that the size is a positive multiple of a
            // packet.
            if (block[6] != LegacyHardwareType || size <= 0 || size % PacketBytes != 0)
                return new[] { PacketChannel.Xon };
            loaderSize = size;
        }
        loaderImage.AddRange(block);
        loaderIdx++;
        loaderLastCounter = counter;
        // The image runs as soon as its last packet is in, with no copy delay.
        if (loaderIdx * PacketBytes >= loaderSize)
        {
            loader = Loader.Off;
            RunNewImage();
        }
        return Ack();
    }

    /// <summary>"v3.0 07.09.2026" as the four stamp bytes ObleroFirmwareStamp reads.</summary>
    private static uint StampOf(string firmware)
    {
        // Splitting on space and dots gives five parts: major, minor, day, month and year.
        string[] parts = firmware.TrimStart('v').Split(' ', '.');
        int major = int.Parse(parts[0], CultureInfo.InvariantCulture);
        int minor = int.Parse(parts[1], CultureInfo.InvariantCulture);
        int day = int.Parse(parts[2], CultureInfo.InvariantCulture);
        int month = int.Parse(parts[3], CultureInfo.InvariantCulture);
        int year = int.Parse(parts[4], CultureInfo.InvariantCulture);
        // The top byte holds the day; the next holds the month in its high nibble and year bits
        // 8..11 in its low nibble; then the year's low byte; and the lowest byte holds the major
        // and minor nibbles, so 3.0 gives 0x30.
        return (uint)(day << 24 | (month << 4 | year >> 8) << 16 | (year & 0xFF) << 8 | major << 4 | minor);
    }

    /// <summary>A meter's link counters, registers 228..237.</summary>
    private sealed class Health
    {
        public int Ok, Fail, Consecutive;
        /// <summary>
        /// -1 means the meter has never been read.
        /// </summary>
        public long LastGoodMs = -1;

        public int Word(int index, long nowMs)
        {
            switch (index)
            {
                case 0: return Ok;
                case 1: return Fail;
                case 2: return Consecutive;
                // The seconds since the last good read, capped at 0xFFFE; a meter never read gives
                // NeverRead.
                case 3: return LastGoodMs < 0 ? ObleroHealth.NeverRead : (int)Math.Min(0xFFFE, (nowMs - LastGoodMs) / 1000);
                default: return 0;
            }
        }
    }

    /// <summary>One line a meter sends: code(value*unit); the value grows by Step each read.</summary>
    private sealed class MeterLine
    {
        private readonly string format;

        public MeterLine(string code, double value, string unit, string format, double step)
        {
            Code = code;
            Value = value;
            Unit = unit;
            this.format = format;
            Step = step;
        }

        public string Code { get; }
        public double Value { get; set; }
        public string Unit { get; }
        public double Step { get; }
        /// <summary>
        /// The invariant culture keeps a dot as the decimal point, which Raw relies on.
        /// </summary>
        public string Digits => Value.ToString(format, CultureInfo.InvariantCulture);
        public string Text => Code + "(" + Digits + (Unit.Length > 0 ? "*" + Unit : "") + ")";
        /// <summary>The digits without the decimal point, as the data rows hold them.</summary>
        public uint Raw => uint.Parse(Digits.Replace(".", ""), CultureInfo.InvariantCulture);
    }
}
