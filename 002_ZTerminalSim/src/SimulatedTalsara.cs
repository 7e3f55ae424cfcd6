using System;
using System.Collections.Generic;
using ZTerminal.Talsara;
using ZTerminal.Modbus;

namespace ZTerminal.Sim;

/// <summary>
/// Simulated field unit that answers Modbus RTU frames through Handle. All time comes from
/// AdvanceMs and AdvanceSeconds, except AutoPulse, which reads the wall clock.
/// </summary>
public sealed class SimulatedTalsara
{
    private const ushort LockClosed = 0x8765;
    private const ushort DefaultUgain = 0xCE40;

    private uint uptimeSeconds;
    private bool v3;

    /// <summary>
    /// Raw RMS words that RemovePhase writes into rawRms 8–13, one per phase. They are kept exactly
    /// as recorded.
    /// </summary>
    private static readonly ushort[] RecordedUrmsLsb = { 0x0000, 0xDA00, 0xF000 };
    private static readonly ushort[] RecordedIrmsLsb = { 0xD200, 0xFE00, 0xFE00 };

    private bool lockEnabled;
    private bool keyWindowOpen;
    private int v3Baud;
    private int v3Framing;
    private int v3Watchdog;
    private int v3Debounce;
    private int v3Filter;
    private const int AiSaturated = 0xFFF0;

    // V3 internal A/B bootloader slot (v3.0.0) — a model of the 91202157A
    // specification's bootloader section.
    public const int AbIdle = 0, AbSession = 1, AbComplete = 2, AbCommitPending = 3;
    /// <summary>
    /// Error codes readable at 0xE3. AbCommand and AbPacket report failures here instead of raising
    /// a Modbus exception.
    /// </summary>
    public const int AbErrLegacyLoader = 1, AbErrHeader = 2, AbErrSequence = 3,
        AbErrResume = 4, AbErrCrc = 5, AbErrTimeout = 6, AbErrState = 7;
    /// <summary>
    /// The 30 KiB staging area holds 480 packets of 64 bytes. An accepted header length must exceed
    /// 2048 bytes and fit in that space.
    /// </summary>
    public const int AbSessionTimeoutMs = 10000, AbResetWaitMs = 300,
        AbTriggerWindowMs = 10000, AbStagingCapacity = 30 * 1024,
        AbApplicationStart = 2 * 1024,
        AbPacketBytes = 64,
        LegacyHardwareType = 7;
    /// <summary>
    /// A bootloader counts as A/B capable only when bit 0x0008 of Diag[10] is set. 0x011F has that
    /// bit and 0 does not.
    /// </summary>
    public const ushort AbMetaMagic = 0x4855, AbBlCapsAb = 0x011F, AbBlCapsLegacy = 0;

    /// <summary>
    /// Any variant not listed, Vi3 included, reports 19.
    /// </summary>
    public static int AbHardwareTypeOf(TalsaraVariant variant) =>
        variant switch
        {
            TalsaraVariant.DigitalOut => 15,
            TalsaraVariant.DigitalIn => 16,
            TalsaraVariant.AnalogIn => 17,
            TalsaraVariant.AnalogOut => 18,
            _ => 19,
        };

    public bool AbCapable
    {
        get => (Diag[10] & 0x0008) != 0;
        set
        {
            // The setter writes the whole capability word and the hardware type together, so a
            // legacy unit then expects headers stamped with type 7.
            Diag[10] = value ? AbBlCapsAb : AbBlCapsLegacy;
            Diag[13] = (ushort)(value ? AbHardwareTypeOf(Variant) : LegacyHardwareType);
        }
    }

    public void SetHardwareType(int hw)
    {
        Diag[13] = (ushort)hw;
    }
    public int AbHardwareType => Diag[13];
    public int AbState => abState;
    public int AbPacketsAccepted => abIdx;
    /// <summary>
    /// Derived from the header length, so a 4096-byte image gives 64 packets. It reads 0 until a
    /// header is accepted.
    /// </summary>
    public int AbTotalPackets => abSize / AbPacketBytes;
    public int AbLastError => abErr;
    /// <summary>True while an update session accepts raw packets.</summary>
    public bool InRawPacketMode => abState == AbSession;
    public int AbDuplicatePackets { get; private set; }
    public int AbChecksumErrors { get; private set; }
    /// <summary>Committed applications (reset + verify path).</summary>
    public int AbCommits { get; private set; }
    /// <summary>A copy of the staged image prefix accepted so far.</summary>
    public byte[] AbStagedImage
    {
        // Copies abSize bytes, the length taken from the accepted header, so the tail may still
        // hold erased 0xFF bytes.
        get { var img = new byte[abSize]; Array.Copy(abStaging, img, abSize); return img; }
    }

    public byte[] AbMetadata => abMeta == null ? null : (byte[])abMeta.Clone();

    public int AbCommitMsPerPacket { get; set; } = 30;
    /// <summary>The committed application image (null before any commit).</summary>
    public byte[] AbAppliedImage =>
        abAppliedImage == null ? null : (byte[])abAppliedImage.Clone();

    /// <summary>True once a committed application is copied to application
    /// flash; false while running legacy firmware.</summary>
    public bool AbImageApplied => abAppliedImage != null;

    private readonly ushort[] p1 = { 1, 1, 0, 0, 0 };
    private readonly ushort[] p2 = new ushort[10];
    private readonly ushort[] repower = new ushort[8];
    private readonly ushort[] resetValues = new ushort[8];
    private readonly ushort[] safeValues = { 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF };
    private readonly ushort[] aiMode = new ushort[8];
    private readonly bool[] outputs = new bool[8];
    private readonly bool[] inputs = { true, false, false, true, false, true, false, false };
    private readonly ushort[] analogIn = { 100, 200, 300, 400, 500, 600, 700, 800 };
    private readonly ushort[] analogOut = new ushort[8];
    private readonly float[] measurement = new float[71];
    private readonly float[][] harmonicsI = new float[3][];
    private readonly float[][] harmonicsV = new float[3][];
    private readonly ushort[] statusConfig = new ushort[14];
    private readonly ushort[] calibration = new ushort[112];
    private readonly ushort[] rawRms = new ushort[14];
    /// <summary>
    /// Diagnostic words, read at 0xC0–0xD8 on V3. They also hold the capability word (10), the
    /// hardware type (13) and the lock state with its refusal count (17).
    /// </summary>
    public readonly ushort[] Diag = BuildDiag();
    private int v3Turnaround = 5;
    private int v3DailyHours = 24;
    private int v3WireThreshold = 6553;

    public SimulatedTalsara(TalsaraVariant variant)
    {
        Variant = variant;
        // BL_HARDWARE_TYPE names the CPU build (15–18 for the models, never
        // the legacy constant 7) on every unit.
        Diag[13] = (ushort)AbHardwareTypeOf(variant);
        SetP2(0, 0);
        SetP2(2, 0);
        // P2 words 0–1 hold the exchange counter and words 2–3 the uptime. These calls set the
        // remaining words, which the device only reports.
        SetP2(4, 245885216);
        SetP2(6, 388491011);
        measurement[16] = 230.1f;
        measurement[17] = 229.8f;
        measurement[18] = 230.4f;
        measurement[19] = 0.02f;
        measurement[20] = 5.01f;
        measurement[21] = 4.98f;
        measurement[22] = 5.03f;
        measurement[23] = 50.0f;
        measurement[27] = 25.5f;
        measurement[0] = 3450.0f;
        measurement[1] = 1150.0f;
        measurement[2] = 1148.0f;
        measurement[3] = 1152.0f;
        for (int phase = 0; phase < 3; phase++)
        {
            harmonicsI[phase] = new float[32];
            harmonicsV[phase] = new float[32];
            for (int i = 0; i < 31; i++)
            {
                harmonicsI[phase][i] = 10.0f / (i + 2);
                harmonicsV[phase][i] = 2.0f / (i + 2);
            }
            harmonicsI[phase][31] = 4.2f;
            harmonicsV[phase][31] = 1.1f;
        }
        statusConfig[12] = 0x0087;
        statusConfig[4] = 0x0000;
        statusConfig[6] = 18000;
        calibration[12] = 0x0087;
        calibration[3] = 0x0087;
        for (int phase = 0; phase < 3; phase++)
        {
            // Voltage gain per phase sits at 97, 101 and 105. MeasurementView divides it by
            // DefaultUgain, so the default word means unit gain.
            calibration[97 + phase * 4] = DefaultUgain;
            calibration[98 + phase * 4] = 30000;
        }
        // 0x6D (109) lies inside the range 97–110 that is summed into word 111, so it must be set
        // before that checksum.
        calibration[0x6D] = 30000;
        calibration[0] = LockClosed;
        calibration[1] = 0x0861;
        calibration[2] = 0xC468;
        calibration[4] = 0;
        // Each checksum is computed after every word it covers has been set; reordering these
        // lines would leave a stale checksum.
        calibration[11] = TalsaraCalibration.Checksum(calibration, 1, 10);
        calibration[96] = LockClosed;
        calibration[111] = TalsaraCalibration.Checksum(calibration, 97, 14);
        rawRms[1] = 0x59E2;
        rawRms[2] = 0x59C4;
        rawRms[3] = 0x5A00;
        rawRms[5] = 0x1392;
        rawRms[6] = 0x1374;
        rawRms[7] = 0x13A6;
        measurement[28] = 0.0f;
        measurement[29] = -120.0f;
        measurement[30] = 120.0f;
        measurement[24] = -30.0f;
        measurement[25] = -28.0f;
        measurement[26] = -32.0f;
    }

