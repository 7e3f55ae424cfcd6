/*
 * Runs request-reply exchanges with the Bluetooth module over the link's stream. Each command
 * clears unread input, is logged and is written; the reply is then gathered as a fixed number of
 * LF-terminated lines before a deadline. Bytes that arrive after the wanted lines are kept in a
 * carry-over buffer, so the next read in the same exchange, as in Connect, starts with them; Send
 * empties that buffer. ReadAll reads the fields in ReadOrder and can also run discovery, turning
 * timeouts and replies without the key into a stopped result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZTerminal.Lorvotro
{
    public sealed class LorvotroBtSession
    {
        public const int DefaultTimeoutMs = 2000;
        public const int DiscoverTimeoutMs = 8000;

        private readonly ILink link;
        private readonly SessionLog log;
        /// <summary>
        /// One receive buffer shared by every read: ReadChunk fills it and ReadLines consumes it.
        /// </summary>
        private readonly byte[] chunk = new byte[256];
        /// <summary>
        /// Bytes received past the last wanted line; the next ReadLines call replays them, and Send
        /// clears them.
        /// </summary>
        private readonly StringBuilder pending = new StringBuilder();

        public LorvotroBtSession(ILink link, SessionLog log)
        {
            if (link == null)
                throw new ArgumentNullException("link");
            this.link = link;
            // A null log is replaced, so the logging calls need no null checks.
            this.log = log ?? new SessionLog();
            TimeoutMs = DefaultTimeoutMs;
        }

        public int TimeoutMs { get; set; }

        public string ReadField(LorvotroBtField field)
        {
            var command = LorvotroBt.Read(field);
            Send(command);
            // Waits for two reply lines within TimeoutMs and throws TimeoutException if fewer
            // arrive.
            return ReadLines(2, TimeoutMs);
        }

        public LorvotroBtReadResult ReadAll(bool alsoDiscover)
        {
            var result = new LorvotroBtReadResult();

            foreach (var field in LorvotroBt.ReadOrder)
            {
                string response;
                try
                {
                    response = ReadField(field);
                }
                catch (TimeoutException error)
                {
                    result.Stopped = true;
                    result.StoppedAt = field;
                    result.StopReason = LorvotroBt.Label(field) + ": " + error.Message;
                    return result;
                }

                // The key is matched case-insensitively here, while ValueOf matches it
                // case-sensitively.
                if (response.IndexOf(LorvotroBt.Key(field), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    result.Stopped = true;
                    result.StoppedAt = field;
                    result.StopReason = LorvotroBt.Label(field) + ": the reply did not carry the key '" + LorvotroBt.Key(field) + "'";
                    return result;
                }

                result.Settings.Set(field, LorvotroBt.ValueOf(response, field));
            }

            if (alsoDiscover)
            {
                try
                {
                    result.Discovered.AddRange(Discover());
                }
                catch (TimeoutException error)
                {
                    result.Stopped = true;
                    // A discovery timeout is recorded at CharacteristicMax, the last entry of
                    // ReadOrder, and the settings already read are kept.
                    result.StoppedAt = LorvotroBtField.CharacteristicMax;
                    result.StopReason = "LeDiscovery: " + error.Message;
                }
            }

            return result;
        }

        public List<LorvotroBtDiscovered> Discover()
        {
            var found = new List<LorvotroBtDiscovered>();

            Send(LorvotroBt.Discover());
            // The two header lines must contain DiscoverKey and a count; one further line per
            // counted device is then read.
            var response = ReadLines(2, DiscoverTimeoutMs);

            if (response.IndexOf(LorvotroBt.DiscoverKey, StringComparison.OrdinalIgnoreCase) < 0)
            {
                log.Warning("LORVOTRO BT: LeDiscovery reply did not contain 'device found'");
                return found;
            }

            int count = LorvotroBt.DiscoveredCount(response);
            if (count < 0)
            {
                log.Warning("LORVOTRO BT: could not read the device count out of the LeDiscovery reply");
                return found;
            }
            if (count == 0)
                return found;

            // With a count of 3, three more lines are awaited and each non-blank one becomes an
            // entry; a timeout here propagates to the caller.
            var rest = ReadLines(count, DiscoverTimeoutMs);
            foreach (var line in rest.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length > 0)
                    found.Add(new LorvotroBtDiscovered(trimmed));
            }

            return found;
        }

        /// <summary>
        /// Reads one line, and only a Connected result waits for a second. The second line is
        /// appended to the first and the whole text is classified again, so a later ConnectFail or
        /// ConnectionDown overrides Connected. A timeout on the second line keeps Connected.
        /// </summary>
        public LorvotroBtConnectResult Connect(string address)
        {
            Send(LorvotroBt.Connect(address));
            var first = ReadLines(1, TimeoutMs);

            var result = LorvotroBt.ConnectResult(first);
            if (result != LorvotroBtConnectResult.Connected)
                return result;

            string second;
            try
            {
                second = first + ReadLines(1, TimeoutMs);
            }
            catch (TimeoutException)
            {
                return result;
            }

            return LorvotroBt.ConnectResult(second);
        }

        private void Send(byte[] command)
        {
            var stream = link.Stream;
            if (stream == null)
                throw new InvalidOperationException("Not connected");

            // Clearing both the link input and the carry-over keeps a reply from mixing with
            // leftovers from an earlier command.
            link.DiscardInput();
            pending.Length = 0;
            log.Add(LogDirection.Tx, Readable(Encoding.ASCII.GetString(command)));
            stream.Write(command, 0, command.Length);
            stream.Flush();
        }

        private string ReadLines(int lineCount, int timeoutMs)
        {
            var stream = link.Stream;
            if (stream == null)
                throw new InvalidOperationException("Not connected");

            var text = new StringBuilder();
            int completed = 0;

            // Replays carried bytes first. Since text starts empty, text.Length equals the number
            // of carried characters consumed, and the rest goes back into pending.
            if (pending.Length > 0)
            {
                var carried = pending.ToString();
                pending.Length = 0;
                foreach (char c in carried)
                {
                    text.Append(c);
                    if (c == '\n')
                    {
                        completed++;
                        if (completed >= lineCount)
                        {
                            pending.Append(carried.Substring(text.Length));
                            Log(text.ToString());
                            return text.ToString();
                        }
                    }
                }
            }

            // Each ReadChunk waits up to 200 ms where the stream supports timeouts; failed or
            // empty reads just loop until the deadline.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (completed < lineCount && DateTime.UtcNow < deadline)
            {
                int read = ReadChunk(stream, 200);
                if (read <= 0)
                    continue;

                for (int i = 0; i < read; i++)
                {
                    char c = (char)chunk[i];
                    // Once enough lines are complete, the remaining bytes of this chunk are kept
                    // in pending instead of text.
                    if (completed >= lineCount)
                    {
                        pending.Append(c);
                        continue;
                    }
                    text.Append(c);
                    if (c == '\n')
                        completed++;
                }
            }

            if (completed < lineCount)
                throw new TimeoutException(string.Format(CultureInfo.InvariantCulture,
                    "no reply from the LORVOTRO Bluetooth module ({0} of {1} line(s) arrived)", completed, lineCount));

            Log(text.ToString());
            return text.ToString();
        }

        private void Log(string text)
        {
            log.Add(LogDirection.Rx, Readable(text));
        }

        private static string Readable(string text)
        {
            return (text ?? "").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Sets the stream's read timeout for one read and restores the previous value in finally.
        /// Timeouts and IO errors return -1 instead of throwing.
        /// </summary>
        private int ReadChunk(Stream stream, int timeoutMs)
        {
            int saved = 0;
            bool hasTimeout = stream.CanTimeout;
            if (hasTimeout)
            {
                saved = stream.ReadTimeout;
                stream.ReadTimeout = timeoutMs;
            }

            try
            {
                return stream.Read(chunk, 0, chunk.Length);
            }
            catch (TimeoutException)
            {
                return -1;
            }
            catch (IOException)
            {
                return -1;
            }
            finally
            {
                if (hasTimeout)
                    stream.ReadTimeout = saved;
            }
        }
    }
}
