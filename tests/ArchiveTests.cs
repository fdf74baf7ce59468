/*
 * xUnit tests of ZipForge extraction. Each test gets a fresh temporary folder holding an encrypted
 * archive of three files, written by Firmware.Write from (name, text) pairs under a shared
 * password. The tests open it through ZipForge and check the CreateDirs, Recurse and
 * ReplaceReadOnly options, the confirm, extract and failure events, and the rejection of a file
 * that is no archive. The stored names use '/', which ZipForge reports with '\'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ComponentAce.Compression.Archiver;
using ComponentAce.Compression.ZipForge;
using Xunit;

namespace UpdateTKSoftware.Tests
{
    public class ArchiveTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
        /// removes it.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "archive-tests-" + Guid.NewGuid().ToString("N"));
        readonly string _archive;
        readonly string _out;

        public ArchiveTests()
        {
            _archive = Path.Combine(_dir, "firmware.rom");
            _out = Path.Combine(_dir, "out");
            Directory.CreateDirectory(_out);
            Firmware.Write(_archive, Firmware.Password,
                ("NANDFLASH/launcher.cfg", "launcher"),
                ("NANDFLASH/sub/deep.txt", "deep"),
                ("OTHER/other.txt", "other"));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// OpenArchive must run before IsValidArchiveFile, which reads the stream and caches the
        /// directory used by ExtractFiles.
        /// </summary>
        ZipForge Open(bool createDirs, bool recurse, string password = Firmware.Password)
        {
            ZipForge zip = new ZipForge();
            zip.Options.CreateDirs = createDirs;
            zip.Options.Recurse = recurse;
            zip.Options.ReplaceReadOnly = true;
            zip.FileName = _archive;
            zip.OpenArchive(FileMode.Open);
            zip.Password = password;
            zip.BaseDir = _out;
            Assert.True(zip.IsValidArchiveFile());
            return zip;
        }

        string Out(string relative)
        {
            return Path.Combine(_out, relative.Replace('\\', Path.DirectorySeparatorChar));
        }

        [Fact]
        public void CreateDirs_KeepsStoredPaths_ElseBareNames()
        {
            using (ZipForge zip = Open(createDirs: true, recurse: true))
                zip.ExtractFiles("NANDFLASH\\*.*");
            Assert.Equal("launcher", File.ReadAllText(Out("NANDFLASH\\launcher.cfg")));
            Assert.Equal("deep", File.ReadAllText(Out("NANDFLASH\\sub\\deep.txt")));
            // OTHER lies outside the mask's folder, so nothing of it is written.
            Assert.False(Directory.Exists(Out("OTHER")));

            // The first run's output is removed so that the absence check at the end proves the
            // second run made no folders.
            Directory.Delete(Out("NANDFLASH"), true);
            using (ZipForge zip = Open(createDirs: false, recurse: true))
                zip.ExtractFiles("NANDFLASH\\*.*");
            Assert.Equal("launcher", File.ReadAllText(Out("launcher.cfg")));
            Assert.Equal("deep", File.ReadAllText(Out("deep.txt")));
            Assert.False(Directory.Exists(Out("NANDFLASH")));
        }

        [Fact]
        public void Recurse_LetsAMaskReachSubFolders_AndMatchingIgnoresCase()
        {
            // Without Recurse, the lower-case mask still matches "NANDFLASH\" by case-insensitive
            // equality, but not "NANDFLASH\sub\".
            using (ZipForge zip = Open(createDirs: true, recurse: false))
                zip.ExtractFiles("nandflash\\*.*");
            Assert.True(File.Exists(Out("NANDFLASH\\launcher.cfg")));
            Assert.False(File.Exists(Out("NANDFLASH\\sub\\deep.txt")));

            using (ZipForge zip = Open(createDirs: true, recurse: true))
                zip.ExtractFiles("nandflash\\*.*");
            Assert.True(File.Exists(Out("NANDFLASH\\sub\\deep.txt")));
        }

        [Fact]
        public void ConfirmFalse_SkipsTheFile_AndEventsGiveStoredPathsWithBackslashes()
        {
            List<string> extracted = new List<string>();
            using (ZipForge zip = Open(createDirs: true, recurse: true))
            {
                // Only launcher.cfg is refused, so OnExtractFile, which runs after the confirm,
                // never sees it.
                zip.OnConfirmProcessFile += (object sender, string fileName, ProcessOperation operation, ref bool confirm) =>
                    confirm = fileName != "NANDFLASH\\launcher.cfg";
                zip.OnExtractFile += (object sender, ref string fileName, ref FileAttributes attr, string comment) =>
                    extracted.Add(fileName);
                zip.ExtractFiles("*.*");
            }
            // The names come in directory order and in '\' form.
            Assert.Equal(new[] { "NANDFLASH\\sub\\deep.txt", "OTHER\\other.txt" }, extracted);
            Assert.False(File.Exists(Out("NANDFLASH\\launcher.cfg")));
            Assert.True(File.Exists(Out("OTHER\\other.txt")));
        }

        [Fact]
        public void WrongPassword_IsReportedAsFailure_AndNothingIsWritten()
        {
            List<string> failed = new List<string>();
            using (ZipForge zip = Open(createDirs: true, recurse: true, password: "wrong"))
            {
                zip.OnProcessFileFailure += (object sender, string fileName, ProcessOperation operation, int nativeError, int errorCode, string errorMessage, ref FailureAction action) =>
                {
                    failed.Add(fileName);
                    action = FailureAction.Ignore;
                };
                zip.ExtractFiles("*.*");
            }
            // Each of the three entries fails its password check, and Ignore moves on to the next.
            Assert.Equal(3, failed.Count);
            // Not even a folder is made, because ReadEntry fails before WriteFile runs; in the run
            // that follows, no handler is attached, so the action stays Abort and the
            // InvalidDataException is rethrown.
            Assert.Empty(Directory.GetFileSystemEntries(_out));

            // With no handler the failure stops the extraction.
            using (ZipForge zip = Open(createDirs: true, recurse: true, password: "wrong"))
                Assert.Throws<InvalidDataException>(() => zip.ExtractFiles("*.*"));
        }

        [Fact]
        public void ReadOnlyFile_IsReplaced()
        {
            // Without CreateDirs, launcher.cfg is written under its bare name straight into _out.
            string target = Out("launcher.cfg");
            File.WriteAllText(target, "old");
            File.SetAttributes(target, FileAttributes.ReadOnly);
            using (ZipForge zip = Open(createDirs: false, recurse: false))
                zip.ExtractFiles("NANDFLASH\\launcher.cfg");
            Assert.Equal("launcher", File.ReadAllText(target));
            // This shows that WriteFile cleared ReadOnly before opening the file.
            Assert.Equal((FileAttributes)0, File.GetAttributes(target) & FileAttributes.ReadOnly);
        }

        [Fact]
        public void FileThatIsNoZip_IsNotAValidArchive()
        {
            // The text is longer than the 22-byte minimum, so IsValidArchiveFile fails in the
            // search for the end record, not in the length check.
            File.WriteAllText(_archive, "this is no archive, just text that is long enough");
            using (ZipForge zip = new ZipForge())
            {
                zip.FileName = _archive;
                zip.OpenArchive(FileMode.Open);
                Assert.False(zip.IsValidArchiveFile());
            }
        }
    }
}
