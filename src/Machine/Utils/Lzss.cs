/*
 * Decodes LZSS-compressed bytes from one array into another through a 4096-byte ring window.
 * lzss_decode sets up cursors over source and destination and copies an uncompressed header of
 * offset bytes unchanged. c_Decode then reads flag bytes and emits literals or back-references
 * until the input runs out. The result is the decoded byte count, excluding the header.
 */
using System;

namespace Phoenix.Machine.Utils
{
    public sealed class Lzss
    {
        /// <summary>
        /// Array, size limit and cursor; because it is a struct it is passed by ref, so cursor
        /// moves persist.
        /// </summary>
        private struct t_DecodeBuffer
        {
            public byte[] _base;
            public uint size;
            public uint pos;
        }

        /// <summary>
        /// Sentinel outside 0..255, so it cannot be confused with a data byte.
        /// </summary>
        private const uint EOF = 0xFFFFFFFF;
        private const int N = 4096;
        private const int F = 18;
        private const int THRESHOLD = 2;
        private const int NIL = N;

        private byte[] text_buf = new byte[(N + F - 1) + 1];  // buffer size bytes
        private int[] lson = new int[(N + 1) + 1];  // (N+1) int entries
        private int[] rson = new int[((N + 1) + 256) + 1];  // (N+1+256) int entries
        private int[] dad = new int[(N + 1) + 1]; // (N+1) int entries 

        private ulong textsize = 0;
        private ulong codesize = 0;
        private ulong printcount = 0;
        private int match_position;
        private int match_length;

        private t_DecodeBuffer _dbin;
        private t_DecodeBuffer _dbout;
        private t_DecodeBuffer inbuf;
        private t_DecodeBuffer outbuf;

        private uint dbuf_getc(ref t_DecodeBuffer dbuf)
        {
            if (dbuf.pos >= dbuf.size)
                return EOF;

            return dbuf._base[dbuf.pos++];
        }

        private void dbuf_putc(byte c, ref t_DecodeBuffer dbuf)
        {
            // Bytes beyond the destination size are dropped, while decoding still runs to the end
            // of the input.
            if (dbuf.pos >= dbuf.size)
                return;

            dbuf._base[dbuf.pos++] = c;
        }

        private void c_Decode()
        {
            int k, r;
            uint i, j, c;
            uint flags;

            // The window starts filled with spaces and writing begins at N - F, so early
            // references into unwritten space yield spaces.
            for (i = 0; i < (N - F); i++)
            {
                text_buf[i] = 32;
            }

            r = N - F;
            flags = 0;

            while (true)
            {
                // flags holds eight flag bits with ones above them; bit 8 stays set after each
                // shift until all eight bits are used, which signals when to read the next flag
                // byte.
                if (((flags >>= 1) & 256) == 0)
                {
                    if ((c = dbuf_getc(ref inbuf)) == EOF)
                        break;

                    flags = (c | 0xff00);
                }

                if ((flags & 1) != 0)
                {
                    if ((c = dbuf_getc(ref inbuf)) == EOF)
                        break;

                    dbuf_putc((byte)c, ref outbuf);
                    text_buf[r++] = (byte)c;
                    r &= N - 1;
                }
                else
                {
                    // Two bytes give a 12-bit window position (the first byte plus the second's
                    // top nibble) and a length nibble plus THRESHOLD; the loop runs j + 1 times,
                    // giving 3 to 18 bytes. Example: 0x34, 0x52 copy 5 bytes from 0x534.
                    if ((i = dbuf_getc(ref inbuf)) == EOF)
                        break;
                    if ((j = dbuf_getc(ref inbuf)) == EOF)
                        break;

                    i |= ((j & 0xF0) << 4);
                    j = (j & 0x0F) + THRESHOLD;

                    for (k = 0; k <= j; k++)
                    {
                        // Positions wrap with N - 1, and a copy may read bytes it has just written
                        // into the window.
                        c = text_buf[(i + k) & (N - 1)];
                        dbuf_putc((byte)c, ref outbuf);
                        text_buf[r++] = (byte)c;
                        r &= N - 1;
                    }
                }
            }
        }

        public uint lzss_decode(byte[] src, byte[] dst, uint sizeSrc, uint sizeDst, uint offset)
        {
            if (src == null || dst == null || sizeSrc == 0 || sizeDst == 0 || offset >= sizeSrc)
            {
                return 0;
            }

            // dbuf_init
            inbuf = _dbin;
            outbuf = _dbout;

            // Returns 0 when the source size exceeds the destination size.
            inbuf.size = sizeSrc;
            if (inbuf.size > sizeDst)
                return 0;

            inbuf._base = src;
            inbuf.pos = 0;
            outbuf._base = dst;
            outbuf.size = sizeDst;
            outbuf.pos = 0;

            // store header
            if (offset > 0)
            {
                // The header bytes are copied verbatim, and both cursors skip past them.
                Array.Copy(inbuf._base, outbuf._base, offset);
                inbuf.pos += offset;
                outbuf.pos += offset;
            }

            c_Decode();
            // The header is excluded from the count returned.
            if (offset > outbuf.pos) return 0;
            return (outbuf.pos - offset);
        }
    }
}
