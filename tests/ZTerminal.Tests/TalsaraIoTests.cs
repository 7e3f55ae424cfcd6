/*
 * Covers TalsaraDevice on the simulated TALSARA units from Bench. It checks settings and counters,
 * unit id search, type probing, reading and driving each variant's I/O, wire-break checks, pulse
 * counters, output power-up and watchdog plans, V3 settings and diagnostics, and write-lock
 * handling. Writes to protected registers go through a TalsaraWriteGroup from BeginWrites, held in
 * a using block so that disposing it closes the key window again. Several tests also check that
 * bad values are refused before anything reaches the unit, and that silence is worded as NoAnswer.
 */
using ZTerminal.Modbus;
using ZTerminal.Sim;
using ZTerminal.Talsara;

namespace ZTerminal.Tests;

public class TalsaraIoTests
{
    /// <summary>
    /// The wording ExplainFault gives when a unit does not reply.
    /// </summary>
    const string NoAnswer = "No answer - this model may not have it. Check the variant and the unit id.";

    /// <summary>
    /// Widens register words to int for TalsaraOutputState's int arrays.
    /// </summary>
    static int[] Ints(ushort[] words) => Array.ConvertAll(words, w => (int)w);

    [Fact]
    public void ReadSettingsAndCounters()
    {
        SimulatedTalsara sim = Bench.Sim(TalsaraVariant.DigitalOut);
        // 90 s of uptime shows as 00:01:30.
        sim.AdvanceSeconds(90);
        TalsaraSettings s = Bench.Talsara(sim).ReadSettings();
        Assert.Equal((1, 1, 0), (s.ModbusAddress, s.SaveOnResetConfig, s.OutputSettingOnRepower));
        Assert.Equal((1u, "00:01:30"), (s.ReadCounter, s.UptimeText));
        Assert.Equal("v2.0 14.10.2025 → v0.3 23.02.2023", s.FirmwareOriginal + " → " + s.FirmwareUpgraded);
        Assert.False(s.IsV3Firmware);

        // Switching the simulator to V3 changes the upgraded firmware and makes IsV3Firmware true.
        sim.V3 = true;
        s = Bench.Talsara(sim).ReadSettings();
        Assert.Equal("v3.0 17.11.2026", s.FirmwareUpgraded.ToString());
        Assert.True(s.IsV3Firmware);
    }

    [Fact]
    public void AddressAndSaveOptionsWrittenOnALockedUnit()
    {
        SimulatedTalsara sim = Bench.Sim(TalsaraVariant.DigitalOut, v3: true);
        // The unit starts write-locked, so the group must open the key window before its writes.
        sim.SetWriteLock(true);
        TalsaraDevice d = Bench.Talsara(sim);
        using (TalsaraDevice.TalsaraWriteGroup g = d.BeginWrites(d.ReadSettings()))
        {
            // 129 sets SaveOnResetConfig to 0 and 130 sets OutputSettingOnRepower to 1, as the
            // read from unit 5 shows.
            g.WriteP1(129, 0);
            g.WriteP1(130, 1);
            g.WriteModbusAddress(5);
        }
        // The unit now answers at 5, so a new device object with that id reads it.
        TalsaraSettings s = Bench.Talsara(sim, 5).ReadSettings();
        Assert.Equal((5, 0, 1), (s.ModbusAddress, s.SaveOnResetConfig, s.OutputSettingOnRepower));
        Assert.Equal(0, sim.Diag[17] >> 8); // the group closed the key window behind it
    }

    [Fact]
    public void FindUnitIdAndSearchWithStop()
    {
        SimulatedTalsara sim = Bench.Sim(TalsaraVariant.DigitalIn);
        Assert.Equal(1, TalsaraDevice.Discover(Bench.Master(sim)));
        CancellationTokenSource stop = new CancellationTokenSource();
        // The progress callback cancels at the third id, so the search stops after 3 of 247 and
        // still reports the id it found.
        AddressSearchResult r = TalsaraDevice.SearchAddresses(Bench.Master(sim), 1, 247,
            (n, total) => { if (n == 3) stop.Cancel(); }, stop.Token);
        Assert.Equal("Stopped after 3 of 247. Found unit id 1.", AddressSearchText.Summary(r));
    }

