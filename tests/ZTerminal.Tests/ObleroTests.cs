/*
 * Runs ObleroDevice, the OBIS screen, ObleroConfigFlow and the survey code over Modbus TCP framing
 * against a simulated v3 card, with a fresh card for each test. The card's clock only moves when a
 * test advances it, directly or through the stream's Idle hook, so counters, health and trace
 * discovery give the same results on every run. Write tests check what arrived either through the
 * device's own reads or straight from the simulator's state.
 */
using System.Text.Json;
using ZTerminal.Bootloader;
using ZTerminal.Modbus;
using ZTerminal.Oblero;
using ZTerminal.Sim;

namespace ZTerminal.Tests;

/// <summary>The OBLERO page's jobs, through ObleroDevice and the screens, on the simulated v3 card.</summary>
public class ObleroTests
{
    readonly SimulatedOblero card = new SimulatedOblero();
    readonly SimulatedObleroStream stream;
    readonly ModbusMaster master;
    readonly ObleroDevice device;

    public ObleroTests()
    {
        stream = new SimulatedObleroStream(card);
        // The stream is handed the card's AdvanceMs, so idle time on the stream moves the
        // simulated clock instead of passing in real time.
        stream.Idle = card.AdvanceMs;
        master = ModbusFraming.CreateMaster(new StreamLink("sim", stream), ModbusFraming.ModbusTcp, new SessionLog());
        // The card starts at unit id 1. WriteP1Group can change that id, and UnitId then follows
        // it.
        device = new ObleroDevice(master, 1);
    }

    [Fact]
    public void ReadsEverythingFromTheCard()
    {
        ObleroIdentity id = device.ReadIdentity();
        // The identity's Caps are passed into the later reads, so it has to be read first.
        ObleroP1Settings p1 = device.ReadP1(id.Caps);
        var texts = new List<string>();
        var numerics = new List<uint>();
        device.ReadIecAddresses(id, p1.MeterCount, texts, numerics);
        // CompleteDiagnostics tops up the diagnostics that came with the identity, and
        // HardwareType 8 comes from that completed set.
        ObleroDiagnostics full = device.CompleteDiagnostics(id.Diagnostics);

        Assert.Equal("v3.0 07.09.2026", id.Running.ToString());
        Assert.Equal(ObleroGeneration.Gen3, id.Generation);
        Assert.True(id.Diagnostics.HasAbStaging);
        Assert.Equal(10, p1.Count);
        Assert.Equal(2, texts.Count);
        Assert.Equal(8, full.HardwareType);
        Assert.Equal(0, device.ReadMeterProtocol(id.Caps));
    }

    [Fact]
    public void P1SettingsAreRefusedWhileLockedAndTakenWithTheKey()
    {
        // A plain register write on the locked card is refused as write-locked. The low byte of
        // the lock register reads 1.
        ModbusException locked = Assert.Throws<ModbusException>(() => master.WriteSingleRegister(1, ObleroRegisters.ReadPeriod, 30));
        Assert.True(locked.IsWriteLocked);
        Assert.Equal(1, device.ReadWrLock() & 0xFF);

        // Writing ModbusAddress and ReadPeriod as one group lets the group handle the lock, and
        // LockWasOn reports that it was set.
        ObleroP1WriteResult result = device.WriteP1Group(new Dictionary<ushort, int> { [ObleroRegisters.ModbusAddress] = 7, [ObleroRegisters.ReadPeriod] = 30 });

        Assert.True(result.LockWasOn);
        // After ModbusAddress is written as 7, the device object talks to unit 7, so the next read
        // reaches the card at its new address.
        Assert.Equal(7, device.UnitId);
        Assert.Equal(30, device.ReadP1(ObleroCaps.TraceMatchedLines).ReadPeriodSeconds);
        // The group closed its window again.
        Assert.Equal(0, device.ReadWrLock() >> 8);
    }

    [Fact]
    public void MeterAddressIsSetAsNumberOrText()
    {
        // 12345678 is taken as a number and read back through monitoring. ABC123 goes to the text
        // block.
        Assert.Equal("12345678", device.WriteIecAddress(0, "12345678", ObleroCaps.TraceMatchedLines));
        Assert.Equal("ABC123", device.WriteIecAddress(1, "ABC123", ObleroCaps.TraceMatchedLines));
        Assert.Equal(12345678u, device.ReadMonitoring().IecAddress(0));
        Assert.Equal("ABC123", device.ReadIecAddressText(1));
        // A card without the text block is never sent text.
        Assert.Equal(ObleroDevice.NumericOnly, Assert.Throws<ArgumentException>(() => device.WriteIecAddress(1, "XYZ", ObleroCaps.Fc04Float)).Message);
    }

    [Fact]
    public void InitStringIsWrittenAndReadBack()
    {
        // The init string written must be the value read back.
        Assert.Equal(0x2F3F2131u, device.WriteInitString(0x2F3F2131));
    }

