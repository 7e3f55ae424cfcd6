namespace ZTerminal
{
    /// <summary>
    /// How a boolean setting reads on a terminal surface.
    /// </summary>
    /// <remarks>
    /// ON is upper case and "off" lower case; a missing value reads as the empty text.
    /// </remarks>
    public static class OnOffText
    {
        public const string On = "ON";
        public const string Off = "off";

        /// <summary>`ON` for <c>true</c>, `off` for <c>false</c>, and the empty text for a missing value.</summary>
        public static string For(bool? on)
        {
            // Example: a setting with no value (null) shows nothing rather than "off".
            return on == true ? On : (on == false ? Off : "");
        }
    }

    /// <summary>
    /// Turns a 0-based screen index into the 1-based screen number shown to the user.
    /// </summary>
    public static class ScreenNumber
    {
        /// <summary>`1` for index 0, `7` for index 6, and so on.</summary>
        public static string FromOne(int index)
        {
            // There is no range check, so index -1 gives "0". Digits are invariant whatever the
            // regional settings.
            return (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