    [Theory]
    [InlineData(TalsaraVariant.DigitalOut)]
    [InlineData(TalsaraVariant.DigitalIn)]
    [InlineData(TalsaraVariant.AnalogIn)]
    [InlineData(TalsaraVariant.AnalogOut)]
    [InlineData(TalsaraVariant.Vi3)]
    public void DetectType(TalsaraVariant variant)
    {
        // Each variant is probed with nothing known beforehand, and the probe must suggest exactly
        // that variant.
        TalsaraProbeResult r = TalsaraProbe.Run(Bench.Talsara(Bench.Sim(variant)));
        Assert.True(r.HasSuggestion);
        Assert.Equal(variant, r.Suggested);
    }

    [Fact]
    public void ReadTheIoOfEachType()
    {
        SimulatedTalsara din = Bench.Sim(TalsaraVariant.DigitalIn);
        // Inputs are numbered from 1 and the array from 0, so input 2 shows at index 1, on top of
        // the simulator's own pattern. Its repower register at index 1 counted it once.
        din.SetInput(2, true);
        TalsaraDevice d = Bench.Talsara(din);
        Assert.Equal(new[] { true, true, false, true, false, true, false, false }, d.ReadDigitalInputs(8));
        Assert.Equal(new ushort[] { 0, 1, 0, 0, 0, 0, 0, 0 }, d.ReadRepowerRegisters(TalsaraVariant.DigitalIn));

        ushort[] ai = Bench.Talsara(Bench.Sim(TalsaraVariant.AnalogIn)).ReadAnalog(8);
        Assert.Equal(new ushort[] { 100, 200, 300, 400, 500, 600, 700, 800 }, ai);
        // Format turns a raw word into the text shown for the chosen input type.
        Assert.Equal("0.24 mA", TalsaraAnalogScale.Format(ai[7], TalsaraAnalogInputType.Current0To20mA));

        TalsaraDevice ao = Bench.Talsara(Bench.Sim(TalsaraVariant.AnalogOut));
        // The analog output unit reads five channels, both as values and as repower registers.
        Assert.Equal(5, ao.ReadAnalog(5).Length);
        Assert.Equal(5, ao.ReadRepowerRegisters(TalsaraVariant.AnalogOut).Length);
    }

    [Fact]
    public void DriveOutputs()
    {
        SimulatedTalsara dout = Bench.Sim(TalsaraVariant.DigitalOut);
        TalsaraDevice d = Bench.Talsara(dout);
        // WriteDigitalOutput counts from 1, so output 3 is index 2 in the read-back.
        d.WriteDigitalOutput(3, true);
        Assert.True(d.ReadDigitalOutputs(8)[2]);
        bool[] all = { true, false, false, false, false, false, false, true };
        d.WriteDigitalOutputs(all);
        Assert.Equal(all, d.ReadDigitalOutputs(8));

        SimulatedTalsara aout = Bench.Sim(TalsaraVariant.AnalogOut);
        // Output 2 lands in AnalogOut[1], again 1-based against the array.
        Bench.Talsara(aout).WriteAnalogOutput(2, 500);
        Assert.Equal(500, aout.AnalogOut[1]);
    }

    [Fact]
    public void WireBreakChecks()
    {
        SimulatedTalsara sim = Bench.Sim(TalsaraVariant.AnalogIn, v3: true);
        TalsaraDevice d = Bench.Talsara(sim);
        TalsaraSettings s = d.ReadSettings();
        bool[] wanted = new bool[8];
        // Only the second input, index 1, gets the wire-break check.
        wanted[1] = true;
        // Changes gives the mode writes needed to move from the current checks to wanted, and they
        // run in one write group.
        using (TalsaraDevice.TalsaraWriteGroup g = d.BeginWrites(s))
            foreach (KeyValuePair<int, int> change in d.ReadAnalogChecks(s, TalsaraVariant.AnalogIn).Changes(wanted))
                g.WriteAnalogMode(change.Key, change.Value);
        TalsaraAnalogChecks checks = d.ReadAnalogChecks(s, TalsaraVariant.AnalogIn);
        // Before any signal on input 2 its check reads Wire break, while the unchecked input shows
        // NotChecked.
        Assert.Equal("Wire break", TalsaraIoScreen.CheckStatusText(checks.Modes[1], checks.Status[1]));
        Assert.Equal(TalsaraIoScreen.NotChecked, TalsaraIoScreen.CheckStatusText(checks.Modes[0], checks.Status[0]));
        // SetAnalogInput counts from 1, so input 2 is index 1, and 20000 there clears the wire
        // break.
        sim.SetAnalogInput(2, 20000);
        Assert.Equal("Normal", TalsaraAnalogChecks.StatusText(d.ReadAnalogChecks(s, TalsaraVariant.AnalogIn).Status[1]));
    }