    public TalsaraVariant Variant { get; }

    /// <summary>
    /// Switching V3 also changes P2 words 6–7, the reported firmware value. AbOnBoot may later
    /// overwrite them.
    /// </summary>
    public bool V3
    {
        get => v3;
        set
        {
            v3 = value;
            SetP2(6, unchecked((uint)(value ? 0x11B7EA30 : 388491011)));
        }
    }

    /// <summary>The write lock (Backdoor 2.5.10, p. 53): protected registers
    /// refuse writes until the key window is opened with 0x4C4B.</summary>
    public void SetWriteLock(bool enabled)
    {
        // Any change to the lock closes the key window, so a key sent earlier never carries over.
        lockEnabled = enabled;
        keyWindowOpen = false;
        UpdateLockDiag();
    }

    /// <summary>E2PROM-damage model: opening the key window changes nothing.</summary>
    public bool KeyIgnored { get; set; }

    private void UpdateLockDiag()
    {
        // High byte: 255 means lock off, 0 locked, 120 key window open. The low byte is the
        // refusal counter and is kept. Example: locked with 3 refusals gives 0x0003; opening the
        // window gives 0x7803.
        int state = lockEnabled ? (keyWindowOpen ? 120 : 0) : 255;
        Diag[17] = (ushort)((state << 8) | (Diag[17] & 0x00FF));
    }

    /// <summary>Reads a V3 setting (P1 base, 2.5.10 addresses 128–145) through
    /// the device — the same value a host reads over Modbus.</summary>
    public int V3Setting(int reg) => V3P1Read(reg);

    public ushort SafeValue(int index) => safeValues[index];
    public void SetCounter(int index, ushort value) => repower[index] = value;
    /// <summary>
    /// Safe-mode channels exist only on DigitalOut (0x48–0x4F, 8 channels) and AnalogOut (0x48–0x4C, 5
    /// channels).
    /// </summary>
    private bool SafeApplies(int reg)
    {
        int channel = reg - 0x48;
        return Variant == TalsaraVariant.DigitalOut ? channel >= 0 && channel < 8
            : Variant == TalsaraVariant.AnalogOut && channel >= 0 && channel < 5;
    }
    /// <summary>
    /// 0xFFFF is accepted on both variants. Otherwise DigitalOut takes 0 or 1 and AnalogOut takes values up to
    /// 1000.
    /// </summary>
    private bool SafeValueOk(int v) =>
        v == 0xFFFF || (Variant == TalsaraVariant.DigitalOut ? v <= 1 : v <= 1000);

    /// <summary>Block writes (FC16) to retained input counters — V3 DigitalIn only,
    /// all-zero (Backdoor 2.3.21, p. 89).</summary>
    private byte[] WriteRegisters(byte[] frame, int hi, int reg, int count)
    {
        // USE v2.3.21: AI mode blocks (Backdoor 2.3.21, p. 93).
        if (V3 && hi == 0 && count >= 1 && reg >= 0x50 && reg <= 0x5F)
            return WriteAiModes(frame, reg, count);
        // The counter block 0x40–0x47 (71) exists on V3 DigitalIn only. Any other request gets null,
        // which becomes a silent drop.
        if (
            !V3
            || Variant != TalsaraVariant.DigitalIn
            || hi != 0
            || count < 1
            || reg < 0x40
            || reg + count - 1 > 71
        )
            return null;
        // A frame is 7 header bytes, 2 bytes per register and 2 CRC bytes, and the byte count in
        // frame[6] must match. Example: 3 registers need at least 15 bytes with frame[6] = 6.
        if (
            frame.Length < 7 + 2 * count + 2
            || frame[6] != 2 * count
        )
            return null;
        // All values are checked before any counter is cleared, so a rejected block changes
        // nothing.
        for (int i = 0; i < count; i++)
            if (frame[7 + 2 * i] != 0 || frame[8 + 2 * i] != 0)
                return new byte[] { 0x90, 0x03 };
        for (int i = 0; i < count; i++)
            repower[reg - 0x40 + i] = 0;
        // The response echoes the start address and the register count.
        return new byte[] { 0x10, 0x00, (byte)reg, (byte)(count >> 8), (byte)count };
    }

    /// <summary>A device-edge analog input (0–10 V dry contact; USE v3.0.0
    /// AI-8ch ORIC&amp;MNGR). Channels are 1-based.</summary>
    public void SetAnalogInput(int channel, ushort raw)
    {
        if (channel < 1 || channel > analogIn.Length)
            throw new ArgumentOutOfRangeException(nameof(channel));
        analogIn[channel - 1] = raw;
    }

    /// <summary>AI mode (0 OFF / 1 Voltmeter; Backdoor 3.0.0,
    /// p. 18). Channels are 1-based.</summary>
    public int AiMode(int channel) => aiMode[channel - 1];

    /// <summary>AI status (0 OK / 1 Error / 3 Saturated).
    /// Wire = analogIn &lt; V3WireThreshold (6553 = 1.0 V, Backdoor 3.0.0 p. 37).</summary>
    private ushort AiStatus(int index) =>
        aiMode[index] == 0 ? (ushort)0
        : analogIn[index] >= AiSaturated ? (ushort)3
        : analogIn[index] < v3WireThreshold ? (ushort)1
        : (ushort)0;

    private static byte[] Exc(byte fc, int code) => new byte[] { (byte)(fc | 0x80), (byte)code };

    private byte[] WriteAiModes(byte[] frame, int reg, int count)
    {
        const byte fc = 0x10;
        // A malformed frame gets no response. The address, lock and value checks below answer with
        // exceptions, in that order.
        if (frame.Length < 7 + 2 * count + 2 || frame[6] != 2 * count)
            return null;
        if (Variant != TalsaraVariant.AnalogIn
            || reg + count - 1 > 0x57)
            return Exc(fc, 0x02);
        if (lockEnabled && !keyWindowOpen)
        {
            // The refusal counter in the low byte of Diag[17] saturates at 255; the lock state in
            // the high byte is kept.
            Diag[17] = (ushort)((Diag[17] & 0xFF00) | Math.Min(255, (Diag[17] & 0xFF) + 1));
            return Exc(fc, 0x04);
        }
        // Only 0x0000 and 0x0001 pass, and every word is checked before any mode is stored.
        for (int i = 0; i < count; i++)
            if (frame[7 + 2 * i] != 0 || frame[8 + 2 * i] > 1)
                return Exc(fc, 0x03);
        for (int i = 0; i < count; i++)
            aiMode[reg - 0x50 + i] = frame[8 + 2 * i];
        return new byte[] { fc, 0x00, (byte)reg, (byte)(count >> 8), (byte)count };
    }

    /// <summary>
    /// Lists which V3 settings exist on this variant. 0x80–0x83 are absent because V3P1Read serves
    /// them from p1 before this check.
    /// </summary>
    private bool V3P1Applies(int reg)
    {
        return reg switch
        {
            0x84 or 0x85 or 0x86 or 0x89 or 0x8A or 0x8B or 0x8E => true,
            0x8D => Variant is TalsaraVariant.DigitalOut or TalsaraVariant.AnalogOut,
            0x8F => Variant == TalsaraVariant.DigitalIn,
            0x90 or 0x91 => Variant == TalsaraVariant.AnalogIn,
            _ => false,
        };
    }

