/*
 * Splits a byte stream into SLIP frames with a three-state machine. Its state and partial buffer
 * persist across Feed calls, so a frame split over several reads is joined. FeedMessages passes
 * each completed body through HciMessage.FromBody.
 */
using System;
using System.Collections.Generic;

namespace ZTerminal.Modules
{
    /// SLIP decoder that keeps its place between calls. Bytes outside a frame are ignored.
    public sealed class SlipDecoder
    {
        const int StateStart = 0;
        const int StateInFrame = 1;
        const int StateEsc = 2;

        readonly List<byte> buffer = new List<byte>(600);
        /// <summary>
        /// Starts out waiting for an END byte, so everything before the first END is dropped.
        /// </summary>
        int state = StateStart;

        /// Feed bytes, returning every frame body completed. Partial frames stay buffered.
        public List<byte[]> Feed(byte[] data, int offset, int count)
        {
            var frames = new List<byte[]>();
            for (int i = 0; i < count; ++i)
            {
                byte b = data[offset + i];
                switch (state)
                {
                    case StateStart:
                        if (b == WiModHci.SlipEnd)
                        {
                            buffer.Clear();
                            state = StateInFrame;
                        }
                        break;

                    case StateInFrame:
                        // END both closes a frame and opens the next, so the state stays InFrame.
                        // Back-to-back ENDs yield no empty frames.
                        if (b == WiModHci.SlipEnd)
                        {
                            if (buffer.Count > 0)
                            {
                                frames.Add(buffer.ToArray());
                                buffer.Clear();
                            }
                        }
                        else if (b == WiModHci.SlipEsc)
                        {
                            state = StateEsc;
                        }
                        else
                        {
                            buffer.Add(b);
                        }
                        break;

                    // Example: C0 01 DB DC 02 C0 yields the body 01 C0 02.
                    case StateEsc:
                        if (b == WiModHci.SlipEscEnd)
                        {
                            buffer.Add(WiModHci.SlipEnd);
                            state = StateInFrame;
                        }
                        else if (b == WiModHci.SlipEscEsc)
                        {
                            buffer.Add(WiModHci.SlipEsc);
                            state = StateInFrame;
                        }
                        else
                        {
                            // Any other byte after ESC throws away the frame so far, and the
                            // decoder waits for the next END.
                            buffer.Clear();
                            state = StateStart;
                        }
                        break;
                }
            }
            return frames;
        }

        public List<byte[]> Feed(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            return Feed(data, 0, data.Length);
        }

        /// Feed and parse, dropping frames whose CRC fails.
        public List<HciMessage> FeedMessages(byte[] data, int offset, int count)
        {
            var messages = new List<HciMessage>();
            foreach (byte[] body in Feed(data, offset, count))
            {
                // A body that fails the CRC or is shorter than four bytes comes back null and is
                // skipped.
                HciMessage message = HciMessage.FromBody(body);
                if (message != null)
                {
                    messages.Add(message);
                }
            }
            return messages;
        }

        /// <summary>
        /// Drops any partial frame and goes back to waiting for END.
        /// </summary>
        public void Reset()
        {
            buffer.Clear();
            state = StateStart;
        }
    }
}
