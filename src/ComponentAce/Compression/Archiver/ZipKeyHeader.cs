/*
 * Holds a fixed 12-byte buffer that can be filled from a larger array, copied out, or cleared.
 */
using System;

namespace ComponentAce.Compression.Archiver
{
    public class ZipKeyHeader
    {
        internal byte[] fArray = new byte[12];

        public byte this[int index]
        {
            get { return fArray[index]; }
            set { fArray[index] = value; }
        }

        public static int SizeOf()
        {
            return 12;
        }
        /// <summary>
        /// Copies exactly 12 bytes starting at offset, so tb must hold at least offset + 12 bytes
        /// or Array.Copy throws.
        /// </summary>
        public void LoadFromByteArray(byte[] tb, uint offset)
        {
            Array.Copy(tb, offset, fArray, 0, 12);
        }
        /// <summary>
        /// Returns a fresh copy, so changes to the result leave fArray untouched.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] tbs = new byte[12];

            Array.Copy(fArray, 0, tbs, 0, 12);

            return tbs;
        }
        /// <summary>
        /// Swaps in a new zeroed array instead of clearing the old one in place.
        /// </summary>
        public void Reset()
        {
            fArray = new byte[12];
        }
    }
}
