using System.Globalization;
using ZTerminal.Talsara;
using ZTerminal.Oblero;

namespace ZTerminal.Bootloader
{
    // Display text for a device's firmware update method: in place (A/B) or with a power cycle.

    public static class UpdateMethodText
    {
        public const string InPlace = "In place (A/B)";
        public const string PowerCycle = "Power cycle (legacy loader)";
        public const string InPlaceShort = "In place";
        public const string PowerCycleShort = "Power cycle";
        public const string UnknownShort = "-";

        public const string InPlaceNote = "updates while running, no power cycle";
        public const string PowerCycleNote = "updates with a power cycle; Firmware does it step by step";

        /// <summary>Null without an identity; otherwise whether its diagnostics report A/B staging.</summary>
        public static bool? ForOblero(ObleroIdentity identity)
        {
            // Without an identity the method is unknown. With an identity but no diagnostics it
            // counts as power cycle.
            if (identity == null) return null;
            return ForObleroDiagnostics(identity.Diagnostics);
        }

        public static bool ForObleroDiagnostics(ObleroDiagnostics diagnostics)
        {
            return diagnostics != null && diagnostics.HasAbStaging;
        }

        public static bool? ForTalsara(bool answered, TalsaraDiagnostics diagnostics)
        {
            // Diagnostics outrank the answered flag. Both A/B staging and a board type of 15..18
            // are required for an in-place update.
            if (diagnostics != null)
                return diagnostics.HasAbStaging && HardwareType.IsTalsaraAb(diagnostics.HardwareType);
            // A device that answered without diagnostics is taken as a legacy loader; silence
            // leaves the method unknown.
            if (!answered) return null;
            return false;
        }

        public static string Long(bool? inPlace)
        {
            // Unknown gives an empty string here, while Short gives "-".
            return inPlace == true ? InPlace : inPlace == false ? PowerCycle : "";
        }

        public static string Short(bool? inPlace)
        {
            return inPlace == true ? InPlaceShort : inPlace == false ? PowerCycleShort : UnknownShort;
        }

        public static string Note(bool? inPlace)
        {
            return inPlace == true ? InPlaceNote : inPlace == false ? PowerCycleNote : "";
        }

        /// <summary>
        /// Tooltip text for the OBLERO update method; null without an identity.
        /// </summary>
        public static string ObleroTip(ObleroIdentity identity)
        {
            if (identity == null) return null;
            return ObleroTipOf(identity.Diagnostics);
        }

        public static string ObleroTipOf(ObleroDiagnostics diagnostics)
        {
            // Missing diagnostics are read as a legacy loader, matching ForObleroDiagnostics
            // returning false.
            if (diagnostics == null) return "OBLERO v2.x: legacy loader";
            return "BL_CAPS 0x" + diagnostics.BlCaps.ToString("X4", CultureInfo.InvariantCulture)
                + " · address 0xCE";
        }

        public static string TalsaraTip(bool answered, TalsaraDiagnostics diagnostics)
        {
            // Follows the same three cases as ForTalsara: diagnostics, answered without them, no
            // answer.
            if (diagnostics != null)
                return "board type " + diagnostics.HardwareType.ToString(CultureInfo.InvariantCulture)
                    + " · BL_CAPS 0x" + diagnostics.BlCaps.ToString("X4", CultureInfo.InvariantCulture)
                    + " · addresses 0xCD, 0xCA";
            if (!answered) return null;
            return "firmware before v3.0: legacy loader";
        }
    }
}
