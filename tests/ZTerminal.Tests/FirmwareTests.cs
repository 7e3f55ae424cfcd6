/*
 * Runs the Firmware page's update flows against a simulated OBLERO card, and once against a
 * simulated TALSARA, over in-memory streams. The flows covered are the start-plan checks, the
 * upload decisions, and the A/B and legacy uploaders. xUnit builds a new instance for each test,
 * so every test starts with a fresh card, cable, link and log. Wait and phase callbacks advance
 * the simulated clock or power-cycle the card instead of sleeping. A test cuts the link mid-upload
 * by setting the cable's Pulled flag from a progress callback, then clears it again.
 */
using ZTerminal.Bootloader;
using ZTerminal.Modbus;
using ZTerminal.Oblero;
using ZTerminal.Sim;
using ZTerminal.Talsara;

namespace ZTerminal.Tests;

/// <summary>The Firmware page's jobs, through the start plan and the uploaders, on the simulated devices.</summary>
public class FirmwareTests
{
    /// <summary>v3.1 01.10.2026, as the card reports it after the update.</summary>
    const uint NewStamp = 0x01A7EA31;

    /// <summary>
    /// The test's Wait and Phase callbacks reach this same card, so clock advances and power cycles
    /// act on the device the link talks to.
    /// </summary>
    readonly SimulatedOblero card = new SimulatedOblero();
    readonly CableStream cable;
    readonly StreamLink link;
    readonly SessionLog log = new SessionLog();

    public FirmwareTests()
    {
        var stream = new SimulatedObleroStream(card);
        // The stream's Idle hook is the card's AdvanceMs, tying the card's simulated time to the
        // link.
        stream.Idle = card.AdvanceMs;
        // The cable sits between the link and the simulated stream, so pulling it fails every read
        // and write made through link.
        cable = new CableStream(stream);
        link = new StreamLink("sim", cable);
    }

    /// <summary>
    /// Each call builds a fresh master on the shared link with Modbus TCP framing, unlike Bench,
    /// which uses RtuOverTcp.
    /// </summary>
    ModbusMaster Master() => ModbusFraming.CreateMaster(link, ModbusFraming.ModbusTcp, log);

    /// <summary>An image by the project's header rules: size, CRC from byte 16 and hardware type.</summary>
    static FirmwareImage Image(string name, int packets, byte hardwareType)
    {
        // The file is a whole number of blocks, so the packets a test expects equal the packets
        // argument.
        var bytes = new byte[packets * FirmwareImage.BlockSize];
        // Bytes 16 onward get a pattern of i * 7 cut to a byte (i = 40 gives 280, stored as 24).
        // The first 16 bytes are left for the header.
        for (int i = 16; i < bytes.Length; i++) bytes[i] = (byte)(i * 7);
        SimulatedTalsara.AbStampHeader(bytes, hardwareType);
        // Each image gets its own temp folder, so a build record written beside one image is never
        // seen by another.
        string folder = Path.Combine(Path.GetTempPath(), "zt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, name), bytes);
        return FirmwareImage.Load(Path.Combine(folder, name));
    }

    LegacyUploader.Options LegacyOptions(UploadMethod method)
    {
        LegacyUploader.Options o = FirmwareUploadPlan.Options(link, FirmwareTarget.Oblero, method);
        // A short quiet window keeps the legacy timing steps quick under the simulated clock.
        o.QuietWindowMs = 5;
        // Waiting only moves the card's clock forward and always reports true.
        o.Wait = ms => { card.AdvanceMs(ms); return true; };
        // Every phase except Writing power-cycles the card, doing what the user is asked to do by
        // hand.
        o.Phase = phase => { if (phase.Name != LegacyPhase.Writing) card.PowerCycle(); };
        return o;
    }

    [Fact]
    public void FileIsCheckedAgainstTheDeviceRead()
    {
        FirmwareDevice device = FirmwareStartPlan.Detect(Master(), 1);

        // Hardware type 8 in the header matches the OBLERO unit that Detect read.
        Assert.Equal(FileMatch.Matches, FirmwareStartPlan.Check(Image("OBLERO_v3.1_011026_OTA.bin", 40, 8), device, 1).Match);

        FirmwareImage talsara = Image("TALSARA_v3.1_011026_OTA.bin", 40, 15);
        FileCheck other = FirmwareStartPlan.Check(talsara, device, 1);
        Assert.Equal(FileMatch.Mismatch, other.Match);
        Assert.Equal("This file is for TALSARA IO 8DO, but unit 1 is an OBLERO RTU. Choose the file made for this device.", other.Sentence);
        ProbeResult probe = FirmwareStartPlan.Probe(Master(), 1);
        // The unit answers as a different product than the file's target, so the route refuses
        // before anything is sent.
        StartRoute route = FirmwareStartPlan.Route(probe.Answered, probe.Product, FirmwareStartPlan.TargetOf(talsara).Value);
        Assert.Equal(StartRouteKind.Refuse, route.Kind);
        Assert.EndsWith("Nothing was sent.", route.Sentence);
    }

    [Fact]
    public void ObleroIsUpdatedInPlace()
    {
        FirmwareImage image = Image("OBLERO_v3.1_011026_OTA.bin", 40, 8);
        // The record line gives the image's SHA-256 prefix, build ID 1300 and file name; Lookup
        // below finds 1300 by that prefix.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(image.FilePath), ObleroBuildRecord.FileName),
            "# builds\n" + image.Sha256Prefix + " 1300 " + image.FileName + "\n");
        // After the update, the card reports NewStamp and build 1300, so the expected build ID
        // matches.
        card.SetNextImage(NewStamp, 1300);
        var device = new ObleroDevice(Master(), 1);
        ObleroIdentity identity = device.ReadIdentity();
        ObleroUploadDecision decision = FirmwareUploadPlan.DecideOblero(identity, device.ReadHardwareType(identity.Caps), image);
        Assert.Equal(ObleroUploadPath.AB, decision.Path);

        int? expected = ObleroBuildRecord.Lookup(image.FilePath, image.Sha256Prefix);
        var options = new ObleroAbUploader.Options { ExpectedBuildId = expected, Wait = ms => { card.AdvanceMs(ms); return true; } };
        ObleroOtaResult result = new ObleroAbUploader(device, log, options).Run(image, null);

        Assert.Equal(1300, expected);
        Assert.True(result.Succeeded, result.Message);
        Assert.Equal("v3.1 01.10.2026", device.ReadIdentity().Running.ToString());
        Assert.StartsWith("Done.", FirmwareUploadPlan.AbResultSentence(result, expected));
    }

