using System;

namespace ZTerminal
{
    /// <summary>
    /// The shared on-screen error area and its carry between a command and its follow-up.
    /// </summary>
    /// <remarks>
    /// When a command fails and a follow-up runs right after it, the follow-up's own outcome must not
    /// overwrite the failure on screen. `Begin` reports the carried state and clears it, `Fail` overwrites
    /// unless the carried state is in force, and a swallowed follow-up error is still written to the
    /// session log as a warning.
    /// </remarks>
    public sealed class ScreenFault
    {
        private bool carry;

        /// <summary>The error area's text: the failure in force, or the latest fault when nothing is carried.</summary>
        public string Text { get; private set; }

        public ScreenFault()
        {
            Text = "";
        }

        /// <summary>
        /// Call at the start of a run. Returns true when a follow-up is carrying and the error area must be left
        /// as it stands; otherwise clears it, ready for whatever this run reports.
        /// </summary>
        public bool Begin()
        {
            bool carrying = carry;
            // The first Begin consumes the carry, so any later run inside the same follow-up
            // clears the area as usual.
            carry = false;
            if (!carrying) Text = "";
            return carrying;
        }

        /// <summary>
        /// Sets the error area, unless this run is a follow-up and an earlier error is on screen; then the
        /// text is written to the session log as a warning instead.
        /// </summary>
        public void Fail(bool followUp, string text, SessionLog log)
        {
            // Only a follow-up keeps earlier text. Any other Fail overwrites it, and a null text
            // clears the area.
            if (followUp && Text.Length > 0)
            {
                if (log != null) log.Warning("kept the earlier error on screen; then: " + text);
                return;
            }
            Text = text ?? "";
        }

        /// <summary>
        /// Runs a follow-up step under the carried failure state; `Begin` picks the flag up inside, and it is
        /// cleared afterwards in any case.
        /// </summary>
        public void RunFollowUp(bool failed, Action followUp)
        {
            if (followUp == null) return;
            // Set just before the follow-up runs so that its Begin can read it.
            carry = failed;
            try
            {
                followUp();
            }
            finally
            {
                // Cleared even when the follow-up throws or never calls Begin, so the carry cannot
                // leak into the next ordinary run.
                carry = false;
            }
        }
    }
}
