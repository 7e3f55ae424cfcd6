namespace ZTerminal.Oblero
{
    /// <summary>
    /// The device's OBIS table, read back so it can be written out as a backup. A device
    /// with the built-in table in use has no table to restore, and then only the status is
    /// there.
    /// </summary>
    public sealed class ObleroObisBackup
    {
        public ObleroObisBackup(ObleroObisStatus status, ObleroObisTable table)
        {
            // table is null when the device runs its built-in table. IsBuiltIn and ToCsv both
            // follow from that null alone.
            Status = status;
            Table = table;
        }

        public ObleroObisStatus Status { get; private set; }

        /// <summary>The rows as read; null when the device runs its built-in table.</summary>
        public ObleroObisTable Table { get; private set; }

        /// <summary>True when the device has no readable table to show or save.</summary>
        public bool IsBuiltIn { get { return Table == null; } }

        /// <summary>
        /// The table in the sendable OBLERO table file format (runtime/oblero-config.md); null when
        /// the device has no table to write out.
        /// </summary>
        public string ToCsv()
        {
            // The label passed in marks the file as a backup read from the device, not an edited
            // table.
            return Table == null ? null : Table.ToCsv("backup read from the device");
        }
    }

    /// <summary>
    /// The trace state saved when trace level 4 started, so the same handle can restore it
    /// when the trace stops.
    /// </summary>
    public sealed class ObleroTraceStop
    {
        public ObleroTraceStop(int levelBefore, int traceDrop)
        {
            // Both values are kept as they were read when trace level 4 started, and the handle
            // only carries them.
            LevelBefore = levelBefore;
            TraceDrop = traceDrop;
        }

        /// <summary>The trace level the device was capturing at when trace level 4 started,
        /// or 0 when no capture was running.</summary>
        public int LevelBefore { get; private set; }

        /// <summary>The trace drop counter at that moment.</summary>
        public int TraceDrop { get; private set; }
    }
}
