/*
 * Wraps one named watchdog timer per instance and passes create, open, start, refresh, stop and
 * close to a backend that the static constructor picks once for the process. Start adds the
 * instance to TTK16L_WatchDog_List and Stop removes it. On the kernel-library backend each
 * instance also keeps a stopwatch that every Refresh restarts. The list's monitor thread reads
 * that stopwatch, under a lock on the same object, to warn before an expected reset. The call
 * order is: construct, Start, Refresh within each period, then Stop and Dispose.
 */
using System;
using System.Threading;
using Quarerio.Public;
using Quarerio.Public.TK_16L;

namespace Quarerio.TK_16L.Common
{
    public class TTK16L_WatchDog : IDisposable, ITK16_L_WatchDog
    {
        /// <summary>
        /// The numeric values go through to the backend unchanged, except that the kernel-library
        /// backend narrows them to a byte.
        /// </summary>
        public enum enum_Watch_Dog_Default_Actions
        {
            WDOG_NO_DFLT_ACTION = 0,
            WDOG_KILL_PROCESS = 1,
            WDOG_RESET_DEVICE = 2
        }

        public const string WatchdogNameDefault = "TELESCOPE_TK16L_WATCHDOG";
        /// <summary>
        /// 60000 ms, used as the period by the single-argument constructor.
        /// </summary>
        public const uint RefreshPeriodDefault = 60 * 1000;
        /// <summary>
        /// Minimum spacing, in milliseconds, between two Start calls on the kernel-library backend;
        /// see SleepWatchdog.
        /// </summary>
        private const int _sleepPeriod = 1000;

        /// <summary>
        /// Shared by every instance; all private static wrappers below forward to it.
        /// </summary>
        private static readonly TTK16L_WatchDogAPI _wdApi;

        /// <summary>
        /// Uses the WDT1: driver only on Windows CE and only when a probe open of the device
        /// succeeds; otherwise it uses the kernel-library backend, whose calls all fail off Windows
        /// CE. _sleep starts here, so the first Start is measured against time since this
        /// constructor ran.
        /// </summary>
        static TTK16L_WatchDog()
        {
            _sleep = Stopwatch.StartNew();
            if (System.Environment.OSVersion.Platform == PlatformID.WinCE && TTK16L_WatchDogAPI_WDT_DRIVER.DetectDriver())
            {
                _wdApi = new TTK16L_WatchDogAPI_WDT_DRIVER();
            }
            else
            {
                _wdApi = new TTK16L_WatchDogAPI_SYSTEM();
            }
        }


        /// <summary>
        /// Zero means creation or open failed, or the watchdog has been closed; IsActive reports
        /// exactly this.
        /// </summary>
        internal IntPtr handle_Watchdog = IntPtr.Zero;
        private string _watchdogName = String.Empty;
        private Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Static, so the spacing kept by SleepWatchdog applies across all instances, not per
        /// watchdog.
        /// </summary>
        private static Stopwatch _sleep;
        /// <summary>
        /// Supplies a cause string for reset log lines. It is read and written under the _stopwatch
        /// lock.
        /// </summary>
        private WatchdogCauseSuspendHandler _causeSuspend = null;
        private string _causeSuspendMessage = String.Empty;
        private uint _watchdogRefreshPeriod;
        /// <summary>
        /// Creates the timer at once but does not start it. A failed creation leaves
        /// handle_Watchdog zero, and later Start, Refresh and Stop pass that zero handle to the
        /// backend.
        /// </summary>
        public TTK16L_WatchDog(
                    string WatchDog_Name,
                    uint Refresh_Period,
                    uint Default_Action_TimeOut,
                    enum_Watch_Dog_Default_Actions Default_Action,
                    uint Reboot_Argument)
        {
            _watchdogName = WatchDog_Name;
            _watchdogRefreshPeriod = Refresh_Period;
            handle_Watchdog = CreateWatchDogTimer(WatchDog_Name, Refresh_Period, Default_Action_TimeOut, Default_Action, Reboot_Argument);
        }

        /// <summary>
        /// Defaults: a 60000 ms period, wait 0, device reset as the action, parameter 0.
        /// </summary>
        public TTK16L_WatchDog(string watchdogName)
            : this(watchdogName, RefreshPeriodDefault, 0, enum_Watch_Dog_Default_Actions.WDOG_RESET_DEVICE, 0)
        {
        }
        public TTK16L_WatchDog(string watchdogName, uint refreshPeriod)
            : this(watchdogName, refreshPeriod, 0, enum_Watch_Dog_Default_Actions.WDOG_RESET_DEVICE, 0)
        {
        }

