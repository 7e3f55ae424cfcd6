/*
 * Runs a TalsaraDevice against a simulated Vi3-variant meter to test measurements and phase
 * vectors, status and config words with the PGA gain field, harmonics, calibration blocks, guided
 * gain and offset calibration, and the guards that refuse writes. xUnit builds a new instance of
 * the class for every test, so a write made in one test (a gain, a removed phase) never reaches
 * another. The simulator is kept beside the device so tests can change the simulated line and read
 * calibration words directly from it.
 */
using ZTerminal.Modbus;
using ZTerminal.Sim;
using ZTerminal.Talsara;

namespace ZTerminal.Tests;

public class TalsaraViTests
{
    readonly SimulatedTalsara sim = Bench.Sim(TalsaraVariant.Vi3);
    readonly TalsaraDevice d;

    /// <summary>
    /// Field initialisers run before the constructor body, so sim already exists when the device is
    /// built on it.
    /// </summary>
    public TalsaraViTests() { d = Bench.Talsara(sim); }

    [Fact]
    public void MeasurementsAndPhaseVectors()
    {
        float[] m = d.ReadAllMeasurements();
        Assert.Equal((230.1f, 5.03f, 50f), (m[16], m[22], m[23]));
        TalsaraVector[] v = TalsaraVectors.From(m);
        Assert.Equal("UA 230.1 @ 0deg, UB 229.8 @ -120deg, UC 230.4 @ 120deg, IA 5.01 @ -30deg, IB 4.98 @ -148deg, IC 5.03 @ 88deg",
            string.Join(", ", v.Select(x => x.ToString())));
        // The flag picks currents (true) or voltages (false): the largest voltage is UC at 230.4
        // and the largest current is IC at 5.03. Rounding to 3 places removes the float-to-double
        // digits before the tuple comparison.
        Assert.Equal((230.4, 5.03), (Math.Round(TalsaraVectors.MaxMagnitude(v, false), 3), Math.Round(TalsaraVectors.MaxMagnitude(v, true), 3)));
    }

    [Fact]
    public void StatusConfigAndPgaGain()
    {
        ushort[] s = d.ReadStatusConfig();
        Assert.Equal(14, s.Length);
        Assert.Equal("", TalsaraViGuards.ConfigUncoveredNote(s[4], s[5]));
        // Decode splits word 13 into the PgaGain fields and Encode packs them back. Reading back
        // 0x0100 shows the other fields were zero.
        int[] pga = TalsaraViConfig.Decode(TalsaraViConfig.PgaGain, s[13]);
        pga[3] = 1; // V1 PGA: x2
        ushort word = TalsaraViConfig.Encode(TalsaraViConfig.PgaGain, pga);
        d.WriteStatusConfig(TalsaraRegisters.MMode1, word);
        Assert.Equal(0x0100, d.ReadStatusConfig()[13]);
        // The simulator applies the new gain to the reported voltage: 230.1 × 2 = 460.2, compared
        // to 2 decimal places.
        Assert.Equal(460.2f, d.ReadAllMeasurements()[16], 2);
    }

    [Fact]
    public void HarmonicsAndThdPerPhase()
    {
        float[] current = d.ReadHarmonics(true, 0);
        Assert.Equal((5f, 10f / 3, 4.2f), (current[0], current[1], current[31]));
        Assert.Equal(1.1f, d.ReadHarmonics(false, 2)[31]);
        // With phase A removed, the current reading passed to HarmonicsNote is 0, which produces
        // the no-current note.
        sim.RemovePhase(0);
        float[] page1 = d.ReadMeasurements(0, 35);
        Assert.Equal("No current on phase A (IrmsA 0 A): current harmonics and THD are meaningless without current.",
            TalsaraViGuards.HarmonicsNote(true, 0, page1[16], page1[20]));
    }

