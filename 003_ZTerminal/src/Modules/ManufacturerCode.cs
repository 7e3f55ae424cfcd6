using System.Globalization;
using System.Text;

namespace ZTerminal.Modules
{
    /// <summary>
    /// Manufacturer ID naming: three upper-case letters (A-Z, 5 bits each)
    /// packed into 15 bits.
    /// </summary>
    public static class ManufacturerCode
    {
        /// <summary>
        /// Decodes a packed manufacturer id into its three-letter code.
        /// </summary>
        public static string Flag(ushort id)
        {
            StringBuilder builder = new StringBuilder(3);
            // Bits 14-10, 9-5 and 4-0 each give one letter as value + 0x40, so 1 is 'A' and 26 is
            // 'Z'. Bit 15 is ignored. Example: 0x0421 = (1<<10)|(1<<5)|1 gives "AAA". A group
            // holding 0 or 27-31 makes the result null.
            for (int shift = 10; shift >= 0; shift -= 5)
            {
                int c = ((id >> shift) & 0x1F) + 0x40;
                if (c < 'A' || c > 'Z')
                {
                    return null;
                }
                builder.Append((char)c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Friendly name table; other ids fall back to their three-letter code.
        /// </summary>
        public static string Name(ushort id)
        {
            switch (id)
            {
                case OmsHeader.ManufacturerApator: return "Apator";
                case OmsHeader.ManufacturerMaddalena: return "Maddalena";
                case OmsHeader.ManufacturerKamstrup: return "Kamstrup";
                case OmsHeader.ManufacturerItron: return "Itron";
                // Two different ids carry the same name.
                case OmsHeader.ManufacturerItronEif: return "Itron";
                case OmsHeader.ManufacturerRelay: return "Relay";
                // An id whose groups do not all fall within A-Z gives "".
                default: return Flag(id) ?? "";
            }
        }

        /// <summary>
        /// For display in the info panel: shows the numeric ID plus the name.
        /// </summary>
        public static string Label(ushort id)
        {
            string name = Name(id);
            string code = "0x" + id.ToString("X4", CultureInfo.InvariantCulture);
            // Example: "0x0421 AAA". An id with no name shows only the hex.
            return name.Length == 0 ? code : code + " " + name;
        }
    }
}
