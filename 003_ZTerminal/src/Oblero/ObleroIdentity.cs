/*
 * Holds the two firmware stamps and the diagnostics block read from one OBLERO. A null Diagnostics
 * is the marker for v2.x hardware: Generation, IsV2, Caps and BuildId are all derived from it, and
 * Caps and BuildId read 0 in that case. ToString gives a one-line summary that names the
 * bootloader kind on Gen3.
 */
using System.Globalization;

namespace ZTerminal.Oblero
{
    // Firmware stamps (original and running) and the diagnostics block of one OBLERO.
    public sealed class ObleroIdentity
    {
        public ObleroIdentity(ObleroFirmwareStamp original, ObleroFirmwareStamp running, ObleroDiagnostics diagnostics)
        {
            Original = original;
            Running = running;
            Diagnostics = diagnostics;
        }

        public ObleroFirmwareStamp Original { get; private set; }
        public ObleroFirmwareStamp Running { get; private set; }
        // null on pre-Gen3 (v2.x) hardware
        public ObleroDiagnostics Diagnostics { get; private set; }

        /// <summary>
        /// Gen3 is inferred only from the presence of a diagnostics block.
        /// </summary>
        public ObleroGeneration Generation { get { return Diagnostics == null ? ObleroGeneration.V2 : ObleroGeneration.Gen3; } }
        public bool IsV2 { get { return Diagnostics == null; } }
        public int Caps { get { return Diagnostics == null ? 0 : Diagnostics.Caps; } }
        public int BuildId { get { return Diagnostics == null ? 0 : Diagnostics.BuildId; } }

        public override string ToString()
        {
            if (IsV2)
                return Running + " · OBLERO v2.x (pre-Gen3, no CAPS)";
            // Diagnostics is non-null here because the v2.x case returned above.
            return Running + " · CAPS " + Caps + " · BUILD_ID " + BuildId.ToString(CultureInfo.InvariantCulture) + (Diagnostics.HasAbStaging ? " · A/B staging" : " · legacy bootloader");
        }
    }
}
