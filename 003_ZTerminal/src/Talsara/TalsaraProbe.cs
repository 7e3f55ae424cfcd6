using System;
using System.Collections.Generic;
using ZTerminal.Modbus;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// One call made during the detection, and how it turned out.
    /// </summary>
    public sealed class TalsaraProbeStep
    {
        public TalsaraProbeStep(string what, bool answered, string detail)
            : this(what, answered, false, detail)
        {
        }

        public TalsaraProbeStep(string what, bool answered, bool refused, string detail)
        {
            What = what;
            Answered = answered;
            // A step that answered is never refused, even if true is passed for both.
            Refused = !answered && refused;
            // Detail is never null, so ToString can read its Length.
            Detail = detail ?? "";
        }

        public string What { get; private set; }
        public bool Answered { get; private set; }

        /// <summary>
        /// The device answered, but with an exception instead of data: it is on the line and said no.
        /// </summary>
        public bool Refused { get; private set; }
        public string Detail { get; private set; }

        public override string ToString()
        {
            // Example: "FC01 read coils ch 1 silent (no reply)".
            return What + (Answered ? " answered" : Refused ? " refused" : " silent") + (Detail.Length > 0 ? " (" + Detail + ")" : "");
        }
    }

    /// <summary>
    /// What the detection found: the steps it tried in order, and the suggested variant.
    /// </summary>
    public sealed class TalsaraProbeResult
    {
        public TalsaraProbeResult()
        {
            Steps = new List<TalsaraProbeStep>();
        }

        public List<TalsaraProbeStep> Steps { get; private set; }

        /// <summary>False when nothing on the line answered and there is no suggestion to give.</summary>
        public bool HasSuggestion { get; set; }

        public TalsaraVariant Suggested { get; set; }

        /// <summary>One readable sentence for the status line.</summary>
        public string Summary { get; set; }
    }

    /// <summary>
    /// Finds the variant of the unit at one address by asking it, since the device does not
    /// report its type.
    /// </summary>
    public static class TalsaraProbe
    {
        /// <summary>
        /// Asks the unit which variant it is by trying reads in order: FC01 coils (digital output),
        /// FC02 discrete inputs (digital input), block 3 status/config (V-I), FC04 input registers,
        /// and last the FC03 repower registers, which tell the analog output from the analog input.
        /// The result is a suggestion; the operator decides.
        /// </summary>
        public static TalsaraProbeResult Run(TalsaraDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            TalsaraProbeResult result = new TalsaraProbeResult();
            // The order decides the result: the first read that answers wins. A unit that answers
            // FC01 is taken for a digital output, and the later reads are not tried.
            if (Try(result, "FC01 read coils ch 1", delegate { device.ReadDigitalOutputs(TalsaraRegisters.FirstChannel); }))
            {
                return Decide(result, TalsaraVariant.DigitalOut, "digital output");
            }
            if (Try(result, "FC02 read discrete inputs ch 1", delegate { device.ReadDigitalInputs(TalsaraRegisters.FirstChannel); }))
            {
                return Decide(result, TalsaraVariant.DigitalIn, "digital input");
            }
            if (Try(result, "FC04 read block 3 (status/config)", delegate { device.ReadStatusConfig(); }))
            {
                return Decide(result, TalsaraVariant.Vi3, "V-I (3 voltage, 3 current)");
            }
            // A refusal counts as not answering. So a unit that refuses all four reads gets the
            // "Nothing answered" message and no suggestion.
            if (!Try(result, "FC04 read input registers ch 1", delegate { device.ReadAnalog(TalsaraRegisters.FirstChannel); }))
            {
                result.HasSuggestion = false;
                result.Summary = "Nothing answered. Check the unit id and the line, or pick the variant by hand.";
                return result;
            }
            // This read only separates the analog output from the analog input. Any failure here,
            // refusal included, means analog input.
            if (!Try(result, "FC03 read repower registers (0x40)", delegate { device.ReadRepowerRegisters(); }))
            {
                return Decide(result, TalsaraVariant.AnalogIn, "analog input");
            }
            return Decide(result, TalsaraVariant.AnalogOut, "analog output");
        }

        private static TalsaraProbeResult Decide(TalsaraProbeResult result, TalsaraVariant variant, string plain)
        {
            result.HasSuggestion = true;
            result.Suggested = variant;
            result.Summary = "Detected type: " + plain + ". The device does not report its type, so change it if you know better.";
            return result;
        }

        /// <summary>
        /// Runs one call and records how it turned out.
        /// </summary>
        private static bool Try(TalsaraProbeResult result, string what, Action request)
        {
            // Only the Modbus and timeout failures below are caught. Any other exception leaves
            // Run without a result.
            try
            {
                request();
                result.Steps.Add(new TalsaraProbeStep(what, true, ""));
                return true;
            }
            catch (ModbusNoReplyException)
            {
                result.Steps.Add(new TalsaraProbeStep(what, false, "no reply"));
                return false;
            }
            catch (ModbusException ex)
            {
                result.Steps.Add(new TalsaraProbeStep(what, false, true, "exception " + ex.Message));
                return false;
            }
            catch (ModbusFrameException ex)
            {
                result.Steps.Add(new TalsaraProbeStep(what, false, ex.Message));
                return false;
            }
            catch (System.TimeoutException)
            {
                result.Steps.Add(new TalsaraProbeStep(what, false, "timed out"));
                return false;
            }
        }
    }
}
