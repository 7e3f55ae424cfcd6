/*
 * Simulates a host module that speaks framed HCI. Feed passes raw bytes to a SlipDecoder that
 * keeps partial frames between calls, parses each body into an HciMessage, and dispatches on SAP
 * id 0x01 or 0x09 and then on message id. Every reply is built with WiModHci.Frame and uses a
 * message id one higher than its request. Shared state is the clock, the radio configuration and
 * two device lists. SetDeviceListItems fills the staged list, and only SaveDeviceListItems copies
 * it into the list that reads return.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZTerminal.Lorvotro;
using ZTerminal.Modules;

namespace ZTerminal.Sim
{
    /// <summary>A wM-Bus host module on the bench, answering WiMOD HCI requests for
    /// device information, the clock, the radio configuration and the device list.</summary>
    public sealed class SimulatedLorvotro
    {
        /// <summary>
        /// EntryLength is the byte size of one device entry in list payloads, MaximumDevices caps
        /// the staged list, and KeyLength is how many AesKey bytes MakeDevice fills.
        /// </summary>
        private const int EntryLength = 24;
        private const int MaximumDevices = 128;
        private const int KeyLength = 16;

        private readonly SlipDecoder decoder = new SlipDecoder();
        private readonly List<LorvotroDeviceEntry> devices = new List<LorvotroDeviceEntry>();
        /// <summary>
        /// Entries written by SetDeviceListItems wait here. They are not visible through Devices or
        /// GetDeviceListItems until a save.
        /// </summary>
        private readonly List<LorvotroDeviceEntry> staged = new List<LorvotroDeviceEntry>();
        private LorvotroRadioConfig radio = new LorvotroRadioConfig();
        /// <summary>
        /// A nonzero SetRtcStatus makes SetRtcTime answer with that status and leave the clock
        /// unchanged. SetRtcIgnored answers success without changing it.
        /// </summary>
        public byte SetRtcStatus { get; set; }
        public bool SetRtcIgnored { get; set; }
        /// <summary>
        /// The clock does not advance on its own. SetRtcTime changes it, GetRtcTime reports it, and
        /// every packet notification is stamped with it.
        /// </summary>
        private uint clock;

        public SimulatedLorvotro()
        {
            ModuleType = 0x33;
            DeviceId = 1221451;
            FirmwareMajor = 1;
            FirmwareMinor = 22;
            BuildCount = 173;
            BuildDate = "03.02.2025";
            FirmwareName = "LORVOTRO WMBUS";
            clock = LorvotroWmBus.ToUnixSeconds(new DateTime(2026, 9, 8, 12, 0, 0, DateTimeKind.Utc));
            radio.LinkMode = LorvotroLinkMode.CtMode;
            radio.AddressFilter = true;
            radio.ReceiveNotification = true;
            radio.ReceiveNotificationLed = true;
            radio.BlinkingAliveLed = true;
            radio.LedFlashTimeMs = 100;
            // Each seeded key runs from keyFill upward, so the first device's key is 0x11 through
            // 0x20.
            devices.Add(MakeDevice(0x0601, 71849250, 5, 7, 0x11));
            devices.Add(MakeDevice(0x3424, 1193046, 11, 7, 0x22));
        }

        public byte ModuleType { get; set; }
        public uint DeviceId { get; set; }
        public int FirmwareMajor { get; set; }
        public int FirmwareMinor { get; set; }
        public int BuildCount { get; set; }
        public string BuildDate { get; set; }
        public string FirmwareName { get; set; }

        public int UnknownRequests { get; private set; }
        public int BadCrcFrames { get; private set; }
        public int Resets { get; private set; }
        public bool DeviceListSaved { get; private set; }

        /// <summary>When set, every reply is followed by a packet notification wrapping
        /// PacketFrame, or each of PacketFrames in order.</summary>
        public bool EmitPacketAfterEachReply { get; set; }
        public byte[] PacketFrame { get; set; }

        /// <summary>Several frames to wrap, in order; used instead of PacketFrame when
        /// not empty.</summary>
        public byte[][] PacketFrames { get; set; }
        public LorvotroRadioConfig Radio { get { return radio; } }

        public IList<LorvotroDeviceEntry> Devices { get { return devices; } }

        /// <summary>Decodes the written bytes into requests and returns the replies,
        /// counting frames that fail their check and requests that are not known.</summary>
        public List<byte[]> Feed(byte[] data, int offset, int count)
        {
            List<byte[]> replies = new List<byte[]>();
            foreach (byte[] body in decoder.Feed(data, offset, count))
            {
                HciMessage request = HciMessage.FromBody(body);
                // Bodies that fail to parse produce no reply, so the caller sees only silence and
                // the counter.
                if (request == null) { BadCrcFrames++; continue; }
                byte[] reply = Handle(request);
                if (reply == null) { UnknownRequests++; continue; }
                replies.Add(reply);
                // Notifications follow every reply, including error statuses. There is one per
                // PacketFrames element, or else one for PacketFrame; a null PacketFrame gives an
                // empty frame.
                if (EmitPacketAfterEachReply)
                {
                    if (PacketFrames != null && PacketFrames.Length > 0)
                    {
                        foreach (byte[] each in PacketFrames)
                            replies.Add(PacketNotification(each, 1, 5, 2, -73));
                    }
                    else
                        replies.Add(PacketNotification(PacketFrame, 1, 5, 2, -73));
                }
            }
            return replies;
        }

        public byte[] Handle(HciMessage request)
        {
            if (request == null) return null;
            if (request.SapId == 0x01) return HandleDevmgmt(request);
            if (request.SapId == 0x09) return HandleAppmgmt(request);
            return null;
        }

        private byte[] HandleDevmgmt(HciMessage request)
        {
            switch (request.MsgId)
            {
                case 0x03:  // GetDeviceInfo
                {
                    // The payload is status 0, the module type, then DeviceId little-endian. For
                    // example, 1221451 is 0x0012A34B, sent as 4B A3 12 00.
                    byte[] payload = new byte[6];
                    payload[0] = 0;
                    payload[1] = ModuleType;
                    payload[2] = (byte)(DeviceId & 0xFF);
                    payload[3] = (byte)((DeviceId >> 8) & 0xFF);
                    payload[4] = (byte)((DeviceId >> 16) & 0xFF);
                    payload[5] = (byte)((DeviceId >> 24) & 0xFF);
                    return Reply(0x01, 0x04, payload);
                }
                case 0x05:  // GetDeviceVersion
                {
                    byte[] name = Encoding.ASCII.GetBytes(FirmwareName ?? "");
                    // 15 bytes come before the name: status 1, minor 1, major 1, build count 2,
                    // date 10. The name follows without a terminator. A BuildCount of 173 is sent
                    // as AD 00, and bits above 16 are dropped.
                    byte[] payload = new byte[15 + name.Length];
                    payload[0] = 0;
                    payload[1] = (byte)FirmwareMinor;
                    payload[2] = (byte)FirmwareMajor;
                    payload[3] = (byte)(BuildCount & 0xFF);
                    payload[4] = (byte)((BuildCount >> 8) & 0xFF);
                    // The date is padded with spaces or cut to exactly 10 characters. ASCII
                    // encoding gives one byte per character, so the copy of 10 bytes fits.
                    byte[] date = Encoding.ASCII.GetBytes((BuildDate ?? "").PadRight(10).Substring(0, 10));
                    Array.Copy(date, 0, payload, 5, 10);
                    Array.Copy(name, 0, payload, 15, name.Length);
                    return Reply(0x01, 0x06, payload);
                }
                case 0x0F:  // GetRtcTime
                {
                    byte[] payload = new byte[5];
                    payload[0] = 0;
                    payload[1] = (byte)(clock & 0xFF);
                    payload[2] = (byte)((clock >> 8) & 0xFF);
                    payload[3] = (byte)((clock >> 16) & 0xFF);
                    payload[4] = (byte)((clock >> 24) & 0xFF);
                    return Reply(0x01, 0x10, payload);
                }
                case 0x0D:  // SetRtcTime
                    // The length check runs before SetRtcStatus. Only the first four payload bytes
                    // are used, and any extra bytes are ignored.
                    if (request.Payload.Length < 4) return Status(0x01, 0x0E, 0x07);
                    if (SetRtcStatus != 0) return Status(0x01, 0x0E, SetRtcStatus);
                    byte[] body = request.Payload;
                    // The first four payload bytes are read little-endian, so 4B A3 12 00 sets the
                    // clock to 1221451.
                    if (!SetRtcIgnored) clock = (uint)body[3] << 24 | (uint)body[2] << 16 | (uint)body[1] << 8 | body[0];
                    return Status(0x01, 0x0E, 0x00);
                case 0x07:  // Reset
                    // Reset only counts. The clock, the radio configuration and both device lists
                    // stay as they were.
                    Resets++;
                    return Status(0x01, 0x08, 0x00);
            }
            return null;
        }

        private byte[] HandleAppmgmt(HciMessage request)
        {
            switch (request.MsgId)
            {
                case 0x05:  // GetRadioConfig
                {
                    byte[] part = radio.ToPayload();
                    byte[] payload = new byte[1 + part.Length];
                    payload[0] = 0;
                    Array.Copy(part, 0, payload, 1, part.Length);
                    return Reply(0x09, 0x06, payload);
                }
                case 0x07:  // SetRadioConfig
                    // Too short a payload answers 0x07, and an unparsed one answers 0x03, both
                    // leaving radio unchanged. On success the whole object is replaced, so a
                    // reference taken earlier from Radio no longer tracks the module.
                    if (request.Payload.Length < 7) return Status(0x09, 0x08, 0x07);
                    LorvotroRadioConfig next = LorvotroRadioConfig.FromPayload(request.Payload, 0);
                    if (next == null) return Status(0x09, 0x08, 0x03);
                    radio = next;
                    return Status(0x09, 0x08, 0x00);
                case 0x15:  // GetDeviceListItems
                {
                    if (request.Payload.Length < 2) return Status(0x09, 0x16, 0x07);
                    // Start index and count are single bytes. With two devices, from=1 and want=5
                    // give got=1 and a 25-byte payload. A want of 0 returns only the status byte.
                    int from = request.Payload[0];
                    int want = request.Payload[1];
                    if (from >= devices.Count) return Status(0x09, 0x16, 0x05);
                    int got = Math.Min(want, devices.Count - from);
                    byte[] payload = new byte[1 + got * EntryLength];
                    payload[0] = 0;
                    for (int i = 0; i < got; i++) devices[from + i].WriteTo(payload, 1 + i * EntryLength);
                    return Reply(0x09, 0x16, payload);
                }
                case 0x11:  // EraseDeviceList
                    // Erase empties the saved and staged lists and clears DeviceListSaved.
                    staged.Clear();
                    devices.Clear();
                    DeviceListSaved = false;
                    return Status(0x09, 0x12, 0x00);
                case 0x13:  // SetDeviceListItems
                {
                    // The payload must hold a non-empty whole number of 24-byte entries.
                    if (request.Payload.Length == 0 || request.Payload.Length % EntryLength != 0)
                        return Status(0x09, 0x14, 0x07);
                    int count = request.Payload.Length / EntryLength;
                    // Entries accumulate across calls until a save or an erase, and the cap
                    // applies to the staged count only. For example, with 120 staged, a 10-entry
                    // request accepts 8 and leaves free at 0. The reply is then status 0x0C,
                    // accepted and free, each 16-bit little-endian.
                    int accepted = Math.Min(count, MaximumDevices - staged.Count);
                    for (int i = 0; i < accepted; i++) staged.Add(LorvotroDeviceEntry.ReadFrom(request.Payload, i * EntryLength));
                    int free = MaximumDevices - staged.Count;
                    return Reply(0x09, 0x14, new byte[] {
                        (byte)(accepted == count ? 0 : 0x0C),
                        (byte)(accepted & 0xFF), (byte)((accepted >> 8) & 0xFF),
                        (byte)(free & 0xFF), (byte)((free >> 8) & 0xFF) });
                }
                case 0x17:  // SaveDeviceListItems
                    // The saved list is replaced by the staged one, even when staged is empty,
                    // which leaves no devices.
                    devices.Clear();
                    devices.AddRange(staged);
                    staged.Clear();
                    DeviceListSaved = true;
                    return Status(0x09, 0x18, 0x00);
            }
            return null;
        }

        /// <summary>A received-packet notification as the module would send it: SAP 0x09,
        /// msg 0x20, wrapping one wM-Bus frame.</summary>
        public byte[] PacketNotification(byte[] wmbusFrame, byte decryptionStatus,
            byte encryptionMode, byte packetInfo, int rssi)
        {
            // The payload is the clock as four little-endian bytes, then decryption status,
            // encryption mode and packet info. The RSSI is stored as a two's-complement byte, so
            // -73 becomes 0xB7.
            byte[] frame = wmbusFrame ?? new byte[0];
            byte[] payload = new byte[8 + frame.Length];
            payload[0] = (byte)(clock & 0xFF);
            payload[1] = (byte)((clock >> 8) & 0xFF);
            payload[2] = (byte)((clock >> 16) & 0xFF);
            payload[3] = (byte)((clock >> 24) & 0xFF);
            payload[4] = decryptionStatus;
            payload[5] = encryptionMode;
            payload[6] = packetInfo;
            payload[7] = (byte)rssi;
            Array.Copy(frame, 0, payload, 8, frame.Length);
            return WiModHci.Frame(0x09, 0x20, payload);
        }

        private static byte[] Reply(byte sap, byte msg, byte[] payload)
        {
            return WiModHci.Frame(sap, msg, payload);
        }

        private static byte[] Status(byte sap, byte msg, byte status)
        {
            // Status replies carry a payload of exactly one byte.
            return WiModHci.Frame(sap, msg, new byte[] { status });
        }

        private static LorvotroDeviceEntry MakeDevice(ushort manufacturer, uint deviceId, byte version, byte type, byte keyFill)
        {
            LorvotroDeviceEntry entry = new LorvotroDeviceEntry();
            entry.ManufacturerId = manufacturer;
            entry.DeviceId = deviceId;
            entry.Version = version;
            entry.DeviceType = type;
            // The byte cast wraps, so a keyFill above 0xEF rolls past 0xFF back to 0x00.
            for (int i = 0; i < KeyLength; i++) entry.AesKey[i] = (byte)(keyFill + i);
            return entry;
        }
    }
}
