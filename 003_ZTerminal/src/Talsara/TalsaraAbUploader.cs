/*
 * Uploads a firmware image to a TALSARA device and brings it up in the new application, recording
 * each stage's outcome in a TalsaraOtaResult. Run resets the per-run commitSent flag, calls
 * Execute, and turns any escaping exception into an Interrupted or CommitUnknown outcome depending
 * on whether COMMIT had been attempted. Execute validates the image and the device's v3
 * diagnostics, then writes START. It streams the packets over the link's raw stream with
 * per-packet retries and expects state 2 from register 224 before writing COMMIT. It then stays
 * silent for a computed interval and polls settings and diagnostics until the device answers.
 * Every pause goes through Options.Wait, so that one delegate controls all timing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using ZTerminal.Bootloader;
using ZTerminal.Oblero;
using ZTerminal.Modbus;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// Firmware upload to an TALSARA device through the A/B staging area while
    /// the application keeps running, followed by the restart into the new
    /// application.
    /// <para>START → session open; Modbus is not answered until the last packet</para>
    /// <para>packets → one acknowledgement each, with retries</para>
    /// <para>COMPLETE → read back after the last packet</para>
    /// <para>COMMIT → then no request during the quiet interval</para>
    /// <para>verify → settings and diagnostics read from the new application</para>
    /// </summary>
    public sealed class TalsaraAbUploader
    {
        /// <summary>Start of the TALSARA application.</summary>
        public const int ApplicationStart = 0x0800;

        /// <summary>Size of the TALSARA staging slot.</summary>
        public const int StagingCapacity = 0x7800;

        /// <summary>
        /// The device supplies the Modbus master, the unit id and the link whose stream carries the
        /// packets between START and the last packet.
        /// </summary>
        readonly TalsaraDevice device;
        /// <summary>
        /// May be null; it is handed unchanged to ReadV3Diagnostics and BeginWrites.
        /// </summary>
        readonly TalsaraSettings settings;
        readonly SessionLog log;
        readonly Options options;

        /// <summary>
        /// Set just before COMMIT is written so that Run can tell an exception before the commit
        /// from one after it; cleared at the start of each Run.
        /// </summary>
        bool commitSent;

        public TalsaraAbUploader(TalsaraDevice device, TalsaraSettings settings,
                             SessionLog log, Options options)
        {
            if (device == null) throw new ArgumentNullException("device");
            this.device = device;
            this.settings = settings;    //nullable
            // A missing log or options object falls back to a fresh default, so later code never
            // checks them for null.
            this.log = log ?? new SessionLog();
            this.options = options ?? new Options();
        }

        /// <summary>Wait after COMMIT before the first request.</summary>
        public static int QuietAfterCommitMs(int packets, Options o)
        {
            if (o == null) throw new ArgumentNullException("o");
            // Example with defaults: 300 packets give max(7000, 31 × 300 = 9300) + 10000 = 19300
            // ms; 100 packets give max(7000, 3100) + 10000 = 17000 ms.
            return Math.Max(o.MinCommitWaitMs, o.CommitMsPerPacket * packets)
                 + o.TriggerWindowMs;
        }

        public ObleroOtaState ReadState()
        {
            // Reads four holding registers from 224, the same register START and COMMIT are
            // written to, and wraps them as the session state.
            return new ObleroOtaState(device.Master.ReadHoldingRegisters(
                device.UnitId, 224, 4));
        }

        public TalsaraOtaResult Run(FirmwareImage image, Action<ObleroOtaProgress> progress)
        {
            if (image == null) throw new ArgumentNullException("image");

            TalsaraOtaResult result = new TalsaraOtaResult();
            Stopwatch clock = Stopwatch.StartNew();
            // Reset here because the same uploader can run more than once, and the flag decides
            // the outcome chosen in the catch below.
            commitSent = false;

            try
            {
                Execute(image, progress, result);
            }
            catch (Exception e)
            {
                // An outcome Execute already set is kept; only Unknown is replaced, by
                // CommitUnknown once the commit write was attempted, otherwise by Interrupted.
                if (result.Outcome == ObleroOtaOutcome.Unknown)
                    result.Outcome = commitSent ? ObleroOtaOutcome.CommitUnknown
                                                : ObleroOtaOutcome.Interrupted;
                result.LinkLost = LinkLoss.Is(e, device.Master.Link);
                // The exception type and text are appended to whatever message Execute had set,
                // separated by " · ".
                result.Message = result.Message + " · " + e.GetType().Name + ": " + e.Message;
                log.Error("TALSARA A/B upload stopped: " + e.Message);
            }

            //A caller may hand us a link that was closed mid-upload.
            if (!result.Succeeded && device.Master.Link != null && !device.Master.Link.IsOpen)
                result.LinkLost = true;

            // Duration covers the whole run, including the quiet interval and the verification
            // attempts.
            result.Duration = clock.Elapsed;
            return result;
        }

        void Execute(FirmwareImage image, Action<ObleroOtaProgress> progress,
                     TalsaraOtaResult result)
        {
            // The image's own checks come first; the two size checks below add to the same list so
            // that every reason is reported together.
            List<string> reasons = new List<string>(image.Check(options.ExpectedHardwareType, false));
            // Example: a header size of 0x0800 or less is refused because it does not reach past
            // the application start, and anything above 0x7800 does not fit the staging slot.
            if (image.HeaderSize <= ApplicationStart)
                reasons.Add("image size " + image.HeaderSize + " is not above the TALSARA application start 0x" + ApplicationStart.ToString("X"));
            if (image.HeaderSize > StagingCapacity)
                reasons.Add("image size " + image.HeaderSize + " exceeds the TALSARA staging slot (0x7800)");
            if (reasons.Count > 0) { Reject(result, string.Join("; ", reasons.ToArray())); return; }

            // A missing diagnostics block, or one without A/B staging, ends with NoStaging rather
            // than ImageRejected; nothing has been written to the device at this point.
            TalsaraDiagnostics diagnostics = device.ReadV3Diagnostics(settings);
            if (diagnostics == null || !diagnostics.HasAbStaging)
            {
                result.Outcome = ObleroOtaOutcome.NoStaging;
                result.Message = diagnostics != null
                    ? "BL_CAPS 0x" + diagnostics.BlCaps.ToString("X4", CultureInfo.InvariantCulture) + " has no A/B staging - use the legacy path"
                    : "no v3 diagnostics - use the legacy path";
                log.Warning(result.Message);
                return;
            }
            // The hardware type reported by the board must equal the one the image was checked
            // against in Options.
            if (diagnostics.HardwareType != options.ExpectedHardwareType)
            {
                Reject(result, "board is " + HardwareType.TalsaraBoardName(diagnostics.HardwareType)
                    + ", expected " + HardwareType.TalsaraBoardName(options.ExpectedHardwareType));
                return;
            }

            // The packets are built before any session is opened, so a failure here leaves the
            // device untouched.
            IList<byte[]> packets = PacketChannel.BuildPackets(image.Bytes);
            log.Info(image + " -> " + packets.Count + " packets, header crc 0x" + image.HeaderCrc.ToString("X4", CultureInfo.InvariantCulture));

            ObleroOtaState before = ReadState();
            // State 1 means a session is already open; START is not tried, and SessionOpen tells
            // the caller that session has to expire first.
            if (before.State == 1)
            {
                result.Outcome = ObleroOtaOutcome.StartRefused;
                result.SessionOpen = true;
                result.LastState = before;
                result.Message = "a session is already open on the device (wait 10 s and start again) · " + before;
                log.Error(result.Message);
                return;
            }

            // START failures that are ModbusExceptions end as StartRefused with the write-lock
            // flag; any other exception reaches the handler in Run.
            try { Command(1); }
            catch (ModbusException e)
            {
                result.Outcome = ObleroOtaOutcome.StartRefused;
                result.WriteLocked = e.IsWriteLocked;
                result.LastState = SafeState();
                result.Message = "START refused: " + e.Message + " · " + result.LastState;
                return;
            }
            // From here until the last packet the device does not answer Modbus, so the packet
            // loop makes no register reads.
            options.Wait(options.AfterStartMs);
            log.Info("session open: Modbus is not answered until the last packet");
            Report(progress, "packets", 0, packets.Count);

            //--- packet train ------------------------------------------
            PacketChannel channel = new PacketChannel(device.Master.Link.Stream);
            // Packets go straight to the link stream through PacketChannel, not as Modbus
            // requests.
            for (int i = 0; i < packets.Count; i++)
            {
                bool acked = false;
                for (int attempt = 1; attempt <= options.MaxTries; attempt++)
                {
                    // Each retry counts in result.Retries and waits longer: with defaults attempt
                    // 2 waits 600 ms, attempt 3 waits 900 ms, up to 2400 ms before attempt 8.
                    if (attempt > 1) { result.Retries++; options.Wait(options.BackoffMs * attempt); }
                    // Stale bytes are dropped before each send so that the reply read next belongs
                    // to this packet.
                    device.Master.Link.DiscardInput();
                    // The first attempt waits FirstAckWaitMs (800 ms by default) for the reply;
                    // later attempts wait RetryAckWaitMs (1500 ms).
                    PacketReply reply = channel.SendPacket(packets[i],
                        attempt == 1 ? options.FirstAckWaitMs : options.RetryAckWaitMs);
                    if (reply == PacketReply.Acknowledged) { acked = true; break; }
                    log.Warning("packet " + i + ": attempt " + attempt + " " + reply.ToString().ToLowerInvariant());
                }
                if (!acked)
                {
                    //The session stays open until the device times it out.
                    result.Outcome = ObleroOtaOutcome.PacketFailed;
                    // PacketsSent counts only acknowledged packets, so it equals the index of the
                    // failed one.
                    result.PacketsSent = i;
                    log.Error("packet " + i + " got no ACK in " + options.MaxTries + " tries; waiting for the session to time out");
                    // The state is read only after SessionTimeoutMs (11000 ms by default), because
                    // the device ignores Modbus while the session is open.
                    options.Wait(options.SessionTimeoutMs);
                    result.LastState = SafeState();
                    result.Message = "packet " + i + " not acknowledged; device: " + result.LastState;
                    return;
                }
                result.PacketsSent = i + 1;
                // Progress is reported every 50 packets and once after the last one; 120 packets
                // report 50, 100 and 120.
                if (((i + 1) % 50) == 0 || i == packets.Count - 1)
                    Report(progress, "packets", i + 1, packets.Count);
                if (options.InterPacketMs > 0) options.Wait(options.InterPacketMs);
            }

            // After the last packet the device answers Modbus again; state 2 is the only state
            // accepted as COMPLETE.
            options.Wait(options.AfterLastPacketMs);
            ObleroOtaState state = ReadState();
            result.LastState = state;
            if (state.State != 2)
            {
                result.Outcome = ObleroOtaOutcome.CompleteMissing;
                result.Message = "expected COMPLETE after the last packet, device says " + state;
                log.Error(result.Message);
                return;
            }
            log.Info("COMPLETE (" + state.Accepted + "/" + state.Total + ") -> COMMIT");
            Report(progress, "commit", packets.Count, packets.Count);

            // Set before the write, so that an exception other than ModbusException during or
            // after COMMIT is classified as CommitUnknown in Run.
            commitSent = true;
            try { Command(2); }
            catch (ModbusException e)
            {
                result.Outcome = ObleroOtaOutcome.CommitRefused;
                result.LastState = SafeState();
                result.Message = "COMMIT refused: " + e.Message + " · " + result.LastState;
                return;
            }

            //--- quiet interval ---------------------------------------
            int quiet = QuietAfterCommitMs(packets.Count, options);
            // Integer division: 19300 ms is logged as 19 s.
            log.Info("COMMIT sent; no request for " + (quiet / 1000).ToString(CultureInfo.InvariantCulture)
                + " s (bootloader commits, then the 10 s trigger window)");
            int remaining = quiet;
            Report(progress, "quiet", 0, quiet / 1000);
            // Waits in steps of at most 1000 ms and reports elapsed whole seconds; 19300 ms gives
            // 19 steps of 1000 and one of 300, with a final report of 19 of 19.
            while (remaining > 0)
            {
                int chunk = Math.Min(1000, remaining);
                options.Wait(chunk);
                remaining -= chunk;
                Report(progress, "quiet", (quiet - remaining) / 1000, quiet / 1000);
            }
            result.QuietMs = quiet;
            Report(progress, "reset", packets.Count, packets.Count);

            //--- verify on the new application ------------------------
            TalsaraSettings after = null;
            TalsaraDiagnostics afterDiagnostics = null;
            // Any failed attempt, in either the settings or the diagnostics read, clears after and
            // waits VerifyIntervalMs before the next try; with defaults that is ten tries about a
            // second apart.
            for (int attempt = 0; attempt < options.VerifyTries; attempt++)
            {
                try
                {
                    device.Master.Link.DiscardInput();
                    after = device.ReadSettings();
                    afterDiagnostics = device.ReadV3Diagnostics(after);
                }
                catch (Exception)
                {
                    after = null;
                    options.Wait(options.VerifyIntervalMs);
                    continue;
                }
                // The first attempt that reads both without an exception ends the loop.
                break;
            }

            // after stays null only when every attempt threw, or when VerifyTries is zero or less.
            if (after == null)
            {
                result.Outcome = ObleroOtaOutcome.VerifyFailed;
                result.Message = "device did not return to Modbus after the restart (do not power off, wait)";
                log.Error(result.Message);
                return;
            }
            result.SettingsAfter = after;
            result.DiagnosticsAfter = afterDiagnostics;
            // This read may fail and give null, which skips the reason check below.
            result.LastState = SafeState();

            // A state reason of 5 read back from the new application is reported as CommitRefused,
            // even though the device answered.
            if (result.LastState != null && result.LastState.Reason == 5)
            {
                result.Outcome = ObleroOtaOutcome.CommitRefused;
                result.Message = "COMMIT refused: " + result.LastState;
                log.Error(result.Message);
                return;
            }
            // The build id is compared only when one is expected and diagnostics were read;
            // otherwise a responding device counts as committed.
            if (options.ExpectedBuildId.HasValue && afterDiagnostics != null)
            {
                if (afterDiagnostics.BuildId != options.ExpectedBuildId.Value)
                {
                    result.Outcome = ObleroOtaOutcome.VerifyFailed;
                    result.Message = "device runs BUILD_ID " + afterDiagnostics.BuildId.ToString(CultureInfo.InvariantCulture)
                        + ", expected " + options.ExpectedBuildId.Value.ToString(CultureInfo.InvariantCulture);
                    log.Error(result.Message);
                    return;
                }
            }

            result.Outcome = ObleroOtaOutcome.Committed;
            result.Message = "new app, build " + (afterDiagnostics == null ? "?" : afterDiagnostics.BuildId.ToString(CultureInfo.InvariantCulture));
            log.Info("TALSARA NEW APP: " + result.Message);
            Report(progress, "done", packets.Count, packets.Count);
        }

        void Reject(TalsaraOtaResult result, string why)
        {
            result.Outcome = ObleroOtaOutcome.ImageRejected;
            result.Message = why;
            log.Error("image refused before sending: " + why);
        }

        /// <summary>
        /// START goes through a write group that keeps the window open; every
        /// other command is written straight to the command register.
        /// </summary>
        void Command(int value)
        {
            if (value == 1)
            {
                using (TalsaraDevice.TalsaraWriteGroup group = device.BeginWrites(settings))
                {
                    group.KeepWindowOpen = true;
                    group.WriteOtaCommand(value);
                }
                return;
            }
            // Here value 2 (COMMIT) is written as a single register to 224, the same register
            // ReadState reads.
            device.Master.WriteSingleRegister(device.UnitId, 224, (ushort)value);
        }

        /// <summary>
        /// Used on failure paths to capture the device state for the message; a failed read gives
        /// null instead of replacing the original error.
        /// </summary>
        ObleroOtaState SafeState()
        {
            try { return ReadState(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A null progress callback is allowed and receives nothing.
        /// </summary>
        static void Report(Action<ObleroOtaProgress> progress, string phase, int done, int total)
        {
            if (progress != null) progress(new ObleroOtaProgress(phase, done, total));
        }

        // ==============================================================
        // Timing and retry settings; all can be overridden.
        // ==============================================================
        public sealed class Options
        {
            /// <summary>
            /// Times are in milliseconds; MaxTries and VerifyTries are counts, and
            /// CommitMsPerPacket is milliseconds per packet.
            /// </summary>
            public Options()
            {
                FirstAckWaitMs = 800;
                RetryAckWaitMs = 1500;
                MaxTries = 8;
                BackoffMs = 300;
                InterPacketMs = 2;

                AfterStartMs = 100;
                // Waited after a packet fails on every attempt, before the state is read.
                SessionTimeoutMs = 11000;
                AfterLastPacketMs = 200;

                MinCommitWaitMs = 7000;
                CommitMsPerPacket = 31;
                // Added to the commit time in QuietAfterCommitMs; the log calls it the 10 s
                // trigger window.
                TriggerWindowMs = 10000;

                VerifyTries = 10;
                VerifyIntervalMs = 1000;

                Wait = DefaultWait;
            }

            public byte ExpectedHardwareType { get; set; }
            /// <summary>
            /// When null, the build check after the restart is skipped.
            /// </summary>
            public int? ExpectedBuildId { get; set; }

            public int FirstAckWaitMs { get; set; }
            public int RetryAckWaitMs { get; set; }
            public int MaxTries { get; set; }
            public int BackoffMs { get; set; }
            public int InterPacketMs { get; set; }

            public int AfterStartMs { get; set; }
            public int SessionTimeoutMs { get; set; }
            public int AfterLastPacketMs { get; set; }

            public int MinCommitWaitMs { get; set; }
            public int CommitMsPerPacket { get; set; }
            public int TriggerWindowMs { get; set; }

            public int VerifyTries { get; set; }
            public int VerifyIntervalMs { get; set; }

            /// <summary>
            /// Every delay in the upload calls this delegate with a duration in milliseconds.
            /// </summary>
            public Func<int, bool> Wait { get; set; }

            static bool DefaultWait(int ms)
            {
                // Zero or negative durations return at once without sleeping.
                if (ms > 0) System.Threading.Thread.Sleep(ms);
                return true;
            }
        }
    }
}
