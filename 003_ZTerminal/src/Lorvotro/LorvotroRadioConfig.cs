using System;
using System.Globalization;

using ZTerminal.Modules;

namespace ZTerminal.Lorvotro
{
    /// <summary>
    /// The radio configuration section of the service document, section 9.3.
    ///
    /// The 7 byte section is the payload of WMBUS_CMD_GET_RADIO_CFG and WMBUS_CMD_SET_RADIO_CFG.
    /// The command responses carry it behind a single status byte; FromPayload reads it
    /// at any offset, for messages that carry it without one.
    ///
    /// The wM-Bus AES key word and its table are not part of the section: they keep their
    /// own commands.
    /// </summary>
    public sealed class LorvotroRadioConfig
    {
        public const int PayloadSize = 7;

        public int LedFlashTimeMs { get; set; }
        public LorvotroLinkMode LinkMode { get; set; }
        public bool AddressFilter { get; set; }
        public bool ReceiveNotification { get; set; }
        public bool SentNotification { get; set; }
        public bool ReceiveNotificationLed { get; set; }
        public bool ReceiveNotificationLedPolarity { get; set; }
        public bool SentNotificationLed { get; set; }
        public bool SentNotificationLedPolarity { get; set; }
        public bool BlinkingAliveLed { get; set; }

        public LorvotroRadioConfig()
        {
            // 100 ms when nothing else is set. Parse overwrites it with the module's value.
            LedFlashTimeMs = 100;
        }

        /// <summary>The 7 byte section, for WMBUS_CMD_SET_RADIO_CFG.</summary>
        public byte[] ToPayload()
        {
            int flash = LedFlashTimeMs;
            // Clamped only to 16 bits, not to FlashTimeMinMs..FlashTimeMaxMs: 70000 is sent as
            // 0xFFFF.
            if (flash < 0) { flash = 0; }
            if (flash > 0xFFFF) { flash = 0xFFFF; }

            // Layout: 0 link mode, 1 notification bits, 2 reserved, 3 LED bits, 4 reserved, 5 and
            // 6 the flash time, low byte first. 100 ms gives 0x64, 0x00; 5000 ms gives 0x88, 0x13.
            return new byte[]
            {
                (byte)LinkMode,
                (byte)(Bit(AddressFilter, 0) | Bit(ReceiveNotification, 1) | Bit(SentNotification, 2)),
                0x00, // reserved, always 0 according to 9.3.1
                (byte)(Bit(ReceiveNotificationLed, 0) | Bit(ReceiveNotificationLedPolarity, 1) |
                       Bit(SentNotificationLed, 2) | Bit(SentNotificationLedPolarity, 3) | Bit(BlinkingAliveLed, 4)),
                0x00, // first flash pause, always '0'
                (byte)(flash & 0xFF),
                (byte)((flash >> 8) & 0xFF)
            };
        }

        // The LED flash time range, in ms.
        public const int FlashTimeMinMs = 5;
        public const int FlashTimeMaxMs = 5000;

        // The two defaults the writes use rather than the received values, kept
        // explicit so a caller that wants the values as they were read has to say so.
        public const bool FixedReceiveNotification = true;
        public const bool FixedLedPolarity = false;

        /// <summary>
        /// ToPayload does not apply this range; callers check it.
        /// </summary>
        public bool FlashTimeInRange { get { return LedFlashTimeMs >= FlashTimeMinMs && LedFlashTimeMs <= FlashTimeMaxMs; } }

        /// <summary>
        /// The response to WMBUS_CMD_GET_RADIO_CFG or WMBUS_CMD_SET_RADIO_CFG: a status
        /// byte followed by the section.
        /// </summary>
        public static LorvotroRadioConfig Parse(HciMessage message)
        {
            // 8 bytes is the status byte plus the 7 byte section. The status byte is not inspected
            // here.
            if (message == null || message.Payload.Length < 8) { return null; }
            return FromPayload(message.Payload, 1);
        }

