using System;
using System.IO;
using System.IO.Ports;

namespace ZTerminal
{
    /// <summary>
    /// Serial link driven by System.IO.Ports.SerialPort.
    /// </summary>
    public sealed class SerialLink : ILink, IDisposable, IControlLines, ILineErrors
    {
        /// <summary>
        /// Null while closed. It is set only after a successful open and cleared first by Close, so
        /// IsOpen never sees a half-opened port.
        /// </summary>
        private SerialPort port;
        /// <summary>
        /// Subscribers are kept on the relay, not on the SerialPort, so they stay attached across
        /// Close and a later Open.
        /// </summary>
        private readonly LineErrorRelay lineErrors = new LineErrorRelay();

        // Handshake choices offered for flow control, in display order.
        public static readonly Handshake[] FlowControlChoices = new Handshake[]
        {
            Handshake.None, Handshake.RequestToSend, Handshake.XOnXOff, Handshake.RequestToSendXOnXOff
        };

        public event Action<SerialError> LineError
        {
            add { lineErrors.Add(value); }
            remove { lineErrors.Remove(value); }
        }

        private void OnPortError(object sender, SerialErrorReceivedEventArgs e)
        {
            // ErrorReceived fires on a runtime worker thread, so an exception from a subscriber is
            // swallowed here rather than escaping onto that thread.
            try { lineErrors.Raise(e.EventType); }
            catch (Exception) { }
        }

        public SerialLink(string portName, int baudRate, SerialFormat format)
            : this(portName, baudRate, format, Handshake.None)
        {
        }

        public SerialLink(string portName, int baudRate, SerialFormat format, Handshake flowControl)
        {
            if (string.IsNullOrEmpty(portName)) throw new ArgumentNullException("portName");
            if (baudRate <= 0) throw new ArgumentOutOfRangeException("baudRate");
            PortName = portName;
            BaudRate = baudRate;
            // A null format means 8N1, so Format is never null after construction; Open relies on
            // this.
            Format = format ?? SerialFormat.Default;
            FlowControl = flowControl;
            // Polling read with a short timeout keeps the reader loop responsive and allows
            // clean shutdown.
            ReadTimeoutMs = 1000;
            WriteTimeoutMs = 1000;
        }

        public string PortName { get; private set; }
        public int BaudRate { get; private set; }
        public SerialFormat Format { get; private set; }
        public Handshake FlowControl { get; private set; }
        public int ReadTimeoutMs { get; set; }
        public int WriteTimeoutMs { get; set; }

        public string Name
        {
            get
            {
                // Example: "COM3 9600 8N1", or "COM3 9600 8N1 RTS/CTS" with hardware flow.
                // Handshake.None adds no flow suffix.
                return PortName + " " + BaudRate.ToString() + " "
                    + (Format != null ? Format.ToString() : "")
                    + (FlowControl != Handshake.None ? " " + FlowControlText(FlowControl) : "");
            }
        }

        public bool IsOpen
        {
            get { return port != null && port.IsOpen; }
        }

        public Stream Stream
        {
            // Null while closed, so callers check before reading or writing.
            get { return IsOpen ? port.BaseStream : null; }
        }

        // --- Flow control ---------------------------------------------------------------

        /// <summary>Short label for a flow control mode.</summary>
        public static string FlowControlText(Handshake flow)
        {
            switch (flow)
            {
                case Handshake.None: return "None";
                case Handshake.RequestToSend: return "RTS/CTS";
                case Handshake.XOnXOff: return "XON/XOFF";
                // Handshake.RequestToSendXOnXOff is the only value left after the three cases
                // above.
                default: return "RTS/CTS + XON/XOFF";
            }
        }

        /// <summary>Whether .NET drives RTS itself under the flow mode (and toggling it is illegal).</summary>
        public static bool FlowUsesRts(Handshake flow)
        {
            return flow == Handshake.RequestToSend || flow == Handshake.RequestToSendXOnXOff;
        }

        /// <summary>
        /// Put a port into the session's line state: framing, timeouts, handshake as requested, DTR low,
        /// RTS low unless the handshake drives it, and no replacement of bytes with parity errors.
        /// Shared by Open and by the serial dialog's live test.
        /// </summary>
        public static void Apply(SerialPort p, int baudRate, SerialFormat format, Handshake flowControl,
            int readTimeoutMs, int writeTimeoutMs)
        {
            if (p == null) throw new ArgumentNullException("p");
            if (format == null) format = SerialFormat.Default;

            p.BaudRate = baudRate;
            p.DataBits = format.DataBits;
            p.Parity = format.Parity;
            p.StopBits = format.StopBits;
            // The handshake is set before RTS is touched. SerialPort refuses RtsEnable while the
            // handshake drives RTS, and the check below avoids that.
            p.Handshake = flowControl;
            p.ReadTimeout = readTimeoutMs;
            p.WriteTimeout = writeTimeoutMs;
            p.DtrEnable = false;
            if (!FlowUsesRts(flowControl))
            {
                p.RtsEnable = false;              // RTS may only be set when the handshake does not drive it
            }
            p.ParityReplace = 0;                  // bytes are passed on unchanged
        }

