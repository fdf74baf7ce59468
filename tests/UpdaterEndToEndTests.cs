/*
 * Runs the built updater as a child mono process over a real /NANDFLASH folder, filled with
 * password-protected firmware images from Firmware.Write and given a registry folder of its own
 * through MONO_REGISTRY_PATH. xUnit makes a new instance for each test, so the constructor wipes
 * the flash folder and copies in the executable and its two companion files, and Dispose wipes the
 * flash and the registry afterwards. Start gathers the child's standard output into one buffer
 * under a lock, so a test can poll it while the process runs. Manual mode, started with no
 * argument, is killed once it reports that it is waiting; automatic mode, started with "update",
 * must exit by itself. Each test then checks the files that were left on the flash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace UpdateTKSoftware.Tests
{
    /// <summary>
    /// Runs the built updater under mono as its own process against /NANDFLASH, the stand-in for
    /// the controller's flash, with a registry folder of the test's own. The tests of this class
    /// run one after the other, and they clear /NANDFLASH before and after.
    /// </summary>
    public class UpdaterEndToEndTests : IDisposable
    {
        const string Flash = "/NANDFLASH/";
        /// <summary>
        /// A new GUID per instance keeps each test's registry apart from every other run's.
        /// </summary>
        readonly string _registry = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N"));
        readonly StringBuilder _output = new StringBuilder();

        public UpdaterEndToEndTests()
        {
            ClearFlash();
            Directory.CreateDirectory(Flash);
            // The executable and its libraries are copied from the test's own output folder, so
            // they must be built next to the tests.
            string built = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in new[] { "UpdateTKSoftwareUni.exe", "Quarerio.Public.dll", "libcoredll.so" })
                File.Copy(Path.Combine(built, file), Flash + file);
        }

        public void Dispose()
        {
            ClearFlash();
            if (Directory.Exists(_registry))
                Directory.Delete(_registry, true);
        }

        static void ClearFlash()
        {
            if (Directory.Exists(Flash))
                Directory.Delete(Flash, true);
        }

        Process Start(string args)
        {
            // Trim drops the trailing space when args is empty, as it is in manual mode.
            ProcessStartInfo info = new ProcessStartInfo("mono", (Flash + "UpdateTKSoftwareUni.exe " + args).Trim());
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // MONO_IOMAP=all makes mono map backslash and case-mismatched Windows-style paths onto
            // the Unix file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = _registry;
            Process process = new Process { StartInfo = info };
            process.OutputDataReceived += (sender, e) =>
            {
                // Output lines arrive on another thread, so appends here and reads in Output take
                // the same lock; a null Data marks the end of the stream and is skipped.
                lock (_output)
                    if (e.Data != null)
                        _output.AppendLine(e.Data);
            };
            process.Start();
            // Asynchronous reading may start only after process.Start, or it throws.
            process.BeginOutputReadLine();
            return process;
        }

        string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        static string Read(string name)
        {
            return File.ReadAllText(Flash + name);
        }

        /// <summary>
        /// Files placed under 0_0 in the image; manual mode must restore each of them to the flash
        /// with the same contents.
        /// </summary>
        static readonly (string, string)[] ZeroZero =
        {
            ("0_0/RemoteAdmin.Public.dll", "admin public"),
            ("0_0/RemoteAdmin.exe", "admin"),
            ("0_0/Quarerio.Public.dll", "quarerio"),
            ("0_0/ServerIp485.exe", "server"),
        };

        [Fact]
        public void ManualMode_KeepsTheImageForTheBsp_RestoresZeroZero_AndWritesTheManualLauncherCfg()
        {
            // With BSP_version 112 set, the test expects the CF35 image to win: its bytes replace
            // tkfirmware.rom, and both named images are removed.
            Directory.CreateDirectory(_registry + "/LocalMachine/platform");
            File.WriteAllText(_registry + "/LocalMachine/platform/values.xml",
                "<values><value name=\"BSP_version\" type=\"int\">112</value></values>");
            Firmware.Write(Flash + "tkfirmware.CF20.rom", Firmware.Password, ("MANUALUPDATE/launcher.cfg", "cf20"));
            Firmware.Write(Flash + "tkfirmware.rom", Firmware.Password, ("MANUALUPDATE/launcher.cfg", "older image"));
            Firmware.Write(Flash + "tkfirmware.CF35.rom", Firmware.Password,
                ZeroZero.Concat(new[] { ("MANUALUPDATE/launcher.cfg", "\\NANDFLASH\\manual.exe") }).ToArray());
            // The CF35 bytes are saved now for comparison with tkfirmware.rom after the run.
            byte[] cf35 = File.ReadAllBytes(Flash + "tkfirmware.CF35.rom");

            RunManualMode();

            Assert.Equal(cf35, File.ReadAllBytes(Flash + "tkfirmware.rom"));
            Assert.False(File.Exists(Flash + "tkfirmware.CF20.rom"));
            Assert.False(File.Exists(Flash + "tkfirmware.CF35.rom"));
            foreach ((string name, string text) in ZeroZero)
                Assert.Equal(text, Read(name));
            Assert.Equal("\\NANDFLASH\\manual.exe", Read("launcher.cfg"));
        }

        [Fact]
        public void ManualMode_KeepsThePlainImage_WhenNoImageIsNamedForTheBsp()
        {
            // With no registry value and no image named for a BSP, the plain image must survive
            // byte for byte.
            Firmware.Write(Flash + "tkfirmware.rom", Firmware.Password, ("MANUALUPDATE/launcher.cfg", "\\NANDFLASH\\manual.exe"));
            byte[] rom = File.ReadAllBytes(Flash + "tkfirmware.rom");

            RunManualMode();

            Assert.Equal(rom, File.ReadAllBytes(Flash + "tkfirmware.rom"));
            Assert.Equal("\\NANDFLASH\\manual.exe", Read("launcher.cfg"));
        }

        /// <summary>
        /// The mode ends by waiting for the controller's reset for ever: this waits for that, then
        /// ends the process.
        /// </summary>
        void RunManualMode()
        {
            using (Process process = Start(""))
            {
                // Polls every 100 ms for up to 600 rounds, about 60 s, until the output shows the
                // wait message or the process ends.
                for (int i = 0; i < 600 && !Output.Contains("Please Wait") && !process.HasExited; i++)
                    Thread.Sleep(100);
                // A process still running has reached its endless wait and is killed so it cannot
                // outlive the test; otherwise its output becomes the failure message.
                bool waiting = !process.HasExited;
                if (waiting)
                    process.Kill();
                Assert.True(waiting, Output);
            }
        }

        [Fact]
        public void AutomaticMode_RunsTheScripts_ExtractsNandflash_AndKeepsRegXml()
        {
            // A reg.xml already on the flash must survive extraction, even though the image
            // carries its own.
            File.WriteAllText(Flash + "reg.xml", "kept");
            // Each script leaves a marker file, which shows that it ran.
            Firmware.Write(Flash + "tkfirmware.rom", Firmware.Password,
                ("UPDATESCRIPTS/startupdate.cmd", "echo start > /NANDFLASH/start.mark\n"),
                ("UPDATESCRIPTS/finishupdate.cmd", "echo finish > /NANDFLASH/finish.mark\n"),
                ("NANDFLASH/launcher.cfg", "\\NANDFLASH\\main.exe"),
                ("NANDFLASH/reg.xml", "from image"),
                ("NANDFLASH/main.exe", "main"));

            using (Process process = Start("update"))
            {
                // After the 150 s limit the process is killed so it cannot linger; the WaitForExit
                // with no argument then lets the redirected output finish arriving before Output
                // is read.
                bool exited = process.WaitForExit(150000);
                if (!exited)
                    process.Kill();
                Assert.True(exited, Output);
                process.WaitForExit();
            }

            // echo ends its text with a newline, hence "start\n".
            Assert.Equal("start\n", Read("start.mark"));
            Assert.Equal("finish\n", Read("finish.mark"));
            Assert.Equal("main", Read("main.exe"));
            Assert.Equal("\\NANDFLASH\\main.exe", Read("launcher.cfg"));
            Assert.Equal("kept", Read("reg.xml"));
            Assert.EndsWith("Reboot", Output.TrimEnd());
        }
    }
}
