using System;
using System.IO;
using System.IO.Ports;

namespace ZTerminal
{
    /// <summary>
    /// A link that already has an open <see cref="Stream"/> - the other end of a named pipe as much
    /// as the standard streams a launcher handed the process.
    /// </summary>
    /// <remarks>
    /// Opening is none of its business, so <see cref="Open"/> is a no-op that assumes what it
    /// was given. There are no real control lines: <see cref="Rts"/> and <see cref="Dtr"/> are
    /// local flags, settable only while the link is open.
    /// </remarks>
    public sealed class StreamLink : ILink, IDisposable, IControlLines, ILineErrors
    {
        /// <summary>
        /// Fires for a line error reported through <see cref="ReportLineError"/>; errors
        /// reported before anyone subscribed reach the first subscriber.
        /// </summary>
        public event Action<SerialError> LineError
        {
            // A new subscriber first receives any line errors raised before anyone listened.
            add { lineErrors.Add(value); }
            remove { lineErrors.Remove(value); }
        }

        /// <summary>Delivery half of the event; see <see cref="LineErrorRelay"/>.</summary>
        private readonly LineErrorRelay lineErrors = new LineErrorRelay();

        private bool rts;
        private bool dtr;
        private Stream stream;

        /// <summary>
        /// A link around a stream that something else already opened: the other end of a named pipe,
        /// or the standard output a launcher handed the process.
        /// </summary>
        public StreamLink(string name, Stream stream)
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }
            // A null name becomes "stream". An empty name is kept as given.
            Name = name == null ? "stream" : name;
            this.stream = stream;
        }

        /// <summary>
        /// Relays a line error noticed by whoever reads the stream; see <see cref="ILineErrors"/>.
        /// </summary>
        public void ReportLineError(SerialError kind) { lineErrors.Raise(kind); }

        public string Name { get; private set; }

        /// <summary>
        /// The link is open from construction until Close. Open never reopens it.
        /// </summary>
        public bool IsOpen { get { return stream != null; } }

        /// <summary>The wrapped stream, for the owner to work with directly; cleared by <see cref="Close"/>.</summary>
        public Stream Stream { get { return stream; } }

        public void Open()
        {
            // the stream is already open
        }

        public void Close()
        {
            // The field is cleared before Dispose, so the link reads closed even if Dispose
            // throws, and a second Close does nothing.
            Stream s = stream;
            stream = null;
            if (s != null) { s.Dispose(); }
        }

        /// <summary>
        /// A stream has no buffer of ours to throw away; the other end's bytes, if any are behind
        /// this one, are the next byte the terminal reads.
        /// </summary>
        public void DiscardInput() { }

        /// <summary>Settable whenever the link is open.</summary>
        public bool CanSetRts { get { return IsOpen; } }
        public bool CanSetDtr { get { return IsOpen; } }

        /// <summary>
        /// A local flag: there is no control line behind a stream. Reads false while closed;
        /// setting it on a closed link is refused.
        /// </summary>
        public bool Rts
        {
            // The flag survives Close internally but reads false, and the link cannot be reopened
            // to expose it again.
            get { return IsOpen && rts; }
            set
            {
                if (!IsOpen) { throw new InvalidOperationException("Link is not open"); }
                rts = value;
            }
        }

        /// <summary><see cref="Rts"/>, for the other control line.</summary>
        public bool Dtr
        {
            get { return IsOpen && dtr; }
            set
            {
                if (!IsOpen) { throw new InvalidOperationException("Link is not open"); }
                dtr = value;
            }
        }

        /// <summary>
        /// Dispose and Close are the same, and both may be called repeatedly.
        /// </summary>
        public void Dispose() { Close(); }
    }
}