    [Fact]
    public void UnitIdIsFoundByBroadcastAndBySearch()
    {
        // Discover finds unit 1 without a range. SearchAddresses tries ids 1 to 4 and finds only
        // 1.
        Assert.Equal(1, ObleroDevice.Discover(master));
        Assert.Equal(new[] { 1 }, ObleroDevice.SearchAddresses(master, 1, 4, null, CancellationToken.None).Found);

        // SearchAll over ids 1 to 3 finds the card once, as OBLERO RTU with InPlace set.
        IList<SurveyRow> rows = DeviceSurvey.SearchAll(master, 1, 3, CancellationToken.None, null, null);

        SurveyRow row = Assert.Single(rows);
        Assert.Equal("OBLERO RTU", row.Product);
        Assert.True(row.InPlace);
    }

    [Fact]
    public void DiagnosticsAreClearedAndMeterHealthProgresses()
    {
        // 25 s of simulated time lets the card run IEC cycles before the counter is read.
        card.AdvanceMs(25000);
        Assert.True(device.ReadDiagnostics(ObleroCaps.TraceMatchedLines).IecCycles > 0);
        device.ClearDiagnostics();
        // No simulated time passes between the clear and this read, so the count stays 0.
        Assert.Equal(0, device.ReadDiagnostics().IecCycles);

        ObleroHealthView first = device.ReadHealthView(0, null);
        card.AdvanceMs(10000);
        // The two health reads are 10 s of simulated time apart. Progressed compares them, and
        // four table rows are found for meter 0.
        ObleroHealthView second = device.ReadHealthView(0, null);

        Assert.True(ObleroHealth.Progressed(first.Health, second.Health));
        Assert.True(second.Health.HasErrorBreakdown);
        Assert.Equal(4, second.Mask.CountFound(second.TableRows));
    }

    [Fact]
    public void MonitoringWindowShowsUptimeAndFirmware()
    {
        // 65000 ms of simulated time shows as 65 s of uptime.
        card.AdvanceMs(65000);
        ObleroMonitoring m = device.ReadMonitoring();

        Assert.Equal(65u, m.UptimeSeconds);
        Assert.Equal("v3.0 07.09.2026", m.FirmwareRunning.ToString());
        Assert.True(m.IecReadsOk > 0);
    }

    [Fact]
    public void RegisterValuesComeRawScaledAndFound()
    {
        card.AdvanceMs(10000);
        // After 10 s meter 0 has been read. Scaled[1] is Raw[1] over 1000, so 1234692 gives
        // 1234.692.
        ObleroDataView view = device.ReadDataView(0, null);

        Assert.Equal(4, view.Raw.Length);
        Assert.Equal(1234692u, view.Raw[1]);
        Assert.Equal(1234.692, view.Scaled[1], 3);
        Assert.True(view.Mask.Found(3));

        // Switching Fc04WordOrder to 1 must leave the data view's scaled value as it was.
        device.WriteP1(ObleroRegisters.Fc04WordOrder, 1);
        Assert.Equal(1234.692, device.ReadDataView(0, null).Scaled[1], 3);
    }

    [Fact]
    public void ObisListComesFromTheCardTheBuiltInListAndCsv()
    {
        ObleroObisCardRead read = device.ReadObisCard();
        // The card's table holds four OBIS codes.
        Assert.Equal(new[] { "0.0.0", "1.8.0", "2.8.0", "32.7.0" }, read.Rows);

        // The built-in catalogue has exactly one table, and it includes 1.8.0.
        string name = Assert.Single(ObleroObisCatalog.Names);
        Assert.Contains("1.8.0", ObleroObisCatalog.Load(name).Rows);

        // ToCsv and ParseCsv must give back the same rows.
        ObleroObisTable csv = ObleroObisTable.ParseCsv("OBIS_X", new ObleroObisTable("OBIS_X", read.Rows).ToCsv("saved"));
        Assert.Equal(read.Rows, csv.Rows);
    }

    [Fact]
    public void ObisTableIsLoadedOneRowOrWholeAndVerified()
    {
        IList<string> known = device.ReadObisCard().Rows;
        var oneChanged = new ObleroObisTable("T", new[] { "0.0.0", "1.8.1", "2.8.0", "32.7.0" });

        // Only 1.8.0 became 1.8.1 against the known rows, so the write goes as a single row and is
        // verified by reading back.
        ObleroObisLoadResult row = device.WriteObisTable(oneChanged, known, null);
        Assert.True(row.Verified);
        Assert.Equal(ObleroObisWritePath.SingleRow, row.Path);

        // The catalogue table has 11 rows against the 4 known, so it goes as a full table, and the
        // card then holds 11.
        ObleroObisLoadResult whole = device.WriteObisTable(ObleroObisCatalog.Load(ObleroObisCatalog.Names[0]), oneChanged.Rows, null);
        Assert.True(whole.Verified);
        Assert.Equal(ObleroObisWritePath.FullTable, whole.Path);
        Assert.Equal(11, card.ObisTable.Count);
    }

