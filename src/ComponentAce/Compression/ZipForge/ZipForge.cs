/*
 * Extracts matching files from a ZIP archive on disk under BaseDir. OpenArchive opens FileName for
 * reading and must come first, because every read goes through its stream; IsValidArchiveFile then
 * parses the central directory into a cached entry list. ExtractFiles uses that cache, or parses
 * the directory itself, and filters entries by mask and by the confirm event. For each remaining
 * entry, ReadEntry follows the local header, decrypts when the entry is encrypted, inflates and
 * checks the CRC, and WriteFile stores the result. Read and CRC errors go to the failure event and
 * full-disk write errors to the disk-full event. CloseArchive, which OpenArchive and Dispose also
 * run, drops both the stream and the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using ComponentAce.Compression.Archiver;

namespace ComponentAce.Compression.ZipForge
{
    /// <summary>
    /// Extracts files from a ZIP archive whose entries are stored or deflated, and either plain or
    /// encrypted with the traditional PKWARE method under Password.
    /// </summary>
    public class ZipForge : BaseArchiver, IDisposable
    {
        /// <summary>
        /// These are compared with values read through BitConverter, which uses the host's byte
        /// order, so the reads match the little-endian ZIP fields on little-endian hosts.
        /// </summary>
        private const uint LocalHeaderSignature = 0x04034b50;
        private const uint CentralHeaderSignature = 0x02014b50;
        private const uint EndOfCentralDirSignature = 0x06054b50;
        /// <summary>
        /// This is the size of the end-of-central-directory record without its comment, and so the
        /// shortest file that can hold a directory.
        /// </summary>
        private const int EndOfCentralDirSize = 22;
        /// <summary>
        /// These are bits of the general purpose flag word: bit 0 marks encryption, bit 3 marks
        /// sizes and CRC written after the data, and bit 11 marks UTF-8 names.
        /// </summary>
        private const int FlagEncrypted = 0x1;
        private const int FlagDataDescriptor = 0x8;
        private const int FlagUtf8 = 0x800;
        private const int MethodStored = 0;
        private const int MethodDeflated = 8;

        /// <summary>
        /// Holds the fields of one central directory record, with Name already in '\' form; of Time
        /// only the high byte is used, by the password check.
        /// </summary>
        private class ZipEntry
        {
            public string Name;
            public int Flags;
            public int Method;
            public int Time;
            public uint Crc;
            public uint CompressedSize;
            public uint Size;
            public uint Offset;
        }

        /// <summary>
        /// This is null until OpenArchive runs and again after CloseArchive; the directory and
        /// entry reads all seek on it.
        /// </summary>
        private FileStream _stream;
        /// <summary>
        /// IsValidArchiveFile fills this cache; when it is null, ExtractFiles reads the directory
        /// itself without storing it.
        /// </summary>
        private List<ZipEntry> _entries;

        public void OpenArchive(FileMode mode)
        {
            // Closing first drops any earlier stream and its cached directory, so a reopened
            // archive is parsed afresh.
            CloseArchive();
            // FileShare.Read lets other readers open the file while it stays open here, but not
            // writers.
            _stream = new FileStream(FileName, mode, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// True when the open file holds a readable ZIP directory.
        /// </summary>
        public bool IsValidArchiveFile()
        {
            try
            {
                // Any exception counts as invalid: a short file, no end record, a bad record, a
                // cut-short read, or a null stream when OpenArchive was never called.
                _entries = ReadCentralDirectory();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Extracts the files that match the mask: a path in the archive with '\' separators whose
        /// file name may hold the wildcards * and ?; "*.*" matches any name. Matching ignores case.
        /// </summary>
        public void ExtractFiles(string fileMask)
        {
            List<ZipEntry> entries = _entries ?? ReadCentralDirectory();
            foreach (ZipEntry entry in entries)
            {
                // A name ending in '\' (stored as '/') is a folder entry and is never written,
                // since WriteFile makes folders only as a target needs them.
                if (entry.Name.EndsWith("\\") || !MatchesMask(entry.Name, fileMask))
                    continue;
                if (!ConfirmProcessFile(entry.Name, ProcessOperation.Extract))
                    continue;

                string fileName = entry.Name;
                FileAttributes fileAttr = FileAttributes.Normal;
                // The handler may rename the target; the new name only sets the output path, while
                // failure events still report entry.Name.
                ExtractFile(ref fileName, ref fileAttr);

                byte[] data;
                try
                {
                    // The whole entry is read and CRC-checked before the output is opened, so an
                    // entry that fails here leaves no file behind; EndOfStreamException counts as
                    // an IOException.
                    data = ReadEntry(entry);
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException)
                {
                    if (IgnoreFailure(entry.Name, ProcessOperation.Extract, e))
                        continue;
                    // Abort, the default and the result when no handler is attached, rethrows the
                    // original exception and ends the whole extraction.
                    throw;
                }

                // For example, "NANDFLASH\sub\deep.txt" becomes BaseDir/NANDFLASH/sub/deep.txt
                // with CreateDirs and BaseDir/deep.txt without it; a name with no '\' gives
                // LastIndexOf -1 and so the whole name.
                string path = Options.CreateDirs
                    ? Path.Combine(BaseDir, fileName.Replace('\\', Path.DirectorySeparatorChar))
                    : Path.Combine(BaseDir, fileName.Substring(fileName.LastIndexOf('\\') + 1));
                try
                {
                    WriteFile(path, data);
                }
                catch (IOException e) when (IsDiskFull(e))
                {
                    // Cancelling ends ExtractFiles with no exception and keeps the files already
                    // written.
                    if (CancelOnDiskFull(path))
                        return;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // Other write errors go to the failure event, for example an
                    // UnauthorizedAccessException on a read-only target when ReplaceReadOnly is
                    // off.
                    if (!IgnoreFailure(entry.Name, ProcessOperation.Extract, e))
                        throw;
                }
            }
        }

        /// <summary>
        /// Closes the archive file; a second call does nothing.
        /// </summary>
        public void CloseArchive()
        {
            if (_stream != null)
                _stream.Close();
            _stream = null;
            // Dropping the cache makes the next IsValidArchiveFile or ExtractFiles read the
            // directory of the newly opened file.
            _entries = null;
        }

        public void Dispose()
        {
            CloseArchive();
        }

        /// <summary>
        /// Splits mask and name at their last '\' into a folder prefix and a file name. For mask
        /// "NANDFLASH\*.*" and name "NANDFLASH\sub\deep.txt", the folders are "NANDFLASH\" and
        /// "NANDFLASH\sub\": with Recurse the prefix test passes, without it equality fails. A mask
        /// with no '\' has folder "", which with Recurse matches every entry and without it only
        /// entries at the root.
        /// </summary>
        private bool MatchesMask(string name, string mask)
        {
            int maskSlash = mask.LastIndexOf('\\');
            int nameSlash = name.LastIndexOf('\\');
            string maskDir = mask.Substring(0, maskSlash + 1);
            string nameDir = name.Substring(0, nameSlash + 1);
            bool dirMatches = Options.Recurse
                ? nameDir.StartsWith(maskDir, StringComparison.OrdinalIgnoreCase)
                : string.Equals(nameDir, maskDir, StringComparison.OrdinalIgnoreCase);
            if (!dirMatches)
                return false;

            string pattern = mask.Substring(maskSlash + 1);
            // Turning "*.*" into "*" lets names without a dot match too.
            if (pattern == "*.*")
                pattern = "*";
            // Regex.Escape writes * and ? as \* and \?, which are then swapped for .* and .; every
            // other character stays literal, and the anchors force the whole file name to match.
            string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(name.Substring(nameSlash + 1), regex, RegexOptions.IgnoreCase);
        }

        private List<ZipEntry> ReadCentralDirectory()
        {
            long length = _stream.Length;
            if (length < EndOfCentralDirSize)
                throw new InvalidDataException("The file is too short for a ZIP archive");

            // The end record sits at the end of the file, behind a comment of up to 65535 bytes.
            int tailSize = (int)Math.Min(length, EndOfCentralDirSize + 0xFFFF);
            // For example, a 100-byte file gives tailSize 100, and the backward search starts at
            // index 78.
            byte[] tail = ReadBytes(length - tailSize, tailSize);
            int end = tailSize - EndOfCentralDirSize;
            while (end >= 0 && BitConverter.ToUInt32(tail, end) != EndOfCentralDirSignature)
                end--;
            if (end < 0)
                throw new InvalidDataException("The file holds no ZIP directory");

            // The end record holds the total entry count at offset 10, the directory size at 12
            // and the directory's file offset at 16.
            int count = BitConverter.ToUInt16(tail, end + 10);
            uint dirSize = BitConverter.ToUInt32(tail, end + 12);
            uint dirOffset = BitConverter.ToUInt32(tail, end + 16);
            byte[] dir = ReadBytes(dirOffset, (int)dirSize);

            List<ZipEntry> entries = new List<ZipEntry>(count);
            int p = 0;
            for (int i = 0; i < count; i++)
            {
                // A count larger than the records present fails here or inside BitConverter, and
                // IsValidArchiveFile turns either exception into false.
                if (BitConverter.ToUInt32(dir, p) != CentralHeaderSignature)
                    throw new InvalidDataException("Bad ZIP directory entry");
                ZipEntry entry = new ZipEntry();
                // In the 46-byte fixed part, the flags sit at 8, the method at 10, the time at 12,
                // the CRC at 16 and the sizes at 20 and 24; the name, extra and comment lengths
                // sit at 28 to 32 and the local header offset at 42.
                entry.Flags = BitConverter.ToUInt16(dir, p + 8);
                entry.Method = BitConverter.ToUInt16(dir, p + 10);
                entry.Time = BitConverter.ToUInt16(dir, p + 12);
                entry.Crc = BitConverter.ToUInt32(dir, p + 16);
                entry.CompressedSize = BitConverter.ToUInt32(dir, p + 20);
                entry.Size = BitConverter.ToUInt32(dir, p + 24);
                int nameLength = BitConverter.ToUInt16(dir, p + 28);
                int extraLength = BitConverter.ToUInt16(dir, p + 30);
                int commentLength = BitConverter.ToUInt16(dir, p + 32);
                entry.Offset = BitConverter.ToUInt32(dir, p + 42);
                // Without the UTF-8 flag, the name bytes are read as code page 437.
                Encoding encoding = (entry.Flags & FlagUtf8) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(437);
                entry.Name = encoding.GetString(dir, p + 46, nameLength).Replace('/', '\\');
                entries.Add(entry);
                // Moves to the next record past the fixed part and the three variable fields.
                p += 46 + nameLength + extraLength + commentLength;
            }
            return entries;
        }

        /// <summary>
        /// Reads, decrypts and inflates one entry, and checks its CRC.
        /// </summary>
        private byte[] ReadEntry(ZipEntry entry)
        {
            // The local header's own name and extra lengths, at offsets 26 and 28, set where the
            // data starts; they may differ from the central record's, so they are read here.
            byte[] local = ReadBytes(entry.Offset, 30);
            if (BitConverter.ToUInt32(local, 0) != LocalHeaderSignature)
                throw new InvalidDataException("Bad ZIP local header");
            long dataOffset = entry.Offset + 30L + BitConverter.ToUInt16(local, 26) + BitConverter.ToUInt16(local, 28);
            byte[] data = ReadBytes(dataOffset, (int)entry.CompressedSize);

            // start skips the decrypted encryption header, which is not part of the stored or
            // deflated data.
            int start = 0;
            if ((entry.Flags & FlagEncrypted) != 0)
            {
                start = ZipKeyHeader.SizeOf();
                Decrypt(entry, data);
            }

            // The buffer is sized from the central record's uncompressed size, so input shorter
            // than that leaves the tail zero when the CRC is checked.
            byte[] result = new byte[entry.Size];
            if (entry.Method == MethodStored)
            {
                // Math.Min keeps the copy inside data when fewer stored bytes are present than
                // Size.
                Array.Copy(data, start, result, 0, Math.Min(result.Length, data.Length - start));
            }
            else if (entry.Method == MethodDeflated)
            {
                // DeflateStream reads raw deflate with no zlib wrapper, which is the form ZIP uses
                // for method 8.
                using (DeflateStream inflater = new DeflateStream(new MemoryStream(data, start, data.Length - start), CompressionMode.Decompress))
                {
                    int read = 0, n;
                    // Read may return fewer bytes than asked, so the loop runs until result is
                    // full or the stream ends.
                    while (read < result.Length && (n = inflater.Read(result, read, result.Length - read)) > 0)
                        read += n;
                }
            }
            else
            {
                throw new InvalidDataException("Unsupported compression method " + entry.Method);
            }

            // A wrong password that passes the one-byte header check by chance yields garbage,
            // which fails here or inside the inflater.
            if (CRC32.Compute(result) != entry.Crc)
                throw new InvalidDataException("CRC error");
            return result;
        }

        /// <summary>
        /// Decrypts the 12-byte encryption header and the data behind it in place. The header's
        /// last byte must match the CRC's high byte (or, with a data descriptor, the time's).
        /// </summary>
        private void Decrypt(ZipEntry entry, byte[] data)
        {
            // The keys start from fixed values and take in each password byte; Encoding.ASCII
            // turns any non-ASCII character into '?'.
            ZipKey key = new ZipKey();
            key[0] = 0x12345678;
            key[1] = 0x23456789;
            key[2] = 0x34567890;
            foreach (byte b in Encoding.ASCII.GetBytes(Password ?? string.Empty))
                UpdateKeys(key, b);

            ZipKeyHeader header = new ZipKeyHeader();
            header.LoadFromByteArray(data, 0);
            // Every header byte goes through DecryptByte, not only the checked one, because each
            // byte advances the keys that the data needs.
            for (int i = 0; i < ZipKeyHeader.SizeOf(); i++)
                header[i] = DecryptByte(key, header[i]);
            // For example, a Crc of 0xA1B2C3D4 gives the check byte 0xA1.
            byte check = (entry.Flags & FlagDataDescriptor) != 0 ? (byte)(entry.Time >> 8) : (byte)(entry.Crc >> 24);
            if (header[ZipKeyHeader.SizeOf() - 1] != check)
                throw new InvalidDataException("Wrong password");

            // Decryption continues in place right after the header, so ReadEntry reads the plain
            // data from offset start.
            for (int i = ZipKeyHeader.SizeOf(); i < data.Length; i++)
                data[i] = DecryptByte(key, data[i]);
        }

        private static byte DecryptByte(ZipKey key, byte c)
        {
            // The keystream byte comes from the low 16 bits of key[2] with bit 1 set: that value
            // times itself xor 1, taking bits 8 to 15 of the product.
            uint temp = (uint)(key[2] & 0xFFFF) | 2;
            byte plain = (byte)(c ^ (byte)((temp * (temp ^ 1)) >> 8));
            // The keys take in the plain byte, not the cipher byte, so bytes must be decrypted
            // strictly in order from the start of the header.
            UpdateKeys(key, plain);
            return plain;
        }

        private static void UpdateKeys(ZipKey key, byte c)
        {
            // key[0] and key[2] use the raw CRC step; key[1] is masked to 32 bits because the
            // arithmetic runs in long.
            key[0] = CRC32.Update(key[0], c);
            key[1] = ((key[1] + (key[0] & 0xFF)) * 134775813 + 1) & 0xFFFFFFFF;
            key[2] = CRC32.Update(key[2], (byte)(key[1] >> 24));
        }

        private void WriteFile(string path, byte[] data)
        {
            string dir = Path.GetDirectoryName(path);
            // Folders are made only with CreateDirs; without it, the target lies directly in
            // BaseDir, which must already exist.
            if (Options.CreateDirs && !string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Clearing ReadOnly first lets FileMode.Create open and truncate the existing file.
            if (Options.ReplaceReadOnly && File.Exists(path))
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
            using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                output.Write(data, 0, data.Length);
                if (Options.FlushBuffers)
                    output.Flush(true);
            }
        }

        private static bool IsDiskFull(IOException e)
        {
            // ERROR_HANDLE_DISK_FULL (39) or ERROR_DISK_FULL (112).
            int code = e.HResult & 0xFFFF;
            return code == 39 || code == 112;
        }

        private byte[] ReadBytes(long offset, int count)
        {
            byte[] buffer = new byte[count];
            // Each call seeks first, so reads may come at any offset and in any order.
            _stream.Position = offset;
            int read = 0, n;
            while (read < count && (n = _stream.Read(buffer, read, count - read)) > 0)
                read += n;
            // EndOfStreamException is an IOException, so inside ExtractFiles a cut-short entry
            // reaches the failure event.
            if (read < count)
                throw new EndOfStreamException("The ZIP archive is cut short");
            return buffer;
        }
    }
}
