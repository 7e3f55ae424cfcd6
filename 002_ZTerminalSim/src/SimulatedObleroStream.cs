using System.Collections.Generic;

namespace ZTerminal.Sim;

/// <summary>
/// Each Write is taken as one whole request frame. Its reply, if any, is queued for later reads.
/// </summary>
public sealed class SimulatedObleroStream : System.IO.Stream
{
    private readonly System.Func<byte[], byte[]> handler;
    private byte[] current;
    private int position;
    private readonly Queue<byte[]> replies = new();
    public SimulatedObleroStream(SimulatedOblero device)
    {
        if (device == null)
            throw new System.ArgumentNullException("device");
        Device = device;
        // The mode is checked on every frame, so switching the device to raw packet mode takes
        // effect on the next write.
        handler = frame => device.InRawPacketMode
            ? device.HandlePacket(frame)
            : device.Handle(frame);
        ReadTimeout = 1000;
    }
    public SimulatedObleroStream(SimulatedObleroV2 device)
    {
        if (device == null)
            throw new System.ArgumentNullException("device");
        DeviceV2 = device;
        handler = device.Handle;
        ReadTimeout = 1000;
    }
    public SimulatedObleroStream(SimulatedTalsara device)
    {
        if (device == null)
            throw new System.ArgumentNullException("device");
        DeviceTalsara = device;
        handler = frame => device.InRawPacketMode
            ? device.HandlePacket(frame)
            : device.Handle(frame);
        ReadTimeout = 1000;
    }
    public SimulatedOblero Device { get; private set; }
    public SimulatedObleroV2 DeviceV2 { get; private set; }
    public SimulatedTalsara DeviceTalsara { get; private set; }
    /// <summary>The last frame written to it, for a test that
    /// wants to say what was asked.</summary>
    public byte[] LastWritten { get; private set; }
    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return true; } }
    public override bool CanTimeout { get { return true; } }
    public override int ReadTimeout { get; set; }
    public override int WriteTimeout { get; set; }
    public override void Write(byte[] buffer, int offset, int count)
    {
        // The terminal reads on its own thread while another writes, so a write and a read take
        // turns on the device and its queue.
        lock (replies) WriteInTurn(buffer, offset, count);
    }
    private void WriteInTurn(byte[] buffer, int offset, int count)
    {
        // Copied so that a caller reusing its buffer cannot change LastWritten.
        var frame = new byte[count];
        System.Array.Copy(buffer, offset, frame, 0, count);
        LastWritten = frame;
        if (BeforeRequest != null)
            BeforeRequest();
        var reply = handler(frame);
        // A null reply queues nothing, so the next read waits and then times out.
        if (reply != null)
            replies.Enqueue(reply);
    }
    /// <summary>Called before each written request is handled, under the same lock, so a bench
    /// can bring the device's time up to date first.</summary>
    public System.Action BeforeRequest { get; set; }
    /// <summary>Called when a read finds nothing to send back,
    /// before the read is allowed to time out.</summary>
    public System.Action<int> Idle { get; set; }
    public override int Read(byte[] buffer, int offset, int count)
    {
        lock (replies) return ReadInTurn(buffer, offset, count);
    }
    private int ReadInTurn(byte[] buffer, int offset, int count)
    {
        // A read never spans two replies. A reply longer than count is handed out over several
        // reads.
        if ((current == null || position >= current.Length) && !NextChunk())
        {
            // Idle may make the device produce output, so the queue is checked a second time.
            if (Idle != null)
                Idle(ReadTimeout);
            if (!NextChunk())
                throw new System.TimeoutException("simulated OBLERO is silent");
        }
        int n = System.Math.Min(count, current.Length - position);
        System.Array.Copy(current, position, buffer, offset, n);
        position += n;
        return n;
    }
    private bool NextChunk()
    {
        // Queued replies come before modem output. Only a SimulatedOblero supplies modem output.
        byte[] next = replies.Count > 0 ? replies.Dequeue()
            : Device != null ? Device.TakeModemOutput() : null;
        if (next == null)
            return false;
        current = next;
        position = 0;
        return true;
    }
    public override void Flush() { }
    public override long Length { get { throw new System.NotSupportedException(); } }
    public override long Position
    {
        get { throw new System.NotSupportedException(); }
        set { throw new System.NotSupportedException(); }
    }
    public override long Seek(long offset, System.IO.SeekOrigin origin)
    { throw new System.NotSupportedException(); }
    public override void SetLength(long value)
    { throw new System.NotSupportedException(); }
}