    [Fact]
    public void ClearPulseCounters()
    {
        SimulatedTalsara sim = Bench.Sim(TalsaraVariant.DigitalIn, v3: true);
        sim.SetInput(2, true);
        sim.SetInput(3, true);
        TalsaraDevice d = Bench.Talsara(sim);
        // ClearCounter(1) clears the counter at index 1, which is input 2's. Input 3's counter at
        // index 2 keeps its 1.
        d.ClearCounter(1);
        Assert.Equal(new ushort[] { 0, 0, 1, 0 }, d.ReadRepowerRegisters(TalsaraVariant.DigitalIn).Take(4));
        d.ClearAllCounters();
        Assert.Equal(0, sim.Repower(2));
    }

    [Fact]
    public void OutputsAtPowerUpAndOnCommunicationLoss()
    {
        SimulatedTalsara sim = Bench.Sim(TalsaraVariant.DigitalOut, v3: true);
        TalsaraDevice d = Bench.Talsara(sim);
        TalsaraSettings s = d.ReadSettings();
        // The current output state, assembled from separate reads.
        TalsaraOutputState read = new TalsaraOutputState
        {
            RestoreAfterRestart = s.SaveOnResetConfig,
            StartFromPowerUp = s.OutputSettingOnRepower,
            PowerUp = Ints(d.ReadRepowerRegisters(TalsaraVariant.DigitalOut)),
            Watchdog = d.ReadV3Settings(s).Watchdog,
            Safe = Ints(d.ReadSafeValues(s, TalsaraVariant.DigitalOut)),
        };
        // Four values differ from what was read: output 1 powers up on, start from power-up is on,
        // output 1's safe value is on, and the watchdog is 60 s.
        TalsaraOutputState wanted = new TalsaraOutputState
        {
            RestoreAfterRestart = read.RestoreAfterRestart,
            StartFromPowerUp = 1,
            PowerUp = (int[])read.PowerUp.Clone(),
            Watchdog = 60,
            Safe = (int[])read.Safe.Clone(),
        };
        wanted.PowerUp[0] = 1;
        wanted.Safe[0] = 1;
        // Validate returns null when every value is in range.
        Assert.Null(TalsaraOutputPlan.Validate(TalsaraVariant.DigitalOut, wanted));
        // One step per differing value, in the order PowerUp, StartFromPowerUp, SafeValue,
        // Watchdog.
        IList<TalsaraOutputStep> plan = TalsaraOutputPlan.Build(read, wanted);
        Assert.Equal(new[] { TalsaraOutputStepKind.PowerUp, TalsaraOutputStepKind.StartFromPowerUp, TalsaraOutputStepKind.SafeValue, TalsaraOutputStepKind.Watchdog },
            plan.Select(p => p.Kind));
        using (TalsaraDevice.TalsaraWriteGroup g = d.BeginWrites(s))
            foreach (TalsaraOutputStep step in plan)
                switch (step.Kind)
                {
                    case TalsaraOutputStepKind.PowerUp: g.WriteRepowerRegister(step.Index, (ushort)step.Value); break;
                    // 0x82 is the same register as 130 in the address test, the one behind
                    // OutputSettingOnRepower.
                    case TalsaraOutputStepKind.StartFromPowerUp: g.WriteP1(0x82, step.Value); break;
                    case TalsaraOutputStepKind.SafeValue: g.WriteSafeValue(TalsaraVariant.DigitalOut, step.Index, (ushort)step.Value); break;
                    // 0x8D holds the watchdog seconds, which ReadV3Settings reads back as
                    // Watchdog.
                    case TalsaraOutputStepKind.Watchdog: g.WriteV3Setting(0x8D, step.Value); break;
                }
        Assert.Equal(60, d.ReadV3Settings(s).Watchdog);
        Assert.Equal(1, d.ReadSafeValues(s, TalsaraVariant.DigitalOut)[0]);
        // After the power cycle, output 1 starts on from its power-up value and output 2 stays
        // off.
        sim.PowerCycle();
        Assert.Equal(new[] { true, false }, sim.Outputs.Take(2));
    }

