/*
 * Exercises library types one at a time under xUnit, each test building its own objects and
 * checking them through their public or internal members right after the calls. The watchdog tests
 * follow its stopwatch through Start, Refresh and Stop, and check its close and registration calls
 * when not on Windows CE. The thread tests check where a delegate runs and how a timed join
 * returns. The other tests check which fields the device support module keeps after Init and
 * Close, how the exception builds its error code and text, and the Adler-32 sum of one byte.
 */
using System;
using System.Text;
using System.Threading;
using ComponentAce.Compression.Libs.zlib;
using Quarerio.Public.Exceptions;
using Quarerio.Public.TK_16L;
using Quarerio.TK16L.Common;
using Quarerio.TK_16L.Common;
using Xunit;

namespace UpdateTKSoftware.Tests
{
    public class WatchDogTests
    {
        [Fact]
        public void Start_RunsTheStopwatch_AndRefreshRestartsItFromZero()
        {
            TTK16L_WatchDog wd = new TTK16L_WatchDog("test_start_refresh", 60000);
            Assert.False(wd.Stopwatch.IsRunning);
            wd.Start();
            Assert.True(wd.Stopwatch.IsRunning);
            // Sleeping 200 ms and asking for at least 150 leaves 50 ms of slack for timer
            // coarseness; after Refresh the elapsed time must fall back under 150, which shows the
            // stopwatch was restarted and not merely left running.
            Thread.Sleep(200);
            Assert.True(wd.Stopwatch.ElapsedMilliseconds >= 150);
            wd.Refresh();
            Assert.True(wd.Stopwatch.IsRunning);
            Assert.True(wd.Stopwatch.ElapsedMilliseconds < 150);
            wd.Stop();
            Assert.False(wd.Stopwatch.IsRunning);
        }

        [Fact]
        public void Close_Existing_WatchDog_IsSafeTwice()
        {
            TTK16L_WatchDog wd = new TTK16L_WatchDog("test_close");
            // Both calls must report success, so closing a watchdog that is already closed is
            // expected to be harmless and leave it inactive.
            Assert.True(wd.Close_Existing_WatchDog());
            Assert.True(wd.Close_Existing_WatchDog());
            Assert.False(wd.IsActive);
        }

        [Fact]
        public void OffWindowsCE_RegisterAndOpen_ReportFailure()
        {
            // Tests do not run on Windows CE, so registering the start and opening an existing
            // watchdog are both expected to fail, giving false and null.
            Assert.False(TTK16L_WatchDog.Register_Main_Application_Start_OK());
            Assert.Null(TTK16L_WatchDog.Open_Existing_Watch_Dog());
        }
    }

    public class ThreadTKTests
    {
        [Fact]
        public void Delegate_RunsOnItsOwnThread()
        {
            int ran = -1;
            // The lambda records the id of the thread that runs it; -1 stays only if it never ran.
            ThreadTK thread = new ThreadTK("test_own_thread", () => ran = Thread.CurrentThread.ManagedThreadId);
            thread.Start();
            thread.Join();
            Assert.NotEqual(-1, ran);
            // Differing from the test thread's id proves the delegate ran on a thread of its own.
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, ran);
        }

        [Fact]
        public void JoinWithTimeout_AbortsAThreadThatNeverEnds()
        {
            ThreadTK thread = new ThreadTK("test_never_ends", () => { while (true) Thread.Sleep(10); });
            thread.Start();
            // The delegate never returns, so Join(200) can end only through its timeout; the test
            // expects true from that timed-out join.
            Assert.True(thread.Join(200));
        }
    }

    public class KernelModuleTests
    {
        /// <summary>
        /// Empty implementations give the test distinct instances to compare by reference with
        /// Assert.Same.
        /// </summary>
        class Kernel : ITK16_L_Kernel_Serial_Ports_Functions
        {
        }

        class Callback : ITK16_L_KDSM_Server_Protocol_Callback
        {
        }

        [Fact]
        public void Init_KeepsWhatItIsGiven_AndClose_DropsOnlyTheKernelInterface()
        {
            Kernel kernel = new Kernel();
            Callback callback = new Callback();
            TK16_L_Kernel_Device_Support_Module module = new TK16_L_Kernel_Device_Support_Module();
            ITK16_L_KDSM_Server_Protocol_Support network;
            // The network interface comes back through the out parameter and is null here; the
            // watchdog is passed in but not checked.
            module.Init(kernel, out network, callback, "init", "archive", new TTK16L_WatchDog("test_kdsm"));

            Assert.Null(network);
            Assert.Same(kernel, module._kernelInterface);
            Assert.Same(callback, module._serverCallback);
            Assert.Equal("init", module._initializationDataDirectory);
            Assert.Equal("archive", module._archiveDataDirectory);

            // After Close only the kernel reference is cleared; the callback and both directory
            // strings stay as Init set them.
            module.Close();
            Assert.Null(module._kernelInterface);
            Assert.Same(callback, module._serverCallback);
            Assert.Equal("init", module._initializationDataDirectory);
            Assert.Equal("archive", module._archiveDataDirectory);
        }
    }

    public class ExceptionTests
    {
        [Fact]
        public void ErrorCode_IsClassTimes1000PlusCode_AndToStringCarriesTheInnerException()
        {
            TMy_Exception e = new TMy_Exception("outer", (ExceptionClass)3, 17, new InvalidOperationException("inner cause"));
            // Class times 1000 plus the code: 3 × 1000 + 17 = 3017.
            Assert.Equal(3017, e.ErrorCode);
            Assert.Contains("outer", e.ToString());
            Assert.Contains("Inner exception: System.InvalidOperationException: inner cause", e.ToString());
        }
    }

    public class Adler32Tests
    {
        [Fact]
        public void OneLetterFromOne_GivesTheCommentsExample()
        {
            // Starting from 1 with "a" (97): the low sum is 1 + 97 = 98 = 0x62, the high sum is 0
            // + 98 = 0x62, and high shifted 16 bits or low gives 0x00620062.
            Assert.Equal(0x00620062L, new Adler32().adler32(1, Encoding.ASCII.GetBytes("a"), 0, 1));
        }
    }
}