    private int V3P1Read(int reg)
    {
        // 0x80–0x84 come from p1 on every variant, ahead of the applicability check.
        if (reg >= 0x80 && reg <= 0x84)
            return p1[reg - 0x80];
        if (!V3P1Applies(reg))
            return 0;
        // WRITE_LOCK_SEQ (0x8A) applies but always reads back 0.
        return reg switch
        {
            0x85 => v3Baud,
            0x86 => v3Framing,
            0x89 => lockEnabled ? 1 : 0,
            0x8B => v3Turnaround,
            0x8D => v3Watchdog,
            0x8E => v3DailyHours,
            0x8F => v3Debounce,
            0x90 => v3Filter,
            0x91 => v3WireThreshold,
            _ => 0,
        };
    }

    /// <summary>
    /// Only upper bounds are checked, apart from TURNAROUND_TIME, because values taken from the
    /// frame are never negative.
    /// </summary>
    private static bool V3P1ValueOk(int reg, int v)
    {
        // USE v2.3.21 §2.4.3.3 informative value ranges.
        return reg switch
        {
            0x84 or 0x86 => v <= 2,          // BCKDOOR, FRAMING 0..2
            0x85 => v <= 5,                  // BAUDRATE 0..5
            0x89 => v <= 1,                  // WRITE_LOCK 0..1
            0x8A => v == 0x4C4B || v == 0,   // WRITE_LOCK_SEQ
            0x8B => v >= 1 && v <= 20,       // TURNAROUND_TIME 1..20 ms
            0x8D => v <= 3600,               // comms watchdog 0..3600 s
            0x8E or 0x8F => v <= 255,        // DAILY_OPERATING_HOURS, BUTTON_DEBOUNCE_TIME 0..255
            0x90 => v <= 6,                  // ADC_FILTER_TIME 0..6
            _ => true,
        };
    }

    /// <summary>
    /// An FC06 exception is function code 0x06 with the high bit set, followed by the exception
    /// code.
    /// </summary>
    private static byte[] Exception06(int code) => new byte[] { 0x86, (byte)code };

    /// <summary>Protected per Backdoor 2.5.10, p. 53.</summary>
    private bool LockedAddress(int reg)
    {
        // 2.5.10 §2.4.3.3.3: WRITE_LOCK_SEQ (0x8A) never takes values — the
        // key opens the window.
        if (reg == 0x8A)
            return false;
        // Per-setting applicability (2.5.10 pp. 66–70): a setting the
        // variant lacks is not protected.
        if (reg >= 0x85 && reg <= 0x91 && !V3P1Applies(reg))
            return false;
        // Every remaining P1 address 0x80–0x91 is protected, including 0x89 itself, so switching
        // the lock off needs an open key window.
        if (reg >= 0x80 && reg <= 0x91)
            return true;
        if (Variant == TalsaraVariant.DigitalIn)
            return false;
        // The digital counter block starts at 0x40 and the safe-value block at 0x48; both span the
        // variant's channel count.
        int digital = TalsaraRegisters.ChannelCount(Variant);
        if (reg >= 0x40 && reg <= 0x40 + digital - 1)
            return true;
        if ((Variant == TalsaraVariant.DigitalOut || Variant == TalsaraVariant.AnalogOut) && reg >= 0x48 && reg <= 0x48 + digital - 1)
            return true;
        // AI modes (USE v2.3.21): protected block, keyed like safe modes.
        return Variant == TalsaraVariant.AnalogIn && reg >= 0x50 && reg <= 0x50 + 8 - 1;
    }

    /// <summary>
    /// Only the low byte of P1 word 0 is the unit address, and writes store value &amp; 0xFF.
    /// </summary>
    public byte UnitId => (byte)p1[0];

    public int SilentDrops { get; private set; }

    // ---- Observability for tests driving the device end-to-end ------------
    public bool[] Outputs => (bool[])outputs.Clone();
    public ushort[] AnalogOut => (ushort[])analogOut.Clone();

    public ushort StatusConfig(int offset) => statusConfig[offset];
    public ushort Calibration(int offset) => calibration[offset];
    /// <summary>The simulated device's retained counter by index (0–7).</summary>
    public ushort Repower(int index) => repower[index];

    public ushort P1(int index) => p1[index];
    /// <summary>
    /// P2 words 0–1 form one 32-bit count, high word first. IncrementReadCounter adds one per
    /// answered request.
    /// </summary>
    public uint ReadCounter => (uint)((p2[0] << 16) | p2[1]);
    public uint UptimeSeconds => uptimeSeconds;
    public ushort ResetValue(int index) => resetValues[index];
    public bool GainAffectsMeasurement { get; set; } = true;
    public bool ConfigUnlockResetsBlock { get; set; }

    public void SetInput(int channel, bool on)
    {
        if (channel < 1 || channel > inputs.Length)
            throw new ArgumentOutOfRangeException(nameof(channel));
        // Only an off-to-on change counts, and only on DigitalIn. Setting the same state twice counts
        // nothing.
        bool wasOff = !inputs[channel - 1];
        inputs[channel - 1] = on;
        if (wasOff && on && Variant == TalsaraVariant.DigitalIn)
            repower[channel - 1]++;
    }

    public bool Input(int channel) => inputs[channel - 1];

    public void SetPhaseVoltage(int phase, float volts)
    {
        if (Variant != TalsaraVariant.Vi3)
            throw new InvalidOperationException("phase voltage exists only on V-I");
        if (phase < 0 || phase > 2)
            throw new ArgumentOutOfRangeException(nameof(phase));
        // Measurement floats 16–18 are the phase voltages that MeasurementView scales.
        measurement[16 + phase] = volts;
    }

    public void RemovePhase(int phase)
    {
        if (Variant != TalsaraVariant.Vi3)
            throw new InvalidOperationException("phases exist only on V-I");
        if (phase < 0 || phase > 2)
            throw new ArgumentOutOfRangeException(nameof(phase));
        measurement[16 + phase] = 0.0f;
        measurement[20 + phase] = 0.0f;
        rawRms[1 + phase] = 0;
        rawRms[5 + phase] = 0;
        rawRms[8 + phase] = RecordedUrmsLsb[phase];
        rawRms[11 + phase] = RecordedIrmsLsb[phase];
    }

    public void SetStatusConfigRaw(int offset, ushort value)
    {
        if (offset < 0 || offset >= statusConfig.Length)
            throw new ArgumentOutOfRangeException(nameof(offset));
        statusConfig[offset] = value;
    }

    /// <summary>When positive, every Modbus exchange toggles input 1 after this
    /// many milliseconds — a continuously exercised device.</summary>
    public int AutoPulseMs { get; set; }
    /// <summary>
    /// Uses wall-clock time, not the simulated clock, so AdvanceMs does not move it.
    /// </summary>
    private DateTime lastPulse = DateTime.UtcNow;

    private void AutoPulse()
    {
        if (AutoPulseMs <= 0 || Variant != TalsaraVariant.DigitalIn) return;
        if ((DateTime.UtcNow - lastPulse).TotalMilliseconds < AutoPulseMs) return;
        lastPulse = DateTime.UtcNow;
        // Each call toggles the input, so the counter rises on every second pulse.
        SetInput(1, !inputs[0]); // each rising edge increments the counter
    }

    public void PowerCycle() => Boot();

    public void SelfReset()
    {
        // The output snapshot is taken only while p1[1] is set. p1[3] marks the next Boot as a
        // self-reset.
        if (p1[1] == 1)
        {
            for (int i = 0; i < resetValues.Length; i++)
                resetValues[i] = outputs[i] ? (ushort)1 : (ushort)0;
            p1[3] = 1;
        }

        Boot();
    }

    /// <summary>Elapses operating time, honouring the daily auto-reset
    /// (Backdoor 2.3.21 §2.4.4.3): at 24 h of operation the device performs a
    /// self-reset and restarts.</summary>
    public void AdvanceSeconds(int seconds)
    {
        if (seconds < 0)
            throw new ArgumentOutOfRangeException(nameof(seconds));
        AdvanceMs((long)seconds * 1000);
    }

    private void Boot()
    {
        // On DigitalOut, outputs come from the self-reset snapshot, otherwise from repower when p1[2] is
        // set after a power cycle, otherwise all off. Only bit 0 of each word is used.
        if (Variant == TalsaraVariant.DigitalOut)
        {
            ushort[] values = null;
            if (p1[1] == 1 && p1[3] == 1)
                values = resetValues;
            else if (p1[2] == 1 && p1[3] == 0)
                values = repower;
            for (int i = 0; i < outputs.Length; i++)
                outputs[i] = values != null && (values[i] & 1) != 0;
        }

        // The snapshot is cleared only after the outputs have been restored from it.
        if (p1[3] == 1)
        {
            Array.Clear(resetValues, 0, resetValues.Length);
            p1[3] = 0;
        }

        uptimeSeconds = 0;
        SetP2(2, 0);
        // AbOnBoot runs last, so the reboot of a committed image sees the uptime already zeroed.
        AbOnBoot(); // A/B: commit a staged image / apply metadata on reboot
    }

