/*
 * Installer and uninstaller helpers for a Windows deployment tool. They launch uninstaller and
 * installer processes, move, copy, back up and restore user data between an old and a new install,
 * merge app lists stored as JSON, manage shortcuts and a shell library, and edit registry values,
 * folder ACLs and COM registration. Many methods catch and log their own exceptions and report
 * failure through a bool or an exit code, while DeleteDirectory, CopyRecursive, MergeJson,
 * LogProcessesWithHandle and RunCmd let errors reach the caller. Child processes go through
 * ExecuteHDFile, which waits and returns the exit code, or RunCmd, which captures output and
 * throws on a non-zero exit. Some restore paths read backups kept in TEMP under names with a BST_
 * prefix and _backup suffix. Files that cannot be deleted or overwritten are renamed to .old and
 * scheduled for deletion at reboot through MoveFileEx.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.Common.HTTP;

namespace BrilaLix.hyperDroid.DeployTool
{
    /// <summary>
    /// All members are static and the class keeps no fields beyond constants, so calls share state
    /// only through the file system, the registry and the process working directory, which
    /// UninstallProduct changes.
    /// </summary>
    public class DeployUtils
    {
        /// <summary>
        /// Bit values match the Win32 MOVEFILE_* flags accepted by MoveFileEx and may be OR-ed
        /// together; this file passes only DelayUntilReboot, with a null destination, which asks
        /// Windows to delete the source at the next restart.
        /// </summary>
        [Flags]
        public enum MoveFileFlags
        {
            None = 0,
            ReplaceExisting = 1,
            CopyAllowed = 2,
            DelayUntilReboot = 4,
            WriteThrough = 8,
            CreateHardlink = 16,
            FailIfNotTrackable = 32,
        }

        /// <summary>
        /// SetLastError = true lets callers read the failure code with Marshal.GetLastWin32Error
        /// right after a false return, as CopyRecursiveWithPendMoves and DeleteRecursive do.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Shell CSIDL identifiers for the all-users desktop and Start Menu, resolved through
        /// GetFolderPath, so the shortcuts created and deleted here live in the common locations
        /// rather than the current user's.
        /// </summary>
        private const int CSIDL_COMMON_DESKTOPDIRECTORY = 0x0019;
        private const int CSIDL_COMMON_STARTMENU = 0x0016;

        /// <summary>
        /// The native helpers loaded from the product's DLLs return an int status; every caller in
        /// this file treats 0 as success and only logs other values instead of failing.
        /// </summary>
        [DllImport("HD-LibraryHandler.dll", CharSet = CharSet.Auto)]
        private static extern int CreateLibrary(string libraryName);

        [DllImport("HD-LibraryHandler.dll", CharSet = CharSet.Auto)]
        private static extern int AddFolderToLibrary(string libraryName, string folderPath);

        /// <summary>
        /// Every caller in this file passes 0 for initializeCom and empty strings for the
        /// description and target arguments.
        /// </summary>
        [DllImport("HD-ShortcutHandler.dll", CharSet = CharSet.Auto)]
        private static extern int CreateShortcut(string target, string shortcutName, string desc, string iconPath, string targetArgs, int initializeCom);

        [DllImport("HD-LibraryHandler.dll", CharSet = CharSet.Auto)]
        private static extern int SetLibraryIcon(string libraryName, string iconPath);

        [DllImport("HD-LibraryHandler.dll", CharSet = CharSet.Auto)]
        private static extern int DeleteLibrary(string libraryName);

        /// <summary>
        /// Writes the resolved path into the caller's StringBuilder, whose capacity sets the buffer
        /// size; the returned HRESULT is not examined by GetFolderPath.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHGetFolderPath(
            IntPtr hwndOwner,
            int nFolder,
            IntPtr hToken,
            uint dwFlags,
            [Out] StringBuilder pszPath);

        [DllImport("Shell32.dll")]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Its result is read only by GetAmdIdentification, which takes 0 to mean an AMD processor.
        /// </summary>
        [DllImport("HD-CpuInfo.dll")]
        private static extern int GetAmdInfo();

        /// <summary>
        /// Runs an uninstaller, waits for it and returns its exit code, or -1 if it could not be
        /// started. A legacy uninstaller in the registered install directory takes precedence;
        /// otherwise the copy under ProgramFiles next to this executable runs. Both receive -u and
        /// the log path quoted after -logfile:. The base registry key and its InstallDir value must
        /// exist, since neither is checked for null before use.
        /// </summary>
        public static int UninstallProduct(string logFilePath)
        {
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                BrilaLix.hyperDroid.Common.Strings.RegBasePath);
            var uninstallerFileNameLegacy = "HD-DeployTool_Uninstaller.exe";

            string instDir = (string)key.GetValue("InstallDir");
            var uninstallerFilePathLegacy = System.IO.Path.Combine(instDir, uninstallerFileNameLegacy);

            Logger.Info("the reg path of unistaller is " + uninstallerFilePathLegacy);
            if (System.IO.File.Exists(uninstallerFilePathLegacy))
            {
                try
                {
                    Logger.Info("Previous Installation Found. Moving to temp and then will uninstall");
                    // ExecuteHDFile catches its own exceptions and returns -1, so a failed launch
                    // of the legacy uninstaller returns -1 from here rather than falling through
                    // to the newer uninstaller.
                    var result = ExecuteHDFile(uninstallerFilePathLegacy, "-u -logfile:\"" + logFilePath + "\"");
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Info("Error Uninstalling from previous uninsatller " + ex.ToString());
                }
            }

            Logger.Info("Uninstalling from new Uninstaller.");
            // SetCurrentDirectory changes the working directory for the whole process, so relative
            // paths resolved by later code in the same process use the executable's folder.
            var exePath = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetEntryAssembly().Location);
            Logger.Info("Set path to {0}", exePath);
            System.IO.Directory.SetCurrentDirectory(exePath);

            // Example: with the running executable in C:\Setup this launches
            // C:\Setup\ProgramFiles\HD-DeployTool_Uninstaller.exe.
            string programFilesPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "ProgramFiles");
            var uninstallerFilePath = System.IO.Path.Combine(programFilesPath, "HD-DeployTool_Uninstaller.exe");
            var resultCode = ExecuteHDFile(uninstallerFilePath, "-u -logfile:\"" + logFilePath + "\"");

            return resultCode;
        }

        /// <summary>
        /// Copies the old install's uninstaller, its .config and its native DLLs into a TEMP folder
        /// and runs it from there, waiting for its exit code; any exception, including a missing
        /// uninstaller executable, yields -1. The folder name is the text of tag.txt in
        /// oldFolderPath: with tag.txt holding ABC the files land in %TEMP%\ABC, and without
        /// tag.txt they go straight into %TEMP%.
        /// </summary>
        internal static int CopyAndRunUninstallerFilesFromTempFolder(string oldFolderPath, string logFilePath)
        {
            try
            {
                var uninstallerFileName = "HD-DeployTool_Uninstaller.exe";
                // If TEMP is unset this is null, and the Path.Combine calls below throw, which the
                // catch turns into -1.
                var tempPath = System.Environment.GetEnvironmentVariable("TEMP");
                var targetPath = String.Empty;
                var sourcePath = System.IO.Path.Combine(oldFolderPath, "tag.txt");
                // targetPath is still empty here, so this first log line shows only the source
                // path.
                Logger.Info("Copying File From " + sourcePath + " to " + targetPath);
                if (System.IO.File.Exists(sourcePath))
                {
                    // The whole file text, untrimmed, becomes the folder name, so any trailing
                    // newline in tag.txt is part of the path.
                    var folderName = System.IO.File.ReadAllText(sourcePath);
                    tempPath = System.IO.Path.Combine(tempPath, folderName);
                    System.IO.Directory.CreateDirectory(tempPath);
                    targetPath = System.IO.Path.Combine(tempPath, "tag.txt");
                    Logger.Info("Copying File From " + sourcePath + " to " + targetPath);
                    System.IO.File.Copy(sourcePath, targetPath, true);
                }

                // The supporting files are optional: each is copied, overwriting an older copy,
                // only when present in oldFolderPath.
                targetPath = System.IO.Path.Combine(tempPath, "HD-Logger-Native.dll");
                sourcePath = System.IO.Path.Combine(oldFolderPath, "HD-Logger-Native.dll");
                Logger.Info("Copying File From " + sourcePath + " to " + targetPath);
                if (System.IO.File.Exists(sourcePath))
                {
                    System.IO.File.Copy(sourcePath, targetPath, true);
                }
                targetPath = System.IO.Path.Combine(tempPath, "HD-LibraryHandler.dll");
                sourcePath = System.IO.Path.Combine(oldFolderPath, "HD-LibraryHandler.dll");
                Logger.Info("Copying File From " + sourcePath + " to " + targetPath);
                if (System.IO.File.Exists(sourcePath))
                {
                    System.IO.File.Copy(sourcePath, targetPath, true);
                }
                targetPath = System.IO.Path.Combine(tempPath, "HD-DeployTool_Uninstaller.exe.config");
                sourcePath = System.IO.Path.Combine(oldFolderPath,
                    "HD-DeployTool_Uninstaller.exe.config");
                Logger.Info("Copying File From " + sourcePath + " to " + targetPath);
                if (System.IO.File.Exists(sourcePath))
                {
                    System.IO.File.Copy(sourcePath, targetPath, true);
                }
                // Unlike the files above, the executable is copied without an existence check, so
                // its absence throws and ends in the catch with -1.
                targetPath = System.IO.Path.Combine(tempPath, uninstallerFileName);
                sourcePath = System.IO.Path.Combine(oldFolderPath, uninstallerFileName);
                System.IO.File.Copy(sourcePath, targetPath, true);
                var result = ExecuteHDFile(targetPath, "-u -logfile:\"" + logFilePath + "\"");
                Logger.Info("Previous Uninstallation result Code " + result.ToString());
                return result;
            }
            catch (Exception ex)
            {
                Logger.Info("Error copying files of previous uninsatller " + ex.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Posts the given form data to the URL from Utils.GetInstallStatsUrl and blocks until the
        /// call returns; any exception is logged by message only and swallowed, so this method
        /// never reports failure to its caller.
        /// </summary>
        public static void SendInstallStats(Dictionary<string, string> data, string oem)
        {
            Logger.Info("Sending install stats to " + Utils.GetInstallStatsUrl());
            try
            {
                Client.Post(Utils.GetInstallStatsUrl(), data, null, false, 10000);
                Logger.Info("install stats sent");
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Runs SendInstallStats on a new thread and returns at once. A new Thread defaults to
        /// IsBackground false, so the process stays alive until the post finishes or fails.
        /// </summary>
        public static void SendInstallStatsAsync(Dictionary<string, string> data, string oem)
        {
            Logger.Info("Sending install stats to " + Utils.GetInstallStatsUrl());
            // The lambda captures the dictionary itself, so changes the caller makes to data after
            // this call can be seen by the sending thread.
            var thread = new Thread(() => SendInstallStats(data, oem));
            Logger.Info("starting a separate thread to send install stats info");
            thread.Start();
        }

        // Delete a directory and all subdirectories and files
        public static void DeleteDirectory(string targetDir)
        {
            // Depth-first: files get Normal attributes so read-only ones can be deleted, each
            // subdirectory is emptied and removed by recursion, and only then is targetDir deleted
            // non-recursively, which needs it to be empty. Nothing is caught: a missing targetDir
            // or a locked file throws out of the whole call, and whatever was already deleted
            // stays deleted.
            string[] files = Directory.GetFiles(targetDir);
            string[] dirs = Directory.GetDirectories(targetDir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(targetDir, false);
        }

        public static bool IsDownGrade(out string installedVersion)
        {
            installedVersion = "";
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(BrilaLix.hyperDroid.Common.Strings.RegBasePath))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    installedVersion = (string)key.GetValue(BrilaLix.hyperDroid.Common.Strings.VersionKeyName, "");
                    Logger.Info("the version in the version.cs file is {0} and in registry is {1}", 
                        Strings.BstVersion, installedVersion);
                    var regVersion = new Version(installedVersion);
                    var bstVersion = new Version(Strings.BstVersion);
                    if (bstVersion < regVersion)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(
                    "Caught exception, returning false for isDowngrade ex : {0}",
                    ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Starts filePath with args using default StartInfo settings, blocks until it exits and
        /// returns its exit code. Any failure to start returns -1, which callers cannot tell apart
        /// from a child that itself exits with -1. No streams are redirected, so the child's output
        /// is not captured.
        /// </summary>
        public static int ExecuteHDFile(string filePath, string args)
        {
            try
            {
                Logger.Info(string.Format("Inside ExecuteHDFile : {0} {1}", filePath, args));
                var process = new System.Diagnostics.Process();
                process.StartInfo.FileName = filePath;
                process.StartInfo.Arguments = args;
                process.Start();
                process.WaitForExit();
                return process.ExitCode;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error Occured : {0}", ex.ToString()));
                return -1;
            }
        }

        /// <summary>
        /// Returns true at the first argument equal to -u exactly; the match is case-sensitive and
        /// whole, so -U or -upgrade do not count, and an empty array returns false.
        /// </summary>
        public static bool IsUpgradeScenario(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                Logger.Info("The value of arg:{0} is {1}", i, args[i]);
                if (args[i] == "-u")
                {
                    Logger.Info("returning true");
                    return true;
                }
            }
            Logger.Info("returning false");
            return false;
        }

        /// <summary>
        /// The two removals sit in separate try blocks, so failing to delete the product folder
        /// under Local AppData does not stop removal of the tile shortcut folder; DeleteDirectory
        /// throws on a missing folder, which is logged and ignored here.
        /// </summary>
        public static void CleanUpLocalAppData()
        {
            var localAppDataDir = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);

            try
            {
                string BstLocalAppdataDir = Path.Combine(localAppDataDir, "BrilaLix");
                DeployUtils.DeleteDirectory(BstLocalAppdataDir);
                Logger.Info("Local app data files removed");
            }
            catch (Exception ex)
            {
                Logger.Info("Failed to remove local app data files. Err: " + ex.Message);
            }

            try
            {
                string BstTileIconsDir = Path.Combine(localAppDataDir, "Microsoft\\Windows\\Application Shortcuts\\BrilaLix\\");
                DeployUtils.DeleteDirectory(BstTileIconsDir);
                Logger.Info("Tiles removed");
            }
            catch (Exception ex)
            {
                Logger.Info("Failed to remove tiles. Err: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns everything after the first colon of the first argument that starts with
        /// -logfile: and has text after it, or an empty string. Example: -logfile:C:\logs\setup.log
        /// yields C:\logs\setup.log, since IndexOf finds the colon after logfile, not the drive
        /// colon. A bare -logfile: is skipped and the search goes on with later arguments.
        /// </summary>
        public static string ParseArgsForLogFilePath(string[] args)
        {
            foreach (var s in args)
            {
                if (s.StartsWith("-logfile:"))
                {
                    var i = s.IndexOf(':');
                    if (i + 1 < s.Length)
                    {
                        return s.Substring(i + 1);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Re-runs this same executable as a child process through ExecuteHDFile and returns its
        /// exit code. Example: filesDir C:\F, dataDir C:\D, silent and log C:\l.txt give the
        /// arguments "C:\F" "C:\D" -u -s -logfile:"C:\l.txt", so the two paths are positional and
        /// precede the flags.
        /// </summary>
        public static int InstallUpgrade(
            string dataDir,
            string filesDir,
            bool isSilent, string logFilePath)
        {
            Logger.Info(
                "Installing Upgrade, dataDir = {0}, filesDir = {1}",
                dataDir, filesDir);

            // Quoting is applied after the first log line, so paths with spaces reach the child as
            // single arguments.
            filesDir = "\"" + filesDir + "\"";
            dataDir = "\"" + dataDir + "\"";
            string flags = "-u";
            if (isSilent)
            {
                flags += " -s";
            }
            flags = flags + " -logfile:\"" + logFilePath + "\"";

            string exeName =
                System.Reflection.Assembly.GetEntryAssembly().Location;
            Logger.Info(
                "the installerFilePath is {0}",
                exeName);

            return ExecuteHDFile(
                    exeName,
                    filesDir + " " + dataDir +  " " + flags);
        }

        //there is this case where handleprocess (call to NtQueryObject()) gets stuck
        //hence to add some logs for more info about that this will give processes that have handle to
        // given directory or file
        public static void LogProcessesWithHandle(string path)
        {
            // HD-Handle.exe is given as a bare name and is found through the normal Windows
            // executable search. Output is read to the end before WaitForExit so a full stdout
            // pipe cannot stall the child; nothing is caught, so a missing tool throws to the
            // caller.
            var process = new Process();
            process.StartInfo.FileName = "HD-Handle.exe";
            var eulaOption = "-accepteula";
            process.StartInfo.Arguments = string.Format("{0} \"{1}\"", eulaOption, path);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Logger.Info("the handle exe output for {0} is {1}", path, output);
        }

        /// <summary>
        /// Moves the Android data and SD card sparse folders and the Root.fs and Prebundled.fs
        /// images from the old VM directory into the new one. If any of the four old items is
        /// missing, it instead restores from TEMP backups when the OEM setting allows it, and after
        /// success restores gadget data as well. Returns false when no backup path applies or an
        /// exception escapes the move steps.
        /// </summary>
        public static bool RestoreAndroidUserData(string vmDir, string newVmDir)
        {
            Logger.Info("RestoreAndroidUserData");
            Logger.Info("the vmdir is {0} and newvmDir is {1}", vmDir, newVmDir);
            try
            {
                string dataFbsDirPath = Path.Combine(newVmDir, "Data.sparsefs");
                string sdcardFbsDirPath = Path.Combine(newVmDir, "SDCard.sparsefs");
                string rootfsPath = Path.Combine(newVmDir, "Root.fs");
                string prebundlefsPath = Path.Combine(newVmDir, "Prebundled.fs");

                string oldDataFbsDirPath = Path.Combine(vmDir, "Data.sparsefs");
                string oldSdcardFbsDirPath = Path.Combine(vmDir, "SDCard.sparsefs");
                string oldRootfsPath = Path.Combine(vmDir, "Root.fs");
                string oldPrebundlefsPath = Path.Combine(vmDir, "Prebundled.fs");

                // Check if Android data present, if not try to restore it from the temp folder.
                if (!Directory.Exists(oldDataFbsDirPath) || !Directory.Exists(oldSdcardFbsDirPath)
                    || !File.Exists(oldRootfsPath) || !File.Exists(oldPrebundlefsPath))
                {
                    if (Oem.Instance.IsAndroidDataToBeRestored)
                    {
                        bool success = false;
                        success = RestoreAndroidDataFromTemp(newVmDir);
                        if (success == true)
                        {
                            // Gadget userdata is present, restore it
                            newVmDir = Directory.GetParent(newVmDir).FullName;
                            Logger.Info("the new vmDir for gadget data is " + newVmDir);
                            RestoreGadgetUserData(newVmDir);
                        }
                        return success;
                    }
                    else
                    {
                        Logger.Info("No data back up found");
                        return false;
                    }
                }

                // Directory.Move cannot cross volumes and fails on locked files; the fallback
                // copies and then deletes the sources. If the data folder moved before the SD card
                // move threw, CopyDir finds no source for it and returns at once.
                try
                {
                    MoveDir(oldDataFbsDirPath, dataFbsDirPath);
                    MoveDir(oldSdcardFbsDirPath, sdcardFbsDirPath);
                }
                catch (Exception e)
                {
                    Logger.Info("Caught exception: {0} Unable Move trying Copy ", e.ToString());
                    DeployUtils.CopyDir(oldDataFbsDirPath, dataFbsDirPath, true);
                    DeployUtils.CopyDir(oldSdcardFbsDirPath, sdcardFbsDirPath, true);
                }
                // The images are moved only when neither exists in the new folder; if the new
                // install already holds one or both, the old images stay in vmDir untouched.
                if (!File.Exists(rootfsPath) && !File.Exists(prebundlefsPath))
                {
                    Logger.Info(
                        "The destination file does not exists, moving the old Rootfs and Prebundledfs, partial Upgrade scenario");
                    File.Move(oldRootfsPath, rootfsPath);
                    File.Move(oldPrebundlefsPath, prebundlefsPath);
                    Logger.Info("File move done");
                }
                else
                {
                    Logger.Info("rootfs and prebundled fs already exists, not a partial upgrade scenario");

                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces destDir with sourceDir by renaming: an existing destDir is first renamed to
        /// destDir_temp, then sourceDir is renamed to destDir, and the finally block deletes
        /// destDir_temp whether or not the second rename succeeded. After a failed second rename
        /// destDir is therefore absent, and RestoreAndroidUserData falls back to CopyDir. A
        /// destDir_temp left from an earlier run makes the first rename throw an IOException, which
        /// propagates.
        /// </summary>
        private static void MoveDir(string sourceDir, string destDir)
        {
            Logger.Info("Moving source : {0} to destination :{1}", sourceDir, destDir);
            var tempDest = destDir + "_temp";

            try
            {
                Directory.Move(destDir, tempDest);
                Logger.Info("Move destination to temp successful");
            }
            catch (DirectoryNotFoundException ex)
            {
                Logger.Info("Caught DirectoryNotFoundException : {0}", ex.ToString());
            }

            try
            {
                Directory.Move(sourceDir, destDir);
            }
            finally
            {
                Logger.Info("finally executing code to delete {0}", tempDest);
                if (Directory.Exists(tempDest))
                {
                    DeleteDirectory(tempDest);
                }
            }
        }

        /// <summary>
        /// Copies the two TEMP backup folders into the new VM folder, deleting each backup once it
        /// fully copied. Both must exist, otherwise nothing is copied and false is returned. True
        /// means both backups existed and no exception escaped, not that every file copied, since
        /// CopyDir's result does not feed the return value.
        /// </summary>
        public static bool RestoreAndroidDataFromTemp(string newVmDir)
        {
            Logger.Info("Restoring Android data from previous installation");
            try
            {
                string tempPath = System.Environment.GetEnvironmentVariable("TEMP");
                string androidBackupDir = Path.Combine(tempPath, "BST_Data.sparsefs_backup");
                string sdcardBackupDir = Path.Combine(tempPath, "BST_SDCard.sparsefs_backup");

                string dataFbsDirPath = Path.Combine(newVmDir, "Data.sparsefs");
                string sdcardFbsDirPath = Path.Combine(newVmDir, "SDCard.sparsefs");

                if (!Directory.Exists(androidBackupDir) || !Directory.Exists(sdcardBackupDir))
                {
                    Logger.Error("No data backup from previous installations");
                    return false;
                }

                CopyDir(androidBackupDir, dataFbsDirPath, true);
                CopyDir(sdcardBackupDir, sdcardFbsDirPath, true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Restores gadget files from TEMP backups into newVmDir\UserData. Without the apps.json
        /// backup the method returns before icons and user folders are touched. When the shipped
        /// apps.json exists, the backup's non-system apps are merged into it and the backup is
        /// deleted; if the shipped file is absent, the backup stays and the loop below moves it in
        /// as apps.json. Any exception stops the remaining steps and is only logged.
        /// </summary>
        public static void RestoreGadgetUserData(string newVmDir)
        {
            Logger.Info("Restoring Gadget User Data");
            string tempPath = System.Environment.GetEnvironmentVariable("TEMP");

            try
            {
                // Restore apps.json
                var backupSourcePath = Path.Combine(tempPath, "BST_apps.json_backup");
                var backupTargetPath = newVmDir + "\\UserData\\Gadget\\apps.json";
                if (!File.Exists(backupSourcePath))
                {
                    Logger.Info("File does not exist : " + backupSourcePath);
                    return;
                }
                else if (File.Exists(backupTargetPath))
                {
                    Logger.Info("Merging shipped apps.json with backup.");
                    DeployUtils.MergeJson(backupTargetPath, backupSourcePath);
                    File.Delete(backupSourcePath);
                }

                // Restore gadget app icons
                foreach (string file in Directory.GetFiles(tempPath))
                {
                    backupSourcePath = file;
                    var filePrefix = "BST_";
                    var fileSuffix = "_backup";
                    string fileName = Path.GetFileName(file);
                    if (fileName.StartsWith(filePrefix)
                        && fileName.EndsWith(fileSuffix))
                    {
                        string appName = fileName.Substring(filePrefix.Length,
                            fileName.Length - (filePrefix.Length + fileSuffix.Length));
                        backupTargetPath = newVmDir + "\\UserData\\Gadget\\" + appName;
                        if (File.Exists(backupTargetPath))
                        {
                            Logger.Info("Icon file shipped. Deleting backed up gadget file " + backupSourcePath);
                            File.Delete(backupSourcePath);
                        }
                        else
                        {
                            Logger.Info("Move: " + backupSourcePath + " -> " + backupTargetPath);
                            File.Move(backupSourcePath, backupTargetPath);
                        }
                    }
                }

                // Restore user data folders
                var inputMapperBackupDir = Path.Combine(tempPath, "BST_InputMapper_backup");
                var libraryBackupDir = Path.Combine(tempPath, "BST_Library_backup");
                var appsyncBackupDir = Path.Combine(tempPath, "BST_AppSync_backup");
                var sharedFolderBackupDir = Path.Combine(tempPath, "BST_SharedFolder_backup");
                var inputMapperTargetDir = newVmDir + "\\UserData\\InputMapper";
                var libraryTargetDir = newVmDir + "\\UserData\\Library";
                var appsyncTargetDir = newVmDir + "\\UserData\\AppSync";
                var sharedFolderTargetDir = newVmDir + "\\UserData\\SharedFolder";
                // CopyDir treats a missing backup folder as success and deletes an empty one, so
                // absent backups are skipped; an existing target folder is deleted and replaced,
                // and each backup is removed only if all of its files copied.
                CopyDir(inputMapperBackupDir, inputMapperTargetDir, true);
                CopyDir(libraryBackupDir, libraryTargetDir, true);
                CopyDir(appsyncBackupDir, appsyncTargetDir, true);
                CopyDir(sharedFolderBackupDir, sharedFolderTargetDir, true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Kills the product's helper processes by name through Utils.KillProcessesByName; the
        /// front end's process name depends on Strings.IsEngineLegacy, so only the name matching
        /// the installed engine is in the list.
        /// </summary>
        public static void QuitProcessesBeforeRecovery()
        {
            Logger.Info("Killing all HD-Processes before running installer in recoverymode");
            string frontEnd;
            if (Strings.IsEngineLegacy())
            {
                frontEnd = "HD-Frontend";
            }
            else
            {
                frontEnd = "HD-Plus-Frontend";
            }
            var processes = new[]
                                {
                                    "HD-ApkHandler", "HD-Adb", frontEnd,
                                    "HD-Restart", "HD-RunApp", "HD-Agent"
                                };
            Utils.KillProcessesByName(processes);
        }
        /// <summary>
        /// Replaces dstDir with a copy of srcDir and returns false if any single file failed to
        /// copy. A missing srcDir is logged and returns true, and an empty srcDir is deleted and
        /// returns true without touching dstDir. An existing dstDir is deleted first, and a failure
        /// there is only logged; File.Copy without overwrite then fails on any file still present,
        /// making the result false. srcDir is deleted only when deleteAfterCopy is set and every
        /// copy succeeded, so a partial copy keeps the source.
        /// </summary>
        public static bool CopyDir(string srcDir, string dstDir, bool deleteAfterCopy)
        {
            bool success = true;
            if (!Directory.Exists(srcDir))
            {
                Logger.Error("Directory does not exist: " + srcDir);
                return true;
            }

            if ((Utils.IsDirectoryEmpty(srcDir)))
            {
                Logger.Info(String.Format("{0} is empty. Deleting it.", srcDir));
                DeleteDirectory(srcDir);
                return true;
            }

            Logger.Info("Copy: " + srcDir + " -> " + dstDir);
            if (Directory.Exists(dstDir))
            {
                Logger.Info("Deleting stale folder: " + dstDir);
                try
                {
                    DeleteDirectory(dstDir);
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception when deleting " + dstDir + ". Ignoring");
                    Logger.Error(ex.Message);
                }
            }
            // Waits one second, then polls up to three more times at one-second intervals while
            // dstDir is still reported, about four seconds at most; CreateDirectory then succeeds
            // even if the folder never went away.
            Thread.Sleep(1000);
            int tries = 3;
            while ((tries > 0) && Directory.Exists(dstDir))
            {
                tries--;
                Thread.Sleep(1000);
            }
            Directory.CreateDirectory(dstDir);

            // Walks every nested directory as one flat list. Each target swaps the srcDir prefix
            // for dstDir: with srcDir C:\a, dstDir D:\b and dir C:\a\x\y this gives D:\b\x\y, so
            // srcDir must be given without a trailing separator or the first separator is lost.
            var dirs = Directory.GetDirectories(srcDir, "*", SearchOption.AllDirectories);
            foreach (var dir in dirs)
            {
                var destdir = dstDir + dir.Substring(srcDir.Length);
                Directory.CreateDirectory(destdir);
                var fList = Directory.GetFiles(dir);
                foreach (var f in fList)
                {
                    var dstF = destdir + "\\" + Path.GetFileName(f);
                    Logger.Info("Copy: " + f + " -> " + dstF);
                    try
                    {
                        File.Copy(f, dstF);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception when copying " + f);
                        Logger.Error(ex.Message);
                        success = false;
                    }
                }
            }

            // Only top-level files remain; files inside subdirectories were copied by the loop
            // above.
            var list = Directory.GetFiles(srcDir);
            foreach (var f in list)
            {
                var dstF = Path.Combine(dstDir, Path.GetFileName(f));
                Logger.Info("Copy: " + f + " -> " + dstF);
                try
                {
                    File.Copy(f, dstF);
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception when copying " + f);
                    Logger.Error(ex.Message);
                    success = false;
                }
            }
            if (deleteAfterCopy && success)
            {
                Logger.Info("Deleting folder: " + srcDir);
                try
                {
                    DeleteDirectory(srcDir);
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception when deleting " + srcDir + ". Ignoring");
                    Logger.Error(ex.Message);
                }
            }
            return success;
        }
        /// <summary>
        /// Resolves a CSIDL through SHGetFolderPath with no owner window or token and flags 0, into
        /// a 260-character buffer. The HRESULT is not examined, so a failed lookup returns whatever
        /// the buffer holds, an empty string if nothing was written.
        /// </summary>
        public static string GetFolderPath(int CSIDL)
        {
            StringBuilder strPath = new StringBuilder(260);
            SHGetFolderPath(IntPtr.Zero, CSIDL, IntPtr.Zero, 0, strPath);
            return strPath.ToString();
        }

        /// <summary>
        /// Carries host-side user data from an old UserData folder into a new one. apps.json is
        /// merged first and the old copy deleted, so the later copy of the whole Gadget folder
        /// cannot overwrite the merged file; if the new apps.json is absent, that copy brings the
        /// old one across unchanged. Only a failure in the merge step returns false; the
        /// CopyRecursive calls are unguarded, so a missing AppSync, Library, Gadget or SharedFolder
        /// in the old tree throws to the caller.
        /// </summary>
        public static bool RestoreHostUserData(string oldUserDataDir, string newUserDataDir)
        {
            Logger.Info("RestoreHostUserData");

            // Restore apps.json
            string backupSourcePath, backupTargetPath;
            try
            {
                backupSourcePath = Path.Combine(oldUserDataDir, "Gadget\\apps.json");
                backupTargetPath = Path.Combine(newUserDataDir, "Gadget\\apps.json");
                if (!File.Exists(backupSourcePath))
                {
                    Logger.Info("File does not exist: " + backupSourcePath);
                }
                else if (File.Exists(backupTargetPath))
                {
                    Logger.Info("Merging shipped apps.json file with backup");
                    DeployUtils.MergeJson(backupTargetPath, backupSourcePath);
                    File.Delete(backupSourcePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Info(ex.ToString());
                return false;
            }

            // Restore Appsync
            var AppSyncBackup = Path.Combine(oldUserDataDir, "AppSync");
            var AppSyncNew = Path.Combine(newUserDataDir, "AppSync");
            DeployUtils.CopyRecursive(AppSyncBackup, AppSyncNew);

            // Restore Library
            var LibraryBackup = Path.Combine(oldUserDataDir, "Library");
            var LibraryNew = Path.Combine(newUserDataDir, "Library");
            DeployUtils.CopyRecursive(LibraryBackup, LibraryNew);

            // Restore Gadget
            var GadgetBackup = Path.Combine(oldUserDataDir, "Gadget");
            var GadgetNew = Path.Combine(newUserDataDir, "Gadget");
            DeployUtils.CopyRecursive(GadgetBackup, GadgetNew);

            // Restore SharedFolder
            var SharedFolderBackup = Path.Combine(oldUserDataDir, "SharedFolder");
            var SharedFolderNew = Path.Combine(newUserDataDir, "SharedFolder");
            DeployUtils.CopyRecursive(SharedFolderBackup, SharedFolderNew);

            // Restore userfiles
            var inputMapperDir = Path.Combine(oldUserDataDir, "InputMapper");
            var userFilesBackup = Path.Combine(inputMapperDir, "UserFiles");

            // backup of older profile.zip's if exists in old location
            var oldProfilesZipPath = Path.Combine(inputMapperDir, "Profiles.zip");
            // An old Profiles.zip directly under InputMapper is deleted from the old tree and not
            // carried over; of InputMapper, only the UserFiles subfolder is copied, and only if it
            // exists.
            if (File.Exists(oldProfilesZipPath))
            {
                Logger.Info("Profiles Zip Path exists at older location {0}", oldProfilesZipPath);
                File.Delete(oldProfilesZipPath);
                Logger.Info("the older profiles zip path is deleted");
            }

            var userFilesNew = Path.Combine(newUserDataDir, "InputMapper\\UserFiles");
            if (Directory.Exists(userFilesBackup))
            {
                DeployUtils.CopyRecursive(userFilesBackup, userFilesNew);
            }
            return true;

        }

        /// <summary>
        /// Writes the first length entries of json as a JSON array of objects. The five fields
        /// name, img, package, activity and system are always written; version, display, url and
        /// appstore only when not null. The explicit length lets MergeJson pass an array whose tail
        /// was allocated but never filled.
        /// </summary>
        private static void writeJson(App[] json, CodeTitans.JSon.IJSonWriter writer, int length)
        {
            Logger.Info("Writing json object array to json writer");
            writer.WriteArrayBegin();
            for (int x = 0; x < length; ++x)
            {
                writer.WriteObjectBegin();
                writer.WriteMember("name", json[x].name);
                writer.WriteMember("img", json[x].img);
                writer.WriteMember("package", json[x].package);
                writer.WriteMember("activity", json[x].activity);
                writer.WriteMember("system", json[x].system);
                if (json[x].version != null)
                {
                    writer.WriteMember("version", json[x].version);
                }
                if (json[x].display != null)
                {
                    writer.WriteMember("display", json[x].display);
                }
                if (json[x].url != null)
                {
                    writer.WriteMember("url", json[x].url);
                }
                if (json[x].appstore != null)
                {
                    writer.WriteMember("appstore", json[x].appstore);
                }
                writer.WriteObjectEnd();
            }
            writer.WriteArrayEnd();
        }

        /// <summary>
        /// Treats input as a JSON array and converts each element with the App constructor, keeping
        /// source order; an input of length 0 gives an empty array.
        /// </summary>
        public static App[] getJson(CodeTitans.JSon.IJSonObject input)
        {
            Logger.Info("Converting json string to object array");
            App[] json = new App[input.Length];
            for (int x = 0; x < input.Length; ++x)
            {
                json[x] = new App(input[x]);
            }
            return json;
        }

        /// <summary>
        /// Copies an existing shortcut file from the all-users desktop into the all-users Start
        /// Menu under the same name, and does nothing if the desktop shortcut is absent. File.Copy
        /// does not overwrite, so an entry already in the Start Menu makes the copy throw, which is
        /// only logged.
        /// </summary>
        public static void CreateStartMenuShortcut(string desktopShortcut)
        {
            string startMenuDir = GetFolderPath(CSIDL_COMMON_STARTMENU);
            string desktopDir = GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);

            string targetFile = System.IO.Path.Combine(desktopDir,
                desktopShortcut);
            if (System.IO.File.Exists(targetFile))
            {
                string shortcutPath = System.IO.Path.Combine(startMenuDir,
                    desktopShortcut);
                try
                {
                    System.IO.File.Copy(targetFile, shortcutPath);
                    Logger.Info("the start menu shortcut is created");
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not create the start menu shortcut, err: {0}",  ex.ToString());
                }
            }
        }

        /// <summary>
        /// Creates an all-users desktop shortcut named desktopShortcut that targets
        /// HD-StartLauncher.exe in the given program folder, using ProductLogo.ico from the same
        /// folder as its icon. Returns false on any non-zero native status; on success it sends a
        /// shell change notification so the shell refreshes the icon, as the log line states.
        /// </summary>
        public static bool CreateStartLauncherShortCut(string brilaLixProgramFiles,
            string desktopShortcut)
        {

            string desktopDir = GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);
            var iconPath = brilaLixProgramFiles + "\\ProductLogo.ico";
            var target = System.IO.Path.Combine(brilaLixProgramFiles, "HD-StartLauncher.exe");

            var result = CreateShortcut(target, System.IO.Path.Combine(desktopDir,
                desktopShortcut), "", iconPath, "", 0);

            if (result != 0)
            {
                Logger.Info("Couldn't create desktop shorcut for HD-StartLauncher.exe");
                return false;
            }
            else
            {
                Logger.Info("The shortCut created successfully");
                Logger.Info("refreshing to change the icon");
                SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero);
            }
            return true;
        }

        /// <summary>
        /// Removes the shell library and its shortcuts on OS version 6.1 (Windows 7) or later and
        /// does nothing on earlier versions. The call DeleteLibrary(libraryName) binds to the
        /// native overload because of its string argument. A failed native delete is only logged,
        /// and the desktop .lnk and the current user's .library-ms file are still removed; any
        /// exception ends the method and is logged.
        /// </summary>
        public static void DeleteLibrary()
        {
            try
            {
                System.Version OsVersion = System.Environment.OSVersion.Version;
                System.Version win7Version = new System.Version(6, 1);
                if (OsVersion >= win7Version)
                {
                    Logger.Info("Deleting Library");

                    string desktopDir = GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);
                    var libraryName = BrilaLix.hyperDroid.Common.Strings.LibraryName;
                    var deleteResult = DeleteLibrary(libraryName);

                    if (deleteResult == 0)
                    {
                        Logger.Info("DeleteLibrary Success.");
                    }
                    else
                    {
                        Logger.Info("DeleteLibrary Fail. result: " + deleteResult);
                    }
                    string libraryShortcutName = libraryName + ".lnk";
                    string libraryShortcutPath = System.IO.Path.Combine(desktopDir, libraryShortcutName);
                    if (System.IO.File.Exists(libraryShortcutPath))
                    {
                        System.IO.File.Delete(libraryShortcutPath);
                    }
                    var appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                    string libraryFilePath = System.IO.Path.Combine(appDataPath,
                        "Microsoft\\Windows\\Libraries");
                    var libFolderName = libraryName + ".library-ms";
                    libraryFilePath = System.IO.Path.Combine(libraryFilePath, libFolderName);
                    if (System.IO.File.Exists(libraryFilePath))
                    {
                        Logger.Info("Deleting {0}", libraryFilePath);
                        System.IO.File.Delete(libraryFilePath);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Info("Delete library gave exception: ex {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Deletes the named shortcut from the all-users desktop if present; a failure is logged,
        /// not thrown.
        /// </summary>
        public static void DeleteStartLauncherShortcut(string desktopShortcut)
        {
            Logger.Info("Trying to delete the desktop shortcut icon");
            var desktopDir = GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);
            var shortcutPath = System.IO.Path.Combine(desktopDir,
                desktopShortcut);

            Logger.Info("The desktop shortcut name is {0}", shortcutPath);

            if (System.IO.File.Exists(shortcutPath))
            {
                try
                {
                    System.IO.File.Delete(shortcutPath);
                    Logger.Info("the shortcut icon is deleted");
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not delete the desktop shortcut err:{0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Mirrors DeleteStartLauncherShortcut for the all-users Start Menu, matching the copy that
        /// CreateStartMenuShortcut places there under the same name.
        /// </summary>
        public static void DeleteStartMenuShortcut(string desktopShortcut)
        {
            Logger.Info("trying to delete the start menu shortcut item");
            string startMenuDir = GetFolderPath(CSIDL_COMMON_STARTMENU);
            string startMenuName = System.IO.Path.Combine(startMenuDir,
                desktopShortcut);

            Logger.Info("The startmenu shortcut name is {0}", startMenuName);
            if (System.IO.File.Exists(startMenuName))
            {
                try
                {
                    System.IO.File.Delete(startMenuName);
                    Logger.Info("The start menu short cut is deleted");
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not delete the start menu shortcut err {0}", ex.ToString());
                }
            }
        }
        /// <summary>
        /// Creates the shell library over UserData\Library\&lt;MyAppsDir&gt; in the program data
        /// folder and gives it folder.ico from the program files folder. It runs only on OS version
        /// 6.1 or later and only when feature 8192 is enabled; each native step is attempted even
        /// if the previous one failed, with failures only logged. The shortcut targets the
        /// .library-ms under %Public%\Libraries and goes to the all-users desktop when feature
        /// 33554432 is enabled, otherwise into the InstallDir read from a fixed registry key.
        /// </summary>
        internal static void CreateLibrary(string bstProgramFilesDir, string bstProgramDataDir)
        {
            try
            {
                Logger.Info("CreateLibrary called.");
                System.Version OsVersion = System.Environment.OSVersion.Version;
                System.Version win7Version = new System.Version(6, 1);
                if (OsVersion >= win7Version)
                {
                    string brilaLixProgramFilesDir = bstProgramFilesDir + "\\";
                    string libraryDirPath = System.IO.Path.Combine(bstProgramDataDir, "UserData\\Library");
                    string myAppsDirPath = System.IO.Path.Combine(libraryDirPath, BrilaLix.hyperDroid.Common.Strings.MyAppsDir);
                    string folderIconPath = System.IO.Path.Combine(brilaLixProgramFilesDir, "folder.ico");
                    string desktopDir = GetFolderPath(CSIDL_COMMON_DESKTOPDIRECTORY);

                    if (!BrilaLix.hyperDroid.Common.Features.IsFeatureEnabled(8192UL))
                    {
                        Logger.Info("Create library feature is disabled");
                        return;
                    }

                    var libraryName = BrilaLix.hyperDroid.Common.Strings.LibraryName;
                    Logger.Info("Performing library ops");
                    // Binds to the native CreateLibrary(string), not to this method, because only
                    // the extern overload takes a single argument.
                    var result = CreateLibrary(libraryName);
                    if (result == 0)
                    {
                        Logger.Info("CreateLibrary Success.");
                    }
                    else
                    {
                        Logger.Info("CreateLibrary Fail. result: " + result);
                    }
                    result = AddFolderToLibrary(libraryName, myAppsDirPath);
                    if (result == 0)
                    {
                        Logger.Info("AddFolderToLibrary Success");
                    }
                    else
                    {
                        Logger.Info("AddFolderToLibrary Fail. result: " + result);
                    }
                    result = SetLibraryIcon(libraryName, folderIconPath);
                    if (result == 0)
                    {
                        Logger.Info("SetLibraryIcon Success");
                    }
                    else
                    {
                        Logger.Info("SetLibraryIcon Fail");
                    }

                    var allUsersLibraryFolder = System.Environment.ExpandEnvironmentVariables("%Public%");
                    var allUserLibPath = System.IO.Path.Combine(allUsersLibraryFolder, "Libraries");
                    var libFolderPath = libraryName + ".library-ms";
                    var libShortcutPath = libraryName + ".lnk";
                    allUserLibPath = System.IO.Path.Combine(allUserLibPath, libFolderPath);
                    if (BrilaLix.hyperDroid.Common.Features.IsFeatureEnabled(33554432UL))
                    {
                        result = CreateShortcut(allUserLibPath, System.IO.Path.Combine(desktopDir,
                            libShortcutPath), "", folderIconPath, "", 0);
                    }
                    else
                    {
                        // Neither the key nor its InstallDir value is checked for null; a missing
                        // one throws into the outer catch, which skips the shortcut and the final
                        // log line.
                        var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\BrilaLix");
                        var instDir = (string)key.GetValue("InstallDir");
                        key.Close();

                        result = CreateShortcut(allUserLibPath, System.IO.Path.Combine(instDir,
                            libShortcutPath), "", folderIconPath, "", 0);
                    }
                    if (result != 0)
                    {
                        Logger.Info("Couldn't create desktop shorcut for library");
                    }
                }
                Logger.Info("CreateLibrary end.");
            }
            catch (Exception ex)
            {
                Logger.Info("Caught exception in create library: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Grants the group behind the well-known world SID S-1-1-0, translated to its local
        /// account name so localized systems work, Modify rights on folder, inherited by subfolders
        /// and files. The rule is added to the existing ACL, not replacing it. Returns false and
        /// logs on any failure, such as a missing folder or insufficient rights.
        /// </summary>
        public static bool SetFolderPermissions(string folder)
        {
            try
            {
                string everyOne = new SecurityIdentifier("S-1-1-0")
                    .Translate(typeof(NTAccount)).ToString();
                Logger.Info(string.Format("Setting directory permissions for {0}", folder));
                DirectoryInfo DI = new DirectoryInfo(folder);
                DirectorySecurity DS = DI.GetAccessControl();
                DS.AddAccessRule(new FileSystemAccessRule(everyOne,
                FileSystemRights.Modify, InheritanceFlags.ContainerInherit |
                InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
                DI.SetAccessControl(DS);

                return true;
            }
            catch (System.Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Reorders a DACL into canonical form, since .NET refuses rule changes on a non-canonical
        /// ACL: explicit deny, explicit object deny, explicit allow, explicit object allow, then
        /// every inherited entry, each group in its original relative order. It works on an SDDL
        /// copy and writes back only at the end. ACEs of any other type join no list, so the count
        /// check aborts without changing objectSecurity rather than dropping them.
        /// </summary>
        private static void CanonicalizeDacl(NativeObjectSecurity objectSecurity)
        {
            Logger.Info("Will Canonicalize AccessRules if not already Canonical");

            if (objectSecurity == null)
            {
                Logger.Error("Null Security Object");
                return;
            }

            if (objectSecurity.AreAccessRulesCanonical)
            {
                Logger.Info("Rules Already Canonical");
                return;
            }

            Logger.Info("Rules Not Canonical");

            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(
                objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));

            List<CommonAce> implicitDenyDacl = new List<CommonAce>();
            List<CommonAce> implicitDenyObjectDacl = new List<CommonAce>();
            List<CommonAce> inheritedDacl = new List<CommonAce>();
            List<CommonAce> implicitAllowDacl = new List<CommonAce>();
            List<CommonAce> implicitAllowObjectDacl = new List<CommonAce>();

            AceEnumerator enumerator = descriptor.DiscretionaryAcl
                .GetEnumerator();
            while (enumerator.MoveNext())
            {
                CommonAce ace = (CommonAce)enumerator.Current;

                // Inherited entries go last whether they allow or deny, keeping the order in which
                // they arrived from parent objects.
                if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                {
                    inheritedDacl.Add(ace);
                    continue;
                }

                switch (ace.AceType)
                {
                    case AceType.AccessAllowed:
                        implicitAllowDacl.Add(ace);
                        break;
                    case AceType.AccessDenied:
                        implicitDenyDacl.Add(ace);
                        break;
                    case AceType.AccessAllowedObject:
                        implicitAllowObjectDacl.Add(ace);
                        break;
                    case AceType.AccessDeniedObject:
                        implicitDenyObjectDacl.Add(ace);
                        break;
                }
            }

            int aceIndex = 0;
            RawAcl newDacl = new RawAcl(descriptor.DiscretionaryAcl.Revision,
                descriptor.DiscretionaryAcl.Count);

            foreach (CommonAce ace in implicitDenyDacl)
            {
                newDacl.InsertAce(aceIndex++, ace);
            }

            foreach (CommonAce ace in implicitDenyObjectDacl)
            {
                newDacl.InsertAce(aceIndex++, ace);
            }

            foreach (CommonAce ace in implicitAllowDacl)
            {
                newDacl.InsertAce(aceIndex++, ace);
            }

            foreach (CommonAce ace in implicitAllowObjectDacl)
            {
                newDacl.InsertAce(aceIndex++, ace);
            }

            foreach (CommonAce ace in inheritedDacl)
            {
                newDacl.InsertAce(aceIndex++, ace);
            }

            // Example: a DACL of five entries where one has a type outside the four handled cases
            // yields four inserts, 4 differs from 5, and nothing is written back.
            if (aceIndex != descriptor.DiscretionaryAcl.Count)
            {
                Logger.Error("The DACL cannot be canonicalized since it would potentially result in a loss of information");
                return;
            }

            descriptor.DiscretionaryAcl = newDacl;

            objectSecurity.SetSecurityDescriptorSddlForm(
                descriptor.GetSddlForm(AccessControlSections.Access));
        }

        /// <summary>
        /// Imports bstRegFile with reg import, then grants the world group ReadKey on the base
        /// registry key and its subkeys. The DACL is canonicalized first because adding a rule to a
        /// non-canonical ACL throws in .NET. RunCmd throws on a non-zero exit, so a failed import
        /// skips the ACL change and returns false; a missing base key also ends in the catch with
        /// false.
        /// </summary>
        public static bool ImportRegistries(string bstRegFile)
        {
            Logger.Info(string.Format("Importing from {0}", bstRegFile));
            try
            {
                string cmdArgs = "import \"" + bstRegFile + "\"";
                RunCmd("reg", cmdArgs);

                string everyOne = new SecurityIdentifier("S-1-1-0")
                                    .Translate(typeof(NTAccount)).ToString();
                Microsoft.Win32.RegistryKey BstReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Strings.RegBasePath, true);
                RegistrySecurity regSecurity = BstReg.GetAccessControl();
                CanonicalizeDacl(regSecurity);

                regSecurity.AddAccessRule(new RegistryAccessRule(everyOne,
                RegistryRights.ReadKey, InheritanceFlags.ContainerInherit |
                InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
                BstReg.SetAccessControl(regSecurity);
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.Error(string.Format("Cannot import from {0} File, Err: {1}", bstRegFile, ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Appends CPU and feature switches to the BootParameters value, creating the key if
        /// needed. GetAmdInfo returning 0 adds amd=1, any other value amd=0, and a failed native
        /// call defaults to amd=1; nosmap nosmep always follows. Example: quiet becomes quiet amd=0
        /// nosmap nosmep. Tokens already present are not removed, so each call appends another set,
        /// and with no prior value the result starts with a space.
        /// </summary>
        public static void GetAmdIdentification()
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Strings.AndroidKeyBasePath);
                string bootParams = (string)key.GetValue("BootParameters");
                try
                {
                    int isAmd = GetAmdInfo();
                    if (isAmd == 0)
                    {
                        //true, it is an amd
                        bootParams = string.Format("{0} amd=1", bootParams);
                    }
                    else
                    {
                        bootParams = string.Format("{0} amd=0", bootParams);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Info("Failed to fetch amd info..Err : " + ex.ToString() + "Setting default value 1");
                    bootParams = string.Format("{0} amd=1", bootParams);
                }

                bootParams = string.Format("{0} nosmap nosmep", bootParams);
                key.SetValue("BootParameters", bootParams);
                key.Close();

            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Rewrites originalJsonFile as its own app list followed by the backup's non-system apps,
        /// those with system equal to "0", whose package is not already in the original. A corrupt
        /// backup is logged and treated as empty, so the original is rewritten with the same apps;
        /// a corrupt original throws to the caller. The merged array is sized for every non-system
        /// backup app, and duplicates leave its tail unfilled, so writeJson receives the filled
        /// count.
        /// </summary>
        public static void MergeJson(string originalJsonFile, string backupJsonFile)
        {
            Logger.Info("Merging " + originalJsonFile + " with " + backupJsonFile);
            System.IO.StreamReader streamReader = new System.IO.StreamReader(originalJsonFile);
            string jsonText = streamReader.ReadToEnd();
            streamReader.Close();
            CodeTitans.JSon.JSonReader reader = new CodeTitans.JSon.JSonReader();
            App[] originalApps = getJson(reader.ReadAsJSonObject(jsonText));

            streamReader = new System.IO.StreamReader(backupJsonFile);
            jsonText = streamReader.ReadToEnd();
            streamReader.Close();
            reader = new CodeTitans.JSon.JSonReader();
            App[] backupApps = new App[0];
            try
            {
                backupApps = getJson(reader.ReadAsJSonObject(jsonText));
            }
            catch (Exception ex)
            {
                Logger.Error("Backup json corrupt:");
                Logger.Error(ex.ToString());
            }
            /*
             * Calculate size of total non-system apps in backup
             */
            var NumOfAppsInBackup = 0;
            for (var count = 0; count < backupApps.Length; count++)
            {
                if (backupApps[count].system == "0") //skip system apps
                {
                    NumOfAppsInBackup++;
                }
            }

            // Example: 3 original apps and a backup of 4, of which 2 are non-system and one of
            // those shares a package with the original, allocate 3 + 2 = 5 slots; only 4 are
            // filled and size ends at 4.
            var sizeOfMergedJson = originalApps.Length + NumOfAppsInBackup;

            /*
             * Merge apps
             */
            var apps = new App[sizeOfMergedJson];
            int size = 0;
            for (; size < originalApps.Length; ++size)
            {
                apps[size] = originalApps[size];
            }
            for (int count = 0; count < backupApps.Length; count++)
            {
                var found = false;
                for (int x = 0; x < originalApps.Length; ++x)
                {
                    // Matching is by package name alone and is case-sensitive.
                    if (originalApps[x].package.Equals(backupApps[count].package))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found && backupApps[count].system == "0")
                {
                    apps[size++] = backupApps[count];
                }
            }
            var writer = new CodeTitans.JSon.JSonWriter();
            writeJson(apps, writer, size);

            // The writer truncates and rewrites the original file; the backup file is left in
            // place, and the callers delete it afterwards.
            System.IO.StreamWriter file = new System.IO.StreamWriter(originalJsonFile);
            file.Write(writer.ToString());
            file.Close();
        }

        /// <summary>
        /// Copies a tree over dstPath, overwriting files and clearing read-only flags. When a
        /// target cannot be overwritten, for example because it is locked, it is renamed to
        /// name.old, replacing any earlier .old, the new file is copied in, and the .old file is
        /// scheduled for deletion at the next reboot. Errors in that fallback are logged and the
        /// loop moves on, so a file can keep its old content without the caller being told.
        /// </summary>
        public static void CopyRecursiveWithPendMoves(string srcPath, string dstPath)
        {
            Logger.Info(string.Format("Copying {0} to {1}", srcPath, dstPath));
            if (!Directory.Exists(dstPath))
            {
                Directory.CreateDirectory(dstPath);
            }
            DirectoryInfo srcdir = new DirectoryInfo(srcPath);

            foreach (FileInfo file in srcdir.GetFiles())
            {
                try
                {
                    file.CopyTo(System.IO.Path.Combine(dstPath, file.Name), true);
                    FileInfo target = new FileInfo(System.IO.Path.Combine(dstPath, file.Name));
                    target.IsReadOnly = false;
                }
                catch (Exception ex)
                {
                    try
                    {
                        Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
                        Logger.Info(string.Format("Scheduling Pend Move for {0}", file.Name));
                        if (File.Exists(System.IO.Path.Combine(dstPath, file.Name) + ".old"))
                        {
                            File.Delete(System.IO.Path.Combine(dstPath, file.Name) + ".old");
                        }
                        // Renaming can succeed where overwriting a file in use fails, which is why
                        // the target is moved aside before the second copy.
                        File.Move(System.IO.Path.Combine(dstPath, file.Name),
                            System.IO.Path.Combine(dstPath, file.Name) + ".old");
                        file.CopyTo(System.IO.Path.Combine(dstPath, file.Name), true);
                        FileInfo target = new FileInfo(System.IO.Path.Combine(dstPath, file.Name));
                        target.IsReadOnly = false;

                        if (File.Exists(System.IO.Path.Combine(dstPath, file.Name) + ".old"))
                        {
                            // MoveFileEx with a null destination and DelayUntilReboot registers
                            // the file for deletion at restart, which needs administrative rights;
                            // a failure is logged with the Win32 error code.
                            if (!MoveFileEx(System.IO.Path.Combine(dstPath, file.Name) + ".old", null, MoveFileFlags.DelayUntilReboot))
                            {
                                Logger.Error(string.Format("Error While Scheduling. Err: {0}", Marshal.GetLastWin32Error()));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(string.Format("Error Occured, Err: {0}", e.ToString()));
                    }
                }
            }

            // After each subdirectory is filled, its own attributes are reset to Normal, clearing
            // flags such as read-only or hidden on the folder.
            foreach (DirectoryInfo subdir in srcdir.GetDirectories())
            {
                CopyRecursiveWithPendMoves(System.IO.Path.Combine(srcPath, subdir.Name),
                    System.IO.Path.Combine(dstPath, subdir.Name));
                DirectoryInfo target = new DirectoryInfo(System.IO.Path.Combine(dstPath, subdir.Name));
                target.Attributes = FileAttributes.Normal;
            }
        }
        /// <summary>
        /// Same copy as CopyRecursiveWithPendMoves without the locked-file fallback: any failure
        /// throws immediately and leaves the tree partly copied, and a missing srcPath throws after
        /// dstPath has already been created.
        /// </summary>
        public static void CopyRecursive(string srcPath, string dstPath)
        {
            Logger.Info(string.Format("Copying {0} to {1}", srcPath, dstPath));
            if (!Directory.Exists(dstPath))
            {
                Directory.CreateDirectory(dstPath);
            }
            DirectoryInfo srcdir = new DirectoryInfo(srcPath);

            foreach (FileInfo file in srcdir.GetFiles())
            {
                file.CopyTo(System.IO.Path.Combine(dstPath, file.Name), true);
                FileInfo target = new FileInfo(System.IO.Path.Combine(dstPath, file.Name));
                target.IsReadOnly = false;
            }

            foreach (DirectoryInfo subdir in srcdir.GetDirectories())
            {
                CopyRecursive(System.IO.Path.Combine(srcPath, subdir.Name),
                    System.IO.Path.Combine(dstPath, subdir.Name));
                DirectoryInfo target = new DirectoryInfo(System.IO.Path.Combine(dstPath, subdir.Name));
                target.Attributes = FileAttributes.Normal;
            }
        }

        /// <summary>
        /// Exports the base registry key to fileName with reg export, first with /y so an existing
        /// file is overwritten without a prompt, then once more without /y if that attempt failed.
        /// Returns true if either attempt exited with 0 and false when both fail.
        /// </summary>
        public static bool BackUpRegFile(string fileName)
        {
            try
            {
                string cmdArgs = "export hklm\\" +
                        Strings.RegBasePath +
                        " \"" + fileName + "\" /y";
                Logger.Info(string.Format("Running Command : {0}", "reg " + cmdArgs));
                try
                {
                    RunCmd("reg", cmdArgs);
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Cannot Export Current Bst User Registry Values, Err: {0}", ex.ToString()));
                    cmdArgs = "export hklm\\" +
                            Strings.RegBasePath +
                            " \"" + fileName + "\"";
                    RunCmd("reg", cmdArgs);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Cannot Export Current Bst User Registry Values, Err: {0}", ex.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Unregisters and then re-registers the out-of-process COM server executable and the
        /// in-process COM DLL from installDir. Unregister results are ignored, so a component that
        /// was never registered does not stop the sequence; a failed registration of the executable
        /// returns false before the DLL is touched.
        /// </summary>
        public static bool RegisterComComponents(string installDir)
        {
            Logger.Info("RegisterComComponents()");

            string comServerPath = System.IO.Path.Combine(installDir, "VBoxSVC.exe");
            string comDllPath = System.IO.Path.Combine(installDir, "VBoxC.dll");

            // Call deregister first
            RegisterComExe(comServerPath, false);

            if (!RegisterComExe(comServerPath, true))
                return false;

            // deregister first
            RegisterComDll(comDllPath, false);

            if (!RegisterComDll(comDllPath, true))
                return false;

            return true;
        }

        /// <summary>
        /// Uses the standard /RegServer and /UnregServer switches of a COM local server; RunCmd
        /// throws on a non-zero exit, which becomes false here.
        /// </summary>
        private static bool RegisterComExe(string path, bool register)
        {
            try
            {
                RunCmd(path, register ? "/RegServer" : "/UnregServer");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Command runner raised an exception: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// regsvr32 with /s suppresses its message boxes and /u unregisters; the DLL path is quoted
        /// so spaces survive, and regsvr32 is found through an expanded %windir% path rather than a
        /// PATH search.
        /// </summary>
        private static bool RegisterComDll(string path, bool register)
        {
            string cmdArgs = null;
            if (register)
            {
                cmdArgs = "/s \"" + path + "\"";
            }
            else
            {
                cmdArgs = "/s /u \"" + path + "\"";
            }
            try
            {
                RunCmd(Environment.ExpandEnvironmentVariables("%windir%\\system32\\regsvr32"),
                    cmdArgs);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Command runner raised an exception: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Unregisters both COM components, ignoring each result, and always returns true.
        /// </summary>
        public static bool DeregisterComComponents(string installDir)
        {
            Logger.Info("DeregisterComComponents()");

            string comServerPath = System.IO.Path.Combine(installDir, "VBoxSVC.exe");
            string comDllPath = System.IO.Path.Combine(installDir, "VBoxC.dll");

            RegisterComExe(comServerPath, false);
            RegisterComDll(comDllPath, false);

            return true;
        }

        /// <summary>
        /// Text captured by RunCmd: StdOut keeps only non-blank lines, trimmed, and StdErr keeps
        /// every line as received, each followed by a newline.
        /// </summary>
        public class CmdRes
        {
            public string StdOut = "";
            public string StdErr = "";
        }

        /// <summary>
        /// Runs cmd without a window and with all three standard streams redirected, collects
        /// output through line events, waits for exit and returns the captured text. A non-zero
        /// exit throws ApplicationException, so callers treat a throw as failure; every caller in
        /// this file ignores the returned text.
        /// </summary>
        public static CmdRes RunCmd(string cmd, string args)
        {
            Logger.Info("Command Runner");
            Logger.Info("  cmd:  " + cmd);
            Logger.Info("  args: " + args);
            CmdRes res = new CmdRes();
            using (var proc = new System.Diagnostics.Process())
            {
                proc.StartInfo.FileName = cmd;
                proc.StartInfo.Arguments = args;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;

                // The last event of a stream carries null Data, which the null check skips; other
                // lines are trimmed and blank ones dropped.
                proc.OutputDataReceived += (sender, line) =>
                {
                    String oline = line.Data;
                    if (oline != null)
                    {
                        oline = oline.Trim();
                        if (oline != String.Empty)
                        {
                            Logger.Info("" + proc.Id + " OUT: " + oline);
                            res.StdOut += oline + "\n";
                        }
                    }
                };

                // Lines are kept untrimmed, so the end-of-stream event with null Data appends one
                // empty line.
                proc.ErrorDataReceived += (sender, line) =>
                {
                    Logger.Info("" + proc.Id + " ERR: " + line.Data);
                    res.StdErr += line.Data + "\n";
                };

                proc.Start();

                // Both streams are read asynchronously before waiting, so neither pipe can fill up
                // and block the child.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream, so res is complete when it returns.
                proc.WaitForExit();

                Logger.Info("" + proc.Id + " EXIT: " + proc.ExitCode);

                if (proc.ExitCode != 0)
                {
                    throw new ApplicationException("Command  returned exit code " + proc.ExitCode);
                }
            }
            return res;
        }

        /// <summary>
        /// Removes the registry symlink and the whole regBasePath tree under HKLM, then, only for a
        /// clean uninstall, the program files and program data folders. Registry and folder steps
        /// use separate try blocks, so a registry failure does not skip folder deletion; within the
        /// folder step, an exception from the program files deletion skips program data.
        /// </summary>
        public static void DeleteBrilaLixFoldersAndRegistries(bool isCleanUninstall,
            string programFiles, string programData, string regBasePath)
        {
            // Delete Registries
            Logger.Info("Deleting Registries");
            try
            {
                DeleteRegistrySymlinkIfPresent();
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(regBasePath);
            }
            catch (System.Exception ex)
            {
                Logger.Error("Error occurred, Err : {0}", ex.ToString());
            }
            if (isCleanUninstall)
            {
                // Delete Folders
                // Folders are split into two; program files and program data, will delete them one by one.
                try
                {
                    Logger.Info("Deleting Folders");
                    if (!string.IsNullOrEmpty(programFiles))
                    {
                        DeleteRecursive(programFiles);
                    }
                    if (!string.IsNullOrEmpty(programData))
                    {
                        DeleteRecursive(programData);
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Error("Error occurred, Err : {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Calls CreateSymlink.RemoveRegistrySymlink only when CreateSymlink.IsOs64Bit returns
        /// true; failures are logged and not rethrown.
        /// </summary>
        public static void DeleteRegistrySymlinkIfPresent()
        {
            Logger.Info("Will deleteRegistrySymlink if present");
            if (CreateSymlink.IsOs64Bit())
            {
                try
                {
                    CreateSymlink.RemoveRegistrySymlink();
                    Logger.Info("DeleteRegistrySymlinkIfPresent Complete");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Deletes a tree file by file. A file that cannot be deleted is renamed to name.old,
        /// replacing an earlier .old, and scheduled for deletion at reboot. Subdirectories are
        /// handled by recursion, then DeleteDirectory removes what is left; renamed files that are
        /// still locked make that fail, which is logged, so the folder itself remains. A missing
        /// delPath throws from GetFiles before anything is deleted.
        /// </summary>
        private static void DeleteRecursive(string delPath)
        {
            Logger.Info(string.Format("Deleting {0}", delPath));
            var srcdir = new DirectoryInfo(delPath);
            foreach (var file in srcdir.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
                    try
                    {
                        Logger.Info(string.Format("Scheduling Pend delete for {0}", file.FullName));
                        if (File.Exists(file.FullName + ".old"))
                        {
                            File.Delete(file.FullName + ".old");
                        }
                        // The static File.Move does not update the FileInfo, so file.FullName
                        // still holds the original path and the .old name below is built the same
                        // way.
                        File.Move(file.FullName, file.FullName + ".old");

                        if (File.Exists(file.FullName + ".old"))
                        {
                            if (!MoveFileEx(file.FullName + ".old", null, MoveFileFlags.DelayUntilReboot))
                            {
                                Logger.Error(string.Format("Error While Scheduling. Err: {0}", Marshal.GetLastWin32Error()));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(string.Format("Error Occured on putting file for pend delete, Err: {0}", e.ToString()));
                    }
                }
            }
            foreach (var subdir in srcdir.GetDirectories())
            {
                DeleteRecursive(System.IO.Path.Combine(delPath, subdir.Name));
            }
            try
            {
                DeleteDirectory(delPath);
            }
            catch (System.Exception ex)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// One entry of an apps.json list. Field names match the JSON keys that writeJson emits;
        /// system holds the string "0" for apps that MergeJson treats as non-system.
        /// </summary>
        public class App
        {
            public string name;
            public string img;
            public string package;
            public string activity;
            public string system;
            public string appstore;
            public string display;
            public string url;
            public string version;

            /// <summary>
            /// name, img, package, activity and system are read without a guard, so whatever the
            /// JSON reader does for a missing key reaches getJson's caller. The other four fall
            /// back on any exception: display, url and version to null, which writeJson then omits,
            /// and appstore to Unknown, so appstore is written even when absent from the input.
            /// </summary>
            public App(CodeTitans.JSon.IJSonObject app)
            {
                name = app["name"].StringValue;
                img = app["img"].StringValue;
                package = app["package"].StringValue;
                activity = app["activity"].StringValue;
                system = app["system"].StringValue;
                try
                {
                    display = app["display"].StringValue;
                }
                catch
                {
                    display = null;
                }
                try
                {
                    appstore = app["appstore"].StringValue;
                }
                catch
                {
                    appstore = "Unknown";
                }
                try
                {
                    url = app["url"].StringValue;
                }
                catch
                {
                    url = null;
                }
                try
                {
                    version = app["version"].StringValue;
                }
                catch
                {
                    version = null;
                }
            }
        }
    }
}