    [Fact]
    public void CalibrationBlocks()
    {
        // Each calibration read returns exactly the number of words requested, and a raw RMS read
        // returns 14 words.
        Assert.Equal(new[] { 12, 14, 8, 14 },
            new[] { d.ReadCalibration(0, 12).Length, d.ReadCalibration(32, 14).Length, d.ReadCalibration(64, 8).Length, d.ReadRawRms().Length });
        ushort[] adj = d.ReadCalibration(96, 16);
        // The block starts at register 96 (0x60), so register 0x61 is array index 1.
        Assert.Equal((52800, 30000), (adj[1], adj[2]));
        d.WriteCalibration(0x61, 52900);
        ushort[] after = d.ReadCalibration(96, 16);
        Assert.Equal(52900, after[1]);
        // After the gain write, the simulator stores a new word 15 that equals Checksum over the
        // block from index 1. Any change to a gain therefore also changes the stored checksum.
        Assert.Equal(TalsaraCalibration.Checksum(after, 1, 14), after[15]);
        Assert.NotEqual(adj[15], after[15]);
    }

    [Fact]
    public void GuidedGainCalibration()
    {
        ushort[] adj = d.ReadCalibration(96, 16);
        foreach (int offset in TalsaraCalibration.GainOffsets)
            d.WriteCalibration(offset, TalsaraCalibration.NewGain(adj[offset - 96], 100));
        ushort[] after = d.ReadCalibration(96, 16);
        Assert.Equal(TalsaraCalibration.GainOffsets.Select(o => adj[o - 96] + 100), TalsaraCalibration.GainOffsets.Select(o => (int)after[o - 96]));
    }

    [Fact]
    public void GuidedOffsetCalibration()
    {
        Assert.Equal("The line is loaded (UrmsA 230.10 V): offsets are calibrated with no load - Write offsets is disabled.",
            TalsaraViGuards.OffsetLoadNote(d.ReadRawRms()));
        // Offsets are calibrated with no load, so all three phases are removed before the
        // OffsetReadCount raw readings are taken.
        for (int p = 0; p < 3; p++) sim.RemovePhase(p);
        List<ushort[]> readings = Enumerable.Range(0, TalsaraCalibration.OffsetReadCount).Select(_ => d.ReadRawRms()).ToList();
        bool[] allowed = TalsaraViGuards.OffsetRowsAllowed(readings);
        Assert.True(TalsaraViGuards.OffsetWriteOpen(allowed));
        int[] offsets = TalsaraCalibration.OffsetsFromReadings(readings);
        int written = 0;
        for (int o = 0; o < offsets.Length; o++)
            if (allowed[o] && offsets[o] >= 0) { d.WriteCalibration(TalsaraCalibration.OffsetOffsets[o], (ushort)offsets[o]); written++; }
        Assert.Equal(5, written);
        Assert.Equal(0xFE4C, sim.Calibration(0x67)); // UoffsetB from the recorded LSB word 0xDA00
    }

    [Fact]
    public void WritesTheCardMustNotTakeAreStopped()
    {
        Assert.Equal("Not writable here: a wrong lock or checksum value stops metering until the next restart.", TalsaraViGuards.CalibrationRowNote(0x60));
        Assert.Equal("", TalsaraViGuards.CalibrationRowNote(0x61));
        // A row showing 18000 with 18000 typed is refused, while 18001 is accepted.
        Assert.False(TalsaraViGuards.RowWriteAllowed(6, 18000, "18000"));
        Assert.True(TalsaraViGuards.RowWriteAllowed(6, 18000, "18001"));
        Assert.Throws<ArgumentOutOfRangeException>(() => d.WriteStatusConfig(TalsaraRegisters.MeteringStatus1, 0));
        // 0x70 is register 112, one past the 16-word block 96–111 that can be written.
        Assert.Throws<ArgumentOutOfRangeException>(() => d.WriteCalibration(0x70, 0));
        // Record.Exception with IsType needs this exact exception type, not a subclass, when the
        // DigitalOut variant gives no Modbus reply.
        Assert.IsType<ModbusNoReplyException>(Record.Exception(() => Bench.Talsara(Bench.Sim(TalsaraVariant.DigitalOut)).ReadAllMeasurements()));
    }
}
