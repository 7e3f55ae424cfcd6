/*
 * Works out what sits at each Modbus unit address. SearchAll scans an address range through
 * ModbusAddressSearch and calls Identify for each unit that answers. Identify reads ten holding
 * registers from 160, Classify names the product and firmware date from them, and a
 * product-specific step reads further registers to fill in the update fields of the same row.
 * Identify and SearchAll both change the master's response timeout or request gap for their run
 * and put them back in finally blocks, so the nested calls leave each level's settings as they
 * found them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZTerminal.Bootloader;
using ZTerminal.Talsara;
using ZTerminal.Oblero;

namespace ZTerminal.Modbus
{
    /// One row of the What's here? grid.
    public sealed class SurveyRow
    {
        public int Unit { get; set; }

        public string Product { get; set; }

        public TalsaraVariant? Variant { get; set; }

        public string TypeText { get; set; }

        public string Firmware { get; set; }

        public string Note { get; set; }

        /// <summary>
        /// Set for any reply, including exception replies and garbled ones, and left false only
        /// when the unit stayed silent.
        /// </summary>
        public bool Answered { get; set; }

        /// Whether the device can be updated in place over its own network, null when not known.
        public bool? InPlace { get; set; }

        /// The board hardware type of the device, null when not known.
        public int? BoardHardwareType { get; set; }

        /// What updating could mean for this unit.
        public string UpdateTip { get; set; }
    }

    public static class DeviceSurvey
    {
        /// Two different devices both answering means one of them took our address.
        public const string ConflictNote = "possible address conflict";

        /// <summary>
        /// Response timeout used by Identify for each of its reads. The caller's own timeout is put
        /// back afterwards.
        /// </summary>
        public const int ClassifyTimeoutMs = 300;
        /// <summary>
        /// Floor for the gap between a reply and the next request while surveying. A larger gap
        /// already set on the master is kept.
        /// </summary>
        public const int MinGapMs = 25;

        /// The highest since boot counter accepted.
        public const int MaxDayCounter = 86400;

        public const int FirstYear = 2015;
        public const int LastYear = 2040;

        /// Classify a unit from its base block. Pure, never touches the bus.
        public static SurveyRow Classify(int unit, ushort[] p2)
        {
            // Fewer than ten registers cannot hold both stamp positions, so the unit stays
            // Unknown.
            if (p2 == null || p2.Length < 10)
            {
                return Unknown(unit, "");
            }

            // TALSARA leaves P2[8..9] zero and keeps the date in P2[6..7].
            if (p2[8] == 0 && p2[9] == 0 && IsValidStamp(p2[6], p2[7]))
            {
                ObleroFirmwareStamp stamp = ObleroFirmwareStamp.FromRegisters(p2[6], p2[7]);
                return Row(unit, "TALSARA IO", stamp.ToString());
            }

            // OBLERO keeps a since boot counter in P2[4..5] and the date in P2[8..9].
            int counter = (p2[4] << 16) | p2[5];
            if (IsValidStamp(p2[8], p2[9]) && counter >= 0 && counter <= MaxDayCounter)
            {
                ObleroFirmwareStamp stamp = ObleroFirmwareStamp.FromRegisters(p2[8], p2[9]);
                return Row(unit, "OBLERO RTU", stamp.ToString());
            }

            return Unknown(unit, "");
        }

        public static SurveyRow Identify(ModbusMaster master, byte unit)
        {
            if (master == null)
            {
                throw new ArgumentNullException("master");
            }

            int oldTimeout = master.ResponseTimeoutMs;
            int oldGap = master.MinRequestGapMs;
            master.ResponseTimeoutMs = ClassifyTimeoutMs;
            master.MinRequestGapMs = Math.Max(oldGap, MinGapMs);
            try
            {
                ushort[] p2;
                try
                {
                    // Each outcome is handled differently. Silence leaves the row unanswered. An
                    // exception reply means a device that Classify cannot read is there. A garbled
                    // or mismatched reply is taken as two devices sharing the address. Other
                    // exceptions, such as a link that is not open, pass to the caller.
                    p2 = master.ReadHoldingRegisters(unit, 160, 10);
                }
                catch (ModbusNoReplyException)
                {
                    return Unknown(unit, "");
                }
                catch (ModbusException)
                {
                    return Answer(Unknown(unit, ""));
                }
                catch (ModbusFrameException)
                {
                    return Answer(Unknown(unit, ConflictNote));
                }

                SurveyRow row = Answer(Classify(unit, p2));

                // These comparisons use the same literal product names that Classify writes, so
                // renaming one means renaming both.
                if (row.Product == "OBLERO RTU")
                {
                    return FindObleroUpdate(master, unit, row, p2);
                }
                if (row.Product != "TALSARA IO")
                {
                    return row;
                }

                // Only devices that pass this firmware check get the diagnostics read in
                // FindTalsaraType. Older ones go straight to the type probe.
                bool v3 = (p2[7] & 0xFF) >= 0x30;
                return FindTalsaraType(master, unit, row, v3);
            }
            finally
            {
                master.ResponseTimeoutMs = oldTimeout;
                master.MinRequestGapMs = oldGap;
            }
        }

        public static IList<SurveyRow> SearchAll(
            ModbusMaster master,
            CancellationToken token,
            Action<int, int> progress,
            Action<SurveyRow> found)
        {
            return SearchAll(master, ModbusAddressSearch.FirstAddress, ModbusAddressSearch.LastAddress, token, progress, found);
        }

        public static IList<SurveyRow> SearchAll(
            ModbusMaster master,
            int first,
            int last,
            CancellationToken token,
            Action<int, int> progress,
            Action<SurveyRow> found)
        {
            if (master == null)
            {
                throw new ArgumentNullException("master");
            }

            var rows = new List<SurveyRow>();
            int oldGap = master.MinRequestGapMs;
            // The gap is raised for the whole scan. Identify raises it again from this value and
            // restores it, and the finally block below restores the caller's value.
            master.MinRequestGapMs = Math.Max(oldGap, MinGapMs);
            try
            {
                // Register 128 is the one-register presence probe. Cancellation stops the scan
                // between units without throwing, so rows holds what was found up to then; the
                // search result itself is not kept.
                ModbusAddressSearch.Run(
                    master,
                    128,
                    first,
                    last,
                    progress,
                    token,
                    delegate(int unit, bool broken)
                    {
                        // A garbled probe reply skips Identify and records an answered Unknown row
                        // with the conflict note.
                        SurveyRow row = broken ? Answer(Unknown(unit, ConflictNote)) : Identify(master, (byte)unit);
                        rows.Add(row);
                        if (found != null)
                        {
                            found(row);
                        }
                    });
            }
            finally
            {
                master.MinRequestGapMs = oldGap;
            }
            return rows;
        }

        static SurveyRow FindTalsaraType(ModbusMaster master, byte unit, SurveyRow row, bool v3)
        {
            var device = new TalsaraDevice(master, unit);
            TalsaraDiagnostics diag = null;

            if (v3)
            {
                // Failed diagnostics reads are swallowed. This leaves diag null both for
                // TalsaraTypeFinder.Find and for the update fields set below.
                try
                {
                    diag = device.ReadV3Diagnostics();
                }
                catch (ModbusNoReplyException)
                {
                }
                catch (ModbusException)
                {
                }
                catch (ModbusFrameException)
                {
                }
            }

            TalsaraTypeFinding finding = TalsaraTypeFinder.Find(
                diag,
                delegate()
                {
                    try
                    {
                        // Only a garbled probe reply is turned into an empty result here. Other
                        // exceptions from the probe are not caught in this method.
                        return TalsaraProbe.Run(device);
                    }
                    catch (ModbusFrameException)
                    {
                        return new TalsaraProbeResult();
                    }
                });

            row.TypeText = finding.RowText;
            // Variant is set only when a type is found. When none is found but the probe suggests
            // Vi3, only the product name changes, to TALSARA V-I.
            if (finding.Found)
            {
                row.Variant = finding.Variant;
            }
            else if (finding.Probe != null && finding.Probe.HasSuggestion && finding.Probe.Suggested == TalsaraVariant.Vi3)
            {
                row.Product = "TALSARA V-I";
            }

            // Devices below the firmware check get fixed update details with board hardware type
            // 7. Newer ones take them from the diagnostics, and when that read failed, InPlace,
            // BoardHardwareType and UpdateTip stay null.
            if (!v3)
            {
                row.InPlace = UpdateMethodText.ForTalsara(true, null);
                row.BoardHardwareType = 7;
                row.UpdateTip = UpdateMethodText.TalsaraTip(true, null);
            }
            else if (diag != null)
            {
                row.InPlace = UpdateMethodText.ForTalsara(true, diag);
                row.BoardHardwareType = diag.HardwareType;
                row.UpdateTip = UpdateMethodText.TalsaraTip(true, diag);
            }
            return row;
        }

        static SurveyRow FindObleroUpdate(ModbusMaster master, byte unit, SurveyRow row, ushort[] p2)
        {
            ObleroFirmwareStamp stamp = ObleroFirmwareStamp.FromRegisters(p2[8], p2[9]);
            // Firmware below major 3 is not read further. It is marked as not updatable in place,
            // with board hardware type 8.
            if (stamp.Major < 3)
            {
                row.InPlace = false;
                row.BoardHardwareType = 8;
                row.UpdateTip = UpdateMethodText.ObleroTipOf(null);
                return row;
            }

            ObleroDiagnostics diag;
            try
            {
                // Reads 31 diagnostics registers from 192. Any Modbus failure returns the row with
                // its update fields still null.
                ushort[] ds = master.ReadHoldingRegisters(unit, 192, 31);
                diag = new ObleroDiagnostics(ds);
            }
            catch (ModbusNoReplyException)
            {
                return row;
            }
            catch (ModbusException)
            {
                return row;
            }
            catch (ModbusFrameException)
            {
                return row;
            }

            row.InPlace = UpdateMethodText.ForObleroDiagnostics(diag);
            // The hardware type stays null only when the device updates in place and its caps
            // report a hardware type; otherwise it is 8.
            row.BoardHardwareType = row.InPlace.Value && ObleroCaps.HasHardwareType(diag.Caps)
                ? (int?)null
                : 8;
            row.UpdateTip = UpdateMethodText.ObleroTipOf(diag);
            return row;
        }

        static SurveyRow Answer(SurveyRow row)
        {
            row.Answered = true;
            return row;
        }

        /// <summary>
        /// A stamp passes only when it is not blank, its day is 1..31, its month is 1..12 and its
        /// year is inside FirstYear..LastYear. Day and month are not checked against each other, so
        /// 31 February passes.
        /// </summary>
        static bool IsValidStamp(ushort hi, ushort lo)
        {
            ObleroFirmwareStamp s = ObleroFirmwareStamp.FromRegisters(hi, lo);
            return !s.IsBlank
                && s.Day >= 1 && s.Day <= 31
                && s.Month >= 1 && s.Month <= 12
                && s.Year >= FirstYear
                && s.Year <= LastYear;
        }

        static SurveyRow Row(int unit, string product, string firmware)
        {
            return new SurveyRow { Unit = unit, Product = product, Variant = null, TypeText = "", Firmware = firmware, Note = "" };
        }

        static SurveyRow Unknown(int unit, string note)
        {
            return new SurveyRow { Unit = unit, Product = "Unknown", Variant = null, TypeText = "", Firmware = "", Note = note };
        }
    }
}
