using System;
using System.IO;

namespace ComponentAce.Compression.Archiver
{
    public enum OverwriteMode
    {
        Always
    }

    public enum ProcessOperation
    {
        Extract
    }

    /// <summary>
    /// What to do after a file failed. Abort, the value a failure starts with, stops the operation
    /// with the failure's exception; Ignore goes on with the next file.
    /// </summary>
    public enum FailureAction
    {
        Abort,
        Ignore
    }

    public class ArchiverOptions
    {
        /// <summary>
        /// Extract to BaseDir plus the stored path, making folders as needed; otherwise to BaseDir
        /// plus the bare file name.
        /// </summary>
        public bool CreateDirs;
        public OverwriteMode Overwrite = OverwriteMode.Always;
        /// <summary>
        /// Flush each extracted file to the disk before closing it.
        /// </summary>
        public bool FlushBuffers;
        /// <summary>
        /// Clear the read-only attribute of a file before it is overwritten.
        /// </summary>
        public bool ReplaceReadOnly;
        /// <summary>
        /// Let a mask reach the files in the sub-folders of its folder.
        /// </summary>
        public bool Recurse;
    }

    /// <summary>
    /// Settings and events shared by the archivers. File names given to the events are stored
    /// paths with '\' separators.
    /// </summary>
    public class BaseArchiver
    {
        public delegate void OnConfirmProcessFileDelegate(object sender, string fileName, ProcessOperation operation, ref bool confirm);
        public delegate void OnExtractFileDelegate(object sender, ref string fileName, ref FileAttributes fileAttr, string comment);
        public delegate void OnProcessFileFailureDelegate(object sender, string fileName, ProcessOperation operation, int nativeError, int errorCode, string errorMessage, ref FailureAction action);
        public delegate void OnDiskFullDelegate(object sender, int volumeNumber, string volumeFileName, ref bool cancel);

        /// <summary>
        /// Raised before a matching file is processed; confirm = false skips it.
        /// </summary>
        public event OnConfirmProcessFileDelegate OnConfirmProcessFile;
        /// <summary>
        /// Raised before a file is extracted; the handler may change the name it is written under.
        /// </summary>
        public event OnExtractFileDelegate OnExtractFile;
        /// <summary>
        /// Raised when a file can't be processed: a wrong password, a bad CRC or a failed write.
        /// </summary>
        public event OnProcessFileFailureDelegate OnProcessFileFailure;
        /// <summary>
        /// Raised when a write fails because the disk is full; cancel = true stops the operation.
        /// </summary>
        public event OnDiskFullDelegate OnDiskFull;

        private readonly ArchiverOptions _options = new ArchiverOptions();

        public ArchiverOptions Options
        {
            get { return _options; }
        }

        public string FileName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The folder that files are extracted to.
        /// </summary>
        public string BaseDir { get; set; }

        protected bool ConfirmProcessFile(string fileName, ProcessOperation operation)
        {
            bool confirm = true;
            if (OnConfirmProcessFile != null)
                OnConfirmProcessFile(this, fileName, operation, ref confirm);
            return confirm;
        }

        protected void ExtractFile(ref string fileName, ref FileAttributes fileAttr)
        {
            if (OnExtractFile != null)
                OnExtractFile(this, ref fileName, ref fileAttr, string.Empty);
        }

        /// <summary>
        /// Returns true when the handler chose to ignore the failure and go on. The handler gets the
        /// low word of the error's HRESULT as nativeError (the Win32 error of an I/O failure) and the
        /// whole HRESULT as errorCode.
        /// </summary>
        protected bool IgnoreFailure(string fileName, ProcessOperation operation, Exception error)
        {
            FailureAction action = FailureAction.Abort;
            if (OnProcessFileFailure != null)
                OnProcessFileFailure(this, fileName, operation, error.HResult & 0xFFFF, error.HResult, error.Message, ref action);
            return action == FailureAction.Ignore;
        }

        /// <summary>
        /// Returns true when the handler asks to stop.
        /// </summary>
        protected bool CancelOnDiskFull(string volumeFileName)
        {
            bool cancel = false;
            if (OnDiskFull != null)
                OnDiskFull(this, 0, volumeFileName, ref cancel);
            return cancel;
        }
    }
}