    [Fact]
    public void V3DeviceSettings()
    {
        TalsaraDevice d = Bench.Talsara(Bench.Sim(TalsaraVariant.DigitalIn, v3: true));
        TalsaraSettings s = d.ReadSettings();
        TalsaraV3Settings v3 = d.ReadV3Settings(s);
        // A fresh V3 unit has a 24-hour daily restart, no debounce and the write lock off.
        Assert.Equal((24, 0, 0), (v3.DailyRestartHours, v3.Debounce, v3.WriteLockEnabled));
        // The arguments set framing code 1, daily restart 12, lock on and debounce 20, and keep
        // the rest as read, so only those four are written.
        using (TalsaraDevice.TalsaraWriteGroup g = d.BeginWrites(s))
            foreach (KeyValuePair<ushort, int> step in v3.Changes(v3.BaudCode, 1, v3.BroadcastMode, 12, true, TalsaraVariant.DigitalIn, 20, v3.Filter, v3.WireThreshold))
                g.WriteV3Setting(step.Key, step.Value);
        v3 = d.ReadV3Settings(s);
        // Framing code 1 reads as 8E1.
        Assert.Equal((12, 20, 1, "8E1"), (v3.DailyRestartHours, v3.Debounce, v3.WriteLockEnabled, TalsaraV3Settings.FramingText(v3.FramingCode)));

        TalsaraDevice old = Bench.Talsara(Bench.Sim(TalsaraVariant.DigitalIn));
        // A unit without V3 firmware gives null for the V3 settings.
        Assert.Null(old.ReadV3Settings(old.ReadSettings()));

        // A threshold that two decimals can't show exactly, left as shown, is no change.
        TalsaraDevice ai = Bench.Talsara(Bench.Sim(TalsaraVariant.AnalogIn, v3: true));
        TalsaraSettings aiSettings = ai.ReadSettings();
        using (TalsaraDevice.TalsaraWriteGroup g = ai.BeginWrites(aiSettings))
            g.WriteV3Setting(TalsaraRegisters.WireThreshold, 6554);
        TalsaraV3Settings read = ai.ReadV3Settings(aiSettings);
        string shown = TalsaraV3Settings.ThresholdText(read.WireThreshold);
        bool lockOn = read.WriteLockEnabled != 0;
        // ThresholdRaw of the shown text is not 6554, yet Changes must list nothing. Pending, fed
        // the text fields as the screen holds them, must list nothing either.
        Assert.Empty(read.Changes(read.BaudCode, read.FramingCode, read.BroadcastMode, read.DailyRestartHours, lockOn, TalsaraVariant.AnalogIn, 0, read.Filter, TalsaraV3Settings.ThresholdRaw(shown)));
        Assert.Empty(read.Pending(read.BaudCode, read.FramingCode, read.BroadcastMode, read.DailyRestartHours.ToString(), lockOn, TalsaraVariant.AnalogIn, "", read.Filter, shown));
    }

    [Fact]
    public void V3DiagnosticsReadAndCleared()
    {
        TalsaraDevice d = Bench.Talsara(Bench.Sim(TalsaraVariant.DigitalOut, v3: true));
        TalsaraSettings s = d.ReadSettings();
        TalsaraDiagnostics before = d.ReadV3Diagnostics(s);
        // Map version 4 and hardware type 15. Entry 6 is shown in hex, and entry 17, the lock
        // window, reads off.
        Assert.Equal((4, 15, "0x1110", "off"), (before.MapVersion, before.HardwareType, before.ValueText(6), before.ValueText(17)));
        d.ClearV3Counters();
        TalsaraDiagnostics after = d.ReadV3Diagnostics(s);
        Assert.Equal(before[8] + 1, after[8]);
        // After ClearV3Counters, entry 2 is 0 while entry 8 has gone up by one.
        Assert.Equal(0, after[2]);

        TalsaraDevice old = Bench.Talsara(Bench.Sim(TalsaraVariant.DigitalOut));
        // Old firmware gives null V3 diagnostics as well.
        Assert.Null(old.ReadV3Diagnostics(old.ReadSettings()));
    }

