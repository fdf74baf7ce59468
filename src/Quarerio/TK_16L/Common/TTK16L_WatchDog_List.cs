/*
 * Provides the two watchdog backends and the process-wide registry of started watchdogs. The
 * kernel-library backend sends every operation through one KernelLibIoControl code with a
 * fixed-layout struct. The WDT backend opens the WDT1: device and hands out that device handle as
 * the watchdog handle. TTK16L_WatchDog_List keeps started instances and, on Windows CE only, runs
 * one background thread. With the driver, that thread waits for the reboot event and logs which
 * watchdog fired; otherwise it polls the instances' stopwatches and logs when a reset is near or
 * overdue. Another process can ask, through a named event, for every watchdog to be stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Quarerio.Public;
using Quarerio.Common;
using Quarerio.Common.Shared;
using Quarerio.TK16L.Common;
using System.Runtime.CompilerServices;

namespace Quarerio.TK_16L.Common
{
    /// <summary>
    /// Each native call is made only on Windows CE; elsewhere the wrappers return zero or false, so
    /// every operation fails.
    /// </summary>
    internal class TTK16L_WatchDogAPI_SYSTEM : TTK16L_WatchDogAPI
    {
        const int KMOD_CORE = 1;
        const int IOCTL_KLIB_WDOGAPI = 19;

        const int WDAPI_CREATE = 0;
        const int WDAPI_OPEN = 1;
        const int WDAPI_START = 2;
        const int WDAPI_STOP = 3;
        const int WDAPI_REFRESH = 4;

        /// <summary>
        /// Input for create and open, with the name marshalled as a pointer to a UTF-16 string.
        /// </summary>
        struct _WDAPIStruct
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string watchdog;
            public uint dwPeriod;
            public uint dwWait;
            public uint dwDfltAction;
            public uint dwParam;
            public uint dwFlags;
        }

        /// <summary>
        /// Same field order as _WDAPIStruct, with an IntPtr as the first field.
        /// </summary>
        struct _WDAPIHandleStruct
        {
            public IntPtr watchdog;
            public uint dwPeriod;
            public uint dwWait;
            public uint dwDfltAction;
            public uint dwParam;
            public uint dwFlags;
        }

        [DllImport("coredll.dll", EntryPoint = "KernelLibIoControl", SetLastError = true)]
        static extern IntPtr KernelLibIoControlCE(IntPtr hLib, uint dwIoControlCode, ref _WDAPIStruct wdas, uint nInBufSize, byte[] lpOutBuf, uint nOutBufSize, ref uint lpBytesReturned);
        [DllImport("coredll.dll", EntryPoint = "KernelLibIoControl", SetLastError = true)]
        static extern IntPtr KernelLibIoControlCE(IntPtr hLib, uint dwIoControlCode, ref _WDAPIHandleStruct wdas, uint nInBufSize, byte[] lpOutBuf, uint nOutBufSize, ref uint lpBytesReturned);
        [DllImport("Coredll.dll", EntryPoint = "KernelIoControl")]
        static extern Int32 KernelIoControlCE(int dwIoControlCode, IntPtr lpInBuf, int nInBufSize, out IntPtr lpOutBuf, int nOutBufSize, ref int lpBytesReturned);
        [DllImport("coredll.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        static extern bool CloseHandleCE(IntPtr hObject);
        [DllImport("coredll.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        static extern Int32 WaitForSingleObjectCE(IntPtr hHandle, UInt32 dwMilliseconds);

        private const int WAIT_OBJECT_0 = 0;
        private const int WAIT_TIMEOUT = 258;
        private const UInt32 INFINITE = 0xFFFFFFFF;

        /// <summary>
        /// Returns the kernel's watchdog handle, or zero on failure. The action is narrowed to a
        /// byte and then widened into dwDfltAction.
        /// </summary>
        internal override IntPtr CreateWatchDogTimer(string pszWatchDogName, uint dwPeriod, uint dwWait, TTK16L_WatchDog.enum_Watch_Dog_Default_Actions dwDfltAction, uint dwParam)
        {
            _WDAPIStruct wdas;
            uint dwBytesReturned = 0;

            wdas.watchdog = pszWatchDogName;
            wdas.dwPeriod = dwPeriod;
            wdas.dwWait = dwWait;
            wdas.dwDfltAction = (byte)dwDfltAction;
            wdas.dwParam = dwParam;
            wdas.dwFlags = 0;

            // The operation selector is passed as nOutBufSize.
            return KernelLibIoControl(new IntPtr(KMOD_CORE), IOCTL_KLIB_WDOGAPI, ref wdas, (uint)Marshal.SizeOf(wdas), null, WDAPI_CREATE, ref dwBytesReturned);
        }
        /// <summary>
        /// Only the name matters here; the other fields are sent as zero.
        /// </summary>
        internal override IntPtr OpenWatchDogTimer(string pszWatchDogName)
        {
            _WDAPIStruct wdas;
            uint dwBytesReturned = 0;

            wdas.watchdog = pszWatchDogName;
            wdas.dwPeriod = 0;
            wdas.dwWait = 0;
            wdas.dwDfltAction = 0;
            wdas.dwParam = 0;
            wdas.dwFlags = 0;

            return KernelLibIoControl(new IntPtr(KMOD_CORE), IOCTL_KLIB_WDOGAPI, ref wdas, (uint)Marshal.SizeOf(wdas), null, WDAPI_OPEN, ref dwBytesReturned);
        }
        internal override bool StartWatchDogTimer(IntPtr hWatchDog)
        {
            _WDAPIHandleStruct wdas;
            uint dwBytesReturned = 0;

            wdas.watchdog = hWatchDog;
            wdas.dwPeriod = 0;
            wdas.dwWait = 0;
            wdas.dwDfltAction = 0;
            wdas.dwParam = 0;
            wdas.dwFlags = 0;

            // Start, stop and refresh send the handle in place of the name pointer, which is why
            // they use _WDAPIHandleStruct. Success is any non-zero return.
            return IntPtr.Zero != KernelLibIoControl(new IntPtr(KMOD_CORE), IOCTL_KLIB_WDOGAPI, ref wdas, (uint)Marshal.SizeOf(wdas), null, WDAPI_START, ref dwBytesReturned);
        }
        internal override bool StopWatchDogTimer(IntPtr hWatchDog)
        {
            _WDAPIHandleStruct wdas;
            uint dwBytesReturned = 0;

            wdas.watchdog = hWatchDog;
            wdas.dwPeriod = 0;
            wdas.dwWait = 0;
            wdas.dwDfltAction = 0;
            wdas.dwParam = 0;
            wdas.dwFlags = 0;

            return IntPtr.Zero != KernelLibIoControl(new IntPtr(KMOD_CORE), IOCTL_KLIB_WDOGAPI, ref wdas, (uint)Marshal.SizeOf(typeof(_WDAPIStruct)), null, WDAPI_STOP, ref dwBytesReturned);
        }
        internal override bool RefreshWatchDogTimer(IntPtr hWatchDog)
        {
            _WDAPIHandleStruct wdas;
            uint dwBytesReturned = 0;

            wdas.watchdog = hWatchDog;
            wdas.dwPeriod = 0;
            wdas.dwWait = 0;
            wdas.dwDfltAction = 0;
            wdas.dwParam = 0;
            wdas.dwFlags = 0;

            return IntPtr.Zero != KernelLibIoControl(new IntPtr(KMOD_CORE), IOCTL_KLIB_WDOGAPI, ref wdas, (uint)Marshal.SizeOf(typeof(_WDAPIStruct)), null, WDAPI_REFRESH, ref dwBytesReturned);
        }
        /// <summary>
        /// Releases the handle with CloseHandle, since the selectors include no close operation.
        /// </summary>
        internal override bool CloseWatchDogTimer(IntPtr hWatchDog)
        {
            return CloseHandle(hWatchDog);
        }
        internal override bool IsDriver
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Returns zero off Windows CE, which callers read as a failed create or open.
        /// </summary>
        static IntPtr KernelLibIoControl(IntPtr hLib, uint dwIoControlCode, ref _WDAPIStruct wdas, uint nInBufSize, byte[] lpOutBuf, uint nOutBufSize, ref uint lpBytesReturned)
        {
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
                return KernelLibIoControlCE(hLib, dwIoControlCode, ref wdas, nInBufSize, lpOutBuf, nOutBufSize, ref lpBytesReturned);
            return IntPtr.Zero;
        }
        /// <summary>
        /// Overload for handle-based calls; off Windows CE the zero result makes start, stop and
        /// refresh report false.
        /// </summary>
        static IntPtr KernelLibIoControl(IntPtr hLib, uint dwIoControlCode, ref _WDAPIHandleStruct wdas, uint nInBufSize, byte[] lpOutBuf, uint nOutBufSize, ref uint lpBytesReturned)
        {
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
                return KernelLibIoControlCE(hLib, dwIoControlCode, ref wdas, nInBufSize, lpOutBuf, nOutBufSize, ref lpBytesReturned);
            return IntPtr.Zero;
        }
        /// <summary>
        /// Off Windows CE it returns 0 with lpOutBuf set to zero.
        /// </summary>
        static Int32 KernelIoControl(int dwIoControlCode, IntPtr lpInBuf, int nInBufSize, out IntPtr lpOutBuf, int nOutBufSize, ref int lpBytesReturned)
        {
            lpOutBuf = IntPtr.Zero;
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
                return KernelIoControlCE(dwIoControlCode, lpInBuf, nInBufSize, out lpOutBuf, nOutBufSize, ref lpBytesReturned);
            return 0;
        }
        /// <summary>
        /// Returns false off Windows CE.
        /// </summary>
        static bool CloseHandle(IntPtr hObject)
        {
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
                return CloseHandleCE(hObject);
            return false;
        }
        /// <summary>
        /// Returns 0 off Windows CE.
        /// </summary>
        static Int32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds)
        {
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
                return WaitForSingleObjectCE(hHandle, dwMilliseconds);
            return 0;
        }
    }

    /// <summary>
    /// Drives the WDT1: stream device. Each create or open opens a new device handle and binds it
    /// by IOCTL to one named timer. That handle is handed out as the watchdog handle, so closing
    /// the watchdog closes the device handle.
    /// </summary>
    internal class TTK16L_WatchDogAPI_WDT_DRIVER : TTK16L_WatchDogAPI
    {
        const string DeviceName = "WDT1:";

        const UInt32 CTRL_NAME = 1;
        const UInt32 CTRL_PERIOD = 2;
        const UInt32 CTRL_START = 3;
        const UInt32 CTRL_TOGGLE = 4;
        const UInt32 CTRL_STOP = 5;
        const UInt32 CTRL_GET_EXISTING = 6;
        const UInt32 CTRL_GET_REBOOT_WDNAME = 7;
        const UInt32 CTRL_STOP_ALL_WD = 8;
        const UInt32 CTRL_GET_REBOOT_WDPERIOD = 9;

        const UInt32 ERR_INVALID_PARAM = 0x80000001;
        const UInt32 ERR_TOOLONG_NAME = 0x80000002;
        const UInt32 ERR_CREATE_INVALID_CONTEXT = 0x80000003;
        const UInt32 ERR_CREATE_NAME_ALREADY_EXIST = 0x80000004;
        const UInt32 ERR_INVALID_CONTEXT = 0x80000005;
        const UInt32 ERR_UNKNOWN_NAME = 0x80000006;

        /// <summary>
        /// Length, in characters, of the buffer used to read the reboot watchdog's name.
        /// </summary>
        const int MAX_WD_NAME = 128;

        [DllImport("coredll.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hDevice);
        [DllImport("coredll.dll", EntryPoint = "CreateFile", SetLastError = true)]
        static extern IntPtr CreateFile(string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("coredll.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr hDevice, UInt32 dwIoControlCode, byte[] lpInBuffer, Int32 nInBufferSize, ref UInt32 lpOutBuffer, Int32 nOutBufferSize, ref UInt32 lpBytesReturned, IntPtr lpOverlapped);
        [DllImport("coredll.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr hDevice, UInt32 dwIoControlCode, ref UInt32 lpInBuffer, Int32 nInBufferSize, ref UInt32 lpOutBuffer, Int32 nOutBufferSize, ref UInt32 lpBytesReturned, IntPtr lpOverlapped);
        [DllImport("coredll.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr hDevice, UInt32 dwIoControlCode, byte[] lpInBuffer, Int32 nInBufferSize, char[] lpOutBuffer, Int32 nOutBufferSize, ref UInt32 lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// A null or empty name fails at once. The name is sent as UTF-16 bytes with no terminator,
        /// so "WD" goes as 4 bytes. The period is sent after the name; if either IOCTL fails, the
        /// device handle is closed and zero is returned.
        /// </summary>
        internal override IntPtr CreateWatchDogTimer(string pszWatchDogName, uint dwPeriod, uint dwWait, TTK16L_WatchDog.enum_Watch_Dog_Default_Actions dwDfltAction, uint dwParam)
        {
            if (string.IsNullOrEmpty(pszWatchDogName))
                return IntPtr.Zero;

            IntPtr hDevice = CreateFile(DeviceName, 0, 0, IntPtr.Zero, 0, 0, IntPtr.Zero);
            // Both zero and -1 (INVALID_HANDLE_VALUE) mean the device could not be opened.
            if (hDevice == IntPtr.Zero || hDevice.ToInt32() == -1)
                return IntPtr.Zero;

            UInt32 outBuffer = 0, outBufferSize = 0;

            byte[] name = Encoding.Unicode.GetBytes(pszWatchDogName);
            if (!DeviceIoControl(hDevice, CTRL_NAME, name, Encoding.Unicode.GetByteCount(pszWatchDogName), ref outBuffer, sizeof(UInt32), ref outBufferSize, IntPtr.Zero))
            {
                CloseHandle(hDevice);
                return IntPtr.Zero;
            }

            if (!DeviceIoControl(hDevice, CTRL_PERIOD, ref dwPeriod, sizeof(UInt32), ref outBuffer, sizeof(UInt32), ref outBufferSize, IntPtr.Zero))
            {
                CloseHandle(hDevice);
                return IntPtr.Zero;
            }

            return hDevice;
        }
        internal override bool CloseWatchDogTimer(IntPtr hWatchDog)
        {
            return CloseHandle(hWatchDog);
        }
        /// <summary>
        /// Works like create, but CTRL_GET_EXISTING binds the new handle to a timer that must
        /// already exist, and no period is sent.
        /// </summary>
        internal override IntPtr OpenWatchDogTimer(string pszWatchDogName)
        {
            if (string.IsNullOrEmpty(pszWatchDogName))
                return IntPtr.Zero;

            IntPtr hDevice = CreateFile(DeviceName, 0, 0, IntPtr.Zero, 0, 0, IntPtr.Zero);
            if (hDevice == IntPtr.Zero || hDevice.ToInt32() == -1)
                return IntPtr.Zero;

            UInt32 outBuffer = 0, outBufferSize = 0;

            byte[] name = Encoding.Unicode.GetBytes(pszWatchDogName);
            if (!DeviceIoControl(hDevice, CTRL_GET_EXISTING, name, Encoding.Unicode.GetByteCount(pszWatchDogName), ref outBuffer, sizeof(UInt32), ref outBufferSize, IntPtr.Zero))
            {
                CloseHandle(hDevice);
                return IntPtr.Zero;
            }

            return hDevice;
        }
        /// <summary>
        /// CTRL_TOGGLE is the driver's refresh command; it takes no input.
        /// </summary>
        internal override bool RefreshWatchDogTimer(IntPtr hWatchDog)
        {
            UInt32 outBuffer = 0, outBufferSize = 0;

            return DeviceIoControl(hWatchDog, CTRL_TOGGLE, null, 0, ref outBuffer, sizeof(UInt32), ref outBufferSize, IntPtr.Zero);
        }
        internal override bool StartWatchDogTimer(IntPtr hWatchDog)
        {
            UInt32 outBuffer = 0, outBufferSize = 0;

            return DeviceIoControl(hWatchDog, CTRL_START, null, 0, ref outBuffer, sizeof(UInt32), ref outBufferSize, IntPtr.Zero);
        }
        internal override bool StopWatchDogTimer(IntPtr hWatchDog)
        {
            UInt32 outBuffer = 0, outBufferSize = 0;

            return DeviceIoControl(hWatchDog, CTRL_STOP, null, 0, ref outBuffer, sizeof(UInt32), ref outBufferSize, IntPtr.Zero);
        }

        /// <summary>
        /// Probes by opening and at once closing the device. Both static constructors use it to
        /// choose a backend or monitor.
        /// </summary>
        internal static bool DetectDriver()
        {
            IntPtr hDevice = CreateFile(DeviceName, 0, 0, IntPtr.Zero, 0, 0, IntPtr.Zero);
            if (hDevice == IntPtr.Zero || hDevice.ToInt32() == -1)
                return false;
            CloseHandle(hDevice);
            return true;
        }
        internal override bool IsDriver
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Returns false only when the device cannot be opened. A failed name query leaves wdName
        /// null, so callers must also check wdName. The driver reports a byte count, which is
        /// halved to get characters: 24 bytes gives a 12-character name.
        /// </summary>
        internal static bool GetRebootWdInfo(out string wdName, out uint wdPeriod)
        {
            wdName = null;
            wdPeriod = 0;

            IntPtr hDevice = CreateFile(DeviceName, 0, 0, IntPtr.Zero, 0, 0, IntPtr.Zero);
            if (hDevice == IntPtr.Zero || hDevice.ToInt32() == -1)
                return false;

            char[] wdId = new char[MAX_WD_NAME];
            UInt32 outBufferSize = 0;

            if (DeviceIoControl(hDevice, CTRL_GET_REBOOT_WDNAME, null, 0, wdId, wdId.Length * 2, ref outBufferSize, IntPtr.Zero))
            {
                if (outBufferSize > 0)
                {
                    wdName = new string(wdId, 0, (int)outBufferSize / 2);
                }
            }

            // The result is not checked, so wdPeriod stays 0 if this query fails.
            DeviceIoControl(hDevice, CTRL_GET_REBOOT_WDPERIOD, null, 0, ref wdPeriod, sizeof(UInt32), ref outBufferSize, IntPtr.Zero);

            CloseHandle(hDevice);

            return true;
        }
        /// <summary>
        /// Returns true whenever the device opens, whatever the IOCTL reports, and false on systems
        /// without WDT1:.
        /// </summary>
        internal static bool StopAllWatchDogs()
        {
            UInt32 outBufferSize = 0;

            IntPtr hDevice = CreateFile(DeviceName, 0, 0, IntPtr.Zero, 0, 0, IntPtr.Zero);
            if (hDevice == IntPtr.Zero || hDevice.ToInt32() == -1)
                return false;

            DeviceIoControl(hDevice, CTRL_STOP_ALL_WD, null, 0, null, 0, ref outBufferSize, IntPtr.Zero);

            CloseHandle(hDevice);

            return true;
        }
    }
    /// <summary>
    /// Registry of started watchdogs, guarded by locking the list itself. It also holds the Windows
    /// CE monitor thread and the cross-process stop request.
    /// </summary>
    public static class TTK16L_WatchDog_List
    {
        /// <summary>
        /// RequestToStopWatchdogs creates the event under this name, and
        /// Check_For_External_Stop_WatchDogs_Request opens and signals it.
        /// </summary>
        public const string event_stop_all_watchdogs_name = "TELESCOPE_TK16L_STOPALL_WD";

        static ThreadTK _monitorWatchdogs = null;
        static List<TTK16L_WatchDog> watchdogs_list = new List<TTK16L_WatchDog>();

        const uint STANDARD_RIGHTS_REQUIRED = 0x000F0000;
        const uint SYNCHRONIZE = 0x00100000;
        const uint event_flag_const = 0x3;

        [DllImport("coredll.dll", EntryPoint = "OpenEvent", SetLastError = true)]
        static extern IntPtr OpenEventCE(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        /// <summary>
        /// Starts nothing off Windows CE. The thread is a background thread, so it does not keep
        /// the process alive, and it runs at highest priority.
        /// </summary>
        static TTK16L_WatchDog_List()
        {
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
                return;

            ThreadStart ts;
            if (TTK16L_WatchDogAPI_WDT_DRIVER.DetectDriver())
            {
                ts = ThreadMonitorWDTDriver;
            }
            else
            {
                ts = ThreadMonitor;
            }


            _monitorWatchdogs = new ThreadTK("TTK16L_WatchDog_List", ts);
            _monitorWatchdogs.IsBackground = true;
            _monitorWatchdogs.Priority = ThreadPriority.Highest;
            _monitorWatchdogs.Start();
        }
        /// <summary>
        /// Runs once. It waits in 5-second steps until TK16L_HAL_REBOOT is signalled, then asks the
        /// driver which watchdog is rebooting the device and its period. It logs both with the
        /// cause from the registered instance of that name, if any, and the thread then ends. If
        /// the event cannot be opened, it logs a warning and exits without monitoring.
        /// </summary>
        static void ThreadMonitorWDTDriver()
        {
            IntPtr hEvent = API.OpenEvent(STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | event_flag_const, false, "TK16L_HAL_REBOOT");
            if (hEvent == IntPtr.Zero || hEvent.ToInt32() == -1)
            {
                PrvDiagnose.WriteWarning("Driver event open FAIL");
                return;
            }

            // A result of 0 (WAIT_OBJECT_0) means signalled; a timeout loops and waits again.
            while (API.WaitForSingleObject(hEvent, 5000) != 0)
            {
            }
            API.CloseHandle(hEvent);

            string wdName;
            uint wdPeriod;
            if (!TTK16L_WatchDogAPI_WDT_DRIVER.GetRebootWdInfo(out wdName, out wdPeriod) || string.IsNullOrEmpty(wdName))
            {
                PrvDiagnose.WriteWarning("Driver get reboot WD info FAIL");
                return;
            }

            string cause_suspend = string.Empty;
            string cause_suspend_msg = string.Empty;

            // Only the first instance with a matching Name is used. If none matches, both cause
            // strings stay empty in the log line.
            lock (watchdogs_list)
            {
                for (int i = 0; i < watchdogs_list.Count; i++)
                    if (watchdogs_list[i].Name == wdName)
                    {
                        // The callback runs on this thread while the list lock is held. It must
                        // not wait for another thread that calls Start or Stop, because those need
                        // the same lock.
                        if (watchdogs_list[i].CauseSuspend != null)
                            watchdogs_list[i].CauseSuspend(out cause_suspend);
                        if (watchdogs_list[i].CauseSuspendMessage != null)
                            cause_suspend_msg = watchdogs_list[i].CauseSuspendMessage;
                        break;
                    }
            }
            PrvDiagnose.WriteWarning(string.Format("Watchdog reset, Name={0}, Period={1}, CauseSuspend={2}, CauseSuspendMessage={3}", wdName, wdPeriod, cause_suspend, cause_suspend_msg));
        }
        /// <summary>
        /// Every 3 s it checks each listed watchdog whose stopwatch is running and is within 10 s
        /// of its refresh period. Example: period 60000 and elapsed 52000 give 52000 + 10000 &gt;=
        /// 60000, so resetValue is 8000 and a warning is logged. The warning repeats on every pass
        /// until a Refresh restarts the stopwatch.
        /// </summary>
        static void ThreadMonitor()
        {
            while (true)
            {
                Thread.Sleep(3000);
                lock (watchdogs_list)
                {
                    for (int i = 0; i < watchdogs_list.Count; i++)
                    {
                        int workTimeMilliSec = 10000; //10 sec
                        // Locking the stopwatch keeps Refresh, Start and Stop from changing it
                        // between the IsRunning test and the elapsed reads.
                        lock (watchdogs_list[i].Stopwatch)
                            if (watchdogs_list[i].Stopwatch.IsRunning && (watchdogs_list[i].Stopwatch.ElapsedMilliseconds + workTimeMilliSec >= watchdogs_list[i].RefreshPeriod))
                            {
                                // Example: elapsed 61500 with period 60000 gives -1500, past the
                                // 1000 ms grace, so an error is logged. Values from -1000 to -1
                                // log nothing.
                                int resetValue = (int)(watchdogs_list[i].RefreshPeriod - watchdogs_list[i].Stopwatch.ElapsedMilliseconds);

                                if (resetValue >= 0)
                                {
                                    string string_cause_suspend = string.Empty;
                                    if (watchdogs_list[i].CauseSuspend != null)
                                        watchdogs_list[i].CauseSuspend(out string_cause_suspend);
                                    PrvDiagnose.WriteWarning(string.Format("{0} ms before watchdog reset, Name={1}, Period={2}, CauseSuspend={3}, CauseSuspendMessage={4}", resetValue, watchdogs_list[i].Name, watchdogs_list[i].RefreshPeriod, string_cause_suspend, watchdogs_list[i].CauseSuspendMessage));
                                }
                                else if (resetValue < -1000)
                                {
                                    PrvDiagnose.WriteError(string.Format("Controller is not reset by watchdog, Name={0}, Period={1} ms, Reset={2}", watchdogs_list[i].Name, watchdogs_list[i].RefreshPeriod, resetValue));
                                    // Reset stops and zeroes the stopwatch, so IsRunning becomes
                                    // false and the watchdog is skipped until the next Refresh or
                                    // Start. The overrun error is therefore logged once.
                                    watchdogs_list[i].Stopwatch.Reset();
                                }
                            }

                    }
                }
            }
        }
        /// <summary>
        /// Returns false when no one has created the stop event. Otherwise it stops every watchdog,
        /// then signals the event so a waiter on the handle from RequestToStopWatchdogs is
        /// released.
        /// </summary>
        public static bool Check_For_External_Stop_WatchDogs_Request()
        {
            IntPtr hEvent = API.OpenEvent(STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | event_flag_const, false, event_stop_all_watchdogs_name);
            if (hEvent == IntPtr.Zero)
                return false;

            Stop_All_WatchDogs();

            API.SetEvent(hEvent);
            API.CloseHandle(hEvent);

            return true;
        }
        public static bool RequestToStopWatchdogs(out IntPtr hHandle)
        {
            // Manual-reset and initially non-signaled, so a wait on hHandle returns once the stop
            // is done. The caller owns hHandle and must keep it open, or the named event
            // disappears before Check_For_External_Stop_WatchDogs_Request can open it.
            hHandle = API.CreateEvent(IntPtr.Zero, true, false, event_stop_all_watchdogs_name);
            return (hHandle != IntPtr.Zero);
        }
        /// <summary>
        /// There is no duplicate check: starting an instance twice lists it twice, and each Stop
        /// removes one entry.
        /// </summary>
        internal static void Add_WatchDog(TTK16L_WatchDog watchdog)
        {
            lock (watchdogs_list)
                watchdogs_list.Add(watchdog);
        }
        internal static void Remove_WatchDog(TTK16L_WatchDog watchdog)
        {
            lock (watchdogs_list)
                watchdogs_list.Remove(watchdog);
        }
        /// <summary>
        /// Stops every listed timer by handle and then empties the list. The handles are not closed
        /// here, so the instances' Close_Existing_WatchDog still releases them. The driver-wide
        /// stop runs afterwards and returns false where WDT1: is absent.
        /// </summary>
        static void Stop_All_WatchDogs()
        {
            lock (watchdogs_list)
            {
                for (int i = 0; i < watchdogs_list.Count; i++)
                {
                    TTK16L_WatchDog.StopWatchDogTimer(watchdogs_list[i].handle_Watchdog);
                }
                watchdogs_list.Clear();
            }

            TTK16L_WatchDogAPI_WDT_DRIVER.StopAllWatchDogs();
        }

        /// <summary>
        /// Returns zero off Windows CE.
        /// </summary>
        private static IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName)
        {
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
                return OpenEventCE(dwDesiredAccess, bInheritHandle, lpName);
            return IntPtr.Zero;
        }
    }
}
