/*
 * Decodes a .lzma stream. Decode first reads the 13-byte header (properties, dictionary size,
 * uncompressed size). It then loops, taking adaptive bits from RangeDecoder, which pulls input in
 * chunks, and writing literals and copied matches into Window, a circular history buffer that
 * writes to the output each time it fills and once more at the end. Decoding stops once the
 * declared size is used up and the range coder's code is zero, or, when the size is unknown, at an
 * end marker. Inconsistent data raises InvalidDataException, and input that runs out raises
 * EndOfStreamException.
 */
using System;
using System.IO;

namespace GModAddonShrinker
{
    /// <summary>A decoder for plain LZMA (.lzma) data that writes its output as it goes.</summary>
    public static class Lzma
    {
        /// <summary>
        /// There are 12 coder states. Distance slots below 14 take their low bits from posSpec
        /// trees, and distances below 128 are covered by those trees. Every decoded length is
        /// offset by the minimum match length of 2.
        /// </summary>
        const int kNumStates = 12, kEndPosModelIndex = 14, kNumFullDistances = 128, kMatchMinLen = 2;

        /// <summary>
        /// Every probability starts at 1024, half of the 2048 scale Bit works on, so 0 and 1 begin
        /// equally likely.
        /// </summary>
        static ushort[] Probs(int n)
        {
            var p = new ushort[n];
            for (int i = 0; i < n; i++) p[i] = 1 << 10;
            return p;
        }

        /// <summary>
        /// Walks a tree from node 1, most significant bit first, then strips the leading 1. For
        /// example, 3 bits 1,0,1 take m through 1, 3, 6, 13, and 13 - 8 gives 5.
        /// </summary>
        static uint BitTree(RangeDecoder rc, ushort[] probs, int offset, int numBits)
        {
            uint m = 1;
            for (int i = 0; i < numBits; i++) m = (m << 1) + rc.Bit(probs, offset + (int)m);
            return m - (1u << numBits);
        }

        /// <summary>
        /// Walks the same tree nodes but puts each bit in at position i, least significant first,
        /// so bits 1,1,0 give 3.
        /// </summary>
        static uint BitTreeReverse(RangeDecoder rc, ushort[] probs, int offset, int numBits)
        {
            uint m = 1, v = 0;
            for (int i = 0; i < numBits; i++)
            {
                uint b = rc.Bit(probs, offset + (int)m);
                m = (m << 1) + b;
                v |= b << i;
            }
            return v;
        }

