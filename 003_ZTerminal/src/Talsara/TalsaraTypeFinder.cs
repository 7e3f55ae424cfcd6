using System;
using ZTerminal.Modbus;

namespace ZTerminal.Talsara
{
    /// <summary>The outcome of the type search at one slave address.</summary>
    public sealed class TalsaraTypeFinding
    {
        /// <summary>True when the type is known.</summary>
        public bool Found { get; internal set; }

        /// <summary>The variant found; meaningless when Found is false.</summary>
        public TalsaraVariant Variant { get; internal set; }

        /// <summary>True when the hardware type register gave the variant.</summary>
        public bool FromBoard { get; internal set; }

        /// <summary>Text of the search result row, for the status column.</summary>
        public string RowText { get; internal set; }

        /// <summary>Wording for the success line or the error page.</summary>
        public string Detail { get; internal set; }

        /// <summary>
        /// The detection that was run when it was needed; null when the board gave the answer.
        /// </summary>
        public TalsaraProbeResult Probe { get; internal set; }
    }

    /// <summary>
    /// Finds the variant of the unit at one Modbus slave address: from its hardware type register
    /// when that names one of the four IO variants, else by running the detection.
    /// </summary>
    public static class TalsaraTypeFinder
    {
        /// <summary>
        /// Any hardware type other than 15..18 falls through to the detection.
        /// </summary>
        private const int HardwareDigitalOut = 15;
        private const int HardwareDigitalIn = 16;
        private const int HardwareAnalogIn = 17;
        private const int HardwareAnalogOut = 18;

        /// <summary>
        /// Turns the hardware type register value into a screen variant. Returns false
        /// for a value that is not one of the four TALSARA IO variants.
        /// </summary>
        public static bool TryVariantFromBoard(int hw, out TalsaraVariant variant)
        {
            switch (hw)
            {
                case HardwareDigitalOut:
                    variant = TalsaraVariant.DigitalOut;
                    return true;
                case HardwareDigitalIn:
                    variant = TalsaraVariant.DigitalIn;
                    return true;
                case HardwareAnalogIn:
                    variant = TalsaraVariant.AnalogIn;
                    return true;
                case HardwareAnalogOut:
                    variant = TalsaraVariant.AnalogOut;
                    return true;
                default:
                    // The out value must be assigned. DigitalOut here carries no meaning when
                    // false is returned.
                    variant = TalsaraVariant.DigitalOut;
                    return false;
            }
        }

        /// <summary>
        /// Builds the result from the diagnostics read; runs <paramref name="probe"/> only when the
        /// board does not name the variant.
        /// </summary>
        public static TalsaraTypeFinding Find(TalsaraDiagnostics diagnostics, Func<TalsaraProbeResult> probe)
        {
            if (probe == null)
            {
                throw new ArgumentNullException("probe");
            }
            TalsaraVariant variant;
            // Missing diagnostics go straight to the detection.
            if (diagnostics != null && TryVariantFromBoard(diagnostics.HardwareType, out variant))
            {
                return new TalsaraTypeFinding
                {
                    Found = true,
                    Variant = variant,
                    FromBoard = true,
                    RowText = TalsaraVariantNames.Short(variant) + " (board)",
                    Detail = "Settings, counters and type read.",
                };
            }
            // The detection runs only here, after the board gave no answer. A null result ends as
            // Not found.
            TalsaraProbeResult result = probe();
            // A detected V-I unit is reported as not found, with Variant left unset, because the
            // Detail text sends the operator to the V-I screen.
            if (result != null && result.HasSuggestion
                && result.Suggested == TalsaraVariant.Vi3)
            {
                return new TalsaraTypeFinding
                {
                    Found = false,
                    Probe = result,
                    RowText = TalsaraVariantNames.Short(TalsaraVariant.Vi3) + " (detected)",
                    Detail = "Settings and counters read. Type V-I detected - use the TALSARA V-I screen.",
                };
            }
            if (result != null && result.HasSuggestion)
            {
                return new TalsaraTypeFinding
                {
                    Found = true,
                    Variant = result.Suggested,
                    Probe = result,
                    RowText = TalsaraVariantNames.Short(result.Suggested) + " (detected)",
                    Detail = "Settings and counters read. Type " + TalsaraVariantNames.Short(result.Suggested) + " detected - change it on the TALSARA IO screen if it is wrong.",
                };
            }
            // Probe is null here when the probe delegate returned null.
            return new TalsaraTypeFinding
            {
                Found = false,
                Probe = result,
                RowText = "Not found",
                Detail = "Settings and counters read. The type was not found - use Detect type on the TALSARA IO screen.",
            };
        }
    }
}
