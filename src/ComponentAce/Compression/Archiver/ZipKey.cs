/*
 * Holds three 64-bit key values in a fixed array exposed through an indexer.
 */
namespace ComponentAce.Compression.Archiver
{
    public class ZipKey
    {
        internal long[] fArray = new long[3];

        public long this[int index]
        {
            get { return fArray[index]; }
            set { fArray[index] = value; }
        }
    }
}
