using System.Diagnostics;
using System.Net.Sockets;

namespace ZTerminal.Bootloader;

/// <summary>
/// Block channel of the serial bootloader. Block b is framed with the counter
/// byte b % 250; the device answers each block with 0x11, and with 0x06 when
/// it accepted it.
/// </summary>
public sealed class PacketChannel
{
    // Wire layout: FE, counter, the 64-byte block, the 8-bit sum of counter and
    // block, a trailing 0x00.
    public const int BlockSize = 64;
    /// <summary>
    /// 1 start byte, 1 counter, 64 block bytes, 1 checksum and 1 trailing zero make 68. Frame
    /// writes indexes 66 and 67 directly, so they must change with BlockSize.
    /// </summary>
    public const int WireBytes = 68;
    public const byte Start = 0xFE;
    public const byte AckLoad = 0x06;
    public const byte Xon = 0x11;
    public const byte Xoff = 0x13;
    /// <summary>
    /// The counter repeats: block 250 is framed as 0 again, and block 251 as 1.
    /// </summary>
    public const int CounterWrap = 250;

    /// <summary>
    /// The 12-byte trigger that puts the device into the bootloader
    /// </summary>
    public static readonly byte[] TriggerFrame =
    {
        0xFE, 0xFE, 0x42, 0x4C, 0x55, 0x45, 0x30, 0x38, 0x4E, 0x31, 0xDD, 0xFF,
    };

    private readonly Stream stream;
    /// <summary>
    /// Read buffer shared by ReadSome, WaitForByte and Quiet, so an instance serves one call at a
    /// time.
    /// </summary>
    private readonly byte[] chunk = new byte[256];

    public PacketChannel(Stream stream)
    {
        if (stream == null)
            throw new ArgumentNullException(nameof(stream));

        this.stream = stream;
    }

    public byte[]? LastReply { get; private set; }

    public static IList<byte[]> BuildPackets(byte[] image)
    {
        if (image == null)
            throw new ArgumentNullException(nameof(image));

        var packets = new List<byte[]>();
        // Rounds up: a 130-byte image gives 3 blocks. An empty image gives no packets.
        int count = (image.Length + BlockSize - 1) / BlockSize;
        for (int i = 0; i < count; i++)
        {
            var block = new byte[BlockSize];
            // Only the remaining bytes are copied into the last block, so the rest of it stays
            // zero.
            Array.Copy(image, i * BlockSize, block, 0, Math.Min(BlockSize, image.Length - i * BlockSize));
            packets.Add(Frame(i, block));
        }

        return packets;
    }

    public static byte[] Frame(int index, byte[] block)
    {
        if (block == null || block.Length != BlockSize)
            throw new ArgumentException("block must be 64 bytes", nameof(block));

        byte counter = (byte)(index % CounterWrap);
        var wire = new byte[WireBytes];
        wire[0] = Start;
        wire[1] = counter;
        Array.Copy(block, 0, wire, 2, BlockSize);
        // The counter is part of the sum. Counter 1 and 64 bytes of 0xFF give 16321 = 0x3FC1, sent
        // as 0xC1.
        wire[66] = Checksum(counter, block);
        wire[67] = 0;
        return wire;
    }

    /// <summary>
    /// The 8-bit sum of the counter and the block
    /// </summary>
    public static byte Checksum(byte counter, byte[] block)
    {
        int sum = counter;
        for (int i = 0; i < block.Length; i++)
            sum += block[i];

        return (byte)(sum & 0xFF);
    }

    public PacketReply SendPacket(byte[] packet, int waitMs)
    {
        if (packet == null)
            throw new ArgumentNullException(nameof(packet));

        stream.Write(packet, 0, packet.Length);
        stream.Flush();
        bool got = WaitForByte(Xon, waitMs, out byte[] collected);
        // Set even on timeout, so it then holds whatever partial bytes arrived.
        LastReply = collected;
        if (!got)
            return PacketReply.Silent;

        // The whole reply is searched, including any tail read after 0x11.
        return Contains(collected, AckLoad) ? PacketReply.Acknowledged : PacketReply.Resend;
    }

    public void SendTrigger()
    {
        stream.Write(TriggerFrame, 0, TriggerFrame.Length);
        stream.Flush();
    }

    /// <summary>
    /// Returns on the marker or on the time limit, whichever comes first
    /// </summary>
    public bool WaitForByte(byte marker, int timeoutMs, out byte[] collected)
    {
        var all = new List<byte>();
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            // Each read waits at most 20 ms or the time left, so the deadline is checked at least
            // that often.
            int n = ReadSome((int)Math.Min(timeoutMs - watch.ElapsedMilliseconds, 20));
            // -1 means a read timeout. Keep waiting until the deadline.
            if (n < 0)
                continue;

            // 0 from Read means end of stream, so stop early.
            if (n == 0)
                break;

            for (int i = 0; i < n; i++)
                all.Add(chunk[i]);

            // All gathered bytes are searched, so a marker arriving in a later read still counts.
            if (all.Contains(marker))
            {
                // The device may follow a 0x11 with 0x13 + 6; gather that tail too
                if (marker == Xon)
                {
                    // A timeout or end of stream here adds nothing.
                    int tail = ReadSome(20);
                    for (int i = 0; i < Math.Max(tail, 0); i++)
                        all.Add(chunk[i]);
                }

                collected = all.ToArray();
                return true;
            }
        }

        collected = all.ToArray();
        return false;
    }

    /// <summary>
    /// Collect whatever arrives for a while
    /// </summary>
    public byte[] Quiet(int ms)
    {
        var all = new List<byte>();
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < ms)
        {
            int n = ReadSome(20);
            // Timeouts (-1) add nothing. Only end of stream ends the wait early.
            if (n == 0)
                break;

            for (int i = 0; i < Math.Max(n, 0); i++)
                all.Add(chunk[i]);
        }

        return all.ToArray();
    }

    // A read timeout surfaces as an exception: the socket one as IOException
    // wrapping a SocketException with TimedOut, the serial one as TimeoutException.
    // Returning -1 for both keeps "nothing yet" apart from a gone link, which
    // this code must let escape so the caller stops instead of spinning.
    private int ReadSome(int timeoutMs)
    {
        // Streams without timeouts block in Read until data or end of stream.
        if (stream.CanTimeout)
            stream.ReadTimeout = Math.Max(1, timeoutMs);

        try
        {
            return stream.Read(chunk, 0, chunk.Length);
        }
        catch (TimeoutException)
        {
            return -1;
        }
        catch (IOException ex) when (ex.InnerException is SocketException socket &&
                                     socket.SocketErrorCode == SocketError.TimedOut)
        {
            return -1;
        }
    }

    private static bool Contains(byte[]? data, byte value)
    {
        if (data == null)
            return false;

        for (int i = 0; i < data.Length; i++)
            if (data[i] == value)
                return true;

        return false;
    }
}
