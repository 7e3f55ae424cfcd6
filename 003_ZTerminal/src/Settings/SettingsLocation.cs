using System;

namespace ZTerminal.Settings
{
    /// <summary>
    /// Where the terminal keeps its settings, and whether it keeps them at all.
    /// An explicit switch decides first; a simulated bench keeps no settings;
    /// otherwise the default path is used.
    /// </summary>
    public sealed class SettingsLocation
    {
        /// <summary>
        /// The switch that turns the feature off. It wins over --settings.
        /// </summary>
        public const string NoSettingsSwitch = "--no-settings";

        /// <summary>
        /// Any argument starting with this prefix marks a simulated bench.
        /// </summary>
        public const string SimulatorPrefix = "--sim";

        /// <summary>
        /// The switch that names the file. A missing, empty or switch-looking
        /// value is a finding: it means the feature is off for this run.
        /// </summary>
        public const string SettingsSwitch = "--settings";

        private SettingsLocation(string path, string description, string warning)
        {
            Path = path;
            Description = description;
            Warning = warning;
        }

        /// <summary>The settings file, or null when no settings are kept.</summary>
        public string Path { get; private set; }

        public bool Enabled
        {
            get { return Path != null; }
        }

        /// <summary>
        /// What the startup findings say: the file the settings stay in, or why
        /// there is none.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// A human finding, or null. The only one today is a --settings switch
        /// that names no file.
        /// </summary>
        public string Warning { get; private set; }

        /// <summary>
        /// The run's settings location: off with --no-settings, the named file
        /// with --settings, off on a simulated bench, else the default path.
        /// </summary>
        public static SettingsLocation FromArgs(string[] args, string defaultPath)
        {
            args = args ?? new string[0];
            // Exact match only. This is checked first, so "--no-settings --settings x" still keeps
            // settings off.
            if (Array.IndexOf(args, NoSettingsSwitch) >= 0)
            {
                return new SettingsLocation(null, "off (" + NoSettingsSwitch + ")", null);
            }
            // Only the first --settings counts, and its value is the very next argument.
            int at = Array.IndexOf(args, SettingsSwitch);
            if (at >= 0)
            {
                string path = at + 1 < args.Length ? args[at + 1] : null;
                // In "--settings --sim", "--sim" counts as a missing file rather than a path. The
                // method returns here with a warning, before the simulator check below.
                if (string.IsNullOrEmpty(path) || path.StartsWith("--", StringComparison.Ordinal))
                {
                    return new SettingsLocation(null, "off (" + SettingsSwitch + " without a file)",
                        SettingsSwitch + " needs a file path - settings are off for this run");
                }
                return new SettingsLocation(path, path, null);
            }
            // This is reached only without --settings, so a named file wins over a simulated
            // bench. Any argument beginning with "--sim", "--simulate" included, counts.
            foreach (string argument in args)
            {
                if (argument != null && argument.StartsWith(SimulatorPrefix, StringComparison.Ordinal))
                {
                    return new SettingsLocation(null, "off (simulated bench)", null);
                }
            }
            // With no default folder, settings are off but no warning is given.
            if (string.IsNullOrEmpty(defaultPath))
            {
                return new SettingsLocation(null, "off (no settings folder)", null);
            }
            return new SettingsLocation(defaultPath, defaultPath, null);
        }
    }
}