        /// <summary>
        /// The 7 byte section at the given offset, or null when there are not 7 bytes.
        /// </summary>
        public static LorvotroRadioConfig FromPayload(byte[] payload, int offset)
        {
            if (payload == null) { throw new ArgumentNullException("payload"); }
            if (offset + 7 > payload.Length) { return null; }

            LorvotroRadioConfig config = new LorvotroRadioConfig();
            // A value outside the enum is kept as it is; LinkModeName shows it as UNKNOWN.
            config.LinkMode = (LorvotroLinkMode)payload[offset];

            byte notifications = payload[offset + 1];
            config.AddressFilter = (notifications & 0x01) != 0;
            config.ReceiveNotification = (notifications & 0x02) != 0;
            config.SentNotification = (notifications & 0x04) != 0;
            // Bits 3..7 of notificationStatus: reserved, 0.

            byte leds = payload[offset + 3];
            config.ReceiveNotificationLed = (leds & 0x01) != 0;
            config.ReceiveNotificationLedPolarity = (leds & 0x02) != 0;
            config.SentNotificationLed = (leds & 0x04) != 0;
            config.SentNotificationLedPolarity = (leds & 0x08) != 0;
            config.BlinkingAliveLed = (leds & 0x10) != 0;
            // Bits 5..7 of ledsStatus: reserved, 0.

            // payload[offset + 2] and payload[offset + 4]: reserved, always '0', and not kept.

            config.LedFlashTimeMs = payload[offset + 6] << 8 | payload[offset + 5];
            // The flash time is read low byte first, matching ToPayload: 0x88, 0x13 give 5000.
            return config;
        }

        /// <summary>
        /// The 7 byte section this write sends: whatever the module reported, except
        /// the two defaults the Packets tab writes with - receive notification on, LED
        /// polarity off.
        /// </summary>
        public byte[] ToWritePayload()
        {
            // A memberwise copy, so forcing the defaults leaves this instance as it was read.
            LorvotroRadioConfig c = (LorvotroRadioConfig)MemberwiseClone();
            c.ReceiveNotification = FixedReceiveNotification;
            c.ReceiveNotificationLedPolarity = FixedLedPolarity;
            // Both polarity bits are forced, so the write clears the sent LED's polarity too.
            c.SentNotificationLedPolarity = FixedLedPolarity;
            return c.ToPayload();
        }

        /// <summary>
        /// The reason the terminal's packet stream and its LEDs disagree, from what the
        /// module reported, or null when there is no disagreement to explain.
        /// </summary>
        /// <remarks>
        /// With receive notification off the module does not pass received packets on,
        /// and an inverted polarity bit inverts what the LED shows. The write sets
        /// receive notification on and clears both polarity bits.
        /// </remarks>
        public static string HiddenSettingsNote(LorvotroRadioConfig read)
        {
            if (read == null) { return null; }
            bool polarity = read.ReceiveNotificationLedPolarity || read.SentNotificationLedPolarity;
            // True when receive notification is off.
            bool notification = !read.ReceiveNotification;
            if (!polarity && !notification) { return null; }

            // Both flags together give the combined wording.
            string what = polarity & notification
                ? "inverted LED polarity and does not pass received packets on"
                : (polarity ? "inverted LED polarity" : "does not pass received packets on");
            return "The module reports " + what + ". Set radio config corrects it.";
        }

        /// <summary>
        /// The line the log keeps: the module's own bits beside what the write sends, so
        /// a retained configuration is legible without the panel open.
        /// </summary>
        public static string HiddenSettingsLog(LorvotroRadioConfig read)
        {
            if (read == null) { return ""; }
            // Bit with position 0 gives 0 or 1 for each flag in the log line.
            return string.Format(CultureInfo.InvariantCulture,
                "LORVOTRO radio config on the module: receive signal polarity {0}, sent signal polarity {1}, receive notification {2} (written as {3} / {4} / {5})",
                Bit(read.ReceiveNotificationLedPolarity, 0), Bit(read.SentNotificationLedPolarity, 0), Bit(read.ReceiveNotification, 0),
                Bit(FixedLedPolarity, 0), Bit(FixedLedPolarity, 0), Bit(FixedReceiveNotification, 0));
        }

