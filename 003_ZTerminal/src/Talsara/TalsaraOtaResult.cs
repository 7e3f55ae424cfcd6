/*
 * Carries the result of one update run: outcome, message, packet and retry counts, duration, last
 * state, settings and diagnostics taken afterwards, and link flags; every property is settable.
 */
using System;
using ZTerminal.Oblero;

namespace ZTerminal.Talsara
{
    public sealed class TalsaraOtaResult
    {
        public ObleroOtaOutcome Outcome { get; set; }
        public string Message { get; set; }
        public int PacketsSent { get; set; }
        public int Retries { get; set; }
        public TimeSpan Duration { get; set; }

        public ObleroOtaState LastState { get; set; }

        public TalsaraSettings SettingsAfter { get; set; }

        public TalsaraDiagnostics DiagnosticsAfter { get; set; }

        public int QuietMs { get; set; }

        public bool LinkLost { get; set; }
        public bool WriteLocked { get; set; }
        public bool SessionOpen { get; set; }

        /// <summary>
        /// Success depends only on Outcome being Committed, whatever LinkLost, WriteLocked or
        /// SessionOpen say.
        /// </summary>
        public bool Succeeded => Outcome == ObleroOtaOutcome.Committed;
        public override string ToString() => $"{Outcome}: {Message}";
    }
}
