using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ZTerminal
{
    /// <summary>
    /// Raw TCP connection to a device.
    /// </summary>
    public sealed class TcpLink : ILink, IDisposable
    {
        private TcpClient client;
        private NetworkStream stream;

        public TcpLink(string host, int port)
        {
            if (string.IsNullOrEmpty(host)) throw new ArgumentNullException("host");
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");
            Host = host;
            Port = port;
            ConnectTimeoutMs = 5000;
            ReadTimeoutMs = KeepAliveIntervalMs;   // the reader's poll
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
        public int ConnectTimeoutMs { get; set; }
        public bool KeepAlive { get; set; }        // probes a connection that is idle (see KeepAliveIdleMs)
        public int ReadTimeoutMs { get; set; }

        // System keep-alive timing: idle time before the first probe, and time between unanswered probes.
        public const int KeepAliveIdleMs = 10000;
        public const int KeepAliveIntervalMs = 1000;

        public string Name { get { return Host + ":" + Port.ToString(); } }
        /// <summary>
        /// Connected reflects the last socket operation, so a dropped peer can still read as open
        /// until a read or write fails.
        /// </summary>
        public bool IsOpen { get { return client != null && client.Connected && stream != null; } }
        public Stream Stream { get { return stream; } }

        public void Open()
        {
            if (IsOpen) return;
            var c = new TcpClient();
            // Nagle is disabled so short commands go out at once instead of waiting to be
            // coalesced.
            c.NoDelay = true;
            IAsyncResult pending = c.BeginConnect(Host, Port, null, null);
            // The blocking connect takes no timeout, so the asynchronous connect is waited on with
            // one.
            if (!pending.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
            {
                // Closing aborts the pending connect. EndConnect then completes the operation, and
                // its error is ignored.
                c.Close();
                try { c.EndConnect(pending); } catch { }
                throw new TimeoutException("No answer from " + Name + " within " + ConnectTimeoutMs.ToString() + " ms");
            }
            // Rethrows any connect failure, such as a refused connection.
            c.EndConnect(pending);
            // Keep-alive is applied only here, so changing KeepAlive on an open link affects only
            // the next Open.
            if (KeepAlive) ApplyKeepAlive(c.Client);
            client = c;
            stream = c.GetStream();
            stream.ReadTimeout = ReadTimeoutMs;
            stream.WriteTimeout = ReadTimeoutMs;
        }

        /// <summary>
        /// A fresh, closed link to the same target with the same settings, for reconnecting after a break.
        /// </summary>
        public TcpLink Recreate()
        {
            // Copies the settings only; the new link is closed and shares no socket.
            return new TcpLink(Host, Port) { ConnectTimeoutMs = ConnectTimeoutMs, ReadTimeoutMs = ReadTimeoutMs, KeepAlive = KeepAlive };
        }

        /// <summary>
        /// Turn the system keep-alive on for the opened socket; the system sends the probes, no payload is ever
        /// written.
        /// </summary>
        private static void ApplyKeepAlive(Socket socket)
        {
            var opt = new byte[12];                                        // tcp_keepalive { int32 onoff; uint32 time; uint32 interval; }
            // A nonzero first field turns keep-alive on.
            BitConverter.GetBytes(1u).CopyTo(opt, 0);
            BitConverter.GetBytes((uint)KeepAliveIdleMs).CopyTo(opt, 4);     // ms of idle before the first probe
            BitConverter.GetBytes((uint)KeepAliveIntervalMs).CopyTo(opt, 8); // ms between unanswered probes
            socket.IOControl(IOControlCode.KeepAliveValues, opt, null);
        }

        /// <summary>
        /// Drop whatever has already arrived, so that the next capture starts clean - the TCP analogue of
        /// SerialPort.DiscardInBuffer.
        /// </summary>
        public void DiscardInput()
        {
            if (!IsOpen) return;
            var scratch = new byte[256];
            // Reads only what Available reports, so this never blocks. Bytes arriving after the
            // loop stay for the next read.
            while (client.Available > 0)
            {
                if (stream.Read(scratch, 0, Math.Min(scratch.Length, client.Available)) <= 0) break;
            }
        }

        public void Close()
        {
            NetworkStream s = stream;
            TcpClient c = client;
            // Fields are cleared before disposal, so IsOpen reads false at once and a second Close
            // does nothing.
            stream = null;
            client = null;
            if (s != null) s.Dispose();
            if (c != null) c.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