        /// <summary>
        /// Reads the radio configuration back with WMBUS_CMD_GET_RADIO_CFG. Null when no
        /// answer came, or when it is not the section.
        /// </summary>
        /// <remarks>
        /// The read is repeated over silence, up to ReadBackAttempts times, since the
        /// module may still be restarting. An answer that is not the section is returned
        /// without repeating.
        /// </remarks>
        public static LorvotroRadioConfig ReadBack(LorvotroSession session)
        {
            if (session == null) { throw new ArgumentNullException("session"); }
            // Only TimeoutException is repeated. Any other exception leaves the loop, and an
            // answer Parse rejects comes back as null at once.
            for (int attempt = 0; attempt < ReadBackAttempts; attempt++)
            {
                try
                {
                    return Parse(session.Request(LorvotroWmBus.GetRadioConfig(), 9, 6));
                }
                catch (TimeoutException)
                {
                    // Silence, usually the module still restarting - try once more.
                }
            }
            return null;
        }

        /// <summary>How many times ReadBack asks before it gives silence up.</summary>
        public const int ReadBackAttempts = 3;

        /// <summary>The line the Packets tab keeps when even the repeats brought silence.</summary>
        public const string ReadBackMissing = "The module restarted but did not report its radio config. Read it again to check.";
        /// <summary>The line it keeps when the module reports a different radio config than the write sent.</summary>
        public const string ReadBackDiffers = "The module reports a different radio config than written. Read it again, then set it once more.";

        /// <summary>
        /// The result of the read behind a set, as the line the Packets tab keeps: null
        /// when the module reports what the write sent, and otherwise why not - silence,
        /// or a report that differs from what was written.
        ///
        /// The bits the write forces are checked against the forced values rather than
        /// the screen: receive notification must be on and both polarity bits off.
        /// </summary>
        public static string ReadBackProblem(LorvotroRadioConfig screen, LorvotroRadioConfig read)
        {
            if (screen == null) { throw new ArgumentNullException("screen"); }
            if (read == null) { return ReadBackMissing; }
            // The flash time must match exactly. Receive notification and both polarities are
            // checked against the forced values, not the screen's.
            if (read.LinkMode != screen.LinkMode ||
                read.AddressFilter != screen.AddressFilter ||
                read.SentNotification != screen.SentNotification ||
                read.ReceiveNotificationLed != screen.ReceiveNotificationLed ||
                read.SentNotificationLed != screen.SentNotificationLed ||
                read.BlinkingAliveLed != screen.BlinkingAliveLed ||
                read.LedFlashTimeMs != screen.LedFlashTimeMs ||
                !read.ReceiveNotification ||
                read.ReceiveNotificationLedPolarity ||
                read.SentNotificationLedPolarity)
            {
                return ReadBackDiffers;
            }
            return null;
        }

        /// <summary>The short description the combobox shows first.</summary>
        public static string AddressFilterSummary(bool on)
        {
            return on ? "Only devices in the device list" : "All packets";
        }

        /// <summary>The detail line under it.</summary>
        public static string AddressFilterDetail(bool on)
        {
            return on
                ? "- other packets are dropped by the module."
                : "- every packet the module hears is passed on.";
        }

        /// <summary>The link mode's display name, or UNKNOWN for a value outside the table.</summary>
        public static string LinkModeName(LorvotroLinkMode mode)
        {
            int index = (int)mode;
            // The table index is the wire value: 0 to 3 have names, and anything else, negative
            // included, is UNKNOWN.
            return index >= 0 && index < LinkModeNames.Length ? LinkModeNames[index] : "UNKNOWN";
        }

        /// <summary>The link modes' display names, indexed by wire value.</summary>
        public static readonly string[] LinkModeNames = new string[] { "Off", "S mode", "T mode", "C / T mode" };

        /// <summary>
        /// With position 0 this gives 0 or 1, which the log uses.
        /// </summary>
        private static int Bit(bool value, int position) { return value ? (1 << position) : 0; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}, LED flash {1} ms", LinkModeName(LinkMode), LedFlashTimeMs);
        }
    }
}