    [Fact]
    public void WriteRefusedWhileLocked()
    {
        SimulatedTalsara sim = Bench.Sim(TalsaraVariant.DigitalOut, v3: true);
        sim.SetWriteLock(true);
        TalsaraDevice d = Bench.Talsara(sim);
        // Without the settings the group does not know of the lock: the refusal sends the key and retries once.
        using (TalsaraDevice.TalsaraWriteGroup g = d.BeginWrites(null))
        {
            g.WriteV3Setting(0x8E, 12);
            Assert.Equal(1, g.Retries);
        }
        // A key the unit ignores leaves the write refused, and the operator is told of the lock.
        sim.KeyIgnored = true;
        Exception refused = Record.Exception(() =>
        {
            using TalsaraDevice.TalsaraWriteGroup g = d.BeginWrites(d.ReadSettings());
            g.WriteV3Setting(0x8E, 6);
        });
        // ExplainFault turns the refusal into the lock message. The setting keeps the 12 from the
        // first group.
        Assert.Equal("The device is write-locked.", TalsaraDevice.ExplainFault(refused));
        Assert.Equal(12, sim.V3Setting(0x8E));
        // The lock diagnostic now shows no time left in the key window and counts the refused
        // writes.
        Assert.Equal("0 s left, 3 refused", d.ReadV3Diagnostics(d.ReadSettings()).ValueText(17));
    }

    [Fact]
    public void ValuesOutOfRangeAreRefusedBeforeAnythingIsSent()
    {
        // 300 does not fit in a byte, so ToByte refuses it as a unit id.
        Assert.Equal(ModbusUnit.RangeMessage, Assert.Throws<ArgumentException>(() => ModbusUnit.ToByte(300)).Message);
        // Daily restart hours are the fourth value here, and 300 is above 255.
        Assert.Equal("Daily restart is 0..255 hours (0 = off).", TalsaraV3Settings.Validate(0, 0, 0, 300));
        // A 999 ms debounce is above 255.
        Assert.Equal("Debounce is 0..255 ms (0 = off).", TalsaraV3Settings.ValidateP9b(TalsaraVariant.DigitalIn, 999, -1, -1));
        Assert.Equal("Enter 0 (off) or 1-3600 seconds.",
            TalsaraOutputPlan.Validate(TalsaraVariant.DigitalOut, new TalsaraOutputState { Watchdog = TalsaraOutputState.Invalid }));
        Assert.Equal("Output 1 safe value: enter 0-1000 or choose Keep last.",
            TalsaraOutputPlan.Validate(TalsaraVariant.AnalogOut, new TalsaraOutputState { Safe = new[] { TalsaraOutputState.Invalid } }));
        SimulatedTalsara sim = Bench.Sim(TalsaraVariant.AnalogOut, v3: true);
        TalsaraDevice d = Bench.Talsara(sim);
        // 1200 is above the analog output range, and 1001 for a safe value is above 1000. Both are
        // refused before sending.
        Assert.Throws<ArgumentOutOfRangeException>(() => d.WriteAnalogOutput(1, 1200));
        Assert.Throws<ArgumentOutOfRangeException>(() => d.BeginWrites(null).WriteSafeValue(TalsaraVariant.AnalogOut, 0, 1001));
        // ReadCounter is still 0, so none of these calls reached the simulated unit.
        Assert.Equal(0u, sim.ReadCounter);
    }

    [Fact]
    public void SilenceIsWordedAsNoAnswer()
    {
        SimulatedTalsara sim = Bench.Sim(TalsaraVariant.DigitalIn);
        // A missing unit id, outputs asked of an input unit, and a counter clear on a unit without
        // V3 firmware all get the same wording.
        Assert.Equal(NoAnswer, TalsaraDevice.ExplainFault(Record.Exception(() => Bench.Talsara(sim, 5).ReadSettings())));
        Assert.Equal(NoAnswer, TalsaraDevice.ExplainFault(Record.Exception(() => Bench.Talsara(sim).ReadDigitalOutputs(8))));
        Assert.Equal(NoAnswer, TalsaraDevice.ExplainFault(Record.Exception(() => Bench.Talsara(sim).ClearCounter(0))));
        // The probe's summary when no unit answers at all.
        Assert.Equal("Nothing answered. Check the unit id and the line, or pick the variant by hand.",
            TalsaraProbe.Run(Bench.Talsara(sim, 5)).Summary);
    }
}