    [Fact]
    public void ObleroIsUpdatedWithThePowerCycleLoader()
    {
        // With BlCaps set to 0, DecideOblero picks the legacy path, as the next assertion checks.
        card.BlCaps = 0;
        card.SetNextImage(NewStamp, 0);
        FirmwareImage image = Image("OBLERO_v3.1_011026_LEGACY.bin", 30, 8);
        var device = new ObleroDevice(Master(), 1);
        ObleroIdentity identity = device.ReadIdentity();
        Assert.Equal(ObleroUploadPath.Legacy, FirmwareUploadPlan.DecideOblero(identity, 8, image).Path);
        var phases = new List<string>();
        LegacyUploader.Options options = LegacyOptions(UploadMethod.PowerCycle);
        // The power-cycling handler is kept and wrapped, so each phase name is recorded before the
        // card is cycled.
        Action<LegacyPhase> powerCycles = options.Phase;
        options.Phase = phase => { phases.Add(phase.Name); powerCycles(phase); };

        LegacyResult result = new LegacyUploader(link, log, options).Run(image, FirmwareUploadPlan.HardwareTypeOf(FirmwareTarget.Oblero),
            FirmwareUploadPlan.Entry(FirmwareTarget.Oblero, UploadMethod.PowerCycle), null);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(30, result.PacketsSent);
        // Two power-cycle phases come before writing, matching the PowerCycle entry.
        Assert.Equal(new[] { LegacyPhase.TurnOffOn, LegacyPhase.TurnOffOnAgain, LegacyPhase.Writing }, phases);
        Assert.Equal("v3.1 01.10.2026", device.ReadIdentity().Running.ToString());
        // An empty string means the result gives no fixed-baud advice.
        Assert.Equal("", LegacyUploadPolicy.FixedBaudAdvice(link, false, result));
    }

    [Fact]
    public void TalsaraIsUpdatedInPlace()
    {
        var talsara = new SimulatedTalsara(TalsaraVariant.DigitalOut) { V3 = true };
        talsara.SetNextBuildId(77);
        var stream = new SimulatedObleroStream(talsara);
        // This simulated TALSARA gets its own stream and clock; the OBLERO card and cable are not
        // used.
        stream.Idle = ms => talsara.AdvanceMs(ms);
        var device = new TalsaraDevice(ModbusFraming.CreateMaster(new StreamLink("tal", stream), ModbusFraming.ModbusTcp, log), 1);
        TalsaraSettings settings = device.ReadSettings();
        TalsaraDiagnostics diagnostics = device.ReadV3Diagnostics(settings);
        FirmwareImage image = Image("TALSARA_v3.1_011026_hw15_OTA.bin", 40, 15);
        Assert.Equal(ObleroUploadPath.AB, FirmwareUploadPlan.DecideTalsara(true, diagnostics, image).Path);

        // Hardware type 15 matches the image header and build 77 matches SetNextBuildId, so both
        // post-update checks pass.
        var options = new TalsaraAbUploader.Options { ExpectedHardwareType = 15, ExpectedBuildId = 77, Wait = ms => { talsara.AdvanceMs(ms); return true; } };
        TalsaraOtaResult result = new TalsaraAbUploader(device, settings, log, options).Run(image, null);

        Assert.True(result.Succeeded, result.Message);
        // Exactly one A/B commit proves the new image was switched in once.
        Assert.Equal(1, talsara.AbCommits);
        Assert.StartsWith("Done.", FirmwareUploadPlan.TalsaraAbResultSentence(result, 77));
    }

