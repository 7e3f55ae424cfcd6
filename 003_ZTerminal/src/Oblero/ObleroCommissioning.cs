/*
 * Applies a commissioning plan to one Gen3 OBLERO and collects a red, yellow and green report
 * instead of throwing. ObleroConfigFlow.Run reads the identity first; if that read fails, or the
 * device is v2.x, it stops after reporting. Otherwise it runs four independent steps in order:
 * OBIS table, P1 settings, IEC addresses, and a two-sample health check. Each step catches its own
 * exceptions, reports them, and lets the next step run. CAPS and the meter count found early are
 * passed to the later steps, and the report is finished on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZTerminal.Modbus;

namespace ZTerminal.Oblero
{
    // What one commissioning run should leave on the device. Everything is optional:
    // empty members are skipped.
    public sealed class ObleroCommissioningPlan
    {
        /// <summary>
        /// Both collections start empty and the health check is on by default with a 60 s wait, so
        /// a new plan checks health and does nothing else.
        /// </summary>
        public ObleroCommissioningPlan()
        {
            P1 = new Dictionary<ushort, int>();
            IecAddresses = new Dictionary<int, string>();
            // Passed to the flow's wait delegate as a count of seconds, not milliseconds.
            HealthWaitSeconds = 60;
        }

        // P1 settings to end equal to (register->value, e.g. 128->18); only differing ones are written
        public IDictionary<ushort, int> P1 { get; private set; }
        // OBIS table to load; null = skip, ForceObisLoad loads it even when the device is not waiting for one
        public ObleroObisTable ObisTable { get; set; }
        public bool ForceObisLoad { get; set; }
        // meter -> IEC address
        public IDictionary<int, string> IecAddresses { get; private set; }
        // 0 = no health check; otherwise sample health, wait this long, sample again and expect
        // each meter to have made reading progress
        public int HealthWaitSeconds { get; set; }
    }

    // Brings a OBLERO to a known, verified state: CAPS read first, OBIS table when the firmware
    // asks for one (0xD6 == 2) or when forced, P1 writes only where the current value differs,
    // read back from the device afterwards. Every write goes through ObleroDevice. On v2.x the
    // flow is not available and the report says so.
    public sealed class ObleroConfigFlow
    {
        readonly ObleroDevice device;
        readonly SessionLog log;
        /// <summary>
        /// Receives seconds and returns false when the wait was cancelled; the default returns true
        /// at once, so without a caller-supplied delegate the second health sample is taken with no
        /// pause.
        /// </summary>
        readonly Func<int, bool> wait;

        public ObleroConfigFlow(ObleroDevice device, SessionLog log, Func<int, bool> wait)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            this.device = device;
            this.log = log ?? new SessionLog();
            this.wait = wait ?? delegate(int s) { return true; };
        }

        public ObleroReport Run(ObleroCommissioningPlan plan)
        {
            if (plan == null)
                throw new ArgumentNullException("plan");
            // The report title combines the link name and the Modbus unit id.
            ObleroReport report = new ObleroReport(device.Master.Link.Name + " · unit " + device.UnitId);

            ObleroIdentity before;
            try
            {
                before = device.ReadIdentity();
            }
            catch (Exception ex)
            {
                report.Red("identity could not be read: " + ex.Message);
                report.Finish();
                return report;
            }
            // Returns before Identity is called, because on v2.x Diagnostics is null and the
            // fuller identity dump reads from it.
            if (before.IsV2)
            {
                report.Add("identity", "running", before.Running + " (" + before.Running.Hex + ")");
                report.Add("identity", "original", before.Original + " (" + before.Original.Hex + ")");
                report.Red("This OBLERO is an earlier generation (v2.x): the commissioning flow is not available - use Settings, Monitoring and Register values");
                report.Finish();
                return report;
            }
            Identity(report, "identity", before);
            int caps = before.Caps;
            // Starts as the device's OBIS row count and is replaced by the loaded table's row
            // count only when a load finishes without throwing; the P1 meter-count check relies on
            // it.
            int meters = before.Diagnostics.ObisRows;

            if (ObleroCaps.HasObis(caps))
            {
                bool pending = before.Diagnostics.ObisTablePending;
                // Loading needs a table in the plan plus either a device that is waiting for one
                // or ForceObisLoad.
                bool load = plan.ObisTable != null && (pending || plan.ForceObisLoad);
                report.Add("obis", "source before", ObleroDiagnostics.ObisSourceText(before.Diagnostics.ObisSource) + " · " + meters + " rows");
                if (load)
                {
                    try
                    {
                        ObleroObisLoadResult result = device.LoadObisTable(plan.ObisTable, null);
                        report.Add("obis", "table", result.TableName + " (" + result.RowsWritten + " rows, " + result.Duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s)");
                        report.Add("obis", "source after", ObleroDiagnostics.ObisSourceText(result.SourceAfter) + " · " + (result.StatusAfter == null ? null : result.StatusAfter.ToString()));
                        if (result.Verified)
                        {
                            report.Green("D1 OBIS table " + result.TableName + " loaded and read back identical (" + result.RowsWritten + " rows)");
                        }
                        else
                        {
                            report.Red("D1 OBIS table not verified: source " + result.SourceAfter + ", " + (result.StatusAfter == null ? null : result.StatusAfter.ToString()) + ", " + result.Mismatches.Count + " row(s) differ");
                            foreach (string row in result.Mismatches)
                                report.Add("obis mismatches", "row", row);
                        }
                        meters = plan.ObisTable.Count;
                    }
                    catch (Exception ex)
                    {
                        report.Red("D1 OBIS load failed: " + ex.Message);
                    }
                }
                else if (pending)
                {
                    // A device waiting for a table with no usable table in the plan is reported
                    // red and the flow continues.
                    report.Red("D1: device is waiting for a table (0xD6 source 2) and the list on the OBIS table tab is empty or not valid - meters cannot be read until a table is loaded");
                }
            }
            else
            {
                report.Add("obis", "skipped", "CAPS " + caps + " has no OBIS block");
            }

            if (plan.P1.Count > 0)
            {
                try
                {
                    ObleroP1Settings settingsBefore = device.ReadP1(caps);
                    P1Dump(report, "p1 before", settingsBefore);
                    int count;
                    // The meter count is checked first against the meters the OBIS step knows
                    // about; if refused, it is removed from the plan so it is neither written nor
                    // checked in the read-back.
                    if (plan.P1.TryGetValue(133, out count))
                    {
                        string refusal = ObleroP1Settings.Validate(133, count, meters);
                        if (refusal != null)
                        {
                            report.Red("D2 meter count " + count + " rejected before sending: " + refusal);
                            plan.P1.Remove(133);
                        }
                    }
                    // Only registers whose current value differs from the plan are written, in the
                    // order AddressLast returns.
                    IList<KeyValuePair<ushort, int>> writes = ObleroP1Settings.AddressLast(settingsBefore.DiffTo(plan.P1));
                    List<string> writtenNow = new List<string>();
                    using (ObleroDevice.WriteGroup group = device.BeginWrites())
                    {
                        report.Add("p1 writes", "lock", group.LockWasOn ? "on - key sent" : "off");
                        foreach (KeyValuePair<ushort, int> pair in writes)
                        {
                            // Each value is validated again on the client; a refused value is
                            // reported and skipped but still counts toward writes.Count.
                            string refusal = ObleroP1Settings.Validate(pair.Key, pair.Value, meters);
                            if (refusal != null)
                            {
                                report.Red("D3 " + ObleroRegisters.P1Name(pair.Key) + " = " + pair.Value + " not sent: " + refusal);
                                continue;
                            }
                            try
                            {
                                group.WriteSingle(pair.Key, (ushort)pair.Value);
                                writtenNow.Add(ObleroRegisters.P1Name(pair.Key) + " = " + pair.Value);
                            }
                            catch (ModbusException ex)
                            {
                                // the device validates again - a refusal is reported, never swallowed
                                report.Red("D3 " + ObleroRegisters.P1Name(pair.Key) + " = " + pair.Value + " refused by device: " + ex.Message);
                            }
                        }
                        if (group.Retries > 0)
                            report.Add("p1 writes", "lock retries", group.Retries);
                    }
                    // The "already equal" number is the plan size minus the differing entries; for
                    // example, a plan of 5 with 2 differing shows "0 of 2 (3 already equal)" if
                    // both were refused.
                    report.Add("p1 writes", "count", writtenNow.Count + " of " + writes.Count + " (" + (plan.P1.Count - writes.Count) + " already equal)");
                    foreach (string w in writtenNow)
                        report.Add("p1 writes", "written", w);
                    // A fresh read, so the comparison reflects what the device holds and not what
                    // was sent.
                    ObleroP1Settings after = device.ReadP1(caps);
                    P1Dump(report, "p1 after", after);
                    int mismatches = 0;
                    foreach (KeyValuePair<ushort, int> pair in plan.P1)
                    {
                        int shown = after[pair.Key];
                        if (shown == 255)
                            shown = 0;   // 0xFF is "reads as default", not a mismatch
                        if (shown != pair.Value)
                        {
                            mismatches++;
                            // The message shows the raw register value, so a 0xFF default appears
                            // as 255 even though it was treated as 0 for the comparison.
                            report.Red("D3 " + ObleroRegisters.P1Name(pair.Key) + ": wanted " + pair.Value + ", device reads " + after[pair.Key]);
                        }
                    }
                    if (mismatches == 0)
                        report.Green("D3 P1 read back equals the plan (" + plan.P1.Count + " setting(s))");
                    // Only reported when the plan touched register 134 and the read-back framing
                    // differs from the value before.
                    if (plan.P1.ContainsKey(134) && settingsBefore.ModemFraming != after.ModemFraming)
                        report.Yellow("D3-a modem framing changed to " + ObleroP1Settings.FramingText(after.ModemFraming) + " - applied at next power-up; reconnect with the new framing");
                }
                catch (Exception ex)
                {
                    report.Red("D3 P1 step failed: " + ex.Message);
                }
            }

            // Starts empty, so the loop below does nothing when the step is skipped or the call
            // throws.
            IList<ObleroIecAddressResult> iec = new List<ObleroIecAddressResult>();
            if (plan.IecAddresses.Count > 0)
            {
                try
                {
                    iec = device.WriteIecAddresses(plan.IecAddresses, caps);
                }
                catch (Exception ex)
                {
                    // A single exception marks every planned meter as failed, because no per-meter
                    // result exists.
                    foreach (KeyValuePair<int, string> pair in plan.IecAddresses)
                        report.Red("D12 " + ObleroSettingsScreen.MeterName(pair.Key) + " failed: " + ex.Message);
                }
            }
            foreach (ObleroIecAddressResult r in iec)
            {
                if (r.Error != null)
                {
                    report.Red("D12 " + ObleroSettingsScreen.MeterName(r.Meter) + " failed: " + r.Error);
                    continue;
                }
                string shown = r.Shown;
                string wanted = (r.Wanted ?? "").Trim();
                // Addresses match when the text is equal or when both are all digits with the same
                // numeric value; for example, "0012" written and "12" shown count as equal.
                bool equal = string.Equals(shown, wanted, StringComparison.Ordinal)
                    || ((wanted.Length == 0 && shown.Length == 0) ? false
                        : IsDigits(wanted) && IsDigits(shown) && ulong.Parse(shown, CultureInfo.InvariantCulture) == ulong.Parse(wanted, CultureInfo.InvariantCulture));
                report.Add("iec addresses", ObleroSettingsScreen.MeterName(r.Meter), wanted + " -> " + shown);
                if (!equal)
                    report.Red("D12 " + ObleroSettingsScreen.MeterName(r.Meter) + ": wrote \"" + wanted + "\", device shows \"" + shown + "\"");
            }

            if (plan.HealthWaitSeconds > 0)
            {
                try
                {
                    // The meter count comes from a fresh P1 read, so it reflects any meter-count
                    // write made earlier in this run.
                    int meterCount = device.ReadP1(caps).MeterCount;
                    List<ObleroHealth> before2 = new List<ObleroHealth>();
                    for (int m = 0; m < meterCount; m++)
                        before2.Add(device.ReadHealth(m));
                    // A cancelled wait reports yellow and skips the second sample entirely rather
                    // than judging progress on a short interval.
                    if (!wait.Invoke(plan.HealthWaitSeconds))
                    {
                        report.Yellow("health: wait of " + plan.HealthWaitSeconds + " s was cancelled - no second sample");
                    }
                    else
                    {
                        ObleroDiagnostics diag = null;
                        for (int m = 0; m < meterCount; m++)
                        {
                            ObleroHealth after = device.ReadHealth(m);
                            bool progressed = ObleroHealth.Progressed(before2[m], after);
                            report.Add("health", ObleroSettingsScreen.MeterName(m), "OK " + before2[m].Ok + " -> " + after.Ok + " · age " + AgeText(before2[m]) + " -> " + AgeText(after) + " · " + after.ModeText + " · IEC " + after.IecModeText);
                            if (progressed)
                            {
                                report.Green("health " + ObleroSettingsScreen.MeterName(m) + ": reading (" + after.ModeText + ")");
                            }
                            else
                            {
                                report.Red("health " + ObleroSettingsScreen.MeterName(m) + ": no reading progress in " + plan.HealthWaitSeconds + " s (" + after.ModeText + ", fail " + after.Fail + ")");
                                // Diagnostics are read and dumped only for the first meter that
                                // made no progress, not for each one.
                                if (diag == null)
                                {
                                    diag = device.ReadDiagnostics();
                                    DiagDump(report, "diagnostics at failure", diag);
                                }
                            }
                            // Mode 2 is flagged yellow whether or not the meter made progress.
                            if (after.Mode == 2)
                                report.Yellow("D3-b " + ObleroSettingsScreen.MeterName(m) + " answers without BCC (fallback) - consider BCC mode 1 for this meter");
                        }
                    }
                }
                catch (Exception ex)
                {
                    report.Red("health step failed: " + ex.Message);
                }
            }

            // Reached by every path that did not return early, including after caught step
            // failures, so the report is always finished.
            report.Finish();
            log.Info("OBLERO commissioning report: " + report.Findings.Count + " finding(s)" + (report.HasRed ? ", RED" : ""));
            return report;
        }

        /// <summary>
        /// Dumps running and original stamps, CAPS, BUILD_ID and the diagnostics fields;
        /// Diagnostics must be non-null, which Run guarantees by returning early for v2.x.
        /// </summary>
        static void Identity(ObleroReport r, string section, ObleroIdentity id)
        {
            r.Add(section, "running", id.Running + " (" + id.Running.Hex + ")");
            r.Add(section, "original", id.Original + " (" + id.Original.Hex + ")");
            r.Add(section, "CAPS", id.Caps);
            r.Add(section, "BUILD_ID", id.BuildId.ToString(CultureInfo.InvariantCulture));
            r.Add(section, "BL_CAPS", "0x" + id.Diagnostics.BlCaps.ToString("X4", CultureInfo.InvariantCulture) + (id.Diagnostics.HasAbStaging ? " (A/B staging)" : " (legacy bootloader)"));
            r.Add(section, "reset cause", ObleroDiagnostics.ResetCauseText(id.Diagnostics.ResetCause));
            r.Add(section, "uptime", id.Diagnostics.UptimeMinutes + " min");
            r.Add(section, "write lock", id.Diagnostics.WriteLockOff ? "off" : "on, " + id.Diagnostics.WriteWindowSecondsLeft + " s window, " + id.Diagnostics.WriteRefusals + " refusals");
        }

        static void P1Dump(ObleroReport r, string section, ObleroP1Settings p1)
        {
            // Dumps registers from 128 upward, and ObleroCaps.P1Registers decides how many from 8
            // or 5 depending on whether the settings have a lock register.
            for (ushort reg = 128; reg < 128 + ObleroCaps.P1Registers(p1.HasLockRegister ? 8 : 5); reg++)
                r.Add(section, "0x" + reg.ToString("X2", CultureInfo.InvariantCulture) + " " + ObleroRegisters.P1Name(reg), p1[reg].ToString() + (p1.IsUnprogrammed(reg) ? " (0xFF, reads as 0)" : ""));
        }

        static void DiagDump(ObleroReport r, string section, ObleroDiagnostics d)
        {
            // Dumps diagnostic entries 0 through 30 by index, each under its own name.
            for (int i = 0; i < 31; i++)
                r.Add(section, ObleroDiagnostics.NameOf(i), d[i]);
        }

        static string AgeText(ObleroHealth h)
        {
            // Shows "never" instead of an age for a meter that has not been read yet.
            return h.HasNeverRead ? "never" : h.AgeSeconds + " s";
        }

        static bool IsDigits(string s)
        {
            // Null or empty is not digits, so an empty address never takes the numeric comparison
            // path.
            if (string.IsNullOrEmpty(s))
                return false;
            foreach (char c in s)
                if (c < '0' || c > '9')
                    return false;
            return true;
        }
    }
}
