using System.Globalization;
using System.Threading;

namespace ZTerminal
{
    /// <summary>
    /// The process-wide invariant culture that keeps every wire representation digit-stable.
    /// </summary>
    /// <remarks>
    /// Startup calls ProcessCulture.UseInvariant() before any terminal work, so numbers and dates are written
    /// the same way whatever the system's regional settings are.
    /// </remarks>
    public static class ProcessCulture
    {
        /// <summary>
        /// Appears word for word in StartLine's invariant text.
        /// </summary>
        public const string InvariantMarker = "written culture-independent (process culture invariant";

        /// <summary>
        /// Pins the process (and the creating thread) to the invariant culture; returns the name of the culture
        /// that was in effect, for the log.
        /// </summary>
        public static string UseInvariant()
        {
            string before = NameOf(CultureInfo.CurrentCulture);
            // The default covers every thread without an explicitly set culture, including threads
            // started later. The calling thread already has its culture, so it is set on the next
            // line.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            return before;
        }

        /// <summary>True when the current thread and every thread this process starts read as invariant.</summary>
        public static bool IsInvariant
        {
            get
            {
                // Compared by reference, so a separately built invariant culture does not count.
                return ReferenceEquals(CultureInfo.CurrentCulture, CultureInfo.InvariantCulture)
                    && ReferenceEquals(CultureInfo.DefaultThreadCurrentCulture, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The session log's first line: invariant confirmation (with the given system culture) or a warning when the pin is inactive.</summary>
        public static string StartLine(string systemCulture)
        {
            if (IsInvariant)
            {
                return "numbers and dates are written culture-independent (process culture invariant, system culture "
                    + (string.IsNullOrEmpty(systemCulture) ? "unknown" : systemCulture) + ")";
            }
            return "WARNING numbers may follow the system format - NOT culture-independent (process culture "
                + NameOf(CultureInfo.CurrentCulture) + ")";
        }

        private static string NameOf(CultureInfo culture)
        {
            if (culture == null) return "none";
            // Invariant is matched before the name test, so it reads "invariant".
            if (ReferenceEquals(culture, CultureInfo.InvariantCulture)) return "invariant";
            return culture.Name.Length == 0 ? "unnamed" : culture.Name;
        }
    }
}
