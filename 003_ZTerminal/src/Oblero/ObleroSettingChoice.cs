namespace ZTerminal.Oblero
{
    /// <summary>
    /// One allowed value of a P1 setting register, as the settings screen shows it: the
    /// register value and its name. The tool owns the names (PROTOCOL.md §4.2.2 publishes
    /// only the ranges).
    /// </summary>
    public sealed class ObleroSettingChoice
    {
        public ObleroSettingChoice(int value, string name, string hint)
        {
            // Name and Hint are stored as given, with no null check.
            Value = value;
            Name = name;
            Hint = hint;
        }

        public int Value { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The plain-language line the combo's tooltip shows for the highlighted choice.
        /// </summary>
        public string Hint { get; private set; }

        /// <summary>
        /// A combo box that lists these objects shows Name through ToString.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
