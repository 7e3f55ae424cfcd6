using System.Diagnostics;
using System.Globalization;

namespace ZTerminal.Bootloader;

/// <summary>
/// Sends a firmware image to the legacy serial bootloader, which the device enters only around a
/// power cycle. The trigger frame is repeated while the operator turns the device off and on; a
/// 0x11 (XON) back means the device entered update mode. After the second power cycle the loader
/// announces itself with 0x11, and the 68-byte packets follow, each acknowledged with 0x11 and
/// 0x06. Packet 0 carries the header, which the loader checks against its hardware type.
/// </summary>
public sealed class LegacyUploader
{
    /// <summary>
    /// Timings are in milliseconds. Every pause between tries goes through Wait.
    /// </summary>
    public sealed class Options
    {
        public Options()
        {
            TriggerWindowMs = FirmwareUploadPlan.TriggerWindowMs;
            TriggerRepeatMs = 250;
            QuietWindowMs = FirmwareUploadPlan.QuietMs;
            AnnounceWaitMs = FirmwareUploadPlan.AnnounceWaitMs;
            FirstAckWaitMs = 1000;
            RetryAckWaitMs = 2000;
            MaxTries = 5;
            BackoffMs = 200;
            Wait = DefaultWait;
        }

        /// <summary>How long the trigger is repeated while the device is turned off and on.</summary>
        public int TriggerWindowMs { get; set; }
        /// <summary>The wait for the device's 0x11 after each trigger.</summary>
        public int TriggerRepeatMs { get; set; }
        /// <summary>The line is drained this long before the announcement is awaited.</summary>
        public int QuietWindowMs { get; set; }
        public int AnnounceWaitMs { get; set; }
        public int FirstAckWaitMs { get; set; }
        public int RetryAckWaitMs { get; set; }
        public int MaxTries { get; set; }
        public int BackoffMs { get; set; }

        /// <summary>
        /// The loader's framing, set on a serial link for the run and undone afterwards; null keeps
        /// the line as it is.
        /// </summary>
        public SerialFormat LoaderFormat { get; set; }

        /// <summary>Told each step the operator must follow; called on the uploading thread.</summary>
        public Action<LegacyPhase> Phase { get; set; }

        public Func<int, bool> Wait { get; set; }

        static bool DefaultWait(int ms)
        {
            // Zero and negative waits return at once.
            if (ms > 0) System.Threading.Thread.Sleep(ms);
            return true;
        }
    }

    private readonly ILink link;
    private readonly SessionLog log;
    private readonly Options options;

    public LegacyUploader(ILink link, SessionLog log, Options options)
    {
        if (link == null) throw new ArgumentNullException("link");
        this.link = link;
        this.log = log ?? new SessionLog();
        this.options = options ?? new Options();
    }

    /// <summary>
    /// progress(done, total) counts acknowledged packets.
    /// </summary>
    public LegacyResult Run(FirmwareImage image, byte hardwareType, LegacyEntry entry, Action<int, int> progress)
    {
        if (image == null) throw new ArgumentNullException("image");
        // A failure until every packet is acknowledged: Loaded is the zero value, so the result
        // must never be left at its default.
        LegacyResult result = new LegacyResult { Outcome = LegacyOutcome.NotTriggered, Message = "" };
        Stopwatch clock = Stopwatch.StartNew();
        SerialLink serial = link as SerialLink;
        SerialFormat lineFormat = serial != null ? serial.Format : null;
        try
        {
            Execute(image, hardwareType, entry, progress, result, serial);
        }
        catch (Exception ex)
        {
            result.LinkLost = LinkLoss.Is(ex, link);
            result.Message = result.Message + " · " + ex.GetType().Name + ": " + ex.Message;
            log.Error("legacy upload stopped: " + ex.Message);
        }
        finally
        {
            if (serial != null && !serial.Format.Equals(lineFormat))
                serial.Reconfigure(serial.BaudRate, lineFormat);
        }
        // A failed run that ends with the link closed counts as a lost link.
        if (!result.Succeeded && !link.IsOpen)
            result.LinkLost = true;
        result.Duration = clock.Elapsed;
        return result;
    }