    private byte[] HandleModbus(byte[] frame)
    {
        // Short or CRC-failed frames count as silent drops. Frames for another unit return null
        // without being counted.
        if (frame == null || frame.Length < 6 || !Crc16.Check(frame))
            return Silent();
        bool broadcast = frame[0] == 0xFF;
        if (!broadcast && frame[0] != UnitId)
            return null;
        // Broadcast (0xFF) requests are answered with 0xFF as the unit address.
        byte unit = broadcast ? (byte)0xFF : UnitId;
        byte function = frame[1];
        int hi = frame[2];
        int reg = frame[3];
        int value = (frame[4] << 8) | frame[5];

        // Under V3, FC06 to 0xE0 is the update command register; every other FC06 goes to
        // WriteRegister.
        byte[] response = function switch
        {
            0x01 => Bits(function, outputs, reg, value, TalsaraVariant.DigitalOut),
            0x02 => Bits(function, inputs, reg, value, TalsaraVariant.DigitalIn),
            0x03 => Holding(hi, reg, value),
            0x04 => Input(hi, reg, value),
            0x05 => WriteCoil(reg, value),
            0x06 => V3 && hi == 0 && reg == 0xE0 ? WriteOta(value, broadcast) : WriteRegister(hi, reg, value),
            0x0F => WriteCoils(frame, reg, value),
            0x10 => WriteRegisters(frame, hi, reg, value),
            _ => null
        };
        // Every unanswered request counts as a silent drop, including a rejected one that returned
        // null.
        if (response == null)
            return Silent();
        // The exchange counter counts only answered requests.
        IncrementReadCounter();
        return ModbusRequest.Rtu(unit, response);
    }

    /// <summary>Quiet timeout when the addressed unit ignores a request (no response).
    /// Counted as a silent drop for the application timeout limit.</summary>
    private byte[] Silent()
    {
        SilentDrops++; // Backdoor 2.3.21, Appendix B §10.4: 5 consecutive timeouts → comms error
        return null;
    }

    private byte[] Bits(byte fc, bool[] source, int reg, int count, TalsaraVariant needed)
    {
        // PLC Viewer 4.6: 1..channels are outputs on DigitalOut, inputs on DigitalIn.
        int channels = TalsaraRegisters.ChannelCount(Variant);
        // reg is a 1-based channel, and bits are packed from bit 0 into one byte. Example: inputs
        // 1–4 on DigitalIn as initialised give 0x09.
        if (Variant != needed || reg is < 1 or > 8 || count < 1 || reg - 1 + count > channels)
            return null;
        int packed = 0;
        int start = reg - 1;
        int destination = 0;
        while (start < Math.Min(reg - 1 + count, source.Length))
        {
            if (source[start])
                packed |= 1 << destination;
            start++;
            destination++;
        }
        return new byte[] { fc, 0x01, (byte)packed };
    }

    private byte[] Holding(int hi, int reg, int count)
    {
        // 2.5.10 maintenance slot (0xE0–0xE3), V3 §2.4.3.2.4.
        if (V3 && hi == 0 && reg >= 0xE0 && reg <= 0xE3)
            return ReadOta(reg, count);
        if (hi != 0 || count < 1)
            return null;

        List<ushort> values = new List<ushort>();
        // Under V3, blocks 0x48–0x4F and 0x50–0x5F answer a wrong variant or range with an
        // exception instead of silence.
        if (V3 && reg >= 0x48 && reg <= 0x4F)
        {
            if (Variant != TalsaraVariant.DigitalOut && Variant != TalsaraVariant.AnalogOut)
                return new byte[] { 0x83, 0x02 };
            if (reg - 0x48 + count > 8)
                return new byte[] { 0x83, 0x03 };
            for (int i = reg - 0x48; i < reg - 0x48 + count; i++)
                values.Add(SafeApplies(0x48 + i) ? safeValues[i] : (ushort)0);
        }
        else if (V3 && reg >= 0x50 && reg <= 0x5F)
        {
            // USE v2.3.21: AI modes and statuses (Backdoor 2.3.21, p. 93).
            if (Variant != TalsaraVariant.AnalogIn)
                return new byte[] { 0x83, 0x02 };
            // 0x50–0x57 read the eight AI modes and 0x58–0x5F their statuses.
            if (reg - 0x50 + count > 16)
                return new byte[] { 0x83, 0x03 };
            for (int i = reg - 0x50; i < reg - 0x50 + count; i++)
                values.Add(i < 8 ? aiMode[i] : AiStatus(i - 8));
        }
        else if (V3 && ((reg >= 0x80 && reg <= 0x86) || (reg >= 0x87 && reg <= 0x91)))
        {
            // USE v2.3.21: per-setting applicability (Backdoor 2.3.21, pp. 63–65).
            if (reg == 0x87 || reg == 0x88)
                return new byte[] { 0x83, 0x02 };
            int end = reg + count - 1;
            // A read may not cross from 0x80–0x86 into 0x87–0x91, nor run past 0x91.
            if (((reg <= 0x86 && end > 0x86) || (reg >= 0x87 && end > 0x91)))
                return new byte[] { 0x83, 0x03 };
            for (int a = reg; a <= end; a++)
                values.Add((ushort)V3P1Read(a));
        }
        else if (reg is >= 0x80 and <= 0x84)
        {
            // Without V3, a read that runs past P1 returns the words that exist rather than
            // failing.
            for (int i = reg - 0x80; i < reg - 0x80 + count && i < p1.Length; i++)
                values.Add(p1[i]);
        }
        else if (reg is >= 0xA0 and <= 0xA9)
        {
            for (int i = reg - 0xA0; i < reg - 0xA0 + count && i < p2.Length; i++)
                values.Add(p2[i]);
        }
        else if (V3 && reg >= 0xC0 && reg < 0xD9)
        {
            // There are 25 diagnostic words at 0xC0–0xD8; a read past the end is left unanswered.
            if (reg - 0xC0 + count > Diag.Length)
                return null;
            for (int i = reg - 0xC0; i < reg - 0xC0 + count; i++)
                values.Add(Diag[i]);
        }
        else if (reg is >= 0x40 and < 0x48 && (Variant == TalsaraVariant.DigitalOut || Variant == TalsaraVariant.AnalogOut || Variant == TalsaraVariant.DigitalIn))
        {
            if (reg - 0x40 + count > 8)
                return null;
            for (int i = reg - 0x40; i < reg - 0x40 + count; i++)
                values.Add(repower[i]);
        }
        else
        {
            return null;
        }

        return Pdu(0x03, values.ToArray());
    }

    private byte[] Input(int hi, int reg, int count)
    {
        if (Variant == TalsaraVariant.AnalogIn || Variant == TalsaraVariant.AnalogOut)
        {
            if (hi != 0 || count is < 1 or > 8)
                return null;
            // PLC Viewer 4.6: analog refs 0–7 on AnalogIn, 1–4 on AnalogOut; all
            // channels return raw LSBs.
            bool ai = Variant == TalsaraVariant.AnalogIn;
            // AnalogIn takes references 0–7 over analogIn; AnalogOut takes references 1–4 over analogOut.
            int first = ai ? 0 : 1;
            int channels = ai ? 8 : 5;
            if (reg < first || reg > channels - 1)
                return null;
            ushort[] raw = ai ? analogIn : analogOut;
            // V3 §2.4.3.3.3: the window extends to the device edge — requested
            // addresses beyond the channels read a fixed value.
            int physicalLast = ai ? 8 : 5;
            var values = new List<ushort>();
            for (int k = 0; k < count; k++)
            {
                // Reference reg maps to channel reg - 1, so AnalogIn reference 0 returns a leading 0.
                // The loop stops after the first fixed word past the last channel. Example: AnalogOut
                // reg 1 with count 8 returns analogOut[0..4] and then 1032, six words in all.
                int channel = reg - 1 + k;
                if (channel < 0)
                    values.Add(0);
                else if (channel < physicalLast)
                    values.Add(raw[channel]);
                else
                    values.Add(ai ? (ushort)0 : (ushort)1032); // 0x0408 = 12.0 V
                if (channel == channels)
                    break;
            }
            if (values.Count == 0)
                return null;
            return Pdu(0x04, values.ToArray());
        }

        if (Variant != TalsaraVariant.Vi3)
            return null;
        switch (hi)
        {
            case 0x00:
                // hi selects the block: 0 measurements, 1 harmonicsI, 2 harmonicsV, 3
                // status/config words, 4 calibration, 5 raw RMS.
                return FloatBlock(MeasurementView(), reg, count);
            case 0x01:
            case 0x02:
                float[][] harmonics = hi == 0x01 ? harmonicsI : harmonicsV;
                // Phases are laid end to end, 32 floats each, so phase 1 starts at float 32, which
                // is register 64.
                float[] interleaved = new float[96];
                for (int phase = 0; phase < 3; phase++)
                    Array.Copy(harmonics[phase], 0, interleaved, phase * 32, 32);
                return FloatBlock(interleaved, reg, count);
            case 0x03:
                return WordBlock(statusConfig, reg, count);
            case 0x04:
                // Calibration reads must start at 0–12, 32–46, 64–72 or 96–112. Other starts are
                // left unanswered.
                if (reg > 12 && (reg < 32 || reg > 46) && (reg < 0x40 || reg > 72) && (reg < 96 || reg > 112))
                    return null;
                return WordBlock(calibration, reg, count);
            case 0x05:
                return WordBlock(rawRms, reg, count);
            default:
                return null;
        }
    }

