/*
 * Provides the deploy tools' helpers: a named-mutex single-instance check, window and guest sizing
 * from the screen, and VM memory sizing. It keeps a few values in a backup registry key that a
 * later install reads back. It also checks GPU rendering by running HD-GLCheck.exe, reserves HTTP
 * ports through netsh, and reports failures through Client.Post. Backup values are written only by
 * WriteBackup and read only by ReadBackup, so both agree on the key path and the string type.
 * CheckSupportedGlRenderMode, ReserveHTTPPorts, WriteBackup and ReportFailure log their failures
 * through Logger instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using BrilaLix.hyperDroid.Common.HTTP;

namespace BrilaLix.hyperDroid.Common
{
    public static class Utils
    {
        /// <summary>
        /// Values kept across an uninstall: outside the product's key tree, which the uninstaller
        /// deletes, and outside its folders.
        /// </summary>
        private const string BackupKeyPath = "Software\\BrilaLixInstallerBackup";
        private const string GlCheckExeName = "HD-GLCheck.exe";
        /// <summary>
        /// Default window size in pixels. Its ratio, about 16:9, is kept when the window is scaled
        /// to fit the screen.
        /// </summary>
        private const int DefaultWidth = 1067;
        private const int DefaultHeight = 600;
        /// <summary>
        /// Pixels reserved for the taskbar and for the window frame when sizing the window.
        /// </summary>
        private const int TaskbarHeight = 48;
        private const int FrameWidth = 16;
        private const int FrameHeight = 40;

        /// <summary>
        /// Returns true when another holder has the named mutex. When it returns false, this
        /// process holds the mutex and must keep the returned Mutex open for the check to keep
        /// working.
        /// </summary>
        public static bool IsAlreadyRunning(string name, out Mutex mutex)
        {
            mutex = new Mutex(false, name);
            try
            {
                return !mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // The holder died without releasing it; this process owns it now.
                return false;
            }
        }

        public static bool IsOSWinXP()
        {
            OperatingSystem os = Environment.OSVersion;
            // Versions 5.1 and 5.2 both match; 5.0 does not.
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && os.Version.Minor >= 1;
        }

        /// <summary>
        /// The largest window of the default's 16:9 shape that fits the screen with room for the
        /// taskbar and the window frame.
        /// </summary>
        public static void GetWindowWidthAndHeight(int screenWidth, int screenHeight, out int width, out int height)
        {
            // Height is computed first, then width from the ratio. On a 1920x1080 screen, height
            // is 1080-48-40 = 992 and width is 992*1067/600 = 1764, which fits within 1904. On
            // 1280x1024, width 1664 exceeds 1264, so width becomes 1264 and height 1264*600/1067 =
            // 710. Integer division truncates, and multiplying first keeps the precision.
            height = screenHeight - TaskbarHeight - FrameHeight;
            width = height * DefaultWidth / DefaultHeight;
            if (width > screenWidth - FrameWidth)
            {
                width = screenWidth - FrameWidth;
                height = width * DefaultHeight / DefaultWidth;
            }
        }

        /// <summary>
        /// The Android guest fills the window's client area, so its resolution is the window size.
        /// </summary>
        public static void GetGuestWidthAndHeight(int screenWidth, int screenHeight, out int width, out int height)
        {
            // Delegates to the window sizing, so guest and window sizes stay equal for every
            // screen.
            GetWindowWidthAndHeight(screenWidth, screenHeight, out width, out height);
        }

        /// <summary>
        /// A quarter of the host's physical memory, between 512 and 2048 MB.
        /// </summary>
        public static int GetAndroidVMMemory()
        {
            // TotalPhysicalMemory is in bytes. 8 GB gives 8192 MB and then 2048; 16 GB is capped
            // at 2048; 1 GB gives 256, which is raised to 512.
            ulong physicalMB = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / (1024 * 1024);
            return (int)Math.Min(2048, Math.Max(512, physicalMB / 4));
        }

        /// <summary>
        /// The country comes from the culture name ("en-US" gives "US"). The codes of an earlier
        /// install are kept; without them cacode is the country and pcode is the given default.
        /// </summary>
        public static void GetCodesAndCountryInfoForDeployTool(out string cacode, out string pcode, out string country,
            string cultureName, string defaultPCode)
        {
            // The last dash is used, so "zh-Hans-CN" gives "CN", while a name without a dash, such
            // as "en", gives an empty country.
            int dash = cultureName.LastIndexOf('-');
            country = dash < 0 ? "" : cultureName.Substring(dash + 1).ToUpperInvariant();
            // The ?? operator replaces only null, and WriteBackup stores a null as "", so a
            // backed-up empty code is kept instead of falling back.
            cacode = ReadBackup("CACODE") ?? country;
            pcode = ReadBackup("PCODE") ?? defaultPCode;
            Logger.Info("cacode = {0}, pcode = {1}, country = {2}", cacode, pcode, country);
        }

        public static void BackUpCaCode(string cacode)
        {
            WriteBackup("CACODE", cacode);
        }

        public static void BackUpPCode(string pcode)
        {
            WriteBackup("PCODE", pcode);
        }

        public static void BackUpGuid(string guid)
        {
            WriteBackup("USER_GUID", guid);
        }

        internal static string ReadBackup(string name)
        {
            // Returns null when the key or the value is missing. A value of a non-string registry
            // type makes the cast throw.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BackupKeyPath))
            {
                return key == null ? null : (string)key.GetValue(name);
            }
        }

        private static void WriteBackup(string name, string value)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it when absent. A failure,
                // such as lacking write access to HKLM, is logged and dropped, so a backup is best
                // effort.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BackupKeyPath))
                {
                    key.SetValue(name, value ?? "");
                }
                Logger.Info("Backed up {0} = {1}", name, value);
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot back up {0}, Err: {1}", name, ex.ToString());
            }
        }

        /// <summary>
        /// HD-GLCheck.exe, shipped in the install folder, tries to render and exits with the
        /// GlRenderMode it found: 1 for OpenGL, 2 for DirectX, anything else when neither works.
        /// It prints "vendor=..." and "renderer=..." lines for the GPU.
        /// </summary>
        public static bool CheckSupportedGlRenderMode(out int glRenderMode, out string message, out string vendor,
            out string renderer, string programFilesDir)
        {
            // The out values are set before the try so they are defined even when starting the
            // tool fails.
            glRenderMode = 0;
            vendor = "";
            renderer = "";
            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = Path.Combine(programFilesDir, GlCheckExeName);
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.Start();
                    // All output is read before WaitForExit, so the tool cannot stall on a full
                    // output pipe. Splitting on '\n' leaves a '\r' that Trim removes, and if a
                    // vendor or renderer line repeats, the last one is kept.
                    foreach (string line in proc.StandardOutput.ReadToEnd().Split('\n'))
                    {
                        if (line.StartsWith("vendor="))
                        {
                            // 7 and 9 are the lengths of "vendor=" and "renderer=".
                            vendor = line.Substring(7).Trim();
                        }
                        else if (line.StartsWith("renderer="))
                        {
                            renderer = line.Substring(9).Trim();
                        }
                    }
                    proc.WaitForExit();
                    glRenderMode = proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                message = GlCheckExeName + " failed: " + ex.Message;
                Logger.Error(message);
                return false;
            }
            // An exit code other than 1 or 2 still fills message and is logged, but the method
            // returns false. A start failure returns false with glRenderMode 0.
            bool supported = glRenderMode == 1 || glRenderMode == 2;
            message = string.Format("{0} exit code {1}, vendor {2}, renderer {3}", GlCheckExeName, glRenderMode, vendor, renderer);
            Logger.Info(message);
            return supported;
        }

        /// <summary>
        /// Lets every user listen on the agent and frontend ports, as netsh http add urlacl does.
        /// </summary>
        public static bool ReserveHTTPPorts()
        {
            try
            {
                // S-1-1-0 is the Everyone SID. It is translated to the account name, which differs
                // between Windows languages, because netsh takes the name.
                string everyOne = new SecurityIdentifier("S-1-1-0").Translate(typeof(NTAccount)).ToString();
                string[] ports =
                {
                    Strings.ReadValue(Strings.RegBasePath + "\\Config", "AgentServerPort", ""),
                    Strings.ReadValue(Strings.AndroidKeyBasePath + "\\Config", "FrontendServerPort", "")
                };
                // The agent port is reserved first, then the frontend port. The loop stops at the
                // first non-zero netsh exit, so a reservation already made for the agent port
                // stays in place.
                foreach (string port in ports)
                {
                    using (Process proc = new Process())
                    {
                        proc.StartInfo.FileName = "netsh";
                        proc.StartInfo.Arguments = string.Format("http add urlacl url=http://*:{0}/ user=\"{1}\"", port, everyOne);
                        proc.StartInfo.UseShellExecute = false;
                        proc.StartInfo.CreateNoWindow = true;
                        Logger.Info("netsh " + proc.StartInfo.Arguments);
                        proc.Start();
                        proc.WaitForExit();
                        if (proc.ExitCode != 0)
                        {
                            Logger.Error("Cannot reserve port {0}, netsh exit code {1}", port, proc.ExitCode);
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error Occured, Err: {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// A new dictionary is built on each call, so callers can add their own keys. Add throws on
        /// a key that is already present.
        /// </summary>
        public static Dictionary<string, string> GetUserData()
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("os", Environment.OSVersion.VersionString);
            data.Add("os_arch", Environment.Is64BitOperatingSystem ? "x64" : "x86");
            data.Add("version", Strings.BstVersion);
            data.Add("culture", CultureInfo.CurrentCulture.Name);
            return data;
        }

        public static string GetInstallStatsUrl()
        {
            // ChannelsUrl was read from the registry once, when Strings was first used.
            return Strings.ChannelsUrl + "/stats/installstats";
        }

        /// <summary>
        /// Posts a FAILED install stat with the error code; with uploadLog the log so far goes
        /// with it. Never throws.
        /// </summary>
        public static void ReportFailure(string logPath, string guid, string isUpgrade, int errorCode, bool uploadLog)
        {
            try
            {
                Dictionary<string, string> data = GetUserData();
                data.Add("install_status", "FAILED");
                // Only the exact string "true" counts as an upgrade; the text itself is sent
                // unchanged as is_upgrade.
                data.Add("install_type", isUpgrade == "true" ? "upgrade" : "install");
                data.Add("is_upgrade", isUpgrade);
                data.Add("guid", guid);
                data.Add("installer_type", "Deploytool");
                data.Add("error_code", errorCode.ToString());
                if (uploadLog)
                {
                    // The log is opened with ReadWrite and Delete sharing because Logger keeps the
                    // same file open for writing.
                    using (StreamReader reader = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    {
                        data.Add("log", reader.ReadToEnd());
                    }
                }
                Logger.Info("Reporting failure {0} to {1}", errorCode, GetInstallStatsUrl());
                // Uses a ten-second timeout, no extra headers and no gzip. The response body is
                // dropped, and any failure here or in reading the log is only logged.
                Client.Post(GetInstallStatsUrl(), data, null, false, 10000);
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot report failure, Err: {0}", ex.ToString());
            }
        }

        public static void KillProcessesByName(string[] names)
        {
            // Names are process names without .exe, as GetProcessesByName expects. A process that
            // cannot be killed is logged, and the rest are still tried.
            foreach (string name in names)
            {
                foreach (Process proc in Process.GetProcessesByName(name))
                {
                    try
                    {
                        Logger.Info("Killing {0} {1}", name, proc.Id);
                        proc.Kill();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Cannot kill {0}, Err: {1}", name, ex.Message);
                    }
                }
            }
        }

        public static bool IsDirectoryEmpty(string path)
        {
            // Any stops at the first file or subfolder it finds. A missing folder makes the
            // enumeration throw.
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }

        public static string GetOemFromRegistry()
        {
            // Reads the OEM recorded by the installed product, or "" when it is absent. This may
            // differ from the Oem.cfg value beside the running exe.
            return Strings.ReadValue(Strings.RegBasePath + "\\Config", "OEM", "");
        }
    }
}
