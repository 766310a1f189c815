namespace Ionic.Zlib
{
    /// <summary>
    /// Class to compute the Adler-32 checksum of a set of data. The Adler checksum is similar to a CRC checksum, but faster to compute, though less reliable.  It is used for example in the zlib compression format.
    /// </summary>
    public sealed class Adler
    {
        // largest prime smaller than 65536
        private const uint BASE = 65521;
        // NMAX is the largest n such that 255n(n+1)/2 + (n+1)(BASE-1) <= 2^32-1
        private const int NMAX = 5552;

        /// <summary>
        /// Calculates the Adler32 checksum.
        /// </summary>
        /// <remarks>
        ///   This is used within ZLIB.  You probably don't need to use this directly.
        /// </remarks>
        /// <example>
        /// To compute an Adler32 checksum on a byte array:
        /// <code>
        /// var adler = Adler.Adler32(0, null, 0, 0);
        /// adler = Adler.Adler32(adler, buffer, index, length);
        /// </code>
        /// </example>
        public static uint Adler32(uint adler, byte[] buf, int index, int len)
        {
            // A null buffer returns 1, the start value of a new checksum (s1 = 1, s2 = 0). A len
            // of zero or less returns adler unchanged.
            if (buf == null)
                return 1;

            // s1 is kept in the low 16 bits and s2 in the high 16 bits.
            uint s1 = (adler & 0xffff);
            uint s2 = ((adler >> 16) & 0xffff);

            while (len > 0)
            {
                // 12000 bytes are summed as blocks of 5552, 5552 and 896, each followed by the
                // modulo.
                int k = len < NMAX ? len : NMAX;
                len -= k;
                // This loop is unrolled to handle 16 bytes per pass. The do-while below takes the
                // remaining 0 to 15 bytes.
                while (k >= 16)
                {
                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;

                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;

                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;

                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;
                    s1 += buf[index++]; s2 += s1;
                    k -= 16;
                }
                // This guard is needed because the do-while runs at least once, and with k at 0
                // the --k would go negative and read past the block.
                if (k != 0)
                {
                    do
                    {
                        s1 += buf[index++]; s2 += s1;
                    }
                    while (--k != 0);
                }
                s1 %= BASE;
                s2 %= BASE;
            }
            // For the single byte 0x61 from a start of 1, s1 = 98 and s2 = 98, giving 0x00620062.
            return ((s2 << 16) | s1);
        }
    }
}
