/*
 * Drives the LORVOTRO wireless M-Bus and Bluetooth code against a simulated module reached through
 * a StreamLink, so every request passes through LorvotroSession to SimulatedLorvotro and back.
 * xUnit builds a new instance per test, so each test gets its own simulator, stream, link and
 * session from the constructor. ReadList pages the module's device list and is reused by the tests
 * that edit, save, key or write that list. Other tests cover the clock, restart, radio settings,
 * received-packet decoding, Bluetooth settings and connect, and the refused, ignored or silent
 * replies.
 */
using ZTerminal.Lorvotro;
using ZTerminal.Modules;
using ZTerminal.Sim;

namespace ZTerminal.Tests;

public class LorvotroTests
{
    /// <summary>
    /// The simulator holds state that tests read or change directly after a request, such as
    /// Resets, Radio and the clock switches.
    /// </summary>
    readonly SimulatedLorvotro sim = new SimulatedLorvotro();
    /// <summary>
    /// The stream is kept as well as the link so tests can push unsolicited notifications and reach
    /// its simulated Bluetooth side.
    /// </summary>
    readonly SimulatedLorvotroStream stream;
    readonly StreamLink link;
    readonly LorvotroSession session;

    public LorvotroTests()
    {
        stream = new SimulatedLorvotroStream(sim);
        link = new StreamLink("sim", stream);
        // A 200 ms timeout keeps the silent and cut-off cases short.
        session = new LorvotroSession(link, new SessionLog()) { TimeoutMs = 200 };
    }

    /// <summary>The device list pages as the page reads them, merged into a list.</summary>
    LorvotroDeviceList ReadList()
    {
        LorvotroDeviceList list = new LorvotroDeviceList();
        // The loop stops at DeviceListPages even if the module keeps answering. The two numbers
        // after each request are the SAP and message id the session waits for, as the timeout text
        // in SilentModuleStopsTheRound shows for 1 and 4.
        for (int page = 1; page <= LorvotroWmBus.DeviceListPages; page++)
        {
            HciMessage msg = session.Request(LorvotroWmBus.GetDeviceListPage(page), 9, 22);
            List<LorvotroDeviceEntry> entries = LorvotroWmBus.ParseDeviceListPage(msg);
            // The page is parsed before the check, so a no-more-data reply or an empty page ends
            // the loop before anything from it is merged.
            if (LorvotroWmBus.IsNoMoreData(msg) || entries.Count == 0) break;
            foreach (LorvotroDeviceEntry e in entries) list.Merge(e, false);
        }
        return list;
    }

    [Fact]
    public void ReadTheModule()
    {
        // Each comparison is against the ToString form of the parsed reply.
        Assert.Equal("iM871A, device 1221451", LorvotroWmBus.ParseDeviceInfo(session.Request(LorvotroWmBus.GetDeviceInfo(), 1, 4)).ToString());
        Assert.Equal("1.22 Build Count: 173 03.02.2025 (LORVOTRO WMBUS)", LorvotroWmBus.ParseFirmwareInfo(session.Request(LorvotroWmBus.GetFirmwareInfo(), 1, 6)).ToString());
        Assert.Equal(new DateTime(2026, 9, 8, 12, 0, 0), LorvotroWmBus.ParseRtc(session.Request(LorvotroWmBus.GetRtc(), 1, 16)));
        Assert.Equal("C / T mode, LED flash 100 ms", LorvotroRadioConfig.Parse(session.Request(LorvotroWmBus.GetRadioConfig(), 9, 6)).ToString());
        // The two module entries come back in list order as manufacturer, device id, version and
        // type.
        Assert.Equal(new[] { "0x0601 0x04485522 v5 type 7", "0x3424 0x00123456 v11 type 7" }, ReadList().Entries.Select(e => e.ToString()));
    }

