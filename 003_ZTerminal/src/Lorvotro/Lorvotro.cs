/*
 * Talks to a module over WiMOD HCI for the WM-Bus gateway requests. LorvotroWmBus builds each
 * request frame through WiModHci.Frame and parses reply payloads at fixed offsets, with the first
 * payload byte as the status for request answers. LorvotroSession writes a frame to the link's
 * stream and reads back through SlipReader, which assembles SLIP bodies across reads;
 * HciMessage.FromBody then turns each body into a message. A reply whose SAP and MSG ids match is
 * returned to the caller, and every other message is queued until Poll hands it out. The small
 * classes at the end hold the parsed values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ZTerminal.Modules;

namespace ZTerminal.Lorvotro;

/// <summary>One open session: single-threaded, matched by SAP and MSG id.</summary>
public sealed class LorvotroSession
{
    /// <summary>
    /// Request uses this value whenever TimeoutMs is zero or negative.
    /// </summary>
    public const int DefaultTimeoutMs = 1500;
    /// <summary>
    /// The per-read silence window passed to SlipReader: a read that sees nothing for this long
    /// returns, and the outer deadline decides whether to keep waiting.
    /// </summary>
    public const int DefaultSilenceMs = 60;
    public const int MaxFrameBytes = 1024;

    private readonly ILink link;
    private readonly SessionLog log;
    /// <summary>
    /// Shared by Request and Poll, so bytes held in it carry over from one call to the next until
    /// Request resets it.
    /// </summary>
    private readonly SlipReader reader = new();
    /// <summary>
    /// Request fills this with frames that did not match its ids; Poll returns the frames and
    /// empties the queue.
    /// </summary>
    private readonly Queue<HciMessage> notifications = new();

    public LorvotroSession(ILink link, SessionLog log)
    {
        if (link == null)
            throw new ArgumentNullException("link");
        this.link = link;
        // A null log is replaced so that the Tx, Rx and Warning calls below need no null check.
        this.log = log ?? new SessionLog();
    }

    /// <summary>
    /// Zero, the default, means DefaultTimeoutMs.
    /// </summary>
    public int TimeoutMs { get; set; }

    /// <summary>Frames read while waiting for another frame - notifications queue here.</summary>
    public Queue<HciMessage> Notifications { get { return notifications; } }

    /// <summary>One command, one reply. A notification arriving first is queued, not lost.</summary>
    public HciMessage Request(byte[] frame, byte expectSap, byte expectMsg)
    {
        if (frame == null)
            throw new ArgumentNullException("frame");
        // Throws before anything is sent when the link has no stream.
        var stream = Stream();
        // Anything still buffered is a stale reply from a request that gave up, or a notification
        // that arrived between exchanges - neither belongs to this one.
        link.DiscardInput();
        // Both the discard and the reset happen before the write; done after it, they could throw
        // away the start of the reply.
        reader.Reset();
        log.Tx(frame);
        stream.Write(frame, 0, frame.Length);
        stream.Flush();
        var timeout = TimeoutMs > 0 ? TimeoutMs : DefaultTimeoutMs;
        var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
        // Each ReadOne may itself wait up to the whole timeout, so the deadline only limits
        // further reads after frames that did not match. A null from ReadOne (nothing in time, end
        // of stream, or a frame dropped on CRC) ends the wait with a TimeoutException.
        while (DateTime.UtcNow < deadline)
        {
            var message = ReadOne(stream, timeout);
            if (message == null)
                break;
            // Both ids must match, because the same MSG id occurs under both SAPs; 0x06, for
            // example, is a response id in each.
            if (message.SapId == expectSap && message.MsgId == expectMsg)
                return message;
            notifications.Enqueue(message);
        }
        throw new TimeoutException(string.Format(CultureInfo.InvariantCulture,
            "no reply from LORVOTRO for SAP 0x{0:X2} MSG 0x{1:X2}", expectSap, expectMsg));
    }

    /// <summary>Everything seen within waitMs - notifications mostly. Queued ones come first.</summary>
    public List<HciMessage> Poll(int waitMs)
    {
        var result = new List<HciMessage>();
        var stream = Stream();
        // Unlike Request, this leaves the port input and the reader's partial frames alone, so
        // nothing that is already arriving is discarded.
        var deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
        while (DateTime.UtcNow < deadline)
        {
            var message = ReadOne(stream, waitMs);
            if (message == null)
                break;
            result.Add(message);
        }
        // Queued notifications are older than anything just read, so they go first, in arrival
        // order; clearing the queue means each one is returned only once.
        result.InsertRange(0, notifications);
        notifications.Clear();
        return result;
    }

    private HciMessage ReadOne(Stream stream, int timeoutMs)
    {
        // The reader keeps partial frames and surplus bodies between calls, so a frame split
        // across reads or polls is still assembled; Request starts it afresh.
        var body = reader.ReadBody(stream, timeoutMs, DefaultSilenceMs);
        if (body == null)
            return null;
        var message = HciMessage.FromBody(body);
        // A null from FromBody is logged as a CRC mismatch; the caller sees the same null it would
        // get from a timeout.
        if (message == null)
        {
            log.Warning("LORVOTRO frame dropped: CRC mismatch");
            return null;
        }
        // Only bodies that parsed are logged as received.
        log.Rx(body);
        return message;
    }

    private Stream Stream()
    {
        // The stream is fetched on every call, so a stream that the link replaces is picked up.
        var stream = link.Stream;
        if (stream == null)
            throw new InvalidOperationException("Not connected");
        return stream;
    }
}

/// <summary>Reads SLIP bodies off the port - accumulate, wait out a USB / ST-LINK VCP gap, decode.</summary>
public sealed class SlipReader
{
    /// <summary>
    /// Keeps its SLIP decoding state between ReadBody calls until Reset.
    /// </summary>
    private readonly SlipDecoder decoder = new();
    /// <summary>
    /// Holds bodies that have been decoded but not yet handed out, oldest first.
    /// </summary>
    private readonly Queue<byte[]> ready = new();
    /// <summary>
    /// A single receive buffer; ReadBody feeds each chunk to the decoder before the next read
    /// overwrites it.
    /// </summary>
    private readonly byte[] chunk = new byte[512];

    /// <summary>
    /// Next frame body: firstByteTimeoutMs until a frame is decoded, silenceMs for each read. Null
    /// when nothing arrived in time or the stream ended.
    /// </summary>
    public byte[] ReadBody(Stream stream, int firstByteTimeoutMs, int silenceMs)
    {
        if (stream == null)
            throw new ArgumentNullException("stream");
        // Bodies left over from the previous read come out first.
        if (ready.Count > 0)
            return ready.Dequeue();
        // The deadline spans all chunk reads, so bytes that never complete a frame still end in
        // null once firstByteTimeoutMs has passed.
        var deadline = DateTime.UtcNow.AddMilliseconds(firstByteTimeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            var got = ReadChunk(stream, silenceMs);
            // -1 means the read timed out or failed; waiting goes on until the deadline.
            if (got < 0)
                continue;
            // Read returned 0: the stream has ended.
            if (got == 0)
                return null;
            // One write off a VCP is usually one frame, but a notification can land in the same
            // read as a reply - keep both.
            foreach (var body in decoder.Feed(chunk, 0, got))
                ready.Enqueue(body);
            // A chunk that holds only part of a frame yields no body, and the loop reads on.
            if (ready.Count > 0)
                return ready.Dequeue();
        }
        return null;
    }

    /// <summary>
    /// Drops any half-assembled frame and any queued bodies; Request calls this so its reply is not
    /// mixed with older data.
    /// </summary>
    public void Reset()
    {
        decoder.Reset();
        ready.Clear();
    }

    /// <summary>
    /// Returns the byte count, 0 at the end of the stream, or -1 when the read timed out or raised
    /// an IOException.
    /// </summary>
    private int ReadChunk(Stream stream, int timeoutMs)
    {
        var restore = 0;
        // A stream that cannot time out is read with its own blocking behaviour, and the silence
        // window then has no effect.
        var hadTimeout = stream.CanTimeout;
        if (hadTimeout)
        {
            // Each read waits no longer than the silence window; the caller's timeout comes back afterwards.
            restore = stream.ReadTimeout;
            stream.ReadTimeout = timeoutMs;
        }
        try
        {
            return stream.Read(chunk, 0, chunk.Length);
        }
        catch (TimeoutException)
        {
            return -1; // nothing more arrived - the outer deadline decides
        }
        catch (IOException)
        {
            return -1; // remote disconnected
        }
        finally
        {
            if (hadTimeout)
                stream.ReadTimeout = restore;
        }
    }
}

/// <summary>WM-Bus gateway requests and reply parsing over WiMOD HCI.</summary>
public static class LorvotroWmBus
{
    // SAP ids.
    public const byte SapDevmgmt = 0x01;
    public const byte SapAppmgmt = 0x09;

    // Device Management ids.
    public const byte MsgGetDeviceInfoReq = 0x03;
    /// <summary>
    /// Each response id is its request id plus one; Device and Application Management reuse the
    /// same numbers, so a MSG id has a meaning only together with its SAP.
    /// </summary>
    public const byte MsgGetDeviceInfoRsp = 0x04;
    public const byte MsgGetFirmwareInfoReq = 0x05;
    public const byte MsgGetFirmwareInfoRsp = 0x06;
    public const byte MsgSetRtcReq = 0x0D;
    public const byte MsgSetRtcRsp = 0x0E;
    public const byte MsgGetRtcReq = 0x0F;
    public const byte MsgGetRtcRsp = 0x10;
    public const byte MsgResetReq = 0x07;
    public const byte MsgResetRsp = 0x08;

    // Application Management ids.
    public const byte MsgGetRadioConfigReq = 0x05;
    /// <summary>
    /// This equals the Device Management firmware-info response id; Classify tells the two apart by
    /// SAP.
    /// </summary>
    public const byte MsgGetRadioConfigRsp = 0x06;
    public const byte MsgSetRadioConfigReq = 0x07;
    public const byte MsgSetRadioConfigRsp = 0x08;
    public const byte MsgClearDeviceListReq = 0x11;
    public const byte MsgClearDeviceListRsp = 0x12;
    public const byte MsgAppendDeviceListReq = 0x13;
    public const byte MsgAppendDeviceListRsp = 0x14;
    public const byte MsgGetDeviceListReq = 0x15;
    public const byte MsgGetDeviceListRsp = 0x16;
    public const byte MsgSaveDeviceListReq = 0x17;
    public const byte MsgSaveDeviceListRsp = 0x18;
    public const byte MsgSendMessageReq = 0x31;
    public const byte MsgSendMessageRsp = 0x32;
    /// <summary>
    /// Arrives without any request and carries no status byte (see HasStatusByte).
    /// </summary>
    public const byte MsgPacketReceivedNotification = 0x20;

    // Status bytes. 0x05 answers a GET_DEVICE_LIST_REQ past the end of the list.
    public const byte StatusOk = 0x00;
    public const byte StatusNoMoreData = 0x05;
    public const byte StatusListFull = 0x0C;

    // Device list geometry: 13 pages, the first twelve 10 entries apiece and the last 8.
    public const int DeviceListPages = 13;
    public const int DeviceListPageSize = 10;
    public const int DeviceListLastPageSize = 8;
    /// <summary>
    /// Twelve full pages of 10 plus a last page of 8 give 128 entries.
    /// </summary>
    public const int DeviceListCapacity = 128;

    // Tx mode codes for SEND_MESSAGE_REQ with their display names.
    public static readonly string[] TxModeNames =
    {
        "S - Mode, Packet Format A",
        "T - Mode, Packet Format A",
        "C - Mode, 50.000 bps, Format A",
        "C - Mode, 100.000 bps, Format A",
        "C - Mode, 50.000 bps, Format B",
        "C - Mode, 100.000 bps, Format B",
    };

    /// <summary>
    /// Parallel to TxModeNames: index i names code i, so DefaultTxModeIndex 1 selects 0x02.
    /// </summary>
    public static readonly byte[] TxModeCodes =
    {
        0x01, 0x02, 0x04,
        0x05, 0x14, 0x15,
    };

    public const int DefaultTxModeIndex = 1; // T - Mode

    // Tx output power and its range, dBm.
    public const int TxPowerMinDbm = -1;
    /// <summary>
    /// SendMessage rejects any power outside -1..13 dBm.
    /// </summary>
    public const int TxPowerMaxDbm = 13;
    public const int DefaultTxPowerDbm = 10;

    // SET_RTC_REQ carries Unix epoch seconds, UTC, as uint32 LE.
    public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// These requests carry no payload; only the SAP and MSG ids go into the frame.
    /// </summary>
    public static byte[] GetDeviceInfo()
    {
        return WiModHci.Frame(SapDevmgmt, MsgGetDeviceInfoReq);
    }

    public static byte[] GetFirmwareInfo()
    {
        return WiModHci.Frame(SapDevmgmt, MsgGetFirmwareInfoReq);
    }

    public static byte[] GetRtc()
    {
        return WiModHci.Frame(SapDevmgmt, MsgGetRtcReq);
    }

    public static byte[] Reset()
    {
        return WiModHci.Frame(SapDevmgmt, MsgResetReq);
    }

    public static byte[] GetRadioConfig()
    {
        return WiModHci.Frame(SapAppmgmt, MsgGetRadioConfigReq);
    }

    public static byte[] ClearDeviceList()
    {
        return WiModHci.Frame(SapAppmgmt, MsgClearDeviceListReq);
    }

    public static byte[] SaveDeviceList()
    {
        return WiModHci.Frame(SapAppmgmt, MsgSaveDeviceListReq);
    }

    /// <summary>
    /// For example, 0x12345678 is sent as 78 56 34 12.
    /// </summary>
    public static byte[] SetRtc(uint unixSeconds)
    {
        // uint32 LE.
        var payload = new[]
        {
            (byte)(unixSeconds & 0xFF), (byte)((unixSeconds >> 8) & 0xFF),
            (byte)((unixSeconds >> 16) & 0xFF), (byte)((unixSeconds >> 24) & 0xFF),
        };
        return WiModHci.Frame(SapDevmgmt, MsgSetRtcReq, payload);
    }

    public static byte[] SetRtc(DateTime utc)
    {
        return SetRtc(ToUnixSeconds(utc));
    }

    public static uint ToUnixSeconds(DateTime utc)
    {
        // Local and Unspecified values are converted to UTC first, since .NET treats Unspecified
        // as local; the cast truncates fractional seconds.
        return (uint)(utc.ToUniversalTime() - Epoch).TotalSeconds;
    }

    public static DateTime FromUnixSeconds(uint seconds)
    {
        // The inverse of ToUnixSeconds; the result is a UTC DateTime.
        return Epoch.AddSeconds(seconds);
    }

    public static byte[] SetRadioConfig(LorvotroRadioConfig config)
    {
        if (config == null)
            throw new ArgumentNullException("config");
        // The payload layout comes from LorvotroRadioConfig.ToWritePayload.
        return WiModHci.Frame(SapAppmgmt, MsgSetRadioConfigReq, config.ToWritePayload());
    }

    public static byte[] GetDeviceListPage(int page)
    {
        // Pages are 1-based: page 1 asks for index 0 with count 10, and page 13 asks for index 120
        // with count 8, the last of the 128 entries.
        if (page < 1 || page > DeviceListPages)
            throw new ArgumentOutOfRangeException("page", "device list page is 1.." + DeviceListPages);
        var first = (page - 1) * DeviceListPageSize;
        var count = page == DeviceListPages ? DeviceListLastPageSize : DeviceListPageSize;
        return WiModHci.Frame(SapAppmgmt, MsgGetDeviceListReq, new byte[] { (byte)first, (byte)count });
    }

    public static byte[] AppendDeviceList(IList<LorvotroDeviceEntry> entries)
    {
        if (entries == null)
            throw new ArgumentNullException("entries");
        // At most one page of entries fits in a request, at 24 bytes each, so 10 entries give a
        // 240-byte payload and an empty list gives a request with no entries.
        if (entries.Count > DeviceListPageSize)
            throw new ArgumentException("at most " + DeviceListPageSize + " entries per append request", "entries");
        var payload = new byte[entries.Count * 24];
        for (var i = 0; i < entries.Count; i++)
            entries[i].WriteTo(payload, i * 24);
        return WiModHci.Frame(SapAppmgmt, MsgAppendDeviceListReq, payload);
    }

    public static bool IsTxMode(byte code)
    {
        // Only the six codes in TxModeCodes are accepted.
        return Array.IndexOf(TxModeCodes, code) >= 0;
    }

    public static byte[] SendMessage(byte txMode, int powerDbm, byte[] telegram)
    {
        if (telegram == null)
            throw new ArgumentNullException("telegram");
        if (telegram.Length == 0)
            throw new ArgumentException("a telegram starts with its L byte - the line is empty", "telegram");
        if (!IsTxMode(txMode))
            throw new ArgumentException("unknown Tx mode 0x" + txMode.ToString("X2", CultureInfo.InvariantCulture), "txMode");
        if (powerDbm < TxPowerMinDbm || powerDbm > TxPowerMaxDbm)
            throw new ArgumentOutOfRangeException("powerDbm", "Tx power is " + TxPowerMinDbm.ToString(CultureInfo.InvariantCulture)
                + ".." + TxPowerMaxDbm.ToString(CultureInfo.InvariantCulture) + " dBm");
        // uint8 TxMode | int8 TxPower | the telegram without its L byte.
        var payload = new byte[telegram.Length + 1];
        // The payload is one byte longer than the telegram, because mode and power take the place
        // of the dropped L byte: a 12-byte telegram gives 13 bytes, namely mode, power and then
        // telegram bytes 1..11.
        payload[0] = txMode;
        // The signed power is sent in two's complement, so -1 dBm goes out as 0xFF.
        payload[1] = unchecked((byte)powerDbm);
        Array.Copy(telegram, 1, payload, 2, telegram.Length - 1);
        return WiModHci.Frame(SapAppmgmt, MsgSendMessageReq, payload);
    }

    /// <summary>
    /// The SAP is checked first because MSG ids overlap: 0x06 is FirmwareInfo under Device
    /// Management but RadioConfig under Application Management. Ids not listed here, and any other
    /// SAP, come back as Unknown.
    /// </summary>
    public static LorvotroResponseKind Classify(HciMessage message)
    {
        if (message == null)
            return LorvotroResponseKind.Unknown;
        if (message.SapId == SapDevmgmt)
        {
            switch (message.MsgId)
            {
                case MsgGetDeviceInfoRsp:
                    return LorvotroResponseKind.DeviceInfo;
                case MsgGetFirmwareInfoRsp:
                    return LorvotroResponseKind.FirmwareInfo;
                case MsgGetRtcRsp:
                    return LorvotroResponseKind.Rtc;
                case MsgSetRtcRsp:
                    return LorvotroResponseKind.RtcWritten;
                case MsgResetRsp:
                    return LorvotroResponseKind.Reset;
                default:
                    return LorvotroResponseKind.Unknown;
            }
        }
        if (message.SapId == SapAppmgmt)
        {
            switch (message.MsgId)
            {
                case MsgGetRadioConfigRsp:
                    return LorvotroResponseKind.RadioConfig;
                case MsgSetRadioConfigRsp:
                    return LorvotroResponseKind.RadioConfigWritten;
                case MsgPacketReceivedNotification:
                    return LorvotroResponseKind.PacketReceived;
                case MsgSendMessageRsp:
                    return LorvotroResponseKind.MessageSent;
                case MsgGetDeviceListRsp:
                    return LorvotroResponseKind.DeviceListPage;
                case MsgClearDeviceListRsp:
                    return LorvotroResponseKind.DeviceListCleared;
                case MsgAppendDeviceListRsp:
                    return LorvotroResponseKind.DeviceListAppended;
                case MsgSaveDeviceListRsp:
                    return LorvotroResponseKind.DeviceListSaved;
                default:
                    return LorvotroResponseKind.Unknown;
            }
        }
        return LorvotroResponseKind.Unknown;
    }

    /// <summary>Every request answer leads with a status byte; a received packet does not.</summary>
    public static bool HasStatusByte(LorvotroResponseKind kind)
    {
        // Unknown is excluded as well, since nothing is known about its payload.
        return kind != LorvotroResponseKind.PacketReceived && kind != LorvotroResponseKind.Unknown;
    }

    public static byte StatusOf(HciMessage message)
    {
        // 0xFF marks a missing status; neither status table lists it, so it reads as UNKNOWN
        // STATUS.
        return message == null || message.Payload.Length == 0 ? (byte)0xFF : message.Payload[0];
    }

    /// <summary>True when a GET_DEVICE_LIST reply reports NO MORE DATA.</summary>
    public static bool IsNoMoreData(HciMessage message)
    {
        // Requires the Application Management SAP and the device-list reply id, so status 0x05 in
        // any other reply does not count.
        return message != null && message.SapId == SapAppmgmt && message.MsgId == MsgGetDeviceListRsp
            && StatusOf(message) == StatusNoMoreData;
    }

    /// <summary>Status text for Device Management replies.</summary>
    public static string DevmgmtStatusText(byte status)
    {
        switch (status)
        {
            case 0x00: return "OK";
            case 0x01: return "ERROR";
            case 0x02: return "COMMAND NOT SUPPORTED";
            case 0x03: return "WRONG PARAMETER";
            case 0x04: return "WRONG APPLICATION/DEVICE MODE";
            case 0x06: return "APPLICATION/DEVICE BUSY, TRY LATER";
            case 0x07: return "WRONG MESSAGE LENGTH";
            case 0x08: return "NVM WRITE ERROR";
            case 0x09: return "NVM WRITE ERROR (NVM CONTENT IS INVALID)";
            case 0x0A: return "COMMAND REJECTED";
            case 0x0C: return "UNEXPECTED MESSAGE FORMAT";
            default: return "UNKNOWN STATUS";
        }
    }

    /// <summary>Status text for Application Management replies.</summary>
    public static string AppmgmtStatusText(byte status)
    {
        // 0x05 and 0x0C mean different things here than in the Device Management table, which is
        // why StatusText chooses the table by SAP.
        switch (status)
        {
            case 0x00: return "OK";
            case 0x01: return "ERROR";
            case 0x02: return "COMMAND NOT SUPPORTED";
            case 0x03: return "WRONG PARAMETER";
            case 0x04: return "WRONG APPLICATION MODE";
            case 0x05: return "NO MORE DATA";
            case 0x06: return "APPLICATION BUSY, TRY LATER";
            case 0x07: return "WRONG MESSAGE LENGTH";
            case 0x0C: return "LIST FULL - ONLY WHAT FITTED WAS ACCEPTED";
            default: return "UNKNOWN STATUS";
        }
    }

    /// <summary>
    /// Null when the reply reports OK; otherwise why the command was refused, a reply without a
    /// status byte included.
    /// </summary>
    public static string Refusal(HciMessage reply)
    {
        // An empty payload is reported here explicitly instead of going through StatusOf's 0xFF.
        if (reply == null || reply.Payload.Length == 0)
            return "no status byte in the reply";
        return StatusOf(reply) == StatusOk ? null : StatusText(reply);
    }

    /// <summary>The status this reply reports, judged against its own SAP's table.</summary>
    public static string StatusText(HciMessage message)
    {
        if (message == null)
            return "UNKNOWN STATUS";
        var status = StatusOf(message);
        // Any SAP other than Application Management is read with the Device Management table.
        return message.SapId == SapAppmgmt ? AppmgmtStatusText(status) : DevmgmtStatusText(status);
    }

    public static string ModuleTypeName(byte code)
    {
        switch (code)
        {
            case 0x33:
                return "iM871A";
            case 0x36:
                return "iM170A";
            case 0xA3:
                return "iM881A-XL";
            default:
                return "UNKNOWN";
        }
    }

    public static LorvotroDeviceInfo ParseDeviceInfo(HciMessage message)
    {
        // Layout: the status, the module type, then a little-endian uint32 device id in bytes
        // 2..5.
        if (message == null || message.Payload.Length < 6)
            return null;
        var data = message.Payload;
        var uid = (uint)(data[2] | data[3] << 8 | data[4] << 16 | data[5] << 24);
        return new LorvotroDeviceInfo(data[1], uid);
    }

    public static LorvotroFirmwareInfo ParseFirmwareInfo(HciMessage message)
    {
        // Payload: status, minor, major, a LE uint16 build count in bytes 3..4, ten ASCII date
        // bytes in 5..14, then the name to the end; 15 bytes is the minimum and gives an empty
        // name.
        if (message == null || message.Payload.Length < 15)
            return null;
        var data = message.Payload;
        var buildCount = data[3] | data[4] << 8;
        var date = Ascii(data, 5, 10);
        var name = data.Length > 15 ? Ascii(data, 15, data.Length - 15) : "";
        return new LorvotroFirmwareInfo(data[2], data[1], buildCount, date, name);
    }

    public static DateTime? ParseRtc(HciMessage message)
    {
        // After the status byte, bytes 1..4 hold the Unix seconds in little-endian order.
        if (message == null || message.Payload.Length < 5)
            return null;
        var data = message.Payload;
        return FromUnixSeconds((uint)(data[1] | data[2] << 8 | data[3] << 16 | data[4] << 24));
    }

    public static List<LorvotroDeviceEntry> ParseDeviceListPage(HciMessage message)
    {
        var entries = new List<LorvotroDeviceEntry>();
        // A reply with less than one whole entry, such as a NO MORE DATA reply holding only its
        // status, yields an empty list; the status itself is not checked here.
        if (message == null || message.Payload.Length < 1 + 24)
            return entries;
        var data = message.Payload;
        // For example, a 78-byte payload gives (78 - 1) / 24 = 3 entries, and the 5 leftover bytes
        // are ignored.
        var count = (data.Length - 1) / 24; // trailing padding never counts as an entry
        for (var i = 0; i < count; i++)
            entries.Add(LorvotroDeviceEntry.ReadFrom(data, 1 + i * 24));
        return entries;
    }

    public static LorvotroAppendResult ParseAppendResult(HciMessage message)
    {
        var result = new LorvotroAppendResult();
        // A null reply leaves every field at its default, Status included.
        if (message == null)
            return result;
        result.Status = StatusOf(message);
        var data = message.Payload;
        // Accepted and FreeSlots are LE uint16 values in bytes 1..2 and 3..4; a shorter reply
        // keeps HasCounters false and both counters at zero.
        if (data.Length < 5) // no counters in the reply
            return result;
        result.Accepted = data[1] | data[2] << 8;
        result.FreeSlots = data[3] | data[4] << 8;
        result.HasCounters = true;
        return result;
    }

    /// <summary>
    /// Clamps the length to the array and trims trailing NUL bytes: offset 15 with length 10 on a
    /// 20-byte array reads 5 bytes.
    /// </summary>
    private static string Ascii(byte[] data, int offset, int length)
    {
        if (offset + length > data.Length)
            length = data.Length - offset;
        if (length <= 0)
            return "";
        var end = offset + length;
        while (end > offset && data[end - 1] == 0)
            end--;
        return System.Text.Encoding.ASCII.GetString(data, offset, end - offset);
    }
}

/// <summary>
/// Parsed GET_DEVICE_INFO reply; the module type name is looked up on every read.
/// </summary>
public sealed class LorvotroDeviceInfo
{
    public LorvotroDeviceInfo(byte moduleType, uint deviceId)
    {
        ModuleType = moduleType;
        DeviceId = deviceId;
    }

    public byte ModuleType { get; private set; }
    public uint DeviceId { get; private set; }
    public string ModuleTypeName { get { return LorvotroWmBus.ModuleTypeName(ModuleType); } }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "{0}, device {1}", ModuleTypeName, DeviceId);
    }
}

/// <summary>
/// Parsed GET_FIRMWARE_INFO reply; a null date or name becomes an empty string.
/// </summary>
public sealed class LorvotroFirmwareInfo
{
    public LorvotroFirmwareInfo(int major, int minor, int buildCount, string buildDate, string name)
    {
        Major = major;
        Minor = minor;
        BuildCount = buildCount;
        BuildDate = buildDate ?? "";
        Name = name ?? "";
    }

    public int Major { get; private set; }
    public int Minor { get; private set; }
    public int BuildCount { get; private set; }
    public string BuildDate { get; private set; }
    public string Name { get; private set; }
    /// <summary>
    /// For example, major 3, minor 1 and build 42 give "3.1 Build Count: 42".
    /// </summary>
    public string Version { get { return string.Format(CultureInfo.InvariantCulture, "{0}.{1} Build Count: {2}", Major, Minor, BuildCount); } }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "{0} {1} ({2})", Version, BuildDate, Name);
    }
}

/// <summary>
/// Filled by ParseAppendResult; HasCounters tells whether Accepted and FreeSlots came from the
/// reply.
/// </summary>
public sealed class LorvotroAppendResult
{
    public byte Status { get; set; }
    public int Accepted { get; set; }
    public int FreeSlots { get; set; }
    public bool HasCounters { get; set; }
}
