/*
 * Drives a firmware update through the OBLERO A/B bootloader as one linear sequence in Execute,
 * with Run wrapping it to classify any exception and time the attempt. Before anything is sent,
 * the image is checked and the device must report A/B staging. The device is resumed when its
 * state matches the new packet list; otherwise a fresh session is started. Packets then go over a
 * raw PacketChannel on the link stream, bypassing the Modbus master, each with its own retry loop.
 * After the last packet, Modbus is used again for the COMPLETE check, COMMIT, and the identity
 * read-back. The shared commitSent flag lets Run tell a run that failed before COMMIT from one
 * whose COMMIT outcome is unknown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using ZTerminal.Bootloader;
using ZTerminal.Modbus;

namespace ZTerminal.Oblero
{
    // Sends a firmware image to the OBLERO's A/B bootloader. START opens a session, or RESUME
    // continues a staging file at the next unwritten packet. Packets follow, each waiting for an
    // ACK with retries. COMMIT is sent only in the COMPLETE state, and then the device resets.
    // The identity is read back at the end. While the session is open Modbus is not answered,
    // so no register is read until the last packet.
    public sealed class ObleroAbUploader
    {
        /// <summary>
        /// Timing and verification settings for one uploader; all delays are in milliseconds and
        /// every pause goes through the Wait delegate, so a caller can replace the real sleep.
        /// </summary>
        public sealed class Options
        {
            /// <summary>
            /// Defaults: for example, a packet gets an 800 ms first wait, then up to seven more
            /// tries of 1500 ms each, and 4 s are allowed for the reset before up to 10 identity
            /// reads 1 s apart.
            /// </summary>
            public Options()
            {
                FirstAckWaitMs = 800;
                RetryAckWaitMs = 1500;
                MaxTries = 8;
                BackoffMs = 300;
                InterPacketMs = 2;
                AfterStartMs = 100;
                SessionTimeoutMs = 11000;
                AfterLastPacketMs = 200;
                AfterCommitMs = 150;
                ResetWaitMs = 4000;
                VerifyTries = 10;
                VerifyIntervalMs = 1000;
                Wait = DefaultWait;
                ExpectedHardwareType = 8;
            }

            public byte ExpectedHardwareType { get; set; }
            /// <summary>
            /// When null, the BUILD_ID comparison after the update is reported as not checked
            /// instead of failing.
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
            public int AfterCommitMs { get; set; }
            public int ResetWaitMs { get; set; }
            public int VerifyTries { get; set; }
            public int VerifyIntervalMs { get; set; }

            /// <summary>
            /// Called with a duration in milliseconds for every pause in the upload sequence.
            /// </summary>
            public Func<int, bool> Wait { get; set; }

            // Test hook: leave the session after this many packets (device falls to IDLE after 10 s)
            public int? StopAfterPackets { get; set; }

            /// <summary>
            /// Sleeps the current thread for positive durations and always returns true, so zero or
            /// negative values pass straight through.
            /// </summary>
            static bool DefaultWait(int ms)
            {
                if (ms > 0)
                    System.Threading.Thread.Sleep(ms);
                return true;
            }
        }

        readonly ObleroDevice device;
        readonly SessionLog log;
        readonly Options options;
        /// <summary>
        /// Set just before COMMIT is sent and reset at the start of every Run, so an exception
        /// after that point is classified as CommitUnknown rather than Interrupted.
        /// </summary>
        bool commitSent;

        public ObleroAbUploader(ObleroDevice device, SessionLog log)
            : this(device, log, null)
        {
        }

        /// <summary>
        /// A null log or options is replaced with a fresh default instance, so later code never
        /// checks them for null; only the device is required.
        /// </summary>
        public ObleroAbUploader(ObleroDevice device, SessionLog log, Options options)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            this.device = device;
            this.log = log ?? new SessionLog();
            this.options = options ?? new Options();
        }

        /// <summary>
        /// Reads four holding registers starting at 224, the same register that Command writes
        /// START, COMMIT and RESUME to, and wraps them as the OTA state.
        /// </summary>
        public ObleroOtaState ReadState()
        {
            return new ObleroOtaState(device.Master.ReadHoldingRegisters(device.UnitId, 224, 4));
        }

        /// <summary>
        /// Never lets an exception out of Execute escape; every failure ends up in the returned
        /// result with an outcome, message and duration.
        /// </summary>
        public ObleroOtaResult Run(FirmwareImage image, Action<ObleroOtaProgress> progress)
        {
            if (image == null)
                throw new ArgumentNullException("image");
            ObleroOtaResult result = new ObleroOtaResult();
            Stopwatch clock = Stopwatch.StartNew();
            commitSent = false;
            try
            {
                Execute(image, progress, result);
            }
            catch (Exception ex)
            {
                // Execute sets a specific outcome before each of its planned returns, so Unknown
                // here means an unexpected exception; the commitSent flag decides whether the
                // device may already be committing.
                if (result.Outcome == ObleroOtaOutcome.Unknown)
                    result.Outcome = commitSent ? ObleroOtaOutcome.CommitUnknown : ObleroOtaOutcome.Interrupted;
                result.LinkLost = LinkLoss.Is(ex, device.Master.Link);
                // The exception text is appended to any message Execute had already written, so a
                // partial explanation is kept.
                result.Message = result.Message + " · " + ex.GetType().Name + ": " + ex.Message;
                log.Error("A/B upload stopped: " + ex.Message);
            }
            // a failed run that ends with the link closed counts as a lost link
            if (!result.Succeeded && device.Master.Link != null && !device.Master.Link.IsOpen)
                result.LinkLost = true;
            // Measured from the start of Run, so it includes the image check and every wait,
            // including the reset and verify delays.
            result.Duration = clock.Elapsed;
            return result;
        }

        void Execute(FirmwareImage image, Action<ObleroOtaProgress> progress, ObleroOtaResult result)
        {
            // Image problems stop the run before any register is read or written.
            var problems = image.Check(options.ExpectedHardwareType, true);
            if (problems.Count > 0)
            {
                result.Outcome = ObleroOtaOutcome.ImageRejected;
                result.Message = string.Join("; ", new System.Collections.Generic.List<string>(problems).ToArray());
                log.Error("image refused before sending: " + result.Message);
                return;
            }

            ObleroDiagnostics diag = device.ReadDiagnostics();
            if (!diag.HasAbStaging)
            {
                result.Outcome = ObleroOtaOutcome.NoStaging;
                // The bootloader capability word is shown as four hex digits in the message so the
                // operator can see why the A/B path was refused.
                result.Message = "BL_CAPS 0x" + diag.BlCaps.ToString("X4", CultureInfo.InvariantCulture) + " has no A/B staging - use the legacy path";
                log.Warning(result.Message);
                return;
            }

            var packets = PacketChannel.BuildPackets(image.Bytes);
            log.Info(image + " -> " + packets.Count + " packets, header crc 0x" + image.HeaderCrc.ToString("X4", CultureInfo.InvariantCulture));

            ObleroOtaState start = ReadState();
            int first = 0;
            // RESUME is chosen only when the device is idle, has accepted at least one packet, and
            // expects the same packet count as this image; for example, Accepted 120 with Total
            // 400 matching 400 built packets resumes at index 120, while any mismatch starts over.
            if (start.IsIdle && start.Accepted > 0 && start.Total == packets.Count)
            {
                Command(4);
                first = start.Accepted;
                result.ResumedFrom = first;
                log.Info("RESUME accepted: continuing from packet " + first);
            }
            else
            {
                // A Modbus refusal of START is an expected outcome and is reported with the device
                // state; any other exception falls through to Run.
                try
                {
                    Command(1);
                }
                catch (ModbusException ex)
                {
                    result.Outcome = ObleroOtaOutcome.StartRefused;
                    result.LastState = SafeState();
                    result.Message = "START refused: " + ex.Message + " · " + result.LastState;
                    return;
                }
                // do not poll any register in this window
                options.Wait(options.AfterStartMs);
                log.Info("session open: Modbus is not answered until the last packet");
            }
            Report(progress, "packets", first, packets.Count);

            // Packets are written straight to the link stream, not through Modbus framing, which
            // is why DiscardInput runs before each attempt.
            PacketChannel channel = new PacketChannel(device.Master.Link.Stream);
            for (int i = first; i < packets.Count; i++)
            {
                // Checked before sending packet i, so a value of 0 leaves the session before any
                // packet and a value below the resume point leaves at once.
                if (options.StopAfterPackets.HasValue && i >= options.StopAfterPackets.Value)
                {
                    result.Outcome = ObleroOtaOutcome.Interrupted;
                    result.Message = "left the session after " + i + " packets (test hook); device falls to IDLE after 10 s, idx kept";
                    log.Warning(result.Message);
                    return;
                }

                bool acked = false;
                for (int attempt = 1; attempt <= options.MaxTries; attempt++)
                {
                    if (attempt > 1)
                    {
                        result.Retries++;
                        // The backoff grows linearly with the attempt number: 600 ms before
                        // attempt 2 and 2400 ms before attempt 8 with the default 300 ms.
                        options.Wait(options.BackoffMs * attempt);
                    }
                    // never compare the bootloader reply with the echoed request
                    device.Master.Link.DiscardInput();
                    // The first attempt uses the shorter FirstAckWaitMs and every retry uses
                    // RetryAckWaitMs.
                    PacketReply reply = channel.SendPacket(packets[i], attempt == 1 ? options.FirstAckWaitMs : options.RetryAckWaitMs);
                    if (reply == PacketReply.Acknowledged)
                    {
                        acked = true;
                        break;
                    }
                    log.Warning("packet " + i + ": attempt " + attempt + " " + reply.ToString().ToLowerInvariant() + (channel.LastReply != null && channel.LastReply.Length > 0 ? " " + SessionLog.Hex(channel.LastReply) : ""));
                }
                if (!acked)
                {
                    result.Outcome = ObleroOtaOutcome.PacketFailed;
                    // Counts only acknowledged packets, so it equals the index of the packet that
                    // failed.
                    result.PacketsSent = i;
                    // wait the session out before reading the state
                    log.Error("packet " + i + " got no ACK in " + options.MaxTries + " tries; waiting for the session to time out");
                    options.Wait(options.SessionTimeoutMs);
                    result.LastState = SafeState();
                    result.Message = "packet " + i + " not acknowledged; device: " + result.LastState;
                    return;
                }
                // Progress is reported every 50 packets and for the last one, which keeps
                // callbacks sparse on large images.
                result.PacketsSent = i + 1;
                if ((i + 1) % 50 == 0 || i == packets.Count - 1)
                    Report(progress, "packets", i + 1, packets.Count);
                if (options.InterPacketMs > 0)
                    options.Wait(options.InterPacketMs);
            }

            options.Wait(options.AfterLastPacketMs);
            // This is the first Modbus read since START or RESUME, made only after
            // AfterLastPacketMs has passed.
            ObleroOtaState complete = ReadState();
            result.LastState = complete;
            // State 2 is treated as COMPLETE; any other value stops the run before COMMIT.
            if (complete.State != 2)
            {
                result.Outcome = ObleroOtaOutcome.CompleteMissing;
                result.Message = "expected COMPLETE after the last packet, device says " + complete;
                log.Error(result.Message);
                return;
            }
            log.Info("COMPLETE (" + complete.Accepted + "/" + complete.Total + ") -> COMMIT");

            Report(progress, "commit", packets.Count, packets.Count);
            // Set before the write so that a non-Modbus exception thrown during the COMMIT write
            // itself is still classified as CommitUnknown.
            commitSent = true;
            try
            {
                Command(2);
            }
            catch (ModbusException ex)
            {
                result.Outcome = ObleroOtaOutcome.CommitRefused;
                result.LastState = SafeState();
                result.Message = "COMMIT refused: " + ex.Message + " · " + result.LastState;
                return;
            }
            options.Wait(options.AfterCommitMs);
            ObleroOtaState pending = SafeState();
            // A failed read, which gives null, is allowed through, as are states 3 and 0; only a
            // readable, different state is treated as a refused commit.
            if (pending != null && pending.State != 3 && pending.State != 0)
            {
                result.Outcome = ObleroOtaOutcome.CommitRefused;
                result.LastState = pending;
                result.Message = "COMMIT not pending: " + pending;
                log.Error(result.Message);
                return;
            }
            log.Info("STAGED written; device resets, bootloader copies and reads back (~2-4 s)");
            Report(progress, "reset", packets.Count, packets.Count);
            options.Wait(options.ResetWaitMs);

            ObleroIdentity identity = null;
            // Each failed identity read waits VerifyIntervalMs and tries again; the first
            // successful read ends the loop with identity set.
            for (int i = 0; i < options.VerifyTries; i++)
            {
                try
                {
                    device.Master.Link.DiscardInput();
                    identity = device.ReadIdentity();
                }
                catch (Exception)
                {
                    options.Wait(options.VerifyIntervalMs);
                    continue;
                }
                break;
            }
            if (identity == null)
            {
                result.Outcome = ObleroOtaOutcome.VerifyFailed;
                // With the defaults, the reported window is (4000 + 10 × 1000) / 1000 = 14 s.
                result.Message = "device did not return to Modbus within " + (options.ResetWaitMs + options.VerifyTries * options.VerifyIntervalMs) / 1000 + " s (bootloader may still be committing: do not power off, wait)";
                log.Error(result.Message);
                return;
            }
            result.IdentityAfter = identity;
            result.LastState = SafeState();
            // When the image carries a name stamp, the running firmware stamp must match it as
            // text exactly.
            if (image.HasNameStamp && identity.Running.ToString() != image.NameStampText)
            {
                result.Outcome = ObleroOtaOutcome.VerifyFailed;
                result.Message = "device runs " + (identity.Running == null ? null : identity.Running.ToString()) + ", image name says " + image.NameStampText;
                log.Error(result.Message);
                return;
            }
            BuildIdVerdict build = FirmwareUploadPlan.CheckBuild(options.ExpectedBuildId, identity);
            // Only a definite Different verdict fails the run; NotChecked is logged and the update
            // still counts as committed.
            if (build == BuildIdVerdict.Different)
            {
                result.Outcome = ObleroOtaOutcome.VerifyFailed;
                result.Message = "device runs BUILD_ID " + identity.BuildId.ToString(CultureInfo.InvariantCulture) + ", BUILD_KAYIT.txt says " + options.ExpectedBuildId.Value.ToString(CultureInfo.InvariantCulture);
                log.Error(result.Message);
                return;
            }
            if (build == BuildIdVerdict.NotChecked)
                log.Info("BUILD_ID not checked (" + (options.ExpectedBuildId.HasValue ? "device reports none" : "no BUILD_KAYIT.txt line for this file") + ")");

            result.Outcome = ObleroOtaOutcome.Committed;
            result.Message = "new app " + identity + (result.ResumedFrom > 0 ? " (resumed from " + result.ResumedFrom + ")" : "");
            log.Info("NEW APP: " + identity);
            Report(progress, "done", packets.Count, packets.Count);
        }

        /// <summary>
        /// Writes the command value to register 224 inside a write group with KeepWindowOpen set,
        /// and disposes the group when the write is done.
        /// </summary>
        void Command(int value)
        {
            using (ObleroDevice.WriteGroup group = device.BeginWrites())
            {
                group.KeepWindowOpen = true;
                group.WriteSingle(224, (ushort)value);
            }
        }

        /// <summary>
        /// Swallows any read error and returns null, so the failure paths can attach the device
        /// state without throwing a second exception.
        /// </summary>
        ObleroOtaState SafeState()
        {
            try
            {
                return ReadState();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A null callback is allowed and simply skipped.
        /// </summary>
        static void Report(Action<ObleroOtaProgress> progress, string phase, int done, int total)
        {
            if (progress != null)
                progress.Invoke(new ObleroOtaProgress(phase, done, total));
        }
    }
}