        /// <summary>
        /// What an open failure should say: names the framing only when it is not a common one, since for common
        /// framings a driver refusal means the port itself.
        /// </summary>
        public static string OpenFailureText(string portName, SerialFormat format, Exception ex)
        {
            string reason = ex != null ? ex.Message : "unknown error";
            if (format != null && !format.IsCommon)
            {
                return portName + ": could not open with " + format.ToString()
                    + " - the driver may not support this framing (" + reason + ")";
            }
            return portName + ": " + reason;
        }

        public void Open()
        {
            if (IsOpen) return;
            var p = new SerialPort(PortName);
            // All settings go on before Open, so the port opens already in the session's line
            // state.
            Apply(p, BaudRate, Format, FlowControl, ReadTimeoutMs, WriteTimeoutMs);

            // Drop line errors recorded before this open, then listen for new ones.
            lineErrors.ClearEarly();
            p.ErrorReceived += OnPortError;

            try
            {
                p.Open();
            }
            catch (IOException ex)
            {
                // The runtime cannot tell "unsupported framing" from a port failure. For an unusual framing,
                // name it, while keeping the IOException type and the cause.
                p.ErrorReceived -= OnPortError;
                // On failure the handler is removed and the port disposed, so the port field stays
                // null and nothing listens on a dead port.
                p.Dispose();
                if (Format.IsCommon)
                {
                    // For common framings the original exception and its stack are rethrown
                    // unchanged.
                    throw;
                }
                throw new IOException(OpenFailureText(PortName, Format, ex), ex);
            }

            // Bytes buffered before this session are dropped, so the first capture starts clean.
            p.DiscardInBuffer();
            p.DiscardOutBuffer();
            // Assigned last, so IsOpen stays false until the port is fully prepared.
            port = p;
        }

        /// <summary>
        /// Change baud rate and/or line framing on the open port, or just remember the settings for the next
        /// open when the port is closed. The timeouts and the flow handshake are untouched.
        /// </summary>
        public void Reconfigure(int baudRate, SerialFormat format)
        {
            BaudRate = baudRate;
            Format = format ?? SerialFormat.Default;
            // While closed, the new values take effect on the next Open through Apply.
            if (!IsOpen) return;

            port.BaudRate = BaudRate;
            port.DataBits = Format.DataBits;
            port.Parity = Format.Parity;
            port.StopBits = Format.StopBits;
            // Bytes received under the previous framing are dropped.
            port.DiscardInBuffer();
        }

        /// <summary>Drop whatever has already arrived, so the next capture starts clean.</summary>
        public void DiscardInput()
        {
            if (IsOpen) port.DiscardInBuffer();
        }

        /// <summary>
        /// The lines that can currently be driven.
        /// </summary>
        /// <remarks>
        /// RTS cannot be set while the handshake drives it, so no RTS switch is offered then. DTR has no such rule.
        /// </remarks>
        public bool CanSetRts
        {
            get { return IsOpen && !FlowUsesRts(FlowControl); }
        }

        public bool CanSetDtr
        {
            get { return IsOpen; }
        }

        public bool Rts
        {
            // Reads false whenever the handshake drives RTS, whatever the real line level.
            get { return CanSetRts && port.RtsEnable; }
            set
            {
                if (!CanSetRts)
                    throw new InvalidOperationException(IsOpen
                        ? "RTS is driven by the flow control (" + FlowControlText(FlowControl) + ")"
                        : "Port is not open");
                port.RtsEnable = value;
            }
        }

        public bool Dtr
        {
            get { return IsOpen && port.DtrEnable; }
            set
            {
                if (!IsOpen) throw new InvalidOperationException("Port is not open");
                port.DtrEnable = value;
            }
        }

        public void Close()
        {
            SerialPort p = port;
            // Cleared before closing, so IsOpen reads false at once and a second Close returns
            // early.
            port = null;
            if (p == null) return;            // already closed
            p.ErrorReceived -= OnPortError;
            try
            {
                if (p.IsOpen) p.Close();
            }
            finally
            {
                // Dispose runs even when Close throws.
                p.Dispose();
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