    private static byte[] FloatBlock(float[] source, int reg, int count)
    {
        // Addresses and counts are in 16-bit registers, two per float, so odd values are refused.
        // Example: reg 32 with count 6 reads floats 16–18.
        if (reg % 2 != 0 || count % 2 != 0 || count < 2)
            return null;
        int start = reg / 2;
        int floats = count / 2;
        if (start + floats > source.Length)
            return null;
        float[] slice = new float[floats];
        Array.Copy(source, start, slice, 0, floats);
        return Pdu(0x04, TalsaraDevice.Registers(slice));
    }

    private static byte[] WordBlock(ushort[] source, int reg, int count)
    {
        // The whole span must lie inside source, and a count of 0 is refused.
        if (count < 1 || reg + count > source.Length)
            return null;
        ushort[] slice = new ushort[count];
        Array.Copy(source, reg, slice, 0, count);
        return Pdu(0x04, slice);
    }

    private byte[] WriteCoil(int reg, int value)
    {
        // PLC Viewer 4.6: coil writes address outputs on DigitalOut (1–channels).
        if (Variant != TalsaraVariant.DigitalOut || reg < 1 || reg > TalsaraRegisters.ChannelCount(Variant))
            return null;
        // Example: 0xFF00 switches the coil on, while 0x0000 or any value with a high byte other
        // than 0xFF switches it off. The echo carries the high byte.
        outputs[reg - 1] = (value & 0xFF00) == 0xFF00; // high byte 0xFF = ON
        return new byte[] { 0x05, 0x00, (byte)reg, (byte)(value >> 8), 0x00 };
    }

    private byte[] WriteCoils(byte[] frame, int reg, int count)
    {
        if (Variant != TalsaraVariant.DigitalOut || reg < 1 || frame.Length < 8)
            return null;
        // Coil states come from bit i of the first data byte only, so at most 8 coils are set.
        // Coils past the outputs are ignored.
        int mask = frame[7];
        for (int i = 0; i < count && reg - 1 + i < outputs.Length; i++)
            outputs[reg - 1 + i] = (mask & (1 << i)) != 0;
        return new byte[] { 0x0F, 0x00, (byte)reg, (byte)(count >> 8), (byte)count };
    }

    private byte[] WriteRegister(int hi, int reg, int value)
    {
        // The V3 checks run in a fixed order: missing address (0x02), bad value (0x03, deferred to
        // 0x04 while locked), key handling, then the lock (0x04), all before anything is stored.
        if (V3 && hi == 0)
        {
            // USE v2.3.21: a setting the variant lacks → illegal data
            // address (Backdoor 2.3.21, pp. 63–65).
            if (reg >= 0x85 && reg <= 0x91 && !V3P1Applies(reg))
                return Exception06(0x02);
            // Safe modes (USE v2.3.21): DigitalOut 0x48–0x4F (0/1);
            // V3-AnalogOut 0x48–0x4C (up to 1000). Other variants: illegal address.
            if (reg >= 0x48 && reg <= 0x4F && !SafeApplies(reg))
                return Exception06(0x02);
            if (reg >= 0x48 && reg <= 0x4F && !SafeValueOk(value))
            {
                // USE v2.3.21 / 2.5.10 p. 59: invalid value on a locked
                // register is checked after the key → 0x04, not 0x03.
                if (!(lockEnabled && !keyWindowOpen))
                    return Exception06(0x03);
            }
            // AI modes on V3-AnalogIn only, values 0/1 (USE v2.3.21, p. 93).
            if (reg >= 0x50 && reg <= 0x5F)
            {
                if (Variant != TalsaraVariant.AnalogIn || reg >= 0x58)
                    return Exception06(0x02);
            }
            // AI mode values above 1 are refused with 0x03, unless the write is locked; then the
            // lock check below answers 0x04.
            if (reg >= 0x50 && reg <= 0x57 && value > 1)
            {
                if (!(lockEnabled && !keyWindowOpen))
                    return Exception06(0x03);
            }
            // DigitalIn counter resets are handled before the lock check; LockedAddress never protects
            // them on DigitalIn.
            if (Variant == TalsaraVariant.DigitalIn && reg >= 0x40 && reg <= 0x47)
            {
                // Counter reset: value must be 0 (Backdoor 2.3.21, p. 89).
                if (value != 0)
                    return Exception06(0x03);
                repower[reg - 0x40] = 0;
                return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
            }
            // Invalid value on a PLC-Viewer-4.8 factory register → 0x03
            // (2.3.21, p. 59).
            if (reg >= 0x84 && reg <= 0x91 && !V3P1ValueOk(reg, value))
            {
                // 2.5.10 order: address protection is checked first (2.4.8) —
                // protected address always 0x04, even with a bad value.
                if (!(lockEnabled && !keyWindowOpen && LockedAddress(reg)))
                    return Exception06(0x03);
            }
            // WRITE_LOCK_SEQ: the key opens the window, 0 closes it.
            if (reg == 0x8A)
            {
                // The key is ignored while the lock is off or the E2PROM
                // is damaged.
                if (value == 0x4C4B && lockEnabled && !KeyIgnored)
                    keyWindowOpen = true;
                else if (value == 0x0000)
                    keyWindowOpen = false;
                // Reached only with 0x4C4B or 0. Other values were refused above with 0x03,
                // because 0x8A is never a locked address.
                UpdateLockDiag();
                return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
            }
            // 0x04 — write lock (2.5.10 p. 59): locked while the switch is
            // protected and no key window is open; diagnostic counter.
            if (lockEnabled && !keyWindowOpen && LockedAddress(reg))
            {
                // Same saturating refusal counter as for AI mode blocks.
                Diag[17] = (ushort)((Diag[17] & 0xFF00) | Math.Min(255, (Diag[17] & 0xFF) + 1));
                return new byte[] { 0x86, 0x04 };
            }
            if (reg == 0x89)
            {
                // Any nonzero value enables the lock, and both enabling and disabling close the
                // key window.
                lockEnabled = value != 0;
                keyWindowOpen = false;
                UpdateLockDiag();
                return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
            }
            if (reg >= 0x48 && reg <= 0x4F)
            {
                safeValues[reg - 0x48] = (ushort)value;
                return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
            }
            if (reg >= 0x50 && reg <= 0x57)
            {
                aiMode[reg - 0x50] = (ushort)value;
                return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
            }
            switch (reg)
            {
                case 0x85: v3Baud = value; return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
                case 0x86: v3Framing = value; return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
                case 0x8B: v3Turnaround = value; return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
                case 0x8D: v3Watchdog = value; return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
                case 0x8E: v3DailyHours = value; return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
                case 0x8F: v3Debounce = value; return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
                case 0x90: v3Filter = value; return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
                case 0x91: v3WireThreshold = value; return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
            }
        }
        if (hi == 0 && reg is >= 0x80 and <= 0x84)
        {
            // Only the low byte is stored, so 0x0102 becomes 2. The echo still carries the full
            // value.
            p1[reg - 0x80] = (ushort)(value & 0xFF);
            return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
        }

        if (V3 && hi == 0 && reg == 0xC0)
        {
            // Writing any value to 0xC0 clears these counters and the refusal count, keeps the
            // lock state in the high byte of Diag[17], and counts the clear in Diag[8].
            foreach (int i in new[] { 1, 2, 3, 4, 5, 7, 9, 11, 14, 15, 16, 18, 19, 24 })
                Diag[i] = 0;
            Diag[17] = (ushort)(Diag[17] & 0xFF00);
            Diag[8]++;
            return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
        }

        // Outside the V3 counter path, DigitalOut and AnalogOut counters take any value; DigitalIn counters are not
        // writable here.
        if (hi == 0 && reg is >= 0x40 and < 0x48 && (Variant == TalsaraVariant.DigitalOut || Variant == TalsaraVariant.AnalogOut))
        {
            repower[reg - 0x40] = (ushort)value;
            return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
        }

        // AnalogOut analog outputs use 1-based references up to the channel count.
        if (hi == 0 && Variant == TalsaraVariant.AnalogOut && reg >= 1 && reg <= TalsaraRegisters.ChannelCount(Variant))
        {
            analogOut[reg - 1] = (ushort)value;
            return new byte[] { 0x06, 0x00, (byte)reg, (byte)(value >> 8), (byte)value };
        }

        if (Variant == TalsaraVariant.Vi3 && hi == 0x03)
        {
            // Words 12 and 13 go through WriteChipConfig as chip offsets 3 and 4, which keeps
            // calibration and its checksum in step.
            if (reg is >= 4 and < 14)
            {
                // The split's chip-owned words start at statusConfig[12].
                if (reg == 12 || reg == 13)
                    WriteChipConfig(reg == 12 ? 3 : 4, (ushort)value);
                else
                    statusConfig[reg] = (ushort)value;
                return new byte[] { 0x06, 0x03, (byte)reg, (byte)(value >> 8), (byte)value };
            }
        }

        if (Variant == TalsaraVariant.Vi3 && hi == 0x04)
        {
            if (reg >= calibration.Length)
                return null;
            if (reg == 0 || reg == 11)
                return new byte[] { 0x06, 0x04, (byte)reg, (byte)(value >> 8), (byte)value }; // chip words: echo, no store
            if (reg >= 1 && reg <= 10)
            {
                WriteChipConfig(reg, (ushort)value);
                return new byte[] { 0x06, 0x04, (byte)reg, (byte)(value >> 8), (byte)value };
            }
            calibration[reg] = (ushort)value;
            // Any edit in 97–110 recomputes word 111, so a direct write to 111 stands only until
            // the next such edit.
            if (reg is >= 97 and <= 110)
                calibration[111] = TalsaraCalibration.Checksum(calibration, 97, 14);
            return new byte[] { 0x06, 0x04, (byte)reg, (byte)(value >> 8), (byte)value };
        }
        return null;
    }

