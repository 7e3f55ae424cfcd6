using System.Collections.Generic;

namespace ZTerminal.Lorvotro
{
    /// <summary>
    /// Decides what a merged packet entry does to the device list rows: identities are
    /// the entries the rows show, sources the list's own entries. A row showing the same
    /// device is updated; an entry the list holds without a row only changes the model;
    /// anything else is added.
    /// </summary>
    public static class LorvotroPacketRowMatch
    {
        public static LorvotroPacketRowAction Decide(IList<LorvotroDeviceEntry> identities, IList<LorvotroDeviceEntry> sources, LorvotroDeviceEntry merged, out int index)
        {
            index = -1;
            if (identities != null)
            {
                for (int i = 0; i < identities.Count; i++)
                {
                    // A null entry is skipped.
                    if (identities[i] != null && identities[i].SameDevice(merged))
                    {
                        index = i;
                        return LorvotroPacketRowAction.Update;
                    }
                }
            }
            // A matching row is checked first, so it wins over a reference match.
            if (sources != null && merged != null)
            {
                for (int i = 0; i < sources.Count; i++)
                {
                    // A match by reference only, not by device, and index is the position in
                    // sources.
                    if (ReferenceEquals(sources[i], merged)) { index = i; return LorvotroPacketRowAction.ModelOnly; }
                }
            }
            // A null merged entry always ends here as Add.
            return LorvotroPacketRowAction.Add;
        }
    }
}
