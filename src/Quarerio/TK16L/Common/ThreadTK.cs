/*
 * Wraps a managed Thread and records the native thread id it runs on, so GetThreadIdent can map a
 * native id back to the ident given at construction. Every instance finds the process id by
 * matching the executing assembly's file name in a Toolhelp process snapshot, then joins a shared
 * static list, and Join takes it out again. On start, ThreadRun first finds its own native id by
 * comparing thread snapshots taken around an API.SetProcPermissions call, then runs the delegate.
 * AddCurrentThread does the same lookup for the calling thread without starting a new one.
 */
using Quarerio.Common.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Quarerio.TK16L.Common
{
    public class ThreadTK
    {
        private const uint TH32CS_SNAPPROCESS = 2;
        private const uint TH32CS_SNAPTHREAD = 4;

        Thread _thread = null;
        ThreadStart _threadStart;
        uint _processID;
        uint _threadID;
        string _ident = string.Empty;

        /// <summary>
        /// Every constructed ThreadTK is added here, and only Join removes it. The list also serves
        /// as its own lock.
        /// </summary>
        static List<ThreadTK> _threadList = new List<ThreadTK>();
        // One detection at a time: a concurrent one would also move its thread to newPermissions.
        static object _setThreadIdLock = new object();

        /// <summary>
        /// InitThread runs before the Thread is created, so the instance is listed, with ThreadID
        /// 0, even if it is never started.
        /// </summary>
        public ThreadTK(string ident, ThreadStart threadStart)
        {
            _ident = ident;
            _threadStart = threadStart;

            InitThread();

            _thread = new Thread(ThreadRun);
        }

        public bool IsBackground
        {
            get { return _thread.IsBackground; }
            set { _thread.IsBackground = value; }
        }
        public ThreadPriority Priority
        {
            get { return _thread.Priority; }
            set { _thread.Priority = value; }
        }

        public void Start()
        {
            _thread.Start();
        }
        /// <summary>
        /// Waits up to timeout, aborts, then waits up to timeout again, so the call can block for
        /// about twice timeout. It returns false only if the thread is still alive after the second
        /// wait. Removal from the list happens either way.
        /// </summary>
        public bool Join(int timeout)
        {
            bool isAbort = true;

            if (!_thread.Join(timeout))
            {
                _thread.Abort();

                if (!_thread.Join(timeout))
                {
                    isAbort = false;
                }
            }
            RemoveThread();
            return isAbort;
        }
        /// <summary>
        /// Blocks with no limit, then removes the instance from the list.
        /// </summary>
        public void Join()
        {
            _thread.Join();
            RemoveThread();
        }

        public string Ident
        {
            get { return _ident; }
        }
        public uint ThreadID
        {
            get { return _threadID; }
        }
        public uint ProcessID
        {
            get { return _processID; }
        }

        /// <summary>
        /// The wrapped Thread is never started here. Identification runs synchronously on the
        /// caller, so the id recorded is the calling thread's.
        /// </summary>
        public static void AddCurrentThread(string ident)
        {
            ThreadTK thTK = new ThreadTK(ident, null);
            thTK.SetCurrentThreadId();
        }

        /// <summary>
        /// Linear search that returns the first match, or an empty string if none matches.
        /// Instances not yet identified hold ThreadID 0, so a query for 0 can match them.
        /// </summary>
        public static string GetThreadIdent(uint threadID)
        {
            lock (_threadList)
            {
                for (int i = 0; i < _threadList.Count; i++)
                {
                    if (_threadList[i].ThreadID == threadID)
                        return _threadList[i].Ident;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Runs on the thread being identified, either from ThreadRun or from AddCurrentThread.
        /// </summary>
        private void SetCurrentThreadId()
        {
            lock (_setThreadIdLock)
            {
                // Reset first, so if no thread matches, the id stays 0.
                _threadID = 0;
                List<THREADENTRY32> threadsBefore = new List<THREADENTRY32>();
                // Snapshots are taken before and after the API.SetProcPermissions call. The thread
                // whose th32AccessKey moved from the returned old value to newPermissions is taken
                // as the current one.
                GetProcessThreads(_processID, ref threadsBefore);

                uint newPermissions = 0xFFFF0081;
                uint oldPermissions = API.SetProcPermissions(newPermissions);
                List<THREADENTRY32> threadsAfter = new List<THREADENTRY32>();
                GetProcessThreads(_processID, ref threadsAfter);
                THREADENTRY32 threadBefore;

                for (int i = 0; i < threadsAfter.Count; i++)
                {
                    // A thread must appear in both snapshots and show the change from
                    // oldPermissions to newPermissions. Threads that exist only in the after
                    // snapshot fail GetThread and are skipped.
                    if (GetThread(threadsAfter[i].th32ThreadID, threadsBefore, out threadBefore) &&
                        threadsAfter[i].th32AccessKey == newPermissions &&
                        threadBefore.th32AccessKey == oldPermissions)
                    {
                        _threadID = threadsAfter[i].th32ThreadID;
                        break;
                    }
                }

                // The saved value is passed back once the loop ends, whether or not a match was
                // found.
                API.SetProcPermissions(oldPermissions);
            }
        }

        /// <summary>
        /// On a miss, threadEntry is left as a default THREADENTRY32 and the result is false.
        /// </summary>
        private bool GetThread(uint threadID, List<THREADENTRY32> threadList, out THREADENTRY32 threadEntry)
        {
            threadEntry = new THREADENTRY32();

            for (int i = 0; i < threadList.Count; i++)
            {
                if (threadList[i].th32ThreadID == threadID)
                {
                    threadEntry = threadList[i];
                    return true;
                }
            }
            return false;
        }
        private void InitThread()
        {
            _processID = GetCurrentProcessId();
            AddThread();
        }
        private string ThreadListToStr(List<THREADENTRY32> threadList)
        {
            if (threadList == null)
                return string.Empty;

            string s = string.Format("[{0}] ", threadList.Count);

            for (int i = 0; i < threadList.Count; i++)
            {
                if (i > 0)
                    s = s + "; ";
                s = s + string.Format("ThreadID={0}, AccessKey={1}", threadList[i].th32ThreadID, threadList[i].th32AccessKey);
            }

            return s;
        }
        /// <summary>
        /// Returns the id of the first listed process whose szExeFile equals the assembly's module
        /// file name, compared case-insensitively. It returns 0 if the snapshot fails or no process
        /// matches.
        /// </summary>
        private uint GetCurrentProcessId()
        {
            IntPtr hSnap;
            hSnap = API.CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);

            // -1 is the invalid-handle value that CreateToolhelp32Snapshot returns on failure.
            if (hSnap.ToInt32() == -1)
            {
                return 0;
            }

            try
            {
                // get the current process name because the CurrentProcessId operater given sometimes identifiers that are different to Process32First! GRRR
                string currentProcessName = System.IO.Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

                PROCESSENTRY32 procEntry = new PROCESSENTRY32();
                // get the first process
                bool retval = API.Process32First(hSnap, ref procEntry);

                // now walk the list of processes and find current
                while (retval)
                {
                    if (string.Compare(procEntry.szExeFile, currentProcessName, true) == 0)
                    {
                        return procEntry.th32ProcessID;
                    }

                    retval = API.Process32Next(hSnap, ref procEntry);
                }

                return 0;
            }
            finally
            {
                // Runs on every exit from the try, including the early return of a matching id.
                API.CloseToolhelp32Snapshot(hSnap);
            }
        }
        /// <summary>
        /// The thread snapshot covers all threads in the system, so entries are filtered by
        /// th32OwnerProcessID. The list is cleared first, so a failed snapshot leaves it empty and
        /// SetCurrentThreadId then finds no match.
        /// </summary>
        private void GetProcessThreads(uint processId, ref List<THREADENTRY32> threadList)
        {
            threadList.Clear();

            //	Get thread list.
            IntPtr hSnap;
            hSnap = API.CreateToolhelp32Snapshot(TH32CS_SNAPTHREAD, 0);

            if (hSnap.ToInt32() == -1)
                return;

            try
            {
                THREADENTRY32 te = new THREADENTRY32();
                bool cont = API.Thread32First(hSnap, ref te);

                while (cont)
                {
                    if (te.th32OwnerProcessID == processId)
                    {
                        threadList.Add(te);
                    }

                    cont = API.Thread32Next(hSnap, ref te);
                }
            }
            finally
            {
                API.CloseToolhelp32Snapshot(hSnap);
            }
        }

        private void AddThread()
        {
            lock (_threadList)
            {
                _threadList.Add(this);
            }
        }
        private void RemoveThread()
        {
            lock (_threadList)
            {
                _threadList.Remove(this);
            }
        }
        /// <summary>
        /// With a null delegate, the thread ends without being identified. Otherwise ThreadID is
        /// set, or left at 0, before the delegate's code runs.
        /// </summary>
        private void ThreadRun()
        {
            if (_threadStart == null)
                return;

            SetCurrentThreadId();
            _threadStart();
        }
    }
}