    // Stand-in for CalibrationChip.WriteRegister: recompute the checksum
    // word, mirror the split's accessors.
    private void WriteChipConfig(int chipOffset, ushort value)
    {
        // The restore runs before the single write, so the written word survives it.
        if (ConfigUnlockResetsBlock)
        {
            // The unlock restores the default chip block: words 1–10 =
            // chip offsets 0–9.
            ushort[] block = { 0x0861, 0xC468, 0x0087, 0, 0, 0, 0, 0, 0, 0 };
            Array.Copy(block, 0, calibration, 1, block.Length);
        }
        calibration[chipOffset] = value;
        calibration[11] = TalsaraCalibration.Checksum(calibration, 1, 10);
        // Calibration words 3 and 4 are mirrored into statusConfig 12 and 13, where VoltagePga
        // reads the gain bits.
        statusConfig[12] = calibration[3];
        statusConfig[13] = calibration[4];
    }

    private float[] MeasurementView()
    {
        // Returns the live array, not a copy, when gain is ignored.
        if (!GainAffectsMeasurement)
            return measurement;
        float[] view = (float[])measurement.Clone();
        for (int phase = 0; phase < 3; phase++)
        {
            // Gain is relative to DefaultUgain, so the default word gives 1.0. Example: PGA code 1
            // on phase 0 turns 230.1 V into 460.2 V.
            double voltageGain = calibration[97 + phase * 4] / (double)DefaultUgain;
            view[16 + phase] = (float)(measurement[16 + phase] * voltageGain * VoltagePga(phase));
        }
        return view;
    }

    // BGAIN bits 8+2·phase: 2-bit code per phase,
    // 00 = PGA 1, 01 = PGA 2, 10 = PGA 4.
    private double VoltagePga(int phase)
    {
        // Example: statusConfig[13] = 0x0900 gives phase 0 code 1 (×2) and phase 1 code 2 (×4).
        // Code 3 falls back to ×1.
        int code = (statusConfig[13] >> (8 + 2 * phase)) & 0x3;
        return code == 2 ? 4.0 : code == 1 ? 2.0 : 1.0;
    }

    private void IncrementReadCounter()
    {
        uint updated = ReadCounter + 1;
        p2[0] = (ushort)(updated >> 16);
        p2[1] = (ushort)(updated & 0xFFFF);
    }

    private void SetP2(int offset, uint value)
    {
        p2[offset] = (ushort)(value >> 16);
        p2[offset + 1] = (ushort)(value & 0xFFFF);
    }

    private static byte[] Pdu(byte function, ushort[] values)
    {
        byte[] frame = new byte[2 + values.Length * 2];
        frame[0] = function;
        frame[1] = (byte)(values.Length * 2);
        for (int i = 0; i < values.Length; i++)
        {
            frame[2 + i * 2] = (byte)(values[i] >> 8);
            frame[3 + i * 2] = (byte)values[i];
        }
        return frame;
    }

    /// <summary>
    /// Index 10 is the A/B capability word and 13 the hardware type, which the constructor
    /// overwrites. 17 = 0xFF00 means lock off with a zero refusal count.
    /// </summary>
    private static ushort[] BuildDiag()
    {
        return new ushort[]
        {
            1, 0, 0x78, 0,
            0, 0, 0x1110, 0,
            0, 0, 0x011F, 0,
            0x04FF, 0x000F, 0, 0,
            0, 0xFF00, 0, 0,
            0, 0, 0, 0, 0
        };
    }

    // ---- Internal A/B bootloader slot -------------------------------------
    // The 91202157A specification's bootloader section: session, header,
    // staging, CRC, commit, metadata, reset-and-apply.

    private int abState;
    private int abIdx;
    private int abSize;
    private int abCrc;
    private int abErr;
    private int abParse;
    private int abPc;
    private int abDataIdx;
    private int abSum;
    /// <summary>
    /// abBuf holds the 64 data bytes of the packet being parsed, abPc its counter byte and abSum
    /// the running checksum.
    /// </summary>
    private readonly byte[] abBuf = new byte[AbPacketBytes];
    private readonly byte[] abStaging = Filled(AbStagingCapacity, 0xFF); // erased flash
    private byte[] abMeta;
    private long abNowMs;
    private long abTickMs;
    private long abBootDoneMs;
    private bool abTriggerArmed;
    private bool abRestartByCpu;
    /// <summary>
    /// 0xFFFF never equals a counter byte, so the first packet after entry or resume is never taken
    /// as a duplicate.
    /// </summary>
    private int abLastPc = 0xFFFF;
    private int abReboots;
    private int uptimeRemMs;   // A.6.2: sub-second runtime remainder, clock exempt
    private byte[] abHeld; // v3.0.0: the coincidental-master held request (A.2.4.2)
    private byte[] abAppliedImage;
    private uint abNextFirmware; // the build the next committed image reports
    private ushort abNextBuildId; // DIAG(6) right after committing that image

    /// <summary>Test control: advances the device clock by a span (session
    /// timeout, retained-error clearing, self reset).</summary>
    public void AdvanceMs(long ms)
    {
        if (ms < 0)
            throw new ArgumentOutOfRangeException(nameof(ms));
        // A reboot is detected through abReboots, which only an applied commit raises.
        int rebootsBefore = abReboots;
        AbClock(ms);
        if (abReboots != rebootsBefore)
        {
            // A boot resets the clock; the post-boot remainder counts too —
            // solved from the clock itself.
            long since = abNowMs - abBootDoneMs;
            uptimeSeconds = since > 0 ? (uint)(since / 1000) : 0u;
            uptimeRemMs = since > 0 ? (int)(since % 1000) : 0;
        }
        else
        {
            // Sub-second remainders carry over: 700 ms kept plus 500 ms advanced adds one second
            // and keeps 200 ms.
            long total = uptimeRemMs + ms;
            uptimeSeconds += (uint)(total / 1000);
            uptimeRemMs = (int)(total % 1000);
        }
        SetP2(2, uptimeSeconds);
        // 86400 s is 24 h of uptime.
        if (uptimeSeconds >= 86400)
            SelfReset(); // USE v3.0.0 §2.3.3.2: 24 h → self-reset
    }