    [Fact]
    public void DiscoveryFindsTheMeterCodesAndTheBackupIsRestored()
    {
        // Discovery time is measured on the card's clock and capped at 40 s of it.
        var options = new ObleroTraceListenOptions { MaxDuration = TimeSpan.FromSeconds(40), Clock = () => TimeSpan.FromMilliseconds(card.NowMs) };
        var found = new List<ObleroDiscoveredCode>();

        // Each code heard is passed to found.Add. The run keeps a backup of the table, and the
        // trace level is back to 0 when it returns.
        ObisDiscoveryRun run = ObisScreen.RunDiscovery(device, null, options, null, null, found.Add, CancellationToken.None);

        Assert.Equal(new[] { "0.0.0", "1.8.0", "2.8.0", "32.7.0" }, found.ConvertAll(c => c.Code));
        // Rearms above 0 shows the trace was set up again at least once within the 40 s.
        Assert.True(run.Result.Rearms > 0);
        Assert.Equal(0, card.TraceLevel);
        Assert.Equal(new[] { "9.9.9" }, card.ObisTable);

        // Writing the backup table over what the run left restores the card's original rows.
        ObleroObisLoadResult restore = device.WriteObisTable(run.Backup.Table, card.ObisTable, null);
        Assert.True(restore.Verified);
        Assert.Equal(run.Backup.Table.Rows, card.ObisTable);
    }

    [Fact]
    public void CommissioningWritesChecksHealthAndReports()
    {
        // The plan sets a 5 s read period and meter 1's address, and allows 30 s for the health
        // check.
        var plan = new ObleroCommissioningPlan { HealthWaitSeconds = 30 };
        plan.P1[ObleroRegisters.ReadPeriod] = 5;
        plan.IecAddresses[0] = "4711";
        // The wait callback advances the card by the seconds asked and returns true, so the flow's
        // health wait costs no real time.
        var flow = new ObleroConfigFlow(device, new SessionLog(), seconds => { card.AdvanceMs(seconds * 1000); return true; });

        ObleroReport report = flow.Run(plan);

        // ToText is passed so that a red finding appears in the failure message.
        Assert.False(report.HasRed, report.ToText());
        Assert.Contains("health meter 1: reading", report.ToText());
        using JsonDocument json = JsonDocument.Parse(report.ToJson());
        Assert.Equal(JsonValueKind.Object, json.RootElement.ValueKind);
    }

    [Fact]
    public void OverviewReadsTheCardInOneRound()
    {
        ObleroIdentity identity = device.ReadIdentity();
        // The board number read here, 8, matches the HardwareType that ReadsEverythingFromTheCard
        // sees.
        int? board = FirmwareStartPlan.ReadObleroBoard(device, identity.Caps);
        FirmwareDevice read = FirmwareDevice.FromOblero(1, identity, board, FirmwareDevice.FromOverview);

        Assert.Equal(8, board);
        Assert.Equal("OBLERO RTU v3.0", read.Text);
        // The identity read already carries all 31 diagnostic values, so the overview needs no
        // second round.
        Assert.Equal(31, identity.Diagnostics.Values.Count);
        Assert.NotEmpty(OverviewLines.ObleroHealth(identity.Diagnostics));
    }

    [Fact]
    public void AVersionTwoCardAnswersWithoutDiagnostics()
    {
        // The v2 card has its own simulator and link. Its P1 group holds 6 values, against 10 on
        // v3.
        var v2 = new SimulatedObleroV2();
        var v2Device = new ObleroDevice(ModbusFraming.CreateMaster(new StreamLink("v2", new SimulatedObleroStream(v2)), ModbusFraming.ModbusTcp, new SessionLog()), 1);

        ObleroIdentity id = v2Device.ReadIdentity();

        Assert.True(id.IsV2);
        Assert.Equal("v2.10 11.03.2026", id.Running.ToString());
        Assert.Equal(6, v2Device.ReadP1(id.Caps).Count);
    }

    [Fact]
    public void ErrorPaths()
    {
        // A silent unit.
        Assert.Throws<ModbusNoReplyException>(() => new ObleroDevice(master, 9).ReadP1());
        // An out-of-range value, refused by the card even with the key.
        ModbusException range = Assert.Throws<ModbusException>(() => device.WriteP1(ObleroRegisters.ReadPeriod, 3));
        // Code 3 is the Modbus illegal data value exception.
        Assert.Equal(3, range.Code);
        // More table cells than the card holds: 5 meters × 60 rows.
        device.WriteP1(ObleroRegisters.MeterCount, 5);
        var big = new ObleroObisTable("BIG", Enumerable.Range(0, 60).Select(i => "1.8." + i));
        Assert.Equal(3, Assert.Throws<ModbusException>(() => device.LoadObisTable(big, null)).Code);
    }
}
