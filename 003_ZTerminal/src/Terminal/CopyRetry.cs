using System;

namespace ZTerminal.Terminal
{
    /// <summary>
    /// The bounded retry behind the copy buttons' own clipboard write.
    /// </summary>
    /// <remarks>
    /// Another program may hold the clipboard for a moment, so a failed write is retried: three further
    /// tries, a quarter second apart.
    /// </remarks>
    public static class CopyRetry
    {
        public const int ExtraTries = 3;
        public const int DelayMs = 250;

        /// <summary>
        /// Runs the attempt until it succeeds or the retries are spent; `wait` says how long to sit between
        /// tries. Returns whether any attempt succeeded, and how many were made.
        /// </summary>
        public static bool Run(Func<bool> attempt, Action<int> wait, int extraTries, int delayMs, out int attempts)
        {
            if (attempt == null) throw new ArgumentNullException("attempt");
            if (wait == null) throw new ArgumentNullException("wait");
            if (extraTries < 0) throw new ArgumentOutOfRangeException("extraTries");

            attempts = 0;
            // With ExtraTries 3 there are up to four attempts and three waits, which is 750 ms of
            // waiting at DelayMs 250.
            for (int i = 0; i <= extraTries; i++)
            {
                // There is no wait before the first try or after the last failed one.
                if (i > 0) wait(delayMs);
                attempts++;
                // attempts includes the try that succeeded.
                if (attempt()) return true;
            }
            return false;
        }

        public static string FailureMessage(string holder)
        {
            // A blank or missing holder name gives the generic text; a given name is trimmed.
            if (string.IsNullOrWhiteSpace(holder)) return "Copy failed: the clipboard is in use by another program.";
            return "Copy failed: the clipboard is in use by " + holder.Trim() + ".";
        }
    }
}
