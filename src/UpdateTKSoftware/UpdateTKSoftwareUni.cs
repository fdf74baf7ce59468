/*
 * Updates controller software from a password-protected firmware archive on the flash disk, run
 * either without arguments (manual mode) or with an argument containing "update" (automatic mode).
 * Manual mode first runs UniUpdate to put the right firmware image in place. It then restores the
 * 0_0 programs, writes a minimal launcher.cfg, installs the archive's manual launcher.cfg and
 * spins until the watchdog resets the device. Automatic mode waits, rebuilds the minimal start-up
 * state, runs a start script, extracts the firmware's NANDFLASH tree and then launcher.cfg and, if
 * missing, reg.xml, and finally runs a finish script. Throughout, the shared watchdog is refreshed
 * from waits, retries and archiver callbacks.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;

using Quarerio.Public;
using Quarerio.Public.Exceptions;
using Quarerio.TK_16L.Common;

using ComponentAce.Compression.ZipForge;
using ComponentAce.Compression.Archiver;

using Microsoft.Win32;

namespace UpdateTKSoftware
{
    /// <summary>
    /// Метод для делегата. Автоматически вызывается
    /// ПЕРЕД работой апдейтера.
    /// </summary>
    public delegate void BeforeUpdateDelegate();

    /// <summary>
    /// Holds all state as static fields, so every method shares the same paths, exclusion flags,
    /// watchdog and stopwatch.
    /// </summary>
    class Program
    {
        #region Constants

        /// <summary>
        /// Used only in console messages; the automatic-mode wait in Main uses the same 45 seconds
        /// as the literal 45000.
        /// </summary>
        const int _StartDelay = 45;

        #endregion

        #region Delegates

        /// <summary>
        /// Readonly, but the static constructor assigns it before Main runs, so StartWithoutParams
        /// finds it non-null and calls UniUpdate.
        /// </summary>
        static readonly BeforeUpdateDelegate BeforeUpdateDlgt = null;

        #endregion


        #region Variables

        static string _Version = "1.0";
        static int _DebugStartSleep = 1000;
        /// <summary>
        /// The target firmware name; its name without extension also serves as the prefix UniUpdate
        /// searches for, giving the pattern "tkfirmware*.rom".
        /// </summary>
        static string _FirmwareFileName = "tkfirmware.rom";
        /// <summary>
        /// Paths are built by plain concatenation, so directory constants end with a backslash,
        /// e.g. "\\NANDFLASH\\" + "tkfirmware.rom".
        /// </summary>
        static string _NandFlashPath = "\\NANDFLASH\\";
        static string _RootPath = "\\";
        /// <summary>
        /// Replaced by the static constructor, so the existence checks in Main and
        /// StartWithoutParams look for "UpdateTKSoftwareUni.exe", not this value.
        /// </summary>
        static string _SelfExeFileName = "UpdateTKSoftWare.exe";
        /// <summary>
        /// Matched as a substring of the lowercased first argument, so "UPDATE" or "autoupdate"
        /// also select automatic mode.
        /// </summary>
        static string _CMDParamUpdate = "update";



        /// <summary>
        /// The launcher configuration that RollBackSyntetic deletes and rewrites, and that the
        /// final extraction in Main overwrites.
        /// </summary>
        static string _MainLauncherCfgWithPath = "\\NANDFLASH\\launcher.cfg";
        /// <summary>
        /// Set as the archive password after the firmware is opened in ExtractFilesFromFirmware.
        /// </summary>
        static string _FirmwarePassword = "_tkfirmware_";

        /// <summary>
        /// Relative to the archive root when used as an extraction source, and relative to
        /// \NANDFLASH\ when checking for files on disk.
        /// </summary>
        static string _PathTo0_0 = "0_0\\";
        static string _FileQuarerioPublicDll = "Quarerio.Public.dll";
        static string _FileRemoteAdminExe = "RemoteAdmin.exe";
        static string _FileRemoteAdminPublicdll = "RemoteAdmin.Public.dll";
        static string _FileServerIp485exe = "ServerIp485.exe";
        /// <summary>
        /// Archive path of the launcher.cfg installed in manual mode before the device is left to
        /// reset.
        /// </summary>
        static string _FileManualUpdateLauncherCfg = "MANUALUPDATE\\launcher.cfg";
        static string _UpdateScriptesFolder = "UPDATESCRIPTS\\";
        static string _FileStartUpdateCmd = "startupdate.cmd";
        static string _FileFinishUpdateCmd = "finishupdate.cmd";
        static string _FirmwareMainDir = "NANDFLASH\\";
        static string _FileLauncherCfg = "launcher.cfg";
        static string _FileRegXml = "reg.xml";
        /// <summary>
        /// While true, OnConfirmProcessFileDelegate refuses to extract NANDFLASH\launcher.cfg; Main
        /// sets it only around the bulk extraction.
        /// </summary>
        static bool ExcludeZipLauncher = false;
        static bool ExcludeRegXml = false;

        /// <summary>
        /// Recreated empty by InitLog on each run and appended to by every WriteToConsoleAndLog
        /// call.
        /// </summary>
        static string _FileLog = "\\NANDFLASH\\updatesoftware.log";
        /// <summary>
        /// Shared watchdog configured with the reset-device default action; Main starts it, and the
        /// long waits refresh or toggle it.
        /// </summary>
        static TTK16L_WatchDog _mainWD = new TTK16L_WatchDog("_autoupdatesoftware", 45000, 5, TTK16L_WatchDog.enum_Watch_Dog_Default_Actions.WDOG_RESET_DEVICE, 0);

        /// <summary>
        /// Measures time since the last refresh made from the archiver's confirm callback;
        /// ExtractFilesFromFirmware restarts it at the start of each extraction.
        /// </summary>
        static Stopwatch _MainWDStopWatch = new Stopwatch();

        #endregion

        /// <summary>
        /// Field initializers run before this body, so both assignments here override the initial
        /// values.
        /// </summary>
        static Program()
        {
            BeforeUpdateDlgt = new BeforeUpdateDelegate(UniUpdate);
            _SelfExeFileName = "UpdateTKSoftwareUni.exe";
        }

        #region Window Api

        /// <summary>
        /// Sequential layout keeps the field order of the native process-information block that
        /// CreateProcess fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class ProcessInfo
        {
            public IntPtr hProcess; 
            public IntPtr hThread; 
            public Int32 ProcessId; 
            public Int32 ThreadId; 
        } 

        /// <summary>
        /// Imported from coredll.dll, the Windows CE system library; the startup-info argument is
        /// passed as a raw byte buffer.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern bool CreateProcess(String imageName, String cmdLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool boolInheritHandles, Int32 dwCreationFlags, IntPtr lpEnvironment, IntPtr lpszCurrentDir, byte[] si, ProcessInfo pi);


        /// <summary>
        /// Standard Win32 wait and exit-code values; only STILL_ACTIVE is read, by
        /// StartScriptAndWaitForComplete.
        /// </summary>
        public static int INFINITY = -1;
        public static int WAIT_FAILED = -1; 
        public static int WAIT_TIMEOUT = 0x102; 
        public static int STILL_ACTIVE = 0x103; 


        [DllImport("coredll.dll", SetLastError = true)]
        public static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(IntPtr Handle, out Int32 Wait);
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);


        #endregion

        /// <summary>
        /// Picks the firmware variant matching the board's BSP version and renames it to the main
        /// firmware name, deleting other variants. For BSP 0x72 the tag is ".CF35":
        /// "tkfirmware.CF35.rom" is kept and renamed, "tkfirmware.CF20.rom" is deleted, and
        /// "tkfirmware.rom" is skipped in the loop and later replaced.
        /// </summary>
        private static void UniUpdate() // апдейтилка вызывается когда завершался апдейт ROM с компа для UNI
        {
            // A missing or unreadable registry value gives 0, which is below 0x70 and so selects
            // the ".CF20" variant.
            int bspVersion = GetTk16LBspVersion();
            WriteToConsoleAndLog(String.Format("UniUpdate->BspVersion:{0:X2}h", bspVersion));
            // Only \NANDFLASH\ itself is searched, with the pattern "tkfirmware*.rom", so variants
            // in subfolders are ignored.
            string[] romFiles = Directory.GetFiles(_NandFlashPath, String.Format("{0}*.rom", Path.GetFileNameWithoutExtension(_FirmwareFileName)));
            // в зависимости от версии определяем в какой файл должна быть скопирована прошивка
            string existProperRom = bspVersion >= 0x70 ? ".CF35" : ".CF20";
            // Stays null until the first matching file; any later file, matching or not, is
            // deleted, so at most one variant survives.
            string romFileName = null;
            // Errors on a single file are swallowed, so one undeletable file does not stop the
            // loop over the others.
            foreach(string romFile in romFiles){
                try{
                    // сам файл прошивки остается, пока его не заменит подходящий
                    if(String.Compare(Path.GetFileName(romFile), _FirmwareFileName, true) == 0)
                        continue;
                    // IndexOf must be greater than 0, so the tag has to follow at least one
                    // character of the name; a name starting with the tag counts as a mismatch.
                    if((romFileName != null) || (Path.GetFileNameWithoutExtension(romFile).IndexOf(existProperRom, StringComparison.OrdinalIgnoreCase) <= 0)){
                        // несправные файлы будут удяляться
                        WriteToConsoleAndLog("UniUpdate->Delete file:" + romFile);
                        FileInfo fi = new FileInfo(romFile);
                        // XOR is applied only when ReadOnly is set, so it clears that bit;
                        // otherwise Delete would fail on a read-only file.
                        if((fi.Attributes & FileAttributes.ReadOnly) > 0)
                            fi.Attributes = fi.Attributes ^ FileAttributes.ReadOnly;
                        fi.Delete();
                    }else{
                        // здесь остается тот проивзодный файл, который подходит для данной версии BSP-шки
                        romFileName = romFile;
                    }
                }catch {
                }
            }
            // проверяем на валидность проивзодного файла
            if(String.IsNullOrEmpty(romFileName)){
                WriteToConsoleAndLog("UniUpdate->Valid romFile is null or empty. ERROR!"); 
                return;
            }
            WriteToConsoleAndLog("UniUpdate->Valid romFile:" + romFileName);

            try{
                // The current image is removed first because File.Move fails when the target name
                // already exists.
                FileInfo oldRom = new FileInfo(_NandFlashPath + _FirmwareFileName);
                if(oldRom.Exists){
                    oldRom.Attributes = FileAttributes.Normal;
                    oldRom.Delete();
                }
                // If this move fails after the delete, there is no file with the main firmware
                // name, and the later existence checks in the callers report it missing.
                File.Move(romFileName, _NandFlashPath + _FirmwareFileName);
                WriteToConsoleAndLog("UniUpdate->Rename OK. FileName:" + _NandFlashPath + _FirmwareFileName);
            }catch{
                WriteToConsoleAndLog("UniUpdate->Rename FAIL. FileName:" + _NandFlashPath + _FirmwareFileName);
            }
        }

        /// <summary>
        /// получаем вресию BSP-шки (внутреннего скрытого ПО) 
        /// </summary>
        /// <returns>если не удалось определить то 0</returns>
        private static int GetTk16LBspVersion()
        {
            // Stays 0 if the PLATFORM key is absent, and also when GetValue returns a non-integer,
            // because the failed cast is caught.
            int result = 0;
            try{
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("PLATFORM");
                if(rk != null){
                    // The second argument is the default returned when the key exists but
                    // BSP_version does not.
                    result = (int)rk.GetValue("BSP_version", 0);
                }
            }catch{
            }
            return result;
        }

        /// <summary>
        /// The watchdog is started before the mode is chosen, so both modes run under it, and each
        /// long step has to refresh it.
        /// </summary>
        static void Main(string[] args)
        {
            // Deletes the previous run's log so this run's log starts empty.
            InitLog();
            WriteToConsoleAndLog(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            WriteToConsoleAndLog("NPF QUARERIO 2008");
            WriteToConsoleAndLog("TK16L E422 RCHServer update software program");
            WriteToConsoleAndLog("VERSION : " + _Version);

            WriteToConsoleAndLog(" ");            

            _MainWDStopWatch.Reset();
            _MainWDStopWatch.Start();
            
            // запускаем ватчдог принудительно, т.к. на 16L при периоде 255с. они у нас не запускаются
            _mainWD.Start(); 

            // No arguments, or a first argument without "update", both lead to manual mode, which
            // never returns normally.
            if((args == null) || (args.Length == 0)){
                StartWithoutParams();                
                return;
            }

            // обновление через сервер
            if(args[0].ToLower().IndexOf(_CMDParamUpdate) == -1){
                StartWithoutParams();
                return;
            }
            
            // Automatic mode: notify the launcher, wait about 45 seconds while toggling the
            // watchdog, then rebuild and extract.
            WriteToConsoleAndLog("Automatic mode started please wait " + _StartDelay.ToString() + " seconds");
            
            // A failed call is only logged; the update goes on either way.
            if(!TTK16L_WatchDog.Register_Main_Application_Start_OK()){
                WriteToConsoleAndLog("Stop launcher watchdog failed !");
            } else {
                WriteToConsoleAndLog("Stop launcher watchdog");
            }

            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();
                        
            // Toggling once a second keeps the program's own watchdog alive through the 45-second
            // wait.
            while (sw.ElapsedMilliseconds < 45000)
            {
                Thread.Sleep(1000);
                _mainWD.ToggleWatchDog(); 
            }
            
            
            // Runs before the existence check, so a minimal launcher.cfg starting
            // 0_0\RemoteAdmin.exe and 0_0\ServerIp485.exe is in place even if the update then
            // stops.
            RollBackSyntetic();
            
            // если чего-то нет
            if((!File.Exists(_NandFlashPath + _FirmwareFileName)) || 
               (!File.Exists(_NandFlashPath + _SelfExeFileName))){
                WriteToConsoleAndLog("Not Exist : " + _NandFlashPath + _FirmwareFileName);
                WriteToConsoleAndLog("Not Exist : " + _NandFlashPath + _SelfExeFileName);
                WriteToConsoleAndLog("Reboot");
                return;
            }
            
            // Puts back any of the four 0_0 programs that the minimal launcher.cfg depends on.
            Restore0_0Folder();
            
            // Unpacks the UPDATESCRIPTS folder under \NANDFLASH\ so the start and finish scripts
            // exist before they are run.
            ExtractFilesFromFirmware(_UpdateScriptesFolder + "*.*", _NandFlashPath, "*.*", true, "");            

            _mainWD.Refresh();

            // Blocks until the script's cmd.exe exits, refreshing the watchdog every few seconds.
            StartScriptAndWaitForComplete(_NandFlashPath + _UpdateScriptesFolder + _FileStartUpdateCmd);
            _mainWD.Refresh();
            // отменяем заливку файла, в нем все еще не порено          
            ExcludeZipLauncher = true;
            // Both files are excluded from the bulk extraction, so launcher.cfg is written last
            // and reg.xml only by the conditional step below.
            ExcludeRegXml = true;

            // Destination is the root with folder creation on, so archive entries under NANDFLASH\
            // land in \NANDFLASH\. The final steps run only if this call returns true.
            if(ExtractFilesFromFirmware(_FirmwareMainDir + "*.*", "\\", "*.*", true, "")){
                _mainWD.Refresh();
                WriteToConsoleAndLog("Firmware extracted OK");
                // Lifting the launcher exclusion while reg.xml stays excluded lets the next call
                // install only launcher.cfg.
                ExcludeZipLauncher = false;           
                WriteToConsoleAndLog(" FINAL OPERATION :");

                // в последний момент перезаписываем launchre.cfg 
                    ExtractFilesFromFirmware(_FirmwareMainDir + _FileLauncherCfg, _NandFlashPath, "*.*", false, "");
                _mainWD.Refresh();
                // только если нет файла, его перезаписываем
                if(!File.Exists(_NandFlashPath + _FileRegXml)){
                    // Lifted only when reg.xml is absent, so an existing device reg.xml is kept.
                    ExcludeRegXml = false;
                        ExtractFilesFromFirmware(_FirmwareMainDir + _FileRegXml, _NandFlashPath, "*.*", false, "");
                }else{  
                    WriteToConsoleAndLog("No need to update " + _FileRegXml);
                }
     
                
            }
           
            // сценарий после обновления
            StartScriptAndWaitForComplete(_NandFlashPath + _UpdateScriptesFolder + _FileFinishUpdateCmd);

            WriteToConsoleAndLog(" ");
            // Only logged; the method then returns and Main ends.
            WriteToConsoleAndLog("Reboot");
        }


        /// <summary>
        /// Manual mode: runs the before-update delegate (UniUpdate), checks for the firmware and
        /// its own executable, restores 0_0, writes the minimal launcher.cfg, installs the manual
        /// launcher.cfg and then loops forever.
        /// </summary>
        public static void StartWithoutParams()
        {
            // Always non-null after the static constructor, so the firmware variant is chosen
            // before the files are checked.
            if(BeforeUpdateDlgt != null)
            {
                WriteToConsoleAndLog("Before update action");
                BeforeUpdateDlgt();
            }

            // если чего-то нет
            if((!File.Exists(_NandFlashPath + _FirmwareFileName)) ||
                (!File.Exists(_NandFlashPath + _SelfExeFileName)))
            {
                WriteToConsoleAndLog("FAILED ! ");
                WriteToConsoleAndLog("Not Exist : " + _NandFlashPath + _FirmwareFileName);
                WriteToConsoleAndLog("Not Exist : " + _NandFlashPath + _SelfExeFileName);
                return;
            }
            // Toggled between steps so that the restore, rollback and extraction together do not
            // outlast the watchdog period.
            _mainWD.ToggleWatchDog();
            Restore0_0Folder();
            _mainWD.ToggleWatchDog();
            RollBackSyntetic();
            _mainWD.ToggleWatchDog();
            // перезаписываем launchre.cfg 
            ExtractFilesFromFirmware(_FileManualUpdateLauncherCfg, _NandFlashPath, "", false, "");
            _mainWD.ToggleWatchDog();
            WriteToConsoleAndLog(" ");
            WriteToConsoleAndLog("Manual Mode Finished , Starting Automatic Mode");
            WriteToConsoleAndLog("Controller will reboot 2 times , please wait for about 2 minutes until software update complete");            
            WriteToConsoleAndLog("Please Wait " + _StartDelay.ToString() + " seconds until reset ");
            // дальше ждем ватчдога и тот сам всех перегружает
            while (true)
            {
                // The loop neither toggles nor refreshes the watchdog, so the program ends only
                // when the device is reset.
                Console.Write("*");
                Thread.Sleep(4000);
            }
        }


        /// <summary>
        /// функция восстановления папки 0_0 при ее отсутсвии
        /// </summary>
        public static void Restore0_0Folder()
        {
            // Each of the four files is extracted only when missing, with folder creation on, so
            // the archive entry "0_0\\X" lands at \NANDFLASH\0_0\X and existing copies are not
            // overwritten.
            WriteToConsoleAndLog("Checking 0_0");
            if(!File.Exists(_NandFlashPath + _PathTo0_0 + _FileRemoteAdminPublicdll)){
                ExtractFilesFromFirmware(_PathTo0_0 + _FileRemoteAdminPublicdll,_NandFlashPath,"",true,"");
            }
            if(!File.Exists(_NandFlashPath + _PathTo0_0 + _FileRemoteAdminExe)){	
                ExtractFilesFromFirmware(_PathTo0_0 + _FileRemoteAdminExe,_NandFlashPath,"",true,"");
            }
            if(!File.Exists(_NandFlashPath + _PathTo0_0 + _FileQuarerioPublicDll)){	
                ExtractFilesFromFirmware(_PathTo0_0 +_FileQuarerioPublicDll,_NandFlashPath,"",true,"");
            }	
            if(!File.Exists(_NandFlashPath + _PathTo0_0 + _FileServerIp485exe)){	
                ExtractFilesFromFirmware(_PathTo0_0 + _FileServerIp485exe,_NandFlashPath,"",true,"");
            }		
        }


        #region FirmWare

        /// <summary>
        /// Extracts entries matching Source from the firmware archive into Destination. Returns
        /// true only if the archive is valid and ExtractFiles does not throw; failures on single
        /// files are ignored by the failure handler and do not make it false.
        /// </summary>
        public static bool ExtractFilesFromFirmware(string Source, string Destination, string mask, bool DoCreateDirs, string ExcludeMask)
        {			
            ZipForge ZipForge1 = null;
            try
            {
                // сброс ватчдога после Firmware.ProcessFile();
                _MainWDStopWatch.Reset();
                _MainWDStopWatch.Start();

                // A new archiver object is created on each call, so options and handlers do not
                // carry over between extractions.
                ZipForge1 = new ZipForge();
                ZipForge1.Options.CreateDirs = DoCreateDirs;
                ZipForge1.Options.Overwrite = OverwriteMode.Always;
                ZipForge1.Options.FlushBuffers = true;

                ZipForge1.Options.ReplaceReadOnly = true;
                ZipForge1.Options.Recurse = true;
                // The firmware is always read from \NANDFLASH\tkfirmware.rom, so UniUpdate must
                // already have put the right variant there.
                ZipForge1.FileName = _NandFlashPath + _FirmwareFileName;

                WriteToConsoleAndLog("open firmware " + ZipForge1.FileName);
                ZipForge1.OnProcessFileFailure += new BaseArchiver.OnProcessFileFailureDelegate(OnProcessFileFailureDelegate);
                ZipForge1.OnExtractFile += new BaseArchiver.OnExtractFileDelegate(OnExtractFileDelegate);			
                ZipForge1.OnDiskFull += new BaseArchiver.OnDiskFullDelegate(OnDiskFullDelegate);
                ZipForge1.OnConfirmProcessFile += new BaseArchiver.OnConfirmProcessFileDelegate(OnConfirmProcessFileDelegate);				
                // The password is set after opening; the validity check and extraction come after
                // it, so they run with the password in place.
                ZipForge1.OpenArchive(FileMode.Open);
                ZipForge1.Password = _FirmwarePassword;
                ZipForge1.BaseDir = Destination;
                // On an invalid archive the method returns false before extracting anything, and
                // the finally block still closes the archive.
                if(!ZipForge1.IsValidArchiveFile()){
                    WriteToConsoleAndLog("firmware file invalid");
                    return false;
                }
                // Entries are filtered here and in OnConfirmProcessFileDelegate, which can refuse
                // single files according to the exclusion flags.
                ZipForge1.ExtractFiles(Source);
                ZipForge1.CloseArchive();
                return true;
            }
            catch (Exception ee)
            {
                WriteToConsoleAndLog("FIRMWARE EXCEPTION:" + ee.Message);
                WriteToConsoleAndLog("Extract failed : " + Source + " " + Destination + " " + mask);
                WriteToConsoleAndLog(ee.StackTrace);
                return false;				
            }
            finally
            {
                // Runs on every exit path, including the early return and the exception path, so
                // the archive file is released before the next call opens it again.
                ZipForge1.CloseArchive();
                ZipForge1.Dispose();								
            }
        }
        #endregion

        /// <summary>
        /// Функция-сценарий для отката, которые возвращает систему в rom-образном состоянии
        /// </summary>
        public static void RollBackSyntetic()
        {
            // Retries until it succeeds: each failed delete or create waits a second, refreshes
            // the watchdog and tries again, so this method returns only once the minimal
            // launcher.cfg is written.
            WriteToConsoleAndLog(" ROLL BACK SYNTETIC ");
            // The outer loop repeats the existence check and deletion before every creation
            // attempt.
            while(true)
            {
                if(File.Exists(_MainLauncherCfgWithPath))
                {
                    // The inner loop retries only the deletion, so a locked file does not make the
                    // method give up.
                    while(true)
                    {
                        try
                        {
                            WriteToConsoleAndLog(" DELETE " + _MainLauncherCfgWithPath);
                            // сброс аттрибутов
                            try{
                                // Attributes are reset first so that a read-only launcher.cfg can
                                // be deleted; a failure here is ignored, and Delete then decides.
                                FileInfo fi = new FileInfo(_MainLauncherCfgWithPath);
                                fi.Attributes = FileAttributes.Normal;
                                fi = null;
                            }catch{
                            }                           
                            File.Delete(_MainLauncherCfgWithPath);
                        }
                        catch (Exception ee)
                        {
                            // Sleeping before the retry keeps the loop from spinning, and the
                            // refresh keeps the watchdog from resetting the device during it.
                            Thread.Sleep(1000);
                            _mainWD.Refresh();
                            WriteToConsoleAndLog(ee.ToString());
                            continue;
                        }
                        break;
                    }
                }
                try
                {
                    WriteToConsoleAndLog(" Creating file launcher.cfg syntetic");
                    // FileMode.Create starts a new file; the two ASCII lines make the launcher
                    // start only the 0_0 remote-admin and RS-485 server programs.
                    FileStream fswd = new FileStream(_MainLauncherCfgWithPath,FileMode.Create, FileAccess.Write, FileShare.Read);
                    StreamWriter newerrwr = new StreamWriter(fswd,Encoding.ASCII);
                    newerrwr.WriteLine("\\NANDFLASH\\0_0\\RemoteAdmin.exe");
                    newerrwr.WriteLine("\\NANDFLASH\\0_0\\ServerIp485.exe");
                    newerrwr.Close();
                    fswd.Close();
                    WriteToConsoleAndLog(" Created launcher.cfg syntetic");
                }
                    catch (Exception ee)
                {
                    Thread.Sleep(1000);
                    _mainWD.Refresh();
                    WriteToConsoleAndLog(ee.ToString());
                    // Goes back to the top of the outer loop, which checks for and deletes any
                    // partly written file before trying again.
                    continue;
                }
                break;
            }
        }
        
        /// <summary>
        /// функция запуска cmd сценариев
        /// </summary>
        public static void StartScriptAndWaitForComplete(string ScriptName)
        {
            // A zeroed 128-byte buffer is passed as the process startup information.
            byte[] si = new byte[128];

            ProcessInfo pi = new ProcessInfo();
            WriteToConsoleAndLog("Start script " + ScriptName);
            
            // КОМАНДА ЗАПУСКА КОМАНДНОЙ СТРОКИ В WINDOWS CE
            if (!CreateProcess("cmd.exe","/c " + ScriptName, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, IntPtr.Zero, si, pi))
            {
                WriteToConsoleAndLog("Start script failed");
                return;
            }
            Int32 Wait;

            // Polls the exit code; STILL_ACTIVE means cmd.exe is still running, so the watchdog is
            // refreshed and the loop waits three seconds.
            while (true)
            {
                if (GetExitCodeProcess(pi.hProcess, out Wait) == true)
                {
                    // Any other exit code ends the wait, whatever the script returned.
                    if (Wait != STILL_ACTIVE) break;
                    Console.Write("*");
                    Thread.Sleep(3000);
                    _mainWD.Refresh();
                }
            }
            // Both handles filled in by CreateProcess are closed once the script has ended.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            WriteToConsoleAndLog("exit code process got");
            WriteToConsoleAndLog("Script excuting finish");
        }
        #region log functions
        /// <summary>
        /// Errors are swallowed, so an undeletable log only means the new entries are appended to
        /// the old ones.
        /// </summary>
        public static void InitLog()
        {
            try
            {
                if(File.Exists(_FileLog))
                {
                    File.Delete(_FileLog);
                }
            }
            catch{}
        }


        /// <summary>
        /// Opens and closes the log on each call, so every line already written stays on disk if
        /// the device resets. Log errors are ignored and the console still gets the text.
        /// </summary>
        public static void WriteToConsoleAndLog(string s)
        {
            Console.WriteLine(s);
            try
            {
                // FileMode.Append creates the log if InitLog removed it.
                FileStream fswd = new FileStream(_FileLog, FileMode.Append, FileAccess.Write, FileShare.Read);
                StreamWriter newerrwr = new StreamWriter(fswd, Encoding.ASCII);
                newerrwr.WriteLine(DateTime.Now.ToLongTimeString() + "  " + s);
                newerrwr.Close();
                fswd.Close();
            }
            catch
            {
            }
        }
        #endregion


        //______________________________________________________________________________________________________
        #region ZipForge1 evend handlers
        //______________________________________________________________________________________________________

        private static void OnConfirmProcessFileDelegate(object sender, string fileName, ProcessOperation operation, ref bool confirm)
        {
            // Every entry is accepted unless one of the exclusion checks below refuses it.
            confirm =  true;
            // Refreshes the watchdog at most once per 10 seconds of extraction, timed from the
            // last refresh or from the start of the call.
            if(_MainWDStopWatch.ElapsedMilliseconds > 10000)
            {
                _mainWD.Refresh();
                _MainWDStopWatch.Reset();
                _MainWDStopWatch.Start();
            }

            // отменяем заливку файла, в нем все еще не порено          
            if((ExcludeZipLauncher == true) && (fileName == _FirmwareMainDir + _FileLauncherCfg)){
                // An exact, case-sensitive comparison with "NANDFLASH\\launcher.cfg", so only that
                // archive path is refused.
                confirm = false;
            }
            // если в main есть reg.xml, то его не перезаписываем
            if((ExcludeRegXml == true) && (fileName == _FirmwareMainDir + _FileRegXml)){
                // Checked independently, so with both flags set both files are refused in the same
                // extraction.
                confirm = false;
            }
        }
        /// <summary>
        /// Logs the failing entry and chooses Ignore, so one bad file does not abort the rest of
        /// the extraction.
        /// </summary>
        private static void OnProcessFileFailureDelegate(object sender, string fileName, ProcessOperation operation, int nativeError, int errorCode, string errorMessage, ref FailureAction action)
        {
            WriteToConsoleAndLog(" ");
            WriteToConsoleAndLog("Firmware: Process File Failure :" + fileName + "    " + errorMessage);
            // Because the failure is ignored here, ExtractFilesFromFirmware can still return true
            // after some entries failed.
            action = FailureAction.Ignore;
            WriteToConsoleAndLog(" ");
        }

        /// <summary>
        /// Only logs each extracted name; the name and attributes passed by reference are left
        /// unchanged.
        /// </summary>
        private static void OnExtractFileDelegate(object sender, ref string fileName, ref System.IO.FileAttributes fileAttr, string comment)
        {
            WriteToConsoleAndLog(" Firmware : Extracting :" + fileName);
        }

        /// <summary>
        /// Cancels the operation when the disk is full instead of waiting for space.
        /// </summary>
        private static void OnDiskFullDelegate(object sender, int volumeNumber, string volumeFileName, ref bool cancel)
        {
            WriteToConsoleAndLog("Firmware: DISK FULL " + volumeFileName);
            // The cancellation is expected to surface as an exception in ExtractFilesFromFirmware,
            // which then logs it and returns false.
            cancel = true;
        }

        //______________________________________________________________________________________________________
        #endregion
        //______________________________________________________________________________________________________

    }
}
