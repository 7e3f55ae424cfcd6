using System;
using System.Linq;

namespace ZTerminal.Oblero
{
    // The progress block and its vocabulary for the OTA updater.
    //
    // The reason words are what the firmware says; these functions say
    // what to tell the person.
    public sealed class ObleroOtaState
    {
        public const int Idle = 0;
        public const int Session = 1;
        public const int Complete = 2;
        public const int CommitPending = 3;

        // The bit set in the state word when the update failed.
        private const int failBit = 0x80;

        public ObleroOtaState(ushort[] regs)
        {
            // The block is exactly four registers: state, accepted, total and reason, in that
            // order.
            if (regs == null || regs.Length != 4) throw new ArgumentException("OTA block is 4 registers");
            State = regs[0];
            Accepted = regs[1];
            Total = regs[2];
            Reason = regs[3];
        }

        public int State { get; private set; }
        public int Accepted { get; private set; }
        public int Total { get; private set; }
        public int Reason { get; private set; }

        // The session slot is back at IDLE. The reason word may still name
        // the last failure.
        public bool IsIdle { get { return State == Idle; } }
        /// <summary>
        /// Any state with 0x80 set counts as failed, whatever its low bits say.
        /// </summary>
        public bool IsFailed { get { return (State & failBit) != 0; } }

        // In words a person can be shown and that the code compares against.
        // Kept beside the reason texts so a page and a test read one table.
        public string StateText
        {
            get
            {
                int bare = State;
                // The whole state is compared, so a failed state such as 0x81 matches no case here
                // and falls through.
                switch (bare)
                {
                    case Idle: return "IDLE";
                    case Session: return "SESSION";
                    case Complete: return "COMPLETE";
                    case CommitPending: return "COMMIT_PENDING";
                }
                // For a failed state the reason comes from its low seven bits, not from the Reason
                // word. 0x85 gives "FAILED (staging CRC)".
                return IsFailed ? "FAILED (" + ReasonText(State & 0x7f) + ")" : "state " + State;
            }
        }

        // The firmware's reason codes in words.
        public static string ReasonText(int reason)
        {
            switch (reason)
            {
                case 0: return "none";
                case 1: return "legacy bootloader (no A/B staging)";
                case 2: return "header (hw/size)";
                case 3: return "packet order / too many packets";
                case 4: return "resume not possible";
                case 5: return "staging CRC";
                case 6: return "session timeout";
                case 7: return "state not suitable";
                default: return "reason " + reason;
            }
        }

        public override string ToString()
        {
            // For example "SESSION · 12/40 · reason 0 (none)".
            return StateText + " · " + Accepted + "/" + Total + " · reason " + Reason + " (" + ReasonText(Reason) + ")";
        }
    }

    // Everything an OTA attempt knows when it ends: the outcome, a message
    // for a person, and what tells the caller how far to trust the answer.
    public sealed class ObleroOtaResult
    {
        public ObleroOtaOutcome Outcome { get; set; }
        public string Message { get; set; }
        public int PacketsSent { get; set; }
        public int Retries { get; set; }
        public int ResumedFrom { get; set; }
        public TimeSpan Duration { get; set; }
        // Absent when nothing answered the status read at all.
        public ObleroOtaState LastState { get; set; }
        // The identity read back from the card after the update, so the
        // caller can match it against the file.
        public ObleroIdentity IdentityAfter { get; set; }
        // The link was lost before the attempt ended.
        public bool LinkLost { get; set; }

        /// <summary>
        /// Only Committed counts as success. Every other outcome is false.
        /// </summary>
        public bool Succeeded { get { return Outcome == ObleroOtaOutcome.Committed; } }

        public override string ToString()
        {
            return Outcome + ": " + Message;
        }
    }

    public sealed class ObleroOtaProgress
    {
        public ObleroOtaProgress(string phase, int packetsDone, int packetsTotal)
        {
            Phase = phase;
            PacketsDone = packetsDone;
            PacketsTotal = packetsTotal;
        }

        public string Phase { get; private set; }
        public int PacketsDone { get; private set; }
        public int PacketsTotal { get; private set; }
    }
}