        /// <summary>
        /// Used only by Open_Existing_Watch_Dog, so such instances have an empty Name and a
        /// RefreshPeriod of 0.
        /// </summary>
        private TTK16L_WatchDog()
        {
        }

        public bool IsActive
        {
            get
            {
                return handle_Watchdog != IntPtr.Zero;
            }
        }
        public string Name
        {
            get
            {
                return _watchdogName;
            }
        }
        public uint RefreshPeriod
        {
            get
            {
                return _watchdogRefreshPeriod;
            }
        }

        /// <summary>
        /// On the kernel-library backend it first waits out SleepWatchdog, then starts the
        /// stopwatch that the monitor thread measures. The instance is listed before the timer
        /// starts, so it stays listed even when the start fails.
        /// </summary>
        public bool Start()
        {
            if (!_wdApi.IsDriver)
            {
                SleepWatchdog();
                lock (_stopwatch)
                {
                    _stopwatch.Start();
                }
            }

            TTK16L_WatchDog_List.Add_WatchDog(this);
            return StartWatchDogTimer(handle_Watchdog);
        }

        public bool Refresh()
        {
            // Restarting from zero makes the monitor thread measure time since the last refresh
            // rather than since Start.
            if (!_wdApi.IsDriver)
            {
                lock (_stopwatch)
                {
                    _stopwatch.Reset();
                    _stopwatch.Start();
                }
            }
            return RefreshWatchDogTimer(handle_Watchdog);
        }
        /// <summary>
        /// Removes the instance from the list but keeps its handle open; Close_Existing_WatchDog or
        /// Dispose releases the handle.
        /// </summary>
        public bool Stop()
        {
            if (!_wdApi.IsDriver)
            {
                lock (_stopwatch)
                {
                    _stopwatch.Stop();
                }
            }

            TTK16L_WatchDog_List.Remove_WatchDog(this);
            return StopWatchDogTimer(handle_Watchdog);
        }
        /// <summary>
        /// Returns null when no watchdog of that name can be opened.
        /// </summary>
        public static TTK16L_WatchDog Open_Existing_Watch_Dog(string WatchDog_Name)
        {
            IntPtr WatchDog_Handle = OpenWatchDogTimer(WatchDog_Name);
            if (WatchDog_Handle == IntPtr.Zero)
            {
                return null;
            }
            return new TTK16L_WatchDog
            {
                handle_Watchdog = WatchDog_Handle
            };
        }
        public static TTK16L_WatchDog Open_Existing_Watch_Dog()
        {
            return Open_Existing_Watch_Dog(WatchdogNameDefault);
        }
        /// <summary>
        /// A second call finds a zero handle and returns true without calling the backend. The
        /// handle is cleared even when closing fails.
        /// </summary>
        public bool Close_Existing_WatchDog()
        {
            bool Status = true;
            if (handle_Watchdog != IntPtr.Zero)
            {
                Status = CloseWatchDogTimer(handle_Watchdog);
            }
            handle_Watchdog = IntPtr.Zero;
            return Status;
        }
        public void Dispose()
        {
            Close_Existing_WatchDog();
        }
        /// <summary>
        /// Stops and closes the fixed-name timer "16L_WATCHDOG" if it can be opened. When the
        /// driver backend cannot open it, the kernel-library backend is tried as well. Any
        /// exception is swallowed and reported as false.
        /// </summary>
        public static bool Register_Main_Application_Start_OK()
        {
            try
            {
                IntPtr hWd = OpenWatchDogTimer("16L_WATCHDOG");
                if (hWd != IntPtr.Zero)
                {
                    StopWatchDogTimer(hWd);
                    CloseWatchDogTimer(hWd);
                    return true;
                }
                else if (_wdApi.IsDriver)
                {
                    TTK16L_WatchDogAPI_SYSTEM wdApi = new TTK16L_WatchDogAPI_SYSTEM();
                    hWd = wdApi.OpenWatchDogTimer("16L_WATCHDOG");
                    if (hWd != IntPtr.Zero)
                    {
                        wdApi.StopWatchDogTimer(hWd);
                        wdApi.CloseWatchDogTimer(hWd);
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Exposed so the monitor thread can lock and read it. The same object is also the lock for
        /// CauseSuspend.
        /// </summary>
        public Stopwatch Stopwatch
        {
            get { return _stopwatch; }
        }

        private static IntPtr CreateWatchDogTimer(
            string pszWatchDogName,
            UInt32 dwPeriod,
            UInt32 dwWait,
            enum_Watch_Dog_Default_Actions dwDfltAction,
            UInt32 dwParam)
        {
            return _wdApi.CreateWatchDogTimer(pszWatchDogName, dwPeriod, dwWait, dwDfltAction, dwParam);
        }
        private static IntPtr OpenWatchDogTimer(string pszWatchDogName)
        {
            return _wdApi.OpenWatchDogTimer(pszWatchDogName);
        }
        private static bool StartWatchDogTimer(IntPtr hWatchDog)
        {
            return _wdApi.StartWatchDogTimer(hWatchDog);
        }
        internal static bool StopWatchDogTimer(IntPtr hWatchDog)
        {
            return _wdApi.StopWatchDogTimer(hWatchDog);
        }
        private static bool RefreshWatchDogTimer(IntPtr hWatchDog)
        {
            return _wdApi.RefreshWatchDogTimer(hWatchDog);
        }
        private static bool CloseWatchDogTimer(IntPtr hWatchDog)
        {
            return _wdApi.CloseWatchDogTimer(hWatchDog);
        }

        public void ToggleWatchDog()
        {
            Refresh();
        }

        public void SetCurrentAction(string message)
        {
            CauseSuspendMessage = message;
        }

        public void StopWatchdog()
        {
            Stop();
        }

        /// <summary>
        /// Uses the _stopwatch lock. The driver monitor thread takes it through this getter while
        /// holding the list lock.
        /// </summary>
        public WatchdogCauseSuspendHandler CauseSuspend
        {
            get
            {
                lock (_stopwatch)
                {
                    return _causeSuspend;
                }
            }
            set
            {
                lock (_stopwatch)
                {
                    _causeSuspend = value;
                }
            }
        }
        /// <summary>
        /// Locks the instance itself rather than _stopwatch, so the monitor thread's stopwatch lock
        /// does not guard this value.
        /// </summary>
        public string CauseSuspendMessage
        {
            get
            {
                lock (this)
                {
                    return _causeSuspendMessage;
                }
            }
            set
            {
                lock (this)
                {
                    _causeSuspendMessage = value;
                }
            }
        }

        /// <summary>
        /// Runs only on Windows CE with the kernel-library backend. Example: if the previous Start
        /// passed here 300 ms ago, the thread sleeps 700 ms and then restarts the shared stopwatch,
        /// so starts are at least 1000 ms apart. The lock is held while sleeping, so other starting
        /// threads queue behind it.
        /// </summary>
        private static void SleepWatchdog()
        {
            if (_wdApi.IsDriver) return;

            if (System.Environment.OSVersion.Platform == PlatformID.WinCE)
            {
                UInt32 msec;
                lock (_sleep)
                {
                    msec = _sleep.ElapsedMilliseconds;

                    if (msec < _sleepPeriod)
                    {
                        Thread.Sleep((int)(_sleepPeriod - msec));
                    }

                    _sleep.Restart();
                }
            }
        }
    }

    /// <summary>
    /// Base backend: every operation fails, returning a zero handle or false, and IsDriver is
    /// false.
    /// </summary>
    internal class TTK16L_WatchDogAPI
    {

        internal virtual bool IsDriver
        {
            get
            {
                return false;
            }
        }

        internal virtual IntPtr CreateWatchDogTimer(
            string pszWatchDogName,
            UInt32 dwPeriod,
            UInt32 dwWait,
            TTK16L_WatchDog.enum_Watch_Dog_Default_Actions dwDfltAction,
            UInt32 dwParam)
        {
            return IntPtr.Zero;
        }
        internal virtual IntPtr OpenWatchDogTimer(string pszWatchDogName)
        {
            return IntPtr.Zero;
        }
        internal virtual bool StartWatchDogTimer(IntPtr hWatchDog)
        {
            return false;
        }
        internal virtual bool StopWatchDogTimer(IntPtr hWatchDog)
        {
            return false;
        }
        internal virtual bool RefreshWatchDogTimer(IntPtr hWatchDog)
        {
            return false;
        }
        internal virtual bool CloseWatchDogTimer(IntPtr hWatchDog)
        {
            return false;
        }
    }
}