    [Fact]
    public void SetTheClock()
    {
        DateTime now = new DateTime(2027, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // Set writes the time and then reads the clock back. The message reports the read-back
        // time and its difference from the PC clock, which is 0 s here.
        LorvotroClockResult r = LorvotroClock.Set(session, now);
        // r.Message is passed so that a failure shows why Set did not report OK.
        Assert.True(r.Ok, r.Message);
        Assert.Equal("Device clock set from the PC clock (UTC). Read back from the device: 2027-01-02 03:04:05 UTC (0 s).", r.Message);
    }

    [Fact]
    public void Restart()
    {
        // Refusal is null when the module accepted the command. Resets counts the resets the
        // simulator received.
        Assert.Null(LorvotroWmBus.Refusal(session.Request(LorvotroWmBus.Reset(), 1, 8)));
        Assert.Equal(1, sim.Resets);
    }

    [Fact]
    public void RadioConfiguration()
    {
        LorvotroRadioConfig config = new LorvotroRadioConfig { LinkMode = LorvotroLinkMode.SMode, BlinkingAliveLed = true, LedFlashTimeMs = 200 };
        // FlashTimeInRange accepts 200 ms and rejects 3 ms.
        Assert.True(config.FlashTimeInRange);
        Assert.False(new LorvotroRadioConfig { LedFlashTimeMs = 3 }.FlashTimeInRange);
        // The configuration is sent, the module restarted, and the settings read back.
        // ReadBackProblem is null when the read-back matches what was sent.
        Assert.Null(LorvotroWmBus.Refusal(session.Request(LorvotroWmBus.SetRadioConfig(config), 9, 8)));
        Assert.Null(LorvotroWmBus.Refusal(session.Request(LorvotroWmBus.Reset(), 1, 8)));
        Assert.Null(LorvotroRadioConfig.ReadBackProblem(config, LorvotroRadioConfig.ReadBack(session)));
        // AddressFilter and ReceiveNotification were not set in config, so this also pins what the
        // module ends up with for fields the config left at their defaults.
        Assert.Equal((LorvotroLinkMode.SMode, false, true, 200), (sim.Radio.LinkMode, sim.Radio.AddressFilter, sim.Radio.ReceiveNotification, sim.Radio.LedFlashTimeMs));
    }

    [Fact]
    public void DeviceListEditedAndSavedToCsv()
    {
        LorvotroDeviceList list = ReadList();
        // A hand-made entry without a key joins the two read from the module.
        list.Merge(new LorvotroDeviceEntry { ManufacturerId = 0x2C2D, DeviceId = 0x11223344, Version = 1, DeviceType = 7 }, false);
        // MatchesSearch finds 3424 in the manufacturer text, so only the second module entry is
        // selected. The added 0x2C2D entry is not.
        Assert.Equal(new[] { "0x00123456" }, list.Entries.Where(e => LorvotroAesKeys.MatchesSearch("3424", e.ManufacturerIdText)).Select(e => e.DeviceIdText));
        string path = Path.Combine(Path.GetTempPath(), "zt-" + Guid.NewGuid().ToString("N") + ".csv");
        list.Save(path);
        LorvotroDeviceList back = LorvotroDeviceList.Load(path, out List<string> problems);
        Assert.Empty(problems);
        // Comparing each entry's text plus its key checks order, every ToString field and the key
        // across the CSV round trip, including the keyless entry.
        Assert.Equal(list.Entries.Select(e => e + " " + e.AesKeyText), back.Entries.Select(e => e + " " + e.AesKeyText));
    }

    [Fact]
    public void AesKeysImportedByDeviceId()
    {
        LorvotroDeviceList list = ReadList();
        // This text has a header line. 00123456 is in the list and 99999999 is not.
        LorvotroKeyImport keys = LorvotroKeyImport.Parse("Device ID;Key\n00123456;00112233445566778899AABBCCDDEEFF\n99999999;00112233445566778899AABBCCDDEEFF\n");
        // Match takes the list's device ids by position and keys its result by that index. Here
        // index 1, the second entry, gets the key, and unknown counts the one id that is not in
        // the list.
        IDictionary<int, string> matched = keys.Match(list.Entries.Select(e => (uint?)e.DeviceId).ToList(), out int unknown);
        Assert.Equal("1 keys set, 1 not in the list, first line read as a header",
            LorvotroKeyImport.Summary(matched.Count, unknown, keys.Problems.Count, keys.HeaderSkipped));
        // An imported key comes back as dash-separated byte pairs.
        Assert.Equal("00-11-22-33-44-55-66-77-88-99-AA-BB-CC-DD-EE-FF", matched[1]);
    }

    [Fact]
    public void ListWrittenToTheModule()
    {
        LorvotroDeviceList list = ReadList();
        list.Merge(new LorvotroDeviceEntry { ManufacturerId = 0x2C2D, DeviceId = 0x11223344, Version = 1, DeviceType = 7, AesKey = LorvotroDeviceEntry.ParseHex("00112233445566778899AABBCCDDEEFF", 16) }, false);
        // With the keyed entry added, KeylessCount is 0, so the two entries read from the module
        // already carry keys.
        Assert.Equal(0, LorvotroListCheck.KeylessCount(list));
        // Clearing first makes the appended pages the whole list. A status of 0 is success.
        Assert.Equal(0, LorvotroWmBus.StatusOf(session.Request(LorvotroWmBus.ClearDeviceList(), 9, 18)));
        LorvotroAppendResult last = null;
        // AppendPages splits the list into the pages AppendDeviceList sends. Only the last page's
        // result is kept.
        foreach (List<LorvotroDeviceEntry> page in list.AppendPages())
            last = LorvotroWmBus.ParseAppendResult(session.Request(LorvotroWmBus.AppendDeviceList(page), 9, 20));
        // The 3 accepted entries are the two read from the module plus the added one.
        Assert.Equal((0, 3, 125), (last.Status, last.Accepted, last.FreeSlots));
        Assert.Equal(0, LorvotroWmBus.StatusOf(session.Request(LorvotroWmBus.SaveDeviceList(), 9, 24)));
        // The reset between SaveDeviceList and the read shows that the saved list, keys included,
        // survives a restart.
        session.Request(LorvotroWmBus.Reset(), 1, 8);
        Assert.Equal(list.Entries.Select(e => e + " " + e.AesKeyText), ReadList().Entries.Select(e => e + " " + e.AesKeyText));
    }

    [Fact]
    public void ReceivedPacketDecodedIntoOmsRecords()
    {
        byte[] frame = { 0x14, 0x44, 0x01, 0x06, 0x22, 0x55, 0x48, 0x04, 0x05, 0x07, 0x7A, 0x01, 0x00, 0x00, 0x00, 0x04, 0x13, 0x39, 0x30, 0x00, 0x00 };
        // -73, passed after the frame, comes back below as LastFrameRssi.
        stream.PushNotification(sim.PacketNotification(frame, 0, 0, 2, -73));
        // Poll returns the unsolicited message without any request being sent, and exactly one
        // must arrive within 50 ms.
        HciMessage m = Assert.Single(session.Poll(50));
        Assert.Equal(LorvotroResponseKind.PacketReceived, LorvotroWmBus.Classify(m));
        LorvotroPacket packet = LorvotroPacket.Parse(m);
        // The header's device id is the first entry in the module list, which the merge at the end
        // of this test relies on.
        Assert.Equal(("08.09.2026 12:00:00", "T-Mode", 0x04485522u), (packet.TimestampText, packet.PacketInfoText, packet.Header.DeviceId));
        // A fresh OmsCompactCache holds nothing from earlier frames.
        Assert.Equal("VOLUME l - 12345 - INSTANTANEOUS - 0", Assert.Single(packet.ParseRecords(new OmsCompactCache()).Records).ToString());
        // An 8C frame whose 7A header follows an AFL keeps its first record.
        byte[] afl = { 0x30, 0x44, 0x2D, 0x2C, 0x78, 0x56, 0x34, 0x12, 0x01, 0x07, 0x8C, 0x20, 0x33, 0x90, 0x0F, 0x00, 0x2C, 0x25, 0x01, 0x02, 0x03, 0x04, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08,
            0x7A, 0x33, 0x00, 0x00, 0x00, 0x04, 0x13, 0x10, 0x00, 0x00, 0x00, 0x02, 0x5B, 0x15, 0x00, 0x02, 0x5B, 0x15, 0x00 };
        Assert.Equal("VOLUME l - 16 - INSTANTANEOUS - 0", OmsRecords.Parse(afl, 1, new OmsCompactCache()).Records[0].ToString());
        // A notification cut off mid-frame is not glued to the next request's reply.
        byte[] second = sim.PacketNotification(frame, 0, 0, 2, -73);
        // Only the first half of a second notification is pushed, and Poll must return nothing for
        // it.
        stream.PushNotification(second.Take(second.Length / 2).ToArray());
        Assert.Empty(session.Poll(50));

        LorvotroDeviceList list = ReadList();
        // Merging with true matches the existing entry for 0x04485522 and returns that same
        // object, with its packet count now 1 and its last RSSI -73.
        LorvotroDeviceEntry merged = list.Merge(packet.ToDeviceEntry(), true);
        Assert.Same(list.Entries[0], merged);
        Assert.Equal((1, "-73"), (merged.PacketCount, merged.LastFrameRssi));
    }

    [Fact]
    public void BluetoothSettingsAndDiscovery()
    {
        // Stopped is false only when every field in ReadOrder answered, so Settings ends up with
        // one value per field.
        LorvotroBtReadResult r = new LorvotroBtSession(link, new SessionLog()).ReadAll(true);
        Assert.False(r.Stopped, r.StopReason);
        Assert.Equal(LorvotroBt.ReadOrder.Length, r.Settings.Count);
        Assert.Equal(("BLE Master - Central", "00:16:A4:0A:BC:DE", "3"),
            (r.Settings.Display(LorvotroBtField.ProfileRole), r.Settings.Raw(LorvotroBtField.DeviceAddress), r.Settings.Display(LorvotroBtField.CharacteristicMax)));
        Assert.Equal(new[] { "00:16:A4:11:22:33", "00:16:A4:44:55:66" }, r.Discovered.Select(d => d.Address));
    }

    [Fact]
    public void BluetoothConnect()
    {
        LorvotroBtSession bt = new LorvotroBtSession(link, new SessionLog()) { TimeoutMs = 200 };
        // The address given to Connect is recorded by the simulated Bluetooth side.
        Assert.Equal(LorvotroBtConnectResult.Connected, bt.Connect("00:16:A4:11:22:33"));
        Assert.Equal("00:16:A4:11:22:33", stream.Bluetooth.LastConnectAddress);
        // With RefuseConnect set, the same call reports Failed instead of throwing.
        stream.Bluetooth.RefuseConnect = true;
        Assert.Equal(LorvotroBtConnectResult.Failed, bt.Connect("00:16:A4:11:22:33"));
    }

    [Fact]
    public void ClockWriteRefusedOrNotTaken()
    {
        // SetRtcIgnored makes the simulator answer OK but keep its clock, so Set only finds the
        // problem by reading back. The wanted time is 12:05:00, the clock still reads 12:00:00,
        // and that gives -300 s.
        sim.SetRtcIgnored = true;
        LorvotroClockResult ignored = LorvotroClock.Set(session, new DateTime(2026, 9, 8, 12, 5, 0, DateTimeKind.Utc));
        Assert.Equal("the module said OK but its clock reads 2026-09-08 12:00:00 UTC back (-300 s from the PC clock) - the write did not take", ignored.Message);
        // Status 3 is worded as WRONG PARAMETER, and Ok is false.
        sim.SetRtcStatus = 3;
        LorvotroClockResult refused = LorvotroClock.Set(session, DateTime.UtcNow);
        Assert.False(refused.Ok);
        Assert.Equal("the module refused the clock: WRONG PARAMETER - the device clock was NOT changed", refused.Message);
    }

    [Fact]
    public void WrongKeysAreRefused()
    {
        // Two hex digits are not a key, because TryNormalize wants 32.
        Assert.False(LorvotroAesKeys.TryNormalize("12", out _));
        Assert.Equal("Device 0x04485522: AES key needs 32 hex digits - the previous key is back.", LorvotroAesKeys.RejectedKeyMessage("0x04485522", 0, null));
        // There is no header here. The lines are a good one, one with no key, and one with a short
        // key, so only the first is kept and the other two are reported by line number.
        LorvotroKeyImport keys = LorvotroKeyImport.Parse("04485522;00112233445566778899AABBCCDDEEFF\n00123456\n00123456;0011\n");
        Assert.Single(keys.Lines);
        Assert.Equal(new[] { "line 2: no key", "line 3: key must be 32 hex digits" }, keys.Problems);
    }

    [Fact]
    public void SilentModuleStopsTheRound()
    {
        // Removing DefaultAuth makes the simulated Bluetooth module silent for that one field. The
        // round stops there with the 4 fields read before it.
        stream.Bluetooth.Values.Remove(LorvotroBtField.DefaultAuth);
        LorvotroBtReadResult r = new LorvotroBtSession(link, new SessionLog()) { TimeoutMs = 100 }.ReadAll(false);
        Assert.True(r.Stopped);
        Assert.Equal((LorvotroBtField.DefaultAuth, 4), (r.StoppedAt, r.Settings.Count));
        // The reason names the field and counts how many of its expected reply lines arrived.
        Assert.Equal("Default auth: no reply from the LORVOTRO Bluetooth module (0 of 2 line(s) arrived)", r.StopReason);

        // A session over a stream that simulates a different device gets no LORVOTRO reply.
        // Request then throws TimeoutException naming the SAP and message id it waited for.
        LorvotroSession other = new LorvotroSession(new StreamLink("sim", new SimulatedObleroStream(new SimulatedTalsara(Talsara.TalsaraVariant.DigitalOut))), null) { TimeoutMs = 100 };
        Assert.Equal("no reply from LORVOTRO for SAP 0x01 MSG 0x04", Assert.Throws<TimeoutException>(() => other.Request(LorvotroWmBus.GetDeviceInfo(), 1, 4)).Message);
    }
}
