namespace ComponentAce.Compression.Archiver
{
    /// <summary>
    /// The CRC-32 of ZIP files (polynomial 0xEDB88320), also used by the traditional PKWARE
    /// encryption to update its keys.
    /// </summary>
    internal static class CRC32
    {
        private static readonly uint[] _table = MakeTable();

        private static uint[] MakeTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>
        /// One step of the raw CRC register, without the initial and final inversion.
        /// </summary>
        internal static long Update(long crc, byte b)
        {
            return _table[(crc ^ b) & 0xFF] ^ ((crc & 0xFFFFFFFF) >> 8);
        }

        internal static uint Compute(byte[] data)
        {
            long crc = 0xFFFFFFFF;
            for (int i = 0; i < data.Length; i++)
                crc = Update(crc, data[i]);
            return (uint)~crc;
        }
    }
}
