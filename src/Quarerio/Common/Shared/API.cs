/*
 * Declares the Windows CE toolhelp structures and P/Invoke wrappers for process and thread
 * snapshots, process permissions and named events. Each public wrapper checks the platform on
 * every call and calls its native entry only on Windows CE. Enumeration starts with a snapshot
 * handle, then Process32First or Thread32First, then the matching Next call until it returns
 * false, and ends by closing the snapshot. The First wrappers fill in dwSize before calling, so a
 * caller can pass a fresh struct.
 */
using System;
using System.Runtime.InteropServices;

namespace Quarerio.Common.Shared
{
    /// <summary>
    /// Windows CE's PROCESSENTRY32, filled by the device's toolhelp.dll.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PROCESSENTRY32
    {
        /// <summary>
        /// The First wrapper sets this before the native call, which reads it to learn the caller's
        /// struct size.
        /// </summary>
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public uint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// With CharSet.Unicode, this is marshalled inline as a fixed array of 260 UTF-16
        /// characters, matching the native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
        public uint th32MemoryBase;
        public uint th32AccessKey;
    }

    /// <summary>
    /// Windows CE's THREADENTRY32, filled by the device's toolhelp.dll.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct THREADENTRY32
    {
        /// <summary>
        /// Thread32First sets this the same way before the native call.
        /// </summary>
        public uint dwSize;
        public uint cntUsage;
        public uint th32ThreadID;
        public uint th32OwnerProcessID;
        public int tpBasePri;
        public int tpDeltaPri;
        public uint dwFlags;
        public uint th32AccessKey;
        public uint th32CurrentProcessID;
    }

    /// <summary>
    /// Calls into the device's coredll.dll and toolhelp.dll. Off Windows CE every wrapper returns a
    /// failure value instead: INVALID_HANDLE_VALUE from CreateToolhelp32Snapshot, and false,
    /// IntPtr.Zero or 0 from the rest.
    /// </summary>
    public static class API
    {
        /// <summary>
        /// This is the function code that SetEvent passes to EventModify.
        /// </summary>
        private const int EVENT_SET = 3;

        /// <summary>
        /// SetLastError lets callers read the native error through Marshal.GetLastWin32Error after
        /// a failed call.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "SetProcPermissions", SetLastError = true)]
        static extern uint SetProcPermissionsCE(uint newPermissions);
        [DllImport("toolhelp.dll", EntryPoint = "CreateToolhelp32Snapshot", SetLastError = true)]
        static extern IntPtr CreateToolhelp32SnapshotCE(uint dwFlags, uint th32ProcessID);
        [DllImport("toolhelp.dll", EntryPoint = "CloseToolhelp32Snapshot", SetLastError = true)]
        static extern bool CloseToolhelp32SnapshotCE(IntPtr hSnapshot);
        [DllImport("toolhelp.dll", EntryPoint = "Process32First", SetLastError = true)]
        static extern bool Process32FirstCE(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
        [DllImport("toolhelp.dll", EntryPoint = "Process32Next", SetLastError = true)]
        static extern bool Process32NextCE(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
        [DllImport("toolhelp.dll", EntryPoint = "Thread32First", SetLastError = true)]
        static extern bool Thread32FirstCE(IntPtr hSnapshot, ref THREADENTRY32 lpte);
        [DllImport("toolhelp.dll", EntryPoint = "Thread32Next", SetLastError = true)]
        static extern bool Thread32NextCE(IntPtr hSnapshot, ref THREADENTRY32 lpte);
        [DllImport("coredll.dll", EntryPoint = "OpenEvent", SetLastError = true)]
        static extern IntPtr OpenEventCE(uint dwDesiredAccess, bool bInheritHandle, string lpName);
        [DllImport("coredll.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        static extern int WaitForSingleObjectCE(IntPtr hHandle, uint dwMilliseconds);
        // Windows CE has no exported SetEvent: it is EventModify with EVENT_SET.
        [DllImport("coredll.dll", EntryPoint = "EventModify", SetLastError = true)]
        static extern bool EventModifyCE(IntPtr hEvent, int func);
        [DllImport("coredll.dll", EntryPoint = "CreateEvent", SetLastError = true)]
        static extern IntPtr CreateEventCE(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);
        [DllImport("coredll.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        static extern bool CloseHandleCE(IntPtr hObject);

        /// <summary>
        /// Checked on every call; a P/Invoke entry is bound on its first call, which off Windows CE
        /// never happens.
        /// </summary>
        static bool IsWinCE
        {
            get { return Environment.OSVersion.Platform == PlatformID.WinCE; }
        }

        public static uint SetProcPermissions(uint newPermissions)
        {
            if (IsWinCE)
                return SetProcPermissionsCE(newPermissions);
            return 0;
        }
        public static IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID)
        {
            if (IsWinCE)
                return CreateToolhelp32SnapshotCE(dwFlags, th32ProcessID);
            // The failure value here is -1, not IntPtr.Zero, so callers must test the snapshot
            // handle against -1.
            return new IntPtr(-1);
        }
        public static bool CloseToolhelp32Snapshot(IntPtr hSnapshot)
        {
            if (IsWinCE)
                return CloseToolhelp32SnapshotCE(hSnapshot);
            return false;
        }
        public static bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe)
        {
            // Set before the platform check, so the struct carries its marshalled size even off
            // Windows CE.
            lppe.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));
            if (IsWinCE)
                return Process32FirstCE(hSnapshot, ref lppe);
            return false;
        }
        public static bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe)
        {
            if (IsWinCE)
                return Process32NextCE(hSnapshot, ref lppe);
            return false;
        }
        public static bool Thread32First(IntPtr hSnapshot, ref THREADENTRY32 lpte)
        {
            // Set before the platform check, as in Process32First.
            lpte.dwSize = (uint)Marshal.SizeOf(typeof(THREADENTRY32));
            if (IsWinCE)
                return Thread32FirstCE(hSnapshot, ref lpte);
            return false;
        }
        public static bool Thread32Next(IntPtr hSnapshot, ref THREADENTRY32 lpte)
        {
            if (IsWinCE)
                return Thread32NextCE(hSnapshot, ref lpte);
            return false;
        }
        public static IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName)
        {
            if (IsWinCE)
                return OpenEventCE(dwDesiredAccess, bInheritHandle, lpName);
            return IntPtr.Zero;
        }
        /// <summary>
        /// Off Windows CE this returns 0, the same value as WAIT_OBJECT_0, so a caller testing for
        /// that value reads it as a completed wait.
        /// </summary>
        public static int WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds)
        {
            if (IsWinCE)
                return WaitForSingleObjectCE(hHandle, dwMilliseconds);
            return 0;
        }
        public static bool SetEvent(IntPtr hEvent)
        {
            if (IsWinCE)
                return EventModifyCE(hEvent, EVENT_SET);
            return false;
        }
        /// <summary>
        /// Unlike the snapshot, an event handle signals failure with IntPtr.Zero.
        /// </summary>
        public static IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName)
        {
            if (IsWinCE)
                return CreateEventCE(lpEventAttributes, bManualReset, bInitialState, lpName);
            return IntPtr.Zero;
        }
        public static bool CloseHandle(IntPtr hObject)
        {
            if (IsWinCE)
                return CloseHandleCE(hObject);
            return false;
        }
    }
}
