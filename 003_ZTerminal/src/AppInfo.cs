using System;
using System.Globalization;
using System.Reflection;

namespace ZTerminal
{
    /// <summary>
    /// The name, version and built date that every window titlebar shows.
    /// </summary>
    /// <remarks>
    /// Everything is read from the running assembly. The built date comes from an
    /// <see cref="AssemblyMetadataAttribute"/> with the key <see cref="BuildStampKey"/>.
    /// </remarks>
    public static class AppInfo
    {
        /// <summary>Name used in titles, logs, About boxes and the trace file.</summary>
        public const string ProductName = "ZTerminal";

        /// <summary>
        /// The <see cref="AssemblyMetadataAttribute"/> key that carries the built date.
        /// </summary>
        public const string BuildStampKey = "BuildStamp";

        /// <summary>
        /// Format the date is stamped in.
        /// </summary>
        public const string BuildStampFormat = "yyyy-MM-dd HH:mm";

        /// <summary>Version of the running assembly, e.g. "5.0.1"; "?" when it has none.</summary>
        public static string Version { get { return FormatVersion(typeof(AppInfo).Assembly.GetName().Version); } }

        /// <summary>Pure formatting seam: the three numeric parts, "?" when unset.</summary>
        public static string FormatVersion(Version version)
        {
            // 3 parts, no trailing .0: matches assembly/file version baked into the exe.
            return version == null ? "?" : version.ToString(3);
        }

        /// <summary>
        /// Built date of the running assembly, or <see cref="DateTime.MinValue"/> when the
        /// assembly carries no stamp.
        /// </summary>
        public static DateTime BuildDate { get { return BuildDateOf(typeof(AppInfo).Assembly); } }

        /// <summary>
        /// Reads the stamp from <paramref name="assembly"/>. Several <see cref="AssemblyMetadataAttribute"/>
        /// are legal, hence scanning for the key rather than assuming the first one.
        /// </summary>
        public static DateTime BuildDateOf(Assembly assembly)
        {
            // A null assembly reads the same as one without a stamp, so callers need no separate
            // check.
            if (assembly == null) { return DateTime.MinValue; }
            // Only attributes declared on this assembly count; false asks for no inherited ones.
            foreach (object attribute in assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
            {
                AssemblyMetadataAttribute meta = attribute as AssemblyMetadataAttribute;
                DateTime parsed;
                // A BuildStamp value that does not match BuildStampFormat exactly is skipped and
                // the scan goes on. Parsing uses the invariant culture, so the stamp reads the
                // same on every machine.
                if (meta != null && meta.Key == BuildStampKey
                    && DateTime.TryParseExact(meta.Value, BuildStampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                {
                    return parsed;
                }
            }
            // DateTime.MinValue is the "no stamp" marker that TitleOf tests for.
            return DateTime.MinValue;
        }

        /// <summary>What the window shows, e.g. "ZTerminal v5.0.1 · built ..."; without a stamp just name and version.</summary>
        public static string WindowTitle { get { return TitleOf(ProductName, Version, BuildDate); } }

        /// <summary>Pure seam, same reasoning as <see cref="FormatVersion"/>.</summary>
        public static string TitleOf(string product, string version, DateTime built)
        {
            string text = product + " v" + version;
            // The date is written back in BuildStampFormat, so the title shows the stamp as it was
            // written into the assembly.
            return built == DateTime.MinValue ? text : text + " · built " + built.ToString(BuildStampFormat, CultureInfo.InvariantCulture);
        }
    }
}
