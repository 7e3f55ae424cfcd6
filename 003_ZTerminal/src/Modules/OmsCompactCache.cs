using System;

namespace ZTerminal.Modules
{
    /// <summary>
    /// The receiving end's learned frame formats for COMPACT frames (CI 0x79):
    /// a device describes each format once in a full frame, then sends short
    /// compact frames that refer back to it by signature. Up to four formats
    /// are kept per instance.
    /// </summary>
    public sealed class OmsCompactCache
    {
        public const int Entries = 4;
        public const int DescMax = 64;

        private readonly Fmt[] fmt = new Fmt[Entries];
        /// <summary>
        /// Next slot the eviction sweep in Learn looks at. It only ever advances, wrapping modulo
        /// Entries.
        /// </summary>
        private int victim;

        public OmsCompactCache()
        {
            for (int i = 0; i < Entries; i++)
            {
                fmt[i] = new Fmt();
            }
        }

        /// <summary>How many of the four slots hold a learned format.</summary>
        public int LearnedCount
        {
            get
            {
                int n = 0;
                foreach (Fmt f in fmt)
                {
                    // DescLen 0 marks a free slot. Learn never stores a zero-length description.
                    if (f.DescLen != 0)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        // EN 13757 CRC (polynomial 0x3D65), bitwise.
        internal static ushort Crc13757Step(ushort crc, byte b)
        {
            // Processes one byte MSB first. Callers start from 0 and invert the final value with
            // 0xFFFF.
            crc = (ushort)(crc ^ (b << 8));
            for (int i = 0; i < 8; i++)
            {
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x3D65) : (ushort)(crc << 1);
            }
            return crc;
        }

        // Number of header bytes (DIF/DIFE + VIF/VIFE) of the record at p[off],
        // and the value-field length from the DIF data-length code; 0 when the
        // record cannot be walked.
        private static readonly int[] KLen = { 0, 1, 2, 3, 4, 4, 6, 8, 0, 1, 2, 3, 4, 0, 6, 0 };

        /// <summary>
        /// Returns the header length only; the caller adds dataLen to reach the next record.
        /// Example: DIF 0x04 then VIF 0x13 gives 2 with dataLen KLen[4] = 4, so the record spans 6
        /// bytes.
        /// </summary>
        internal static int RecHdr(byte[] p, int off, int avail, out int dataLen)
        {
            dataLen = 0;
            int pos = 0;
            // A record needs at least one DIF and one VIF byte.
            if (avail < 2)
            {
                return 0;
            }
            byte dif = p[off + pos++];
            // DIFs with low nibble 13 or 15 end the walk.
            if ((dif & 15) == 13 || (dif & 15) == 15)
            {
                return 0;
            }
            byte b = dif;
            // Bit 7 means another extension byte follows. The DIF and its extensions may use at
            // most 12 bytes; a chain still open at that point fails.
            while ((b & 128) != 0 && pos < 12)
            {
                if (pos >= avail) return 0;
                b = p[off + pos++];
            }
            if ((b & 128) != 0)
            {
                return 0;
            }
            if (pos >= avail) return 0;
            b = p[off + pos++];
            // A VIF with low seven bits 124 ends the walk.
            if ((b & 127) == 124) return 0;
            // The VIF and its extensions are capped so that the whole header stays within 24
            // bytes.
            while ((b & 128) != 0 && pos < 24)
            {
                if (pos >= avail) return 0;
                b = p[off + pos++];
            }
            if ((b & 128) != 0)
            {
                return 0;
            }
            // KLen is indexed by the DIF's low nibble, never by an extension byte.
            dataLen = KLen[dif & 15];
            return pos;
        }

        /// <summary>
        /// Record the format of a full frame: the concatenated DIF/DIFE+VIF/VIFE
        /// headers (at most DescMax) plus the summed data length. An identical
        /// format is left alone; a signature match with a different description
        /// takes over that slot; otherwise a free slot, else a slot with spent
        /// use count, else the first slot. buf[index] must hold the CI, the
        /// header walk begins at index+1.
        /// </summary>
        internal void Learn(byte[] buf, int bufSize, int index, ushort manId)
        {
            byte[] desc = new byte[DescMax];
            int n = 0;
            int dlen = 0;
            if (index < 0 || index >= bufSize || buf[index] != OmsHeader.FrameFull)
            {
                return;
            }
            int s = index + 1;
            while (s < bufSize)
            {
                if (buf[s] == 47) /* 47 Idle filler, not a data header */
                {
                    return;
                }
                if (s + 4 <= bufSize &&
                    ((buf[s] == 255 && buf[s + 1] == 255 && buf[s + 2] == 255 && buf[s + 3] == 255)
                     || (buf[s] == 32 && buf[s + 1] == 32 && buf[s + 2] == 32 && buf[s + 3] == 32)))
                {
                    return;
                }
                int dtl;
                int hlen = RecHdr(buf, s, bufSize - s, out dtl);
                // One record that cannot be walked, a description over DescMax, or a value running
                // past bufSize, and nothing is learned from this frame.
                if (hlen <= 0 || n + hlen > DescMax || s + hlen + dtl > bufSize)
                {
                    return;
                }
                Array.Copy(buf, s, desc, n, hlen);
                n += hlen;
                dlen += dtl;
                s += hlen + dtl;
            }
            // Only a format with at least one header byte and a total value length of 1-255 bytes
            // is kept.
            if (n == 0 || dlen == 0 || dlen > 255)
            {
                return;
            }
            // The signature covers the record headers only, never the values, so frames with the
            // same layout and different readings share one signature.
            ushort sig = 0;
            for (int i = 0; i < n; i++)
            {
                sig = Crc13757Step(sig, desc[i]);
            }
            sig ^= 0xFFFF;

            Fmt slot = null;
            for (int i = 0; i < Entries; i++)
            {
                Fmt f = fmt[i];
                if (f.DescLen != 0 && f.Sig == sig && f.ManId == manId)
                {
                    if (f.DescLen == n && SameBytes(f.Desc, desc, n))
                    {
                        return; /* ordinary use - no churn */
                    }
                    slot = f; /* same manufacturer, different format */
                    break;
                }
            }
            for (int k = 0; k < Entries && slot == null; k++)
            {
                if (fmt[k].DescLen == 0)
                {
                    slot = fmt[k];
                }
            }
            if (slot == null)
            {
                // Clock sweep: each visit lowers Used by one, and the first slot found at 0 is
                // taken. Used never exceeds 2, so a slot turns up within three rounds (12 tries).
                for (int tries = 0; tries < Entries * 3 && slot == null; tries++)
                {
                    Fmt f = fmt[victim];
                    victim = (victim + 1) % Entries;
                    if (f.Used != 0)
                    {
                        f.Used--;
                    }
                    else
                    {
                        slot = f;
                    }
                }
                if (slot == null)
                {
                    slot = fmt[0];
                }
            }
            slot.Sig = sig;
            slot.ManId = manId;
            slot.DescLen = n;
            slot.DataLen = dlen;
            // Used 1 means learned. Decode raises it to 2 after a CRC match, which buys the slot
            // one more sweep round.
            slot.Used = 1;
            // Clearing first leaves no bytes of the previous, longer format behind position n.
            Array.Clear(slot.Desc, 0, DescMax);
            Array.Copy(desc, slot.Desc, n);
        }

        private static bool SameBytes(byte[] a, byte[] b, int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Expand a compact frame in place: look up the (signature,
        /// manufacturer) pair and verify the compact frame's CRC. Only then is
        /// the full frame rebuilt into the same buffer (the output is larger by
        /// descLen) with the record headers restored; any mismatch means the
        /// frame must be reported unexpanded. index is the offset of the data
        /// after the five-byte compact header (CI, signature, CRC). Writes the
        /// new length to newLen.
        /// </summary>
        internal OmsCompactOutcome Decode(byte[] buf, int bufCap, int frameLen, int index, ushort manId, out int newLen)
        {
            newLen = 0;
            if (index < 5 || frameLen > bufCap || index >= frameLen || buf[index - 5] != OmsHeader.FrameCompact)
            {
                return OmsCompactOutcome.NotACompactFrame;
            }
            // Compact header: buf[index-5] is the CI, then the signature and the CRC, each
            // little-endian.
            ushort sig = (ushort)(buf[index - 4] | (buf[index - 3] << 8));
            ushort crcNow = (ushort)(buf[index - 2] | (buf[index - 1] << 8));
            int dataRest = frameLen - index;
            Fmt f = null;
            for (int i = 0; i < Entries; i++)
            {
                if (fmt[i].DescLen != 0 && fmt[i].Sig == sig && fmt[i].ManId == manId)
                {
                    f = fmt[i];
                    break;
                }
            }
            if (f == null)
            {
                return OmsCompactOutcome.NotLearned;
            }
            // The data must match the learned total value length exactly, with no trailing bytes.
            if (f.DataLen != dataRest)
            {
                return OmsCompactOutcome.LengthDiffers;
            }

            /* CRC over the rebuilt frame: each stored record header followed
             * by the received value bytes that belong to it. */
            ushort v = 0;
            // The CRC is computed without writing anything, so on every earlier return the buffer
            // is left untouched.
            int p = 0, rp = index;
            while (p < f.DescLen)
            {
                int dtl;
                int seg = RecHdr(f.Desc, p, f.DescLen - p, out dtl);
                if (seg <= 0)
                {
                    return OmsCompactOutcome.CrcMismatch;
                }
                for (int k = 0; k < seg; k++)
                {
                    v = Crc13757Step(v, f.Desc[p + k]);
                }
                for (int k = 0; k < dtl; k++)
                {
                    v = Crc13757Step(v, buf[rp + k]);
                }
                p += seg;
                rp += dtl;
            }
            if ((ushort)(v ^ 0xFFFF) != crcNow)
            {
                return OmsCompactOutcome.CrcMismatch;
            }

            f.Used = 2; /* proven - survives eviction */
            // Example: index 15, DescLen 6 and 12 value bytes give 33. The compact header stays;
            // only the record headers are inserted.
            int newFrameLen = index + f.DescLen + dataRest;
            // The capacity check comes after the CRC check, so TooLong is returned only for a
            // frame whose data is proven.
            if (newFrameLen > bufCap)
            {
                return OmsCompactOutcome.TooLong;
            }
            /* Move the data up by descLen, then interleave headers and
             * values from index onwards. */
            Array.Copy(buf, index, buf, index + f.DescLen, dataRest);
            buf[index - 5] = OmsHeader.FrameFull;
            int wp = index;
            rp = index + f.DescLen;
            p = 0;
            while (p < f.DescLen)
            {
                int dtl;
                int seg = RecHdr(f.Desc, p, f.DescLen - p, out dtl);
                if (seg <= 0)
                {
                    return OmsCompactOutcome.CrcMismatch;
                }
                Array.Copy(f.Desc, p, buf, wp, seg);
                wp += seg;
                // A copy from above to below within the same buffer. The read position stays
                // DescLen - p bytes ahead of the write position, so no value byte is overwritten
                // before it is copied.
                Array.Copy(buf, rp, buf, wp, dtl);
                wp += dtl;
                rp += dtl;
                p += seg;
            }
            newLen = newFrameLen;
            return OmsCompactOutcome.Rebuilt;
        }

        private sealed class Fmt
        {
            public ushort Sig;
            public ushort ManId;
            public int DescLen;
            public int DataLen;
            /// <summary>
            /// 0 means the slot may be evicted, 1 learned, 2 confirmed by a CRC match.
            /// </summary>
            public byte Used;
            /// <summary>
            /// Holds up to DescMax bytes; Learn never stores more.
            /// </summary>
            public readonly byte[] Desc = new byte[64];
        }
    }
}
