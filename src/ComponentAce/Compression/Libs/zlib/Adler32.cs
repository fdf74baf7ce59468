/*
 * Computes an Adler-32 checksum. s1 is a running sum of the bytes and s2 a running sum of the s1
 * values, both kept modulo 65521 and packed as s2 in the high 16 bits and s1 in the low 16.
 * Passing a previous result back in as adler continues the checksum over further data.
 */
namespace ComponentAce.Compression.Libs.zlib
{
    // compute the Adler-32 checksum of a data stream
    sealed internal class Adler32
    {
        // largest prime smaller than 65536
        private const int BASE = 65521;
        // NMAX is the largest n such that 255n(n+1)/2 + (n+1)(BASE-1) <= 2^32-1
        private const int NMAX = 5552;

        /// <summary>
        /// Example: adler = 1 with the single byte 0x61 (97) gives s1 = 1 + 97 = 98 and s2 = 0 + 98
        /// = 98, so the result is (98 &lt;&lt; 16) | 98 = 0x00620062. If len is 0 or less, the loop
        /// is skipped and the input's two halves come back unchanged.
        /// </summary>
        internal long adler32(long adler, byte[] buf, int index, int len)
        {
            if (buf == null)
            {
                // 1 is the starting value of an empty checksum (s1 = 1, s2 = 0), and it is
                // returned even if adler held something else.
                return 1L;
            }
            long s1 = adler & 0xffff;
            long s2 = (adler >> 16) & 0xffff;
            int k;
            while (len > 0)
            {
                // Bytes are taken in chunks of at most NMAX, with the modulo done once per chunk,
                // so the sums stay within the bound NMAX is defined for.
                k = len < NMAX ? len : NMAX;
                len -= k;
                // Sixteen bytes per pass. The remainder of the chunk, under 16 bytes, is handled
                // by the loop that follows.
                while (k >= 16)
                {
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    s1 += (buf[index++] & 0xff);
                    s2 += s1;
                    k -= 16;
                }
                if (k != 0)
                {
                    do
                    {
                        s1 += (buf[index++] & 0xff);
                        s2 += s1;
                    }
                    while (--k != 0);
                }
                // Reducing both sums after each chunk keeps them below BASE before the next chunk
                // starts adding to them.
                s1 %= BASE;
                s2 %= BASE;
            }
            return (s2 << 16) | s1;
        }
    }
}
