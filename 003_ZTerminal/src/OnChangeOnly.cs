namespace ZTerminal
{
    /// <summary>
    /// Suppresses a clipboard text's second handling when one paste arrives as two events.
    /// </summary>
    /// <remarks>
    /// Only consecutive equal texts are collapsed; empty texts are never offered.
    /// </remarks>
    public sealed class OnChangeOnly
    {
        /// <summary>True when the text differs from the previous delivery and may be offered; empty texts and repeats are suppressed.</summary>
        public bool Next(string text)
        {
            // Null counts as empty. Example: "a", "a", "", "a" gives true, false, false, true,
            // because the empty text also resets the comparison.
            string value = text ?? "";
            if (value == last) return false;
            last = value;
            return value.Length > 0;
        }

        public void Reset()
        {
            // After Reset, the previous text is offered again.
            last = "";
        }

        private string last = "";
    }
}