    [Fact]
    public void AUnitThatDoesNotAnswerIsRecovered()
    {
        card.BlCaps = 0;
        FirmwareImage image = Image("OBLERO_v3.1_011026_LEGACY.bin", 30, 8);
        // Writing stops halfway: the card stays in its loader and no longer answers.
        LegacyUploader.Options first = LegacyOptions(UploadMethod.PowerCycle);
        // Pulled is set to done == 10 on each progress call, so the cable goes dead at the tenth
        // packet.
        LegacyResult cut = new LegacyUploader(link, log, first).Run(image, 8, LegacyEntry.TriggerThenPowerCycle, (done, total) => cable.Pulled = done == 10);
        // The cable is restored before probing; the card itself is still left in its loader.
        cable.Pulled = false;
        Assert.True(cut.LeftInBootloader);

        ProbeResult probe = FirmwareStartPlan.Probe(Master(), 1);
        StartRoute route = FirmwareStartPlan.Route(probe.Answered, probe.Product, FirmwareTarget.Oblero);
        // A unit that gives no answer on the intended target is routed to recovery rather than
        // refused.
        Assert.Equal(StartRouteKind.Recover, route.Kind);
        Assert.Equal("", FirmwareStartPlan.RecoveryRefusal(image, null));

        // The method is chosen from whether the probe got an answer, so recovery uses the entry
        // suited to a silent unit.
        UploadMethod method = FirmwareStartPlan.MethodFor(probe.Answered);
        LegacyResult result = new LegacyUploader(link, log, LegacyOptions(method)).Run(image, 8, FirmwareUploadPlan.Entry(FirmwareTarget.Oblero, method), null);

        Assert.True(result.Succeeded, result.Message);
        Assert.True(FirmwareStartPlan.Probe(Master(), 1).Answered);
    }

    [Fact]
    public void LinkLostMidBodyIsAFailureWithItsSentence()
    {
        var options = new ObleroAbUploader.Options { Wait = ms => { card.AdvanceMs(ms); return true; } };
        ObleroOtaResult ab = new ObleroAbUploader(new ObleroDevice(Master(), 1), log, options)
            .Run(Image("OBLERO_v3.1_011026_OTA.bin", 60, 8), p => cable.Pulled = p.PacketsDone == 50);
        Assert.Equal(ObleroOtaOutcome.Interrupted, ab.Outcome);
        Assert.Equal(50, ab.PacketsSent);
        Assert.True(ab.LinkLost);
        Assert.Equal("The connection was lost and the device keeps its firmware. Connect again and start again.", FirmwareUploadPlan.AbResultSentence(ab, null));

        cable.Pulled = false;
        card.BlCaps = 0;
        LegacyResult legacy = new LegacyUploader(link, log, LegacyOptions(UploadMethod.PowerCycle))
            .Run(Image("OBLERO_v3.1_011026.bin", 30, 8), 8, LegacyEntry.TriggerThenPowerCycle, (done, total) => cable.Pulled = done == 12);

        Assert.Equal(LegacyOutcome.BodyFailed, legacy.Outcome);
        Assert.True(legacy.LinkLost);
        Assert.Equal(12, legacy.PacketsSent);
        Assert.StartsWith("The connection was lost at 12 packets and the device stays in update mode.", FirmwareUploadPlan.ResultSentence(legacy));
    }

    [Fact]
    public void LegacyLoaderRefusesAFileForAnotherDeviceAtPacketZero()
    {
        card.BlCaps = 0;
        // The header names the TALSARA loader; the uploader is told it is for OBLERO's.
        FirmwareImage image = Image("X.bin", 30, 7);
        Assert.Equal(LegacyOutcome.ImageRejected, new LegacyUploader(link, log, LegacyOptions(UploadMethod.PowerCycle)).Run(image, 8, LegacyEntry.TriggerThenPowerCycle, null).Outcome);

        LegacyUploader.Options options = LegacyOptions(UploadMethod.PowerCycle);
        options.MaxTries = 2;
        // Here the types agree but the OBLERO loader refuses packet 0. After two tries it gives up
        // and leaves the card in its loader.
        LegacyResult refused = new LegacyUploader(link, log, options).Run(image, 7, LegacyEntry.TriggerThenPowerCycle, null);
        Assert.Equal(LegacyOutcome.Packet0Refused, refused.Outcome);
        Assert.True(refused.LeftInBootloader);
    }

    /// <summary>A link whose cable can be pulled: reads and writes then fail as on a dead port.</summary>
    sealed class CableStream : Stream
    {
        readonly Stream inner;
        public CableStream(Stream inner) { this.inner = inner; }
        public bool Pulled { get; set; }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override bool CanTimeout => true;
        public override int ReadTimeout { get => inner.ReadTimeout; set => inner.ReadTimeout = value; }
        /// <summary>
        /// While Pulled is set, reads and writes throw IOException. Otherwise each call passes
        /// through to the inner stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => Pulled ? throw new IOException("cable pulled") : inner.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) { if (Pulled) throw new IOException("cable pulled"); inner.Write(buffer, offset, count); }
        /// <summary>
        /// Flush does nothing, so only Write reports a pulled cable.
        /// </summary>
        public override void Flush() { }
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