    private void Execute(FirmwareImage image, byte hardwareType, LegacyEntry entry, Action<int, int> progress, LegacyResult result, SerialLink serial)
    {
        // The file is checked before anything goes out, so a wrong file never starts update mode.
        IList<string> problems = image.Check(hardwareType, false);
        if (problems.Count > 0)
        {
            result.Outcome = LegacyOutcome.ImageRejected;
            result.Message = string.Join("; ", problems);
            log.Error("image refused before sending: " + result.Message);
            return;
        }
        if (serial != null && options.LoaderFormat != null)
            serial.Reconfigure(serial.BaudRate, options.LoaderFormat);

        PacketChannel channel = new PacketChannel(link.Stream);
        // Recovery starts with a device that is already stuck in the loader.
        result.LeftInBootloader = entry == LegacyEntry.PowerCycle;
        if (entry != LegacyEntry.PowerCycle)
        {
            if (entry == LegacyEntry.TriggerThenPowerCycle)
                Tell(LegacyPhase.TurnOffOn, options.TriggerWindowMs / 1000);
            if (!Trigger(channel))
            {
                result.Message = "no answer to the trigger within " + options.TriggerWindowMs.ToString(CultureInfo.InvariantCulture) + " ms";
                log.Warning(result.Message);
                return;
            }
            result.LeftInBootloader = true;
            log.Info("the device entered update mode");
        }
        if (entry != LegacyEntry.Triggered)
        {
            Tell(LegacyPhase.TurnOffOnAgain, (options.QuietWindowMs + options.AnnounceWaitMs) / 1000);
            channel.Quiet(options.QuietWindowMs);
            if (!channel.WaitForByte(PacketChannel.Xon, options.AnnounceWaitMs, out byte[] _))
            {
                result.Message = "the loader did not announce itself within " + options.AnnounceWaitMs.ToString(CultureInfo.InvariantCulture) + " ms";
                log.Warning(result.Message);
                return;
            }
            log.Info("the loader announced itself");
        }

        Tell(LegacyPhase.Writing, 0);
        IList<byte[]> packets = PacketChannel.BuildPackets(image.Bytes);
        for (int i = 0; i < packets.Count; i++)
        {
            bool acked = false;
            for (int attempt = 1; attempt <= options.MaxTries && !acked; attempt++)
            {
                if (attempt > 1)
                {
                    result.Retries++;
                    options.Wait(options.BackoffMs * attempt);
                }
                link.DiscardInput();
                PacketReply reply = channel.SendPacket(packets[i], attempt == 1 ? options.FirstAckWaitMs : options.RetryAckWaitMs);
                acked = reply == PacketReply.Acknowledged;
                if (!acked)
                    log.Warning("packet " + i + ": attempt " + attempt + " " + reply.ToString().ToLowerInvariant() + (channel.LastReply != null && channel.LastReply.Length > 0 ? " " + SessionLog.Hex(channel.LastReply) : ""));
            }
            if (!acked)
            {
                // The header is in packet 0, so a loader that never takes it refused the file.
                result.Outcome = i == 0 ? LegacyOutcome.Packet0Refused : LegacyOutcome.BodyFailed;
                result.Message = "packet " + i + " not acknowledged in " + options.MaxTries + " tries";
                log.Error(result.Message);
                return;
            }
            result.PacketsSent = i + 1;
            result.Outcome = LegacyOutcome.BodyFailed;
            if (progress != null) progress(i + 1, packets.Count);
        }
        result.Outcome = LegacyOutcome.Loaded;
        result.Message = packets.Count + " packets loaded";
        log.Info("legacy upload: " + result.Message);
    }

    // Repeats the trigger until the device answers 0x11 or the window closes.
    private bool Trigger(PacketChannel channel)
    {
        Stopwatch window = Stopwatch.StartNew();
        while (window.ElapsedMilliseconds < options.TriggerWindowMs)
        {
            link.DiscardInput();
            channel.SendTrigger();
            if (channel.WaitForByte(PacketChannel.Xon, options.TriggerRepeatMs, out byte[] _))
                return true;
        }
        return false;
    }

    private void Tell(string phase, int seconds)
    {
        if (options.Phase != null)
            options.Phase(new LegacyPhase(phase, seconds));
    }
}