    /// <summary>Advances the bootloader clock by a span: an idle session
    /// times out, a pending commit reboots after the reset wait.</summary>
    private void AbClock(long ms)
    {
        long now = abNowMs + ms;
        // A session idle for 10 s drops to idle with AbErrTimeout. Every accepted or duplicate
        // packet restarts the count through abTickMs.
        if (abState == AbSession && now - abTickMs >= AbSessionTimeoutMs)
        {
            abState = AbIdle;
            abErr = AbErrTimeout;
        }
        if (abState == AbCommitPending && now - abTickMs >= AbResetWaitMs)
        {
            // The boot happens at the exact end of the reset wait, not at the end of the advance,
            // so abBootDoneMs is measured from that moment. The clock then moves on to now.
            long boot = abTickMs + AbResetWaitMs;
            abNowMs = boot;
            // Marks this boot as CPU-initiated, so AbOnBoot sets the restart cause.
            abRestartByCpu = true;
            Boot();
            abRestartByCpu = false;
        }
        abNowMs = now;
    }

    public byte[] Handle(byte[] frame)
    {
        AutoPulse(); // exchange-driven stimulus first (A.8.1)
        if (AbBootloaderBusy)
            return Silent(); // A.2.2: waiting on reset — ignore incoming data
        // In an open session every byte is packet data, never Modbus.
        if (frame != null && abState == AbSession)
            return AbFeed(frame);
        // After the last packet, frames go to the packet parser to re-acknowledge a repeat, and
        // are also handled as Modbus. The Modbus reply comes first.
        byte[] ack = frame != null && abState == AbComplete ? AbFeed(frame) : null;
        byte[] reply;
        // v3.0.0 §2.4.3.2.6.2.2: the request coincidentally sent while the
        // entry window is open is held, then handled when normal BL runs.
        if (abHeld != null && frame != null)
        {
            // The held request is answered before the new frame, in one concatenated reply.
            byte[] held = abHeld;
            abHeld = null;
            reply = Concat(HandleModbus(held), HandleModbus(frame));
        }
        else if (frame != null && frame.Length > 0
            && frame[frame.Length - 1] == 0xFE && AbTriggerWindowOpen)
        {
            // A frame ending in the 0xFE start byte inside the trigger window is held unanswered
            // until the next frame.
            abHeld = frame;
            reply = null;
        }
        else
        {
            reply = HandleModbus(frame);
        }
        return Concat(reply, ack);
    }
    /// <summary>
    /// Raw packet bytes outside Modbus framing are ignored unless a session is open or complete.
    /// </summary>
    public byte[] HandlePacket(byte[] data) =>
        data != null && (abState == AbSession || abState == AbComplete) ? AbFeed(data) : null;

    private static byte[] Concat(byte[] a, byte[] b)
    {
        // Either part may be null or empty. Both empty gives null, so no reply is sent.
        if (a == null || a.Length == 0) return b != null && b.Length > 0 ? b : null;
        if (b == null || b.Length == 0) return a;
        byte[] o = new byte[a.Length + b.Length];
        Array.Copy(a, o, a.Length); Array.Copy(b, 0, o, a.Length, b.Length);
        return o;
    }

    private byte[] WriteOta(int value, bool broadcast)
    {
        // Broadcasts never drive the update slot.
        if (broadcast)
            return null;
        // Commands fit in the low byte. The lock check for ENTER comes before the range check.
        if (value >> 8 != 0)
            return Exception06(0x03);
        // USE v3, p. 51: entering an update requires an open key window
        // (0x8A = 0x4C4B) first; refusal counts in the lock diagnostic.
        if (value == 1 && lockEnabled && !keyWindowOpen)
        {
            Diag[17] = (ushort)((Diag[17] & 0xFF00) | Math.Min(255, (Diag[17] & 0xFF) + 1));
            return Exception06(0x04);
        }
        if (value < 1 || value > 4)
            return Exception06(0x03);
        // The echo is built before AbCommand runs, and AbCommand reports refusals through
        // AbLastError, so an accepted write is always echoed.
        var reply = new byte[] { 0x06, 0x00, 0xE0, 0x00, (byte)value };
        AbCommand(value);
        return reply;
    }

    // 0x83 exception code 0x03: illegal data value.
    private byte[] ReadOta(int reg, int count)
    {
        // 0xE0 is the state, 0xE1 packets accepted, 0xE2 total packets, 0xE3 last error. Reads may
        // not pass 0xE3.
        if (count < 1 || reg - 0xE0 + count > 4)
            return new byte[] { 0x83, 0x03 };
        var values = new ushort[count];
        for (int i = 0; i < count; i++)
            values[i] = (reg - 0xE0 + i) switch
            {
                0 => (ushort)abState,
                1 => (ushort)abIdx,
                2 => (ushort)(abSize / AbPacketBytes),
                _ => (ushort)abErr,
            };
        return Pdu(0x03, values);
    }

    private void AbCommand(int cmd)
    {
        if (cmd == 1)                                  // ENTER A/B UPDATE
        {
            // A legacy bootloader refuses entry and leaves all session state as it was.
            if ((Diag[10] & 0x0008) == 0) { abErr = AbErrLegacyLoader; return; }
            // Entry from a device already in BL: refused with STATE_ERROR.
            if (abState == AbSession) { abErr = AbErrState; return; }
            // Entry discards metadata left by an earlier commit that no reboot has applied yet.
            abMeta = null;                             // a fresh session may replace it
            abIdx = 0; abSize = 0; abLastPc = 0xFFFF;
            abParse = 0; abErr = 0; abTickMs = abNowMs;
            abState = AbSession;
        }
        else if (cmd == 2)                             // COMMIT UPDATE
        {
            if (abState != AbComplete) { abErr = AbErrState; return; }
            // The CRC covers bytes 16 up to abSize, skipping the header's own fields. On a
            // mismatch the session drops to idle.
            if (AbCrc16(abStaging, 16, abSize - 16) != abCrc) { abErr = AbErrCrc; abState = AbIdle; return; }
            // Metadata layout, big-endian: bytes 0–1 magic, 2–3 size, 4–5 image CRC, 6 hardware
            // type, 7–8 CRC of bytes 0–6.
            byte[] m = new byte[9];
            m[0] = 0x48; m[1] = 0x55;
            m[2] = (byte)(abSize >> 8); m[3] = (byte)abSize;
            m[4] = (byte)(abCrc >> 8);  m[5] = (byte)abCrc;
            m[6] = (byte)Diag[13];
            int mcrc = 0;
            for (int i = 0; i < 7; i++) mcrc = AbCrc16Step(mcrc, m[i]);
            m[7] = (byte)(mcrc >> 8); m[8] = (byte)mcrc; // metadata CRC = the packet CRC rule
            abMeta = m; abTickMs = abNowMs;
            abState = AbCommitPending;                 // fixed reset wait, no keep-alive
        }
        else if (cmd == 3)                             // EXIT A/B UPDATE
        {
            // Voluntary exit: session left, unapplied metadata kept.
            abState = AbIdle;
        }
        else if (cmd == 4)                             // RESUME UPDATE
        {
            // Resume needs an idle slot with a header and at least one accepted packet. abIdx and
            // abSize are kept so the next packet continues the image, and abLastPc is cleared so
            // that packet is not taken as a duplicate.
            if (abState == AbIdle && abIdx != 0 && abSize != 0)
            { abLastPc = 0xFFFF; abParse = 0; abTickMs = abNowMs; abState = AbSession; }
            else
                abErr = AbErrResume;
        }
    }

    private byte[] AbFeed(byte[] bytes)
    {
        List<byte> reply = new List<byte>();
        for (int i = 0; i < bytes.Length; i++)
            AbRxByte(bytes[i], reply);
        return reply.Count > 0 ? reply.ToArray() : null;
    }

    private void AbRxByte(byte c, List<byte> reply)
    {
        // A packet is 0xFE, a counter byte, 64 data bytes, then a checksum equal to the counter
        // plus the data bytes modulo 256. Example: counter 1 with all-zero data gives checksum 1.
        int start = 0xFE;
        switch (abParse)
        {
            case 0:
                if (c == start) { abParse = 1; return; }
                break;
            case 1:
                // Stays in state 1, so several start bytes may precede the counter.
                if (c == start) break;                   // repeated start byte
                if (c == 0xFF) { abParse = 0; return; }  // aborted packet
                abPc = c; abSum = c; abDataIdx = 0; abParse = 2;
                return;
            case 2:
                abBuf[abDataIdx] = c;
                abSum = (abSum + c) & 0xFF;
                if (++abDataIdx >= AbPacketBytes) { abParse = 3; return; }
                break;
            default:                                  // checksum byte
                abParse = 0;
                // A bad checksum is answered with a lone 0x11, but only during a session; after
                // the last packet it is ignored.
                if (c == abSum)
                    AbPacket(reply);
                else if (abState == AbSession)
                {
                    AbAck(reply, false);
                    AbChecksumErrors++;
                }
                return;
        }
        return;
    }