        /// <summary>
        /// Layout of p: choice bit at 0, second choice at 1, 8-entry low trees per posState from 2,
        /// mid trees from 130, and one 256-entry high tree from 258 (258 + 256 = 514). The result
        /// is 0-7, 8-15 or 16-271, before kMatchMinLen is added.
        /// </summary>
        static uint DecodeLen(RangeDecoder rc, ushort[] p, int posState)
        {
            if (rc.Bit(p, 0) == 0) return BitTree(rc, p, 2 + posState * 8, 3);
            if (rc.Bit(p, 1) == 0) return 8 + BitTree(rc, p, 130 + posState * 8, 3);
            return 16 + BitTree(rc, p, 258, 8);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked.
        /// </summary>
        static void ReadExactly(Stream s, byte[] b)
        {
            for (int i = 0; i < b.Length; )
            {
                int n = s.Read(b, i, b.Length - i);
                if (n <= 0) throw new EndOfStreamException("The compressed data ends early.");
                i += n;
            }
        }

        /// <summary>Decodes an .lzma stream (a 13-byte header, then the compressed data)
        /// into output.</summary>
        public static void Decode(Stream input, Stream output)
        {
            var props = new byte[13];
            ReadExactly(input, props);
            // The first byte packs (pb * 5 + lp) * 9 + lc, so it must be below 225. For example,
            // 93 gives lc 3, then 10 splits into lp 0 and pb 2.
            int d = props[0];
            if (d >= 9 * 5 * 5) throw new InvalidDataException("This isn't valid LZMA data.");
            int lc = d % 9; d /= 9;
            int lp = d % 5;
            int pb = d / 5;
            // Dictionary sizes below 4096 are raised to 4096.
            uint dictSize = Math.Max(4096u, BitConverter.ToUInt32(props, 1));
            ulong size = BitConverter.ToUInt64(props, 5);
            bool eos = size == ulong.MaxValue; // size unknown: the data ends with an end marker

            // The window never needs to be bigger than the output itself.
            uint window = dictSize;
            // For example, a declared size of 1000 with a 1 MB dictionary gives a 4096-byte
            // window.
            if (!eos && size < window) window = (uint)Math.Max(size, 4096UL);

            var rc = new RangeDecoder(input);
            var outw = new Window(window, output);
            var isMatch = Probs(kNumStates << 4);
            var isRep = Probs(kNumStates);
            var isRepG0 = Probs(kNumStates);
            var isRepG1 = Probs(kNumStates);
            var isRepG2 = Probs(kNumStates);
            var isRep0Long = Probs(kNumStates << 4);
            // 0x300 probabilities per literal context, with 2^(lc+lp) contexts, so lc 3 and lp 0
            // give 6144.
            var lit = Probs(0x300 << (lc + lp));
            // Four 64-entry slot trees, chosen by the clamped match length.
            var posSlot = Probs(4 << 6);
            var posSpec = Probs(kNumFullDistances - kEndPosModelIndex + 1);
            var posAlign = Probs(16);
            var matchLen = Probs(514);
            var repLen = Probs(514);

            rc.Init();
            // The four most recent distances, each held as distance minus one, which is why copies
            // read Get(rep0 + 1).
            uint rep0 = 0, rep1 = 0, rep2 = 0, rep3 = 0;
            // States 0-6 mean the previous item was a literal and 7-11 mean it was a match or rep.
            int state = 0;
            uint posMask = (1u << pb) - 1;
            uint lastLiteralMask = (1u << lp) - 1;

            while (true)
            {
                if (!eos && size == 0 && rc.FinishedOK) break;

                // The low pb bits of the byte count select the context.
                int posState = (int)((uint)outw.Total & posMask);
                if (rc.Bit(isMatch, (state << 4) + posState) == 0)
                {
                    // A literal past the declared size means the data is damaged.
                    if (!eos && size == 0) throw new InvalidDataException("The compressed data is damaged.");
                    byte prev = outw.Empty ? (byte)0 : outw.Get(1);
                    uint sym = 1;
                    // The low lp bits of the position are shifted above the top lc bits of the
                    // previous byte. With lc 3 and previous byte 0xE5, that part is 7.
                    int litState = ((int)((uint)outw.Total & lastLiteralMask) << lc) + (prev >> (8 - lc));
                    int probs = 0x300 * litState;
                    // Right after a match, the byte at rep0 guides the literal's bits through the
                    // 0x100 or 0x200 offset tables until a decoded bit differs from it. After that
                    // the plain table finishes the byte.
                    if (state >= 7)
                    {
                        uint matchByte = outw.Get(rep0 + 1);
                        do
                        {
                            uint matchBit = (matchByte >> 7) & 1;
                            matchByte <<= 1;
                            uint bit = rc.Bit(lit, probs + ((1 + (int)matchBit << 8) + (int)sym));
                            sym = (sym << 1) | bit;
                            if (matchBit != bit) break;
                        } while (sym < 0x100);
                    }
                    while (sym < 0x100) sym = (sym << 1) | rc.Bit(lit, probs + (int)sym);
                    outw.Put((byte)(sym - 0x100));
                    // Literal transition: states 0-3 go to 0, 4-9 drop by 3, and 10-11 drop by 6.
                    state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                    if (!eos) size--;
                }
                else
                {
                    uint len;
                    if (rc.Bit(isRep, state) != 0)
                    {
                        if (!eos && size == 0) throw new InvalidDataException("The compressed data is damaged.");
                        // A rep needs at least one earlier byte to copy.
                        if (outw.Empty) throw new InvalidDataException("The compressed data is damaged.");
                        if (rc.Bit(isRepG0, state) == 0)
                        {
                            // A short rep: exactly one byte from distance rep0, with no length
                            // decoded.
                            if (rc.Bit(isRep0Long, (state << 4) + posState) == 0)
                            {
                                state = state < 7 ? 9 : 11;
                                outw.Put(outw.Get(rep0 + 1));
                                if (!eos) size--;
                                continue;
                            }
                        }
                        else
                        {
                            uint dist;
                            // Choosing rep1, rep2 or rep3 moves it to the front and shifts the
                            // ones ahead of it back.
                            if (rc.Bit(isRepG1, state) == 0) dist = rep1;
                            else
                            {
                                if (rc.Bit(isRepG2, state) == 0) dist = rep2;
                                else { dist = rep3; rep3 = rep2; }
                                rep2 = rep1;
                            }
                            rep1 = rep0;
                            rep0 = dist;
                        }
                        len = DecodeLen(rc, repLen, posState);
                        state = state < 7 ? 8 : 11;
                    }
                    else
                    {
                        // A new distance pushes the old ones back, and rep3's value is dropped.
                        rep3 = rep2; rep2 = rep1; rep1 = rep0;
                        len = DecodeLen(rc, matchLen, posState);
                        state = state < 7 ? 7 : 10;
                        uint lenState = Math.Min(len, 3);
                        uint slot = BitTree(rc, posSlot, (int)lenState << 6, 6);
                        // For example, slot 9 gives half 3 and base (2|1) << 3 = 24. Three reverse
                        // bits from posSpec at 24 - 9 = 15 then give 24-31. Slots 14 and up read
                        // half - 4 direct bits, then 4 align bits.
                        if (slot < 4) rep0 = slot;
                        else
                        {
                            int half = (int)(slot >> 1) - 1;
                            uint dist = (2u | (slot & 1)) << half;
                            if (slot < kEndPosModelIndex)
                                dist += BitTreeReverse(rc, posSpec, (int)(dist - slot), half);
                            else
                            {
                                dist += rc.DirectBits(half - 4) << 4;
                                dist += BitTreeReverse(rc, posAlign, 0, 4);
                            }
                            rep0 = dist;
                        }
                        // A distance of all ones is the end marker. It is accepted only if the
                        // coder ends cleanly.
                        if (rep0 == 0xFFFFFFFF)
                        {
                            if (rc.FinishedOK) break;
                            throw new InvalidDataException("The compressed data is damaged.");
                        }
                        if (!eos && size == 0) throw new InvalidDataException("The compressed data is damaged.");
                        // Distances past the dictionary, or past what the window has written, are
                        // rejected.
                        if (rep0 >= dictSize || !outw.CanReach(rep0 + 1))
                            throw new InvalidDataException("The compressed data is damaged.");
                    }
                    len += kMatchMinLen;
                    if (!eos && size < len) throw new InvalidDataException("The compressed data is damaged.");
                    // Copying one byte at a time lets a length longer than the distance repeat a
                    // short pattern.
                    for (uint i = 0; i < len; i++) outw.Put(outw.Get(rep0 + 1));
                    if (!eos) size -= len;
                }
            }
            // DirectBits sets this flag when the code equals the range.
            if (rc.Corrupted) throw new InvalidDataException("The compressed data is damaged.");
            // Writes out the bytes produced since the last wraparound.
            outw.Flush();
        }

        /// <summary>Range decoder that reads its input in 64 KB chunks as it goes,
        /// instead of buffering the whole input.</summary>
        sealed class RangeDecoder
        {
            readonly Stream input;
            readonly byte[] buf = new byte[64 * 1024];
            int bufPos, bufLen;
            uint range, code;
            public bool Corrupted;

            public RangeDecoder(Stream s) { input = s; }

            byte Next()
            {
                if (bufPos == bufLen)
                {
                    bufLen = input.Read(buf, 0, buf.Length);
                    bufPos = 0;
                    if (bufLen <= 0) throw new EndOfStreamException("The compressed data ends early (an incomplete download?).");
                }
                return buf[bufPos++];
            }

            public void Init()
            {
                range = 0xFFFFFFFF;
                code = 0;
                byte first = Next();
                for (int i = 0; i < 4; i++) code = (code << 8) | Next();
                // A stream must start with a zero byte, and a code equal to the full range is
                // invalid.
                if (first != 0 || code == range) throw new InvalidDataException("This isn't valid LZMA data.");
            }

            /// <summary>
            /// Code zero at the end means the encoder's flush lined up.
            /// </summary>
            public bool FinishedOK { get { return code == 0; } }

            void Normalize()
            {
                // Keeps range at or above 2^24 by shifting in one more input byte.
                if (range < (1u << 24)) { range <<= 8; code = (code << 8) | Next(); }
            }

            /// <summary>
            /// Each bit halves the range and is equally likely. If code went negative, mask is all
            /// ones: the subtraction is undone and mask + 1 wraps to 0. Otherwise the bit is 1. The
            /// do-while needs numBits of at least 1.
            /// </summary>
            public uint DirectBits(int numBits)
            {
                uint res = 0;
                do
                {
                    range >>= 1;
                    code -= range;
                    uint mask = (uint)(0 - (int)(code >> 31));
                    code += range & mask;
                    if (code == range) Corrupted = true;
                    Normalize();
                    res = (res << 1) + mask + 1;
                } while (--numBits != 0);
                return res;
            }

            public uint Bit(ushort[] probs, int i)
            {
                uint prob = probs[i];
                // The 11-bit probability scales the range. A 0 moves prob 1/32 of the way toward
                // 2048, so 1024 becomes 1056. A 1 lowers it by prob/32.
                uint bound = (range >> 11) * prob;
                uint sym;
                if (code < bound)
                {
                    prob += (2048 - prob) >> 5;
                    range = bound;
                    sym = 0;
                }
                else
                {
                    prob -= prob >> 5;
                    code -= bound;
                    range -= bound;
                    sym = 1;
                }
                probs[i] = (ushort)prob;
                Normalize();
                return sym;
            }
        }

        /// <summary>Output history: what still needs to be copied from, nothing more.</summary>
        sealed class Window
        {
            readonly byte[] buf;
            readonly Stream output;
            int pos, flushed;
            bool full;
            /// <summary>
            /// Count of every byte decoded, which gives the position contexts.
            /// </summary>
            public long Total;

            public Window(uint size, Stream o) { buf = new byte[size]; output = o; }

            /// <summary>
            /// When the buffer fills, the bytes not yet written go out and writing wraps to index
            /// 0.
            /// </summary>
            public void Put(byte b)
            {
                Total++;
                buf[pos++] = b;
                if (pos == buf.Length)
                {
                    output.Write(buf, flushed, pos - flushed);
                    pos = flushed = 0;
                    full = true;
                }
            }

            public byte Get(uint dist)
            {
                int i = (int)dist;
                // Distance 1 is the last byte written. With pos 2, dist 5 and a 4096-byte buffer,
                // the read wraps to index 4093.
                return buf[i <= pos ? pos - i : buf.Length - i + pos];
            }

            // Only back as far as has been written or has wrapped around.
            public bool CanReach(uint dist) { return dist <= pos || full && dist <= buf.Length; }

            /// <summary>
            /// True only before the first byte is written.
            /// </summary>
            public bool Empty { get { return pos == 0 && !full; } }

            public void Flush()
            {
                if (pos > flushed) output.Write(buf, flushed, pos - flushed);
                flushed = pos;
            }
        }
    }
}
