/*
 * Parses two Modbus register blocks into read-only properties: P1 gives the address and
 * configuration bytes, and P2 gives two 32-bit counters and the firmware stamps. Optional fields
 * fall back to -1 or null when a block is shorter, and UptimeText and ToString format the values
 * for display.
 */
using System;
using System.Globalization;
using ZTerminal.Oblero;
using ZTerminal.Modbus;

namespace ZTerminal.Talsara
{
    /// <summary>
    /// Settings, counters and firmware stamps of an TALSARA device, read from
    /// the P1 and P2 register blocks.
    /// </summary>
    public sealed class TalsaraSettings
    {
        public TalsaraSettings(ushort[] p1, ushort[] p2)
        {
            // P1 needs at least three registers and P2 at least six; a fourth and fifth P1
            // register and a seventh and eighth P2 register are optional.
            if (p1 == null || p1.Length < 3) throw new ArgumentException("P1 needs 3 registers");
            if (p2 == null || p2.Length < 6) throw new ArgumentException("P2 needs 6 registers");
            // Only the low byte of each P1 register is kept.
            ModbusAddress = p1[0] & 0xFF;
            SaveOnResetConfig = p1[1] & 0xFF;
            OutputSettingOnRepower = p1[2] & 0xFF;
            // -1 marks a P1 block too short to carry the field; ToString leaves isreset out in
            // that case.
            IsReset = p1.Length >= 4 ? p1[3] & 0xFF : -1;
            P1Reserve = p1.Length >= 5 ? p1[4] & 0xFF : -1;
            // High word first: p2[0] = 1 and p2[1] = 2 give 65538.
            ReadCounter = ((uint)p2[0] << 16) | p2[1];
            UptimeSeconds = ((uint)p2[2] << 16) | p2[3];
            //registers 4/5 hold the original firmware, 6/7 the upgraded one
            FirmwareOriginal = ObleroFirmwareStamp.FromRegisters(
                p2[4], p2[5]);
            // With fewer than eight P2 registers FirmwareUpgraded stays null, which makes
            // IsV3Firmware false.
            if (p2.Length >= 8)
                FirmwareUpgraded = ObleroFirmwareStamp.FromRegisters(
                    p2[6], p2[7]);
        }

        /// <summary>
        /// True when an upgraded firmware is present whose low byte is 48
        /// or more.
        /// </summary>
        public bool IsV3Firmware
        {
            // Example: a raw stamp whose low byte is 0x30 (48) counts as v3; one ending in 0x2F
            // does not.
            get { return FirmwareUpgraded != null && !FirmwareUpgraded.IsBlank && (FirmwareUpgraded.Raw & 0xFF) >= 48; }
        }

        public int ModbusAddress { get; private set; }
        public int SaveOnResetConfig { get; private set; }
        public int OutputSettingOnRepower { get; private set; }
        public int IsReset { get; private set; }
        public int P1Reserve { get; private set; }
        public uint ReadCounter { get; private set; }
        public uint UptimeSeconds { get; private set; }
        public ObleroFirmwareStamp FirmwareOriginal { get; private set; }
        public ObleroFirmwareStamp FirmwareUpgraded { get; private set; }

        public string UptimeText
        {
            get
            {
                TimeSpan span = TimeSpan.FromSeconds(UptimeSeconds);
                // Hours do not wrap at a day: 90061 seconds show as 25:01:01.
                return ((int)span.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":"
                     + span.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":"
                     + span.Seconds.ToString("00", CultureInfo.InvariantCulture);
            }
        }

        public override string ToString()
        {
            // The arrow and the upgraded stamp appear only when a non-blank upgraded stamp exists.
            string upgraded = FirmwareUpgraded != null && !FirmwareUpgraded.IsBlank ? " → " + FirmwareUpgraded : "";
            string reset = IsReset >= 0 ? " · isreset " + IsReset : "";
            return "id " + ModbusAddress + " · firmware " + FirmwareOriginal + upgraded
                + " · reads " + ReadCounter + " · uptime " + UptimeText + reset;
        }
    }
}
