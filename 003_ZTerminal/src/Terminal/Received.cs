using System.Globalization;
using System.Text;

namespace ZTerminal.Terminal;

/// <summary>
/// One block of bytes that one link read, or that was written to it: the session reports sent
/// chunks with the same type so "Show sent" can put them among the received.
/// </summary>
public sealed class ReceivedChunk
{
    public ReceivedChunk(byte[] data, int link, string linkName, bool sent)
    {
        Data = data;
        Link = link;
        LinkName = linkName;
        Sent = sent;
        Time = DateTime.Now;
    }

    public byte[] Data { get; private set; }
    /// <summary>The link's index in the session's list, which tells the sockets of one TCP target apart.</summary>
    public int Link { get; private set; }
    public string LinkName { get; private set; }
    public bool Sent { get; private set; }
    public DateTime Time { get; private set; }
}

public static class ReceivedFormat
{
    /// <summary>
    /// At least one of Hex / Text stays shown: switching one off turns the other on, any other
    /// change leaves the other as it is.
    /// </summary>
    public static bool OtherFormShown(bool changedShown, bool otherShown)
    {
        return changedShown ? otherShown : true;
    }

    /// <summary>
    /// One display line, e.g. "13:05:09.042  #2  RX  01 03 02 00 01 79 84  ......": time, the socket
    /// (1-based, only when there are several links), direction, hex, then the printable text.
    /// </summary>
    public static string Line(ReceivedChunk chunk, bool many, bool hex, bool text, bool timestamps)
    {
        List<string> parts = new List<string>();
        if (timestamps) parts.Add(chunk.Time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
        if (many) parts.Add("#" + (chunk.Link + 1).ToString(CultureInfo.InvariantCulture));
        parts.Add(LogLine.Tag(chunk.Sent ? LogDirection.Tx : LogDirection.Rx));
        if (hex) parts.Add(SessionLog.Hex(chunk.Data));
        if (text) parts.Add(Printable(chunk.Data));
        return string.Join("  ", parts);
    }

    /// <summary>Printable ASCII as it is, every other byte (CR and LF too) as a dot, so one chunk stays one line.</summary>
    private static string Printable(byte[] data)
    {
        StringBuilder sb = new StringBuilder(data.Length);
        foreach (byte b in data) sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
        return sb.ToString();
    }
}

/// <summary>
/// The raw chunks behind the received view, one per line and as many as the view keeps, so the
/// view can be rebuilt when its Hex / Text / time switches change.
/// </summary>
public sealed class ReceivedBuffer
{
    private readonly int maxLines;
    private readonly Queue<KeyValuePair<ReceivedChunk, bool>> chunks = new Queue<KeyValuePair<ReceivedChunk, bool>>();

    public ReceivedBuffer(int maxLines)
    {
        this.maxLines = maxLines;
    }

    /// <summary><paramref name="many"/> is kept with the chunk: the link count at arrival decides its socket tag.</summary>
    public void Add(ReceivedChunk chunk, bool many)
    {
        chunks.Enqueue(new KeyValuePair<ReceivedChunk, bool>(chunk, many));
        while (chunks.Count > maxLines) chunks.Dequeue();
    }

    public IEnumerable<string> Lines(bool hex, bool text, bool timestamps)
    {
        foreach (KeyValuePair<ReceivedChunk, bool> kept in chunks)
            yield return ReceivedFormat.Line(kept.Key, kept.Value, hex, text, timestamps);
    }

    public void Clear() { chunks.Clear(); }
}
