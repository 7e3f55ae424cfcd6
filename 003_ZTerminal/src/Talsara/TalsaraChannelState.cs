namespace ZTerminal.Talsara
{
    /// <summary>
    /// Read and wanted state of one on/off channel, with a pending-edit flag.
    /// </summary>
    public sealed class TalsaraChannelState
    {
        /// <summary>The card's own report; null until the first Load and after a Clear.</summary>
        public bool? ReadOn { get; private set; }
        public bool WantOn { get; private set; }
        public bool Edited { get; private set; }

        /// <summary>Takes the card's reading; an edit the card now reports is no longer pending, and an unedited channel follows the reading.</summary>
        public void Load(bool on)
        {
            ReadOn = on;
            // An edit the card now confirms is no longer pending.
            if (Edited && WantOn == on) Edited = false;
            if (!Edited) WantOn = on;
        }

        public void Want(bool on)
        {
            WantOn = on;
            // Without a reading yet, any wish counts as an edit.
            Edited = !ReadOn.HasValue || on != ReadOn.Value;
        }

        /// <summary>
        /// Only clears the flag. The next Load sets WantOn to whatever the card reports.
        /// </summary>
        public void Written() { Edited = false; }

        /// <summary>Forgets the reading and any edit.</summary>
        public void Clear()
        {
            ReadOn = null;
            WantOn = false;
            Edited = false;
        }
    }
}
