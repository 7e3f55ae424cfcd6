using System;
using System.Collections.Generic;
using System.IO;

namespace ZTerminal.Sim
{
    /// <summary>The bench's module wrapped as a byte stream, so code written for a
    /// serial port runs against it unchanged.</summary>
    public sealed class SimulatedLorvotroStream : Stream
    {
        private const byte FrameEnd = 0xC0;

        private readonly Queue<byte[]> replies = new Queue<byte[]>();
        private readonly List<byte> hciBuffer = new List<byte>();
        private readonly List<byte> textBuffer = new List<byte>();
        private bool inHciFrame;
        private byte[] current;
        private int position;

        public SimulatedLorvotroStream(SimulatedLorvotro device) : this(device, new SimulatedAtModule()) { }

        public SimulatedLorvotroStream(SimulatedLorvotro device, SimulatedAtModule bluetooth)
        {
            if (device == null) throw new ArgumentNullException("device");
            Device = device;
            Bluetooth = bluetooth ?? new SimulatedAtModule();
            // A silent Read hands ReadTimeout to Idle; without Idle it never waits on it.
            ReadTimeout = 1000;
        }
        public SimulatedLorvotro Device { get; private set; }
        public SimulatedAtModule Bluetooth { get; private set; }

        /// <summary>Queued for the next read, as a real module would emit an unsolicited
        /// notification between requests.</summary>
        public void PushNotification(byte[] frame)
        {
            // Null or empty frames are dropped, so Read never dequeues an empty reply.
            if (frame == null || frame.Length == 0) return;
            lock (replies) replies.Enqueue(frame);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanTimeout { get { return true; } }
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }

        /// <summary>A 0xC0-delimited frame goes to the WiMOD module; any other bytes are
        /// collected into lines for the Bluetooth module. Replies of both are queued for
        /// reading.</summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The terminal reads on its own thread while another writes, so a write and a read
            // take turns on the modules and the queue.
            lock (replies) WriteInTurn(buffer, offset, count);
        }

        private void WriteInTurn(byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                byte c = buffer[offset + i];
                // Pending text is flushed before the frame starts, so its reply is queued ahead of
                // the frame's reply.
                if (!inHciFrame && c == FrameEnd)
                {
                    FlushText();
                    inHciFrame = true;
                    hciBuffer.Add(c);
                    continue;
                }
                if (inHciFrame)
                {
                    hciBuffer.Add(c);
                    // Requiring more than two bytes keeps a 0xC0 right after the opening 0xC0 from
                    // closing the frame, so collection simply continues.
                    if (c == FrameEnd && hciBuffer.Count > 2)
                    {
                        byte[] frame = hciBuffer.ToArray();
                        hciBuffer.Clear();
                        inHciFrame = false;
                        // The whole frame, both delimiters included, goes to the decoder, and the
                        // replies are queued in order.
                        foreach (byte[] reply in Device.Feed(frame, 0, frame.Length)) replies.Enqueue(reply);
                    }
                    continue;
                }
                textBuffer.Add(c);
                // Text without '\n' waits until a newline or the next frame start flushes it.
                if (c == '\n') FlushText();
            }
        }

        /// <summary>Hands the collected text to the Bluetooth module.</summary>
        private void FlushText()
        {
            if (textBuffer.Count == 0) return;
            byte[] line = textBuffer.ToArray();
            textBuffer.Clear();
            foreach (byte[] reply in Bluetooth.Feed(line, 0, line.Length)) replies.Enqueue(reply);
        }

        /// <summary>Called with ReadTimeout when a read finds nothing to send back,
        /// before the read is allowed to time out.</summary>
        public Action<int> Idle { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (replies) return ReadInTurn(buffer, offset, count);
        }

        private int ReadInTurn(byte[] buffer, int offset, int count)
        {
            if (current == null || position >= current.Length)
            {
                // With nothing queued, Idle waits out the timeout as a port would; without Idle,
                // Read throws at once instead of blocking.
                if (replies.Count == 0 && Idle != null) Idle(ReadTimeout);
                if (replies.Count == 0) throw new TimeoutException("simulated LORVOTRO is silent");
                current = replies.Dequeue();
                position = 0;
            }
            // One Read never spans two replies, so a caller needing more bytes must call again.
            int taken = Math.Min(count, current.Length - position);
            Array.Copy(current, position, buffer, offset, taken);
            position += taken;
            return taken;
        }

        public override void Flush() { }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
