using System;
using System.IO;
using System.Net.Sockets;

namespace ZTerminal
{
    /// <summary>
    /// Reads one complete response from a stream that carries no length or terminator: gathers bytes
    /// until the line has been quiet for <c>silenceMs</c>.
    /// </summary>
    /// <remarks>
    /// A caller that can tell when a reply is whole passes <c>isComplete</c>, so reading stops without
    /// waiting out the silence; otherwise the reply ends on silence or at the frame cap.
    /// </remarks>
    public sealed class SilenceFramedReader
    {
        /// <summary>The default cap on a frame's length; longer replies need the explicit overload.</summary>
        public const int DefaultMaxFrameBytes = 1024;

        /// <summary>Default cap, no completeness predicate.</summary>
        public byte[] ReadFrame(Stream stream, int firstByteTimeoutMs, int silenceMs)
        {
            return ReadFrame(stream, firstByteTimeoutMs, silenceMs, DefaultMaxFrameBytes, null);
        }

        /// <summary>
        /// <paramref name="isComplete"/>, when present, is evaluated over the accumulated bytes after
        /// every append; when it answers true, reading stops without waiting out the silence.
        /// </summary>
        public byte[] ReadFrame(Stream stream, int firstByteTimeoutMs, int silenceMs, int maxFrameBytes,
            Func<byte[], int, bool> isComplete)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (maxFrameBytes < 1) throw new ArgumentOutOfRangeException("maxFrameBytes");
            // Holds at most maxFrameBytes. Bytes beyond the cap are dropped, not kept for the next
            // call.
            var frame = new byte[maxFrameBytes];
            int frameLength = 0;

            // The first read gets the working timeout: an idle line is a valid result (nothing was
            // printed), not an error.
            int n = ReadWithTimeout(stream, firstByteTimeoutMs, chunk);
            // -1 is the first-byte timeout, which gives an empty array rather than an exception.
            if (n < 0) return new byte[0];
            // Stream.Read returns 0 only when the peer or the port has closed the stream.
            if (n == 0) throw new IOException("Link closed while waiting for a reply");
            frameLength = Append(frame, frameLength, chunk, n);

            // Reading ends on a full frame, a completeness answer, silence or end of stream, and
            // each of these returns the bytes gathered so far.
            while (frameLength < maxFrameBytes)
            {
                if (isComplete != null && isComplete(frame, frameLength)) break;

                n = ReadWithTimeout(stream, silenceMs, chunk);
                // A silence timeout (-1) and end of stream (0) both end the frame here without an
                // error.
                if (n <= 0) break;
                frameLength = Append(frame, frameLength, chunk, n);
            }

            var result = new byte[frameLength];
            Array.Copy(frame, result, frameLength);
            return result;
        }

        private static int Append(byte[] frame, int length, byte[] chunk, int n)
        {
            // Example: with a 1024 cap, 1000 bytes held and a 100-byte chunk, 24 bytes are taken
            // and 76 dropped.
            int take = Math.Min(n, frame.Length - length);
            Array.Copy(chunk, 0, frame, length, take);
            return length + take;
        }

        /// <summary>Bytes read; -1 means the timeout expired with nothing received.</summary>
        private static int ReadWithTimeout(Stream stream, int timeoutMs, byte[] buffer)
        {
            // Stream.Read has no timeout parameter; honour one when the stream offers it.
            if (stream.CanTimeout) stream.ReadTimeout = Math.Max(1, timeoutMs);
            // The timeout stays set on the stream afterwards. It is raised to at least 1 ms so
            // zero or a negative value never reaches ReadTimeout, where -1 means infinite.
            try
            {
                return stream.Read(buffer, 0, buffer.Length);
            }
            catch (TimeoutException)
            {
                // SerialPort reports a read timeout with TimeoutException.
                return -1;
            }
            catch (IOException ex)
            {
                // NetworkStream wraps a socket timeout in an IOException with a SocketException
                // inside. Any other IOException propagates.
                var sx = ex.InnerException as SocketException;
                if (sx != null && sx.SocketErrorCode == SocketError.TimedOut) return -1;
                throw;
            }
        }

        // Scratch buffer for the read currently in flight. Its contents are copied into the accumulated
        // frame before the next read begins (see ReadFrame).
        private readonly byte[] chunk = new byte[512];
    }
}