    /// <summary>
    /// ACK is 0x06 0x11; NAK is 0x11 alone.
    /// </summary>
    private static void AbAck(List<byte> reply, bool ack)
    {
        if (ack)
            reply.Add(0x06);
        reply.Add(0x11);
    }

    private void AbPacket(List<byte> reply)
    {
        if (abState == AbComplete)                    // after the last packet only a repeat is acknowledged
        {
            if (abPc == abLastPc) AbAck(reply, true);
            return;
        }
        // A repeat of the last counter is acknowledged but not stored again.
        if (abPc == abLastPc)
        {
            abTickMs = abNowMs;                       // a duplicate is also traffic
            AbDuplicatePackets++;
            AbAck(reply, true);
            return;
        }
        if (abIdx == 0)                               // header check (USE v3.0.0)
        {
            int len = (abBuf[1] << 8) | abBuf[0];     // byte 1 = high (packet-spec header table)
            // Bytes 2–3 must be zero and byte 6 must match Diag[13]. The length must be a whole
            // number of packets above 2048 and within 30720, for example 00 10 giving 4096. A
            // refused header ends the session.
            if (abBuf[2] != 0 || abBuf[3] != 0
                || abBuf[6] != (byte)Diag[13] || len % AbPacketBytes != 0
                || len <= AbApplicationStart || len > AbStagingCapacity)
            {
                abErr = AbErrHeader;
                abState = AbIdle;
                return;
            }
            abSize = len;
            // The CRC is checked only at commit, against abStaging from byte 16.
            abCrc = (abBuf[5] << 8) | abBuf[4];
        }
        else if (abIdx * AbPacketBytes >= abSize)
        {
            // A packet beyond the header's length ends the session with AbErrSequence, and nothing
            // is written.
            abErr = AbErrSequence;
            abState = AbIdle;
            return;
        }
        // The header packet itself is stored at offset 0, so the staged image starts with its
        // header.
        Array.Copy(abBuf, 0, abStaging, abIdx * AbPacketBytes, AbPacketBytes);
        abLastPc = abPc;
        abIdx++;
        abTickMs = abNowMs;
        // Example: a 4096-byte image completes after 64 packets.
        if (abIdx * AbPacketBytes >= abSize)
            abState = AbComplete;
        AbAck(reply, true);
    }

    /// <summary>The reset entered on commit: apply what the metadata CRC allows
    /// (USE v3.0.0 §2.5.4); anything else leaves the device running legacy
    /// firmware with an untouched application flash area.</summary>
    private void AbOnBoot()
    {
        uptimeRemMs = 0; // A.6.2: the timer restarts with the bootloader clock
        // Applied only with the magic, the current hardware type, a valid size and a matching
        // image CRC. The metadata is read big-endian, unlike the header.
        bool applied = abMeta != null
            && ((abMeta[0] << 8) | (abMeta[1] & 0xFF)) == AbMetaMagic
            && abMeta[6] == (byte)Diag[13];
        int size = applied ? (abMeta[2] << 8) | (abMeta[3] & 0xFF) : 0;
        if (applied && (size < AbApplicationStart || size > AbStagingCapacity ||
            size % AbPacketBytes != 0 ||
            AbCrc16(abStaging, 16, size - 16) != ((abMeta[4] << 8) | (abMeta[5] & 0xFF))))
            applied = false;
        // Session state is cleared on every boot, applied or not, so an unfinished upload cannot
        // be resumed across a reset.
        abState = AbIdle; // commit completion clears session bookkeeping
        abIdx = 0; abSize = 0; abCrc = 0;
        abLastPc = 0xFFFF; abParse = 0; abErr = 0;
        abHeld = null;
        if (!applied)
        {
            abMeta = null; // nothing valid to apply now
            return;
        }
        byte[] image = new byte[size];
        Array.Copy(abStaging, image, size);
        abAppliedImage = image;
        abMeta = null; // the reset consumed the metadata
        AbCommits++;
        abReboots++;
        // The bootloader stays busy while copying, 30 ms per packet by default, so 64 packets take
        // 1920 ms. Handle drops every frame meanwhile.
        abBootDoneMs = abNowMs + (long)AbCommitMsPerPacket * (size / AbPacketBytes);
        // Arms the 10 s trigger window that opens when copying ends.
        abTriggerArmed = true;
        // Protocol state does NOT survive the reset: USE v3.0.0 p. 53 lists
        // the statistics counters as cleared; 2.5.10 p. 57 / p. 59 clear the
        // key window and the write-lock counter; LAST_MODBUS_ERROR 0 too.
        foreach (int i in new[] { 1, 2, 3, 4, 5, 7, 8, 9, 11, 14, 15, 16, 18, 19, 24 })
            Diag[i] = 0;
        keyWindowOpen = false;
        UpdateLockDiag();          // the key window is closed again after the reset
        Diag[17] = (ushort)(Diag[17] & 0xFF00);
        // RESTART_CAUSE (DIAG 0, A.4.2): 40 explicit restart, 20 watchdog;
        // a 2.4 (mains/reset) boot leaves it untouched.
        if (abRestartByCpu)
            Diag[0] = AbRestartCause;
        // IDENTIFICATION_NRO (47236) may change with runtime firmware (A.4.3).
        if (abNextBuildId != 0) { Diag[6] = abNextBuildId; abNextBuildId = 0; }
        if (abNextFirmware != 0) { SetP2(6, abNextFirmware); abNextFirmware = 0; }
    }

    public void SetNextBuildId(ushort buildId) => abNextBuildId = buildId;
    public void SetNextRunningFirmware(uint raw) => abNextFirmware = raw;

    /// <summary>DIAG(0) after the next explicit restart (USE v3.0.0 §3.4.4:
    /// 40 = command, 20 = watchdog).</summary>
    public ushort AbRestartCause { get; set; }

    /// <summary>
    /// One byte of an MSB-first CRC-16 with polynomial 0x1021, kept to 16 bits. AbCrc16 starts from
    /// 0.
    /// </summary>
    public static int AbCrc16Step(int crc, int data)
    {
        int i = (crc >> 8 ^ data) & 0xFF;
        i ^= (i >> 4);
        return (crc << 8 ^ i << 12 ^ i << 5 ^ i) & 0xFFFF;
    }

    public static int AbCrc16(byte[] data, int offset, int count)
    {
        int crc = 0;
        for (int i = 0; i < count; i++)
            crc = AbCrc16Step(crc, data[offset + i]);
        return crc;
    }

    /// <summary>Stamps the 64-byte header into an image (A.3.1): total size,
    /// CRC of the code after the header (offset 16), and the hardware type.</summary>
    public static void AbStampHeader(byte[] image, int hardwareType)
    {
        // The image length must be a positive multiple of 64.
        if (image == null || image.Length < AbPacketBytes || image.Length % AbPacketBytes != 0)
            throw new ArgumentException("image must be a multiple of 64 bytes", nameof(image));
        int len = image.Length;
        // The CRC covers byte 16 onward, so stamping bytes 0–6 afterwards leaves it valid.
        // Example: a 4096-byte image gets bytes 0–3 = 00 10 00 00.
        int crc = AbCrc16(image, 16, len - 16);
        image[0] = (byte)len; image[1] = (byte)(len >> 8); image[2] = (byte)(len >> 16); image[3] = (byte)(len >> 24);
        image[4] = (byte)crc; image[5] = (byte)(crc >> 8);
        image[6] = (byte)hardwareType;
    }

    /// <summary>
    /// True from the reset of an applied commit until copying ends.
    /// </summary>
    public bool AbBootloaderBusy => abNowMs < abBootDoneMs;
    /// <summary>
    /// Open for 10 s after copying ends, and only once a commit has been applied.
    /// </summary>
    public bool AbTriggerWindowOpen =>
        abTriggerArmed && abNowMs >= abBootDoneMs && abNowMs < abBootDoneMs + AbTriggerWindowMs;
    public long AbNowMs => abNowMs;

    /// <summary>
    /// 0xFF models erased flash, so unwritten staging reads as 0xFF.
    /// </summary>
    private static byte[] Filled(int n, byte v)
    {
        var a = new byte[n];
        for (int i = 0; i < n; i++) a[i] = v;
        return a;
    }
}
