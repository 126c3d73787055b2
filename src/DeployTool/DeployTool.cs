/*
 * Installs, repairs or upgrades an Android guest runtime on Windows from the staging ProgramFiles
 * and ProgramData folders next to the executable. Main reads the flags, takes a single-instance
 * lock, writes tag.txt and picks a path. A fresh install runs InstallProduct, which places the
 * folders, builds a .reg file from a token template, imports it, then installs a kernel driver and
 * three services through sc. An upgrade backs up the registry and folders to .old copies,
 * uninstalls the old product and hands off to DeployUtils.InstallUpgrade, rolling back on failure.
 * All methods share static fields, so the paths must be set by AssignBrilaLixEnvironment, or from
 * the registry on upgrade, before anything reads them.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Reflection;
using System.Net;
using System.Net.Security;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Management;
using System.Text;

using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.Common.Interop;
using BrilaLix.hyperDroid.Tool;

namespace BrilaLix.hyperDroid.DeployTool
{
    /// <summary>
    /// Holds all run state in static fields, so one process performs one install or upgrade.
    /// Methods pass results through these fields more than through parameters, and the order in
    /// which Main and InstallProduct call them is what keeps each field set before it is read.
    /// </summary>
    public class DeployTool
    {
        /// <summary>
        /// Indexes for GetSystemMetrics: 0 returns the primary screen width in pixels and 1 its
        /// height; CalculateScreenSize reads both.
        /// </summary>
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int which);

        /// <summary>
        /// Called before CalculateScreenSize so that GetSystemMetrics reports physical pixels
        /// rather than values scaled for a DPI-unaware process; InstallProduct skips it on XP,
        /// which lacks the call.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetProcessDPIAware();

        /// <summary>
        /// Resolves a shell folder by CSIDL number; only GetFolderPath calls it.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, [Out] System.Text.StringBuilder pszPath);

        /// <summary>
        /// CSIDL numbers for the all-users Documents and Pictures folders, passed to GetFolderPath
        /// to fill the PUBLICDOCUMENTSFOLDER and PUBLICPICTURESFOLDER tokens.
        /// </summary>
        private const int CSIDL_COMMON_DOCUMENTS = 0x002e;
        private const int CSIDL_COMMON_PICTURES = 0x0036;

        /// <summary>
        /// OR-ed into the absolute value of an error code when a rollback also fails, keeping the
        /// sign: -6 becomes (6 | 0x10000) * -1 = -65542. Codes below 0x10000 keep their low bits,
        /// so the first failure can still be read from the low 16 bits.
        /// </summary>
        private const int MARK_ROLLBACK_FAILURE = 0x10000;
        /// <summary>
        /// Receives the named lock from Utils.IsAlreadyRunning; as a static field the reference
        /// lives for the rest of the process. It is not taken in the upgrade scenario.
        /// </summary>
        static Mutex sDeployToolLock;

        /// <summary>
        /// Only the names are used, lowercased, as the install_type value in the stats payloads;
        /// UNINSTALL is not sent from this class.
        /// </summary>
        public enum InstallType : int
        {
            INSTALL = 0,
            UNINSTALL,
            UPGRADE
        };

        /// <summary>
        /// The names go unchanged into the install_status field of the stats; FAILED is not sent
        /// from this class.
        /// </summary>
        public enum InstallStatus : int
        {
            STARTED = 0,
            COMPLETED,
            FAILED
        }

        /// <summary>
        /// Framebuffer sizes written into the registry as hex dwords. These defaults stay unless
        /// the OEM asks for a custom resolution, in which case CalculateScreenSize overwrites all
        /// four from the screen size.
        /// </summary>
        private static int sWindowWidth = 1067;
        private static int sWindowHeight = 600;
        private static int sGuestWidth = 1067;
        private static int sGuestHeight = 600;
        private static string sOem = "brilalix";
        /// <summary>
        /// Final install and data folders. AssignBrilaLixEnvironment sets them on install; on
        /// upgrade Main takes them from the registry's InstallDir and Strings.BstCommonAppData.
        /// Later steps build their paths from them.
        /// </summary>
        private static string sBrilaLixProgramFiles;
        private static string sBrilaLixProgramData;
        /// <summary>
        /// Parents of the two folders above. They are set only on the upgrade path, where they go
        /// to DeployUtils.InstallUpgrade as the install locations.
        /// </summary>
        private static string sBrilaLixProgramFilesParentDir;
        private static string sBrilaLixProgramDataParentDir;
        /// <summary>
        /// Token-to-value map built by PopulateDictionary and applied by CreateRegFile to the whole
        /// registry text.
        /// </summary>
        private static Dictionary<string, string> sEnvironmentParams;
        /// <summary>
        /// Filled by UUID.GetGuidAndMakeBackup in Main before any stats or registry text use it;
        /// isNewGuid comes back from the same call.
        /// </summary>
        private static Guid sUserGuid;
        /// <summary>
        /// InstallServicesAndCreateResources copies the driver service name and display name from
        /// Strings. sDriverPath is computed both there and in AssignBrilaLixEnvironment, which only
        /// checks that the file exists.
        /// </summary>
        private static string sDriverDisplayName;
        private static string sDriverName;
        private static string sDriverPath;
        // This will hold a mapping from oem to List of window properties
        public static Dictionary<string, string[]> sOemWindowMapper;

        private static string sGenericRegFileContent =
        @"Windows Registry Editor Version 5.00
[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@]
@=""""
""InstallDir""=""@@PROGRAMFILES@@\\""
""DataDir""=""@@PROGRAMDATA@@\\""
""UserDefinedDir""=""@@PARENTDIR@@\\""
""LogDir""=""@@PROGRAMDATA@@\\Logs\\""
""InstallPlatform""=""Desktop""
""Version""=""@@VERSIONSTRING@@""
""VersionMajor""=dword:@@VERSIONMAJOR@@
""VersionMinor""=dword:@@VERSIONMINOR@@
""VersionPatch""=dword:@@VERSIONPATCH@@
""VersionBuild""=dword:@@VERSIONBUILD@@
""InstallType""=""full""
""USER_GUID""=""@@GUID@@""

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Agent]

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Agent\AppSync]
""Enabled""=dword:00000001

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Agent\Cloud]
""Host""=""https://cloudsync.example""
""Host2""=""https://203.0.113.10""
""SyncIntervalSecs""=dword:0000003c
""CCPinCheckSecs""=dword:00000005

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Config]
""AgentServerPort""=dword:00000b2d
""OEM""=""@@OEM@@""

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests]

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\BlockDevice]

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\BlockDevice\0]
""Name""=""sda1""
""Path""=""@@PROGRAMDATA@@\\Android\\Root.fs""

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\BlockDevice\1]
""Name""=""sdb1""
""Path""=""@@PROGRAMDATA@@\\Android\\Data.sparsefs""

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\BlockDevice\2]
""Name""=""sdc1""
""Path""=""@@PROGRAMDATA@@\\Android\\SDCard.sparsefs""
[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\BlockDevice\3]
""Name""=""sdd1""
""Path""=""@@PROGRAMDATA@@\\Android\\Prebundled.fs""

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\Config]
""GlMode""=dword:00000001
""Camera""=dword:00000001
""ConfigSynced""=dword:00000000
""HScroll""=dword:00000001
""GpsMode""=dword:00000001
""FileSystem""=dword:00000001
""UsbAutoMount""=dword:00000001
""StopZygoteOnClose""=dword:00000000
""FenceSyncType""=dword:00000001
""FrontendNoClose""=dword:00000000
""GpsComPort""=""""
""GpsSource""=dword:00000000
""GpsLatitude""=""""
""GpsLongitude""=""""
""GlPort""=dword:00002328
""HostSensorPort""=dword:00002afb
""FEControlBar""=dword:00000000
""SoftControlBarHeightLandscape""=dword:00000030
""SoftControlBarHeightPortrait""=dword:00000030
""GrabKeyboard""=dword:00000000
""DisableDWM""=dword:00000000
""DisablePcIme""=dword:00000000
""CustomLauncher""=""""
""IsFrontendFirstLaunch""=dword:00000001
""SystemStats""=dword:00000000
""EnableBSTVC""=dword:00000000
""OEM""=""@@OEM@@""
""ServiceStoppedGracefully""=dword:00000001
""GlHotAttach""=dword:00000000
""ForceVMLegacyMode""=dword:00000001
""Features""=dword:@@FEATURES@@
""FeaturesHigh""=dword:@@FEATURESHIGH@@
""GlRenderMode""=dword:@@GLRENDERMODE@@
""OemControlBarHeight""=dword:00000028
""FrontendServerPort""=dword:00000b2e
""bstandroidport""=dword:0000270f
""TriggerMemoryTrimThreshold""=dword:000002bc
""TriggerMemoryTrimTimerInterval""=dword:0000ea60

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\FrameBuffer]

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\FrameBuffer\0]
""Depth""=dword:00000010
""FullScreen""=dword:00000000
""WindowState""=dword:00000001
""HideBootProgress""=dword:00000001
""WindowWidth""=dword:@@WINDOWWIDTH@@
""WindowHeight""=dword:@@WINDOWHEIGHT@@
""GuestWidth""=dword:@@GUESTWIDTH@@
""GuestHeight""=dword:@@GUESTHEIGHT@@

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\Network]

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\Network\0]
""InboundRules""=hex(7):74,00,63,00,70,00,3a,00,35,00,35,00,35,00,35,00,3a,00,35,\
  00,35,00,35,00,35,00,00,00,74,00,63,00,70,00,3a,00,36,00,36,00,36,00,36,00,\
  3a,00,36,00,36,00,36,00,36,00,00,00,74,00,63,00,70,00,3a,00,37,00,37,00,37,\
  00,37,00,3a,00,37,00,37,00,37,00,37,00,00,00,74,00,63,00,70,00,3a,00,39,00,\
  39,00,39,00,39,00,3a,00,39,00,39,00,39,00,39,00,00,00,75,00,64,00,70,00,3a,\
  00,31,00,32,00,30,00,30,00,30,00,3a,00,31,00,32,00,30,00,30,00,30,00,00,00,\
  00,00

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\Network\Redirect]
""tcp/7777""=dword:00001e61
""tcp/6666""=dword:00001a0a
""tcp/5555""=dword:000015b3
""tcp/9999""=dword:0000270f

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\SharedFolder]

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\SharedFolder\0]
""Name""=""BstSharedFolder""
""Path""=""@@PROGRAMDATA@@\\UserData\\SharedFolder\\""
""Writable""=dword:00000001

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\SharedFolder\1]
""Name""=""Pictures""
""Path""=""@@USERPICTURESFOLDER@@""
""Writable""=dword:00000001

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\SharedFolder\2]
""Name""=""PublicPictures""
""Path""=""@@PUBLICPICTURESFOLDER@@""
""Writable""=dword:00000001

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\SharedFolder\3]
""Name""=""Documents""
""Path""=""@@USERDOCUMENTSFOLDER@@""
""Writable""=dword:00000001

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\SharedFolder\4]
""Name""=""PublicDocuments""
""Path""=""@@PUBLICDOCUMENTSFOLDER@@""
""Writable""=dword:00000001

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Guests\Android\SharedFolder\5]
""Name""=""InputMapper""
""Path""=""@@PROGRAMDATA@@\\UserData\\InputMapper\\""
""Writable""=dword:00000001

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\LogRotator]
""MaximumSize""=dword:00001000
""BacklogCount""=dword:00000001
""Rules""=hex(7):43,00,6f,00,72,00,65,00,2e,00,6c,00,6f,00,67,00,7c,00,43,00,6f,\
  00,72,00,65,00,2d,00,25,00,4e,00,55,00,4d,00,25,00,2e,00,6c,00,6f,00,67,00,\
  7c,00,45,00,56,00,45,00,4e,00,54,00,3a,00,47,00,6c,00,6f,00,62,00,61,00,6c,\
  00,5c,00,42,00,6c,00,75,00,65,00,53,00,74,00,61,00,63,00,6b,00,73,00,5f,00,\
  43,00,6f,00,72,00,65,00,5f,00,53,00,65,00,72,00,76,00,69,00,63,00,65,00,5f,\
  00,4c,00,6f,00,67,00,52,00,6f,00,74,00,61,00,74,00,65,00,5f,00,45,00,76,00,\
  65,00,6e,00,74,00,00,00,42,00,6c,00,75,00,65,00,53,00,74,00,61,00,63,00,6b,\
  00,73,00,55,00,73,00,65,00,72,00,73,00,2e,00,6c,00,6f,00,67,00,7c,00,42,00,\
  6c,00,75,00,65,00,53,00,74,00,61,00,63,00,6b,00,73,00,55,00,73,00,65,00,72,\
  00,73,00,2d,00,25,00,4e,00,55,00,4d,00,25,00,2e,00,6c,00,6f,00,67,00,7c,00,\
  45,00,56,00,45,00,4e,00,54,00,3a,00,47,00,6c,00,6f,00,62,00,61,00,6c,00,5c,\
  00,42,00,6c,00,75,00,65,00,53,00,74,00,61,00,63,00,6b,00,73,00,5f,00,4c,00,\
  6f,00,67,00,52,00,6f,00,74,00,61,00,74,00,65,00,5f,00,46,00,72,00,6f,00,6e,\
  00,74,00,65,00,6e,00,64,00,2c,00,47,00,6c,00,6f,00,62,00,61,00,6c,00,5c,00,\
  42,00,6c,00,75,00,65,00,53,00,74,00,61,00,63,00,6b,00,73,00,5f,00,4c,00,6f,\
  00,67,00,52,00,6f,00,74,00,61,00,74,00,65,00,5f,00,41,00,67,00,65,00,6e,00,\
  74,00,00,00,42,00,6c,00,75,00,65,00,53,00,74,00,61,00,63,00,6b,00,73,00,55,\
  00,70,00,64,00,61,00,74,00,65,00,72,00,2e,00,6c,00,6f,00,67,00,7c,00,42,00,\
  6c,00,75,00,65,00,53,00,74,00,61,00,63,00,6b,00,73,00,55,00,70,00,64,00,61,\
  00,74,00,65,00,72,00,2d,00,25,00,4e,00,55,00,4d,00,25,00,2e,00,6c,00,6f,00,\
  67,00,7c,00,45,00,56,00,45,00,4e,00,54,00,3a,00,47,00,6c,00,6f,00,62,00,61,\
  00,6c,00,5c,00,42,00,6c,00,75,00,65,00,53,00,74,00,61,00,63,00,6b,00,73,00,\
  5f,00,4c,00,6f,00,67,00,52,00,6f,00,74,00,61,00,74,00,65,00,5f,00,55,00,70,\
  00,64,00,61,00,74,00,65,00,72,00,53,00,65,00,72,00,76,00,69,00,63,00,65,00,\
  00,00,48,00,79,00,70,00,65,00,72,00,76,00,69,00,73,00,6f,00,72,00,2e,00,6c,\
  00,6f,00,67,00,7c,00,48,00,79,00,70,00,65,00,72,00,76,00,69,00,73,00,6f,00,\
  72,00,2d,00,25,00,4e,00,55,00,4d,00,25,00,2e,00,6c,00,6f,00,67,00,7c,00,48,\
  00,59,00,50,00,45,00,52,00,56,00,49,00,53,00,4f,00,52,00,00,00,00,00

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\LogRotatorService]
""RotateInterval""=dword:00000001

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Monitors]

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Updater]
""ManifestURL""=""http://updates.example/updates/manifest_@@VERSIONSTRING@@""

[HKEY_LOCAL_MACHINE\Software\BrilaLix_@@OEM@@\Updater\Manifest]

";
        /// <summary>
        /// A relative name, so the file is written to and imported from the current directory,
        /// which AssignBrilaLixEnvironment has set to the executable folder by then. DeleteRegFile
        /// removes it after import.
        /// </summary>
        private static string sSpecificRegFile = "brilalixreg.reg";
        /// <summary>
        /// True when the registry already holds a version no newer than this build. It picks the
        /// upgrade path in Main and the install_type sent in stats.
        /// </summary>
        private static bool isUpgrade = false;
        /// <summary>
        /// Reported as is_new_guid in the started stats.
        /// </summary>
        private static bool isNewGuid = true;
        /// <summary>
        /// Set in Main when sIsUpgradeScenario is true. AssignBrilaLixEnvironment then accepts any
        /// argument count but still reads the two path arguments.
        /// </summary>
        private static bool isInstallOfUpgrade = false;
        /// <summary>
        /// Taken from the command line by DeployUtils.IsUpgradeScenario. When true, the
        /// single-instance lock is skipped and started stats are not sent. Backed-up data is
        /// restored, and a failed fresh install is neither rolled back nor reported.
        /// </summary>
        private static bool sIsUpgradeScenario = false;
        /// <summary>
        /// Evaluated when the type is initialized. It therefore points into the working directory
        /// the process started with, not the one AssignBrilaLixEnvironment sets later.
        /// </summary>
        private static string sBackupRegFile = Path.Combine(Directory.GetCurrentDirectory(), "DeployToolBackup.reg");
        /// <summary>
        /// Destinations for the .old copies of the data and install folders. They stay empty until
        /// AssignBrilaLixEnvironment or the upgrade branch of Main sets each one to its folder path
        /// plus .old.
        /// </summary>
        private static string sBackupDataDir = "";
        private static string sBackupFilesDir = "";

        /// <summary>
        /// Set only when no log path is given on the command line; holds the TEMP folder used for
        /// the log file.
        /// </summary>
        private static string sTmpDir;

        /// <summary>
        /// Name and full path of this run's log. The name is reused when the log is copied into the
        /// data folder's Logs directory at the end of a run.
        /// </summary>
        private static string sDeployToolLogFileName;
        private static string sDeployToolLogPath;

        #region Installation processes
        #region InstallProduct
        private static bool IsUpgrade()
        {
            Logger.Info("Inside isUpgrade");
            string versionInReg = "";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    versionInReg = (string)key.GetValue("Version", "");
                    Logger.Info("the version in the registry is -->" + versionInReg);
                }
                if (versionInReg == "")
                {
                    return false;
                }
                // The key is opened a second time to read the compared value, because the first
                // handle has already been disposed.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath))
                {
                    string prevVersion = (string)key.GetValue(Strings.VersionKeyName, "");
                    Logger.Info("the version in the version.cs file is {0} and in registry is {1}", Strings.BstVersion, prevVersion);
                    Version prevVer = new Version(prevVersion);
                    Version currVer = new Version(Strings.BstVersion);
                    if (currVer < prevVer)
                    {
                        return false;
                    }
                    Logger.Info("Upgrading from version " + versionInReg);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the started payload on top of Utils.GetUserData and sends it through
        /// DeployUtils.SendInstallStatsAsync. It must run after Main assigns sUserGuid, isNewGuid
        /// and isUpgrade. Any exception is logged and the stats are dropped while installation
        /// continues, including Add failing on a key that GetUserData already filled.
        /// </summary>
        private static void SendInstallStartedStats()
        {
            try
            {
                Logger.Info("inside install started Stats");
                Dictionary<string, string> userData = Utils.GetUserData();
                userData.Add("install_status", InstallStatus.STARTED.ToString());
                if (isUpgrade)
                {
                    userData.Add("is_upgrade", "true");
                    userData.Add("install_type", InstallType.UPGRADE.ToString().ToLowerInvariant());
                }
                else
                {
                    userData.Add("install_type", InstallType.INSTALL.ToString().ToLowerInvariant());
                }
                string guid = sUserGuid.ToString();
                userData.Add("guid", guid);
                userData.Add("installer_type", "Deploytool");
                if (isNewGuid)
                    userData.Add("is_new_guid", "true");
                else
                    userData.Add("is_new_guid", "false");

                string tmpdir = Environment.GetEnvironmentVariable("TEMP");

                string dataBackupDir = Path.Combine(tmpdir, @"BST_Data.sparsefs_backup");
                string sdcardBackupDir = Path.Combine(tmpdir, @"BST_SDCard.sparsefs_backup");

                // is_new_data is false only when both the Data and SDCard backup folders exist
                // under TEMP; if either is absent, the data counts as new.
                if (Directory.Exists(dataBackupDir) == false || Directory.Exists(sdcardBackupDir) == false)
                {
                    Logger.Info("No data backup");
                    userData.Add("is_new_data", "true");
                }
                else
                {
                    userData.Add("is_new_data", "false");
                }

                DeployUtils.SendInstallStatsAsync(userData, sOem);
            }
            catch (Exception e)
            {
                Logger.Error("Got exception in sending install started stats: {0} ", e.ToString());
            }
        }

        /// <summary>
        /// Sends the completed payload: the same base user data, status and install type, but no
        /// guid or is_upgrade fields. It is called after a successful fresh install and after an
        /// upgrade whose code is 0 or -11. Failures are logged and swallowed.
        /// </summary>
        private static void SendInstallCompletedStats()
        {
            try
            {
                Logger.Info("at the start of install completed stats");
                Dictionary<string, string> userData = Utils.GetUserData();
                userData.Add("install_status", InstallStatus.COMPLETED.ToString());
                if (isUpgrade)
                    userData.Add("install_type", InstallType.UPGRADE.ToString().ToLowerInvariant());
                else
                    userData.Add("install_type", InstallType.INSTALL.ToString().ToLowerInvariant());
                userData.Add("installer_type", "Deploytool");
                DeployUtils.SendInstallStatsAsync(userData, sOem);
            }
            catch (Exception e)
            {
                Logger.Error("Got exception in sending install completed stats : {0}", e.ToString());
            }
        }

        /// <summary>
        /// Performs a fresh install in a fixed order and returns 0 or the code of the first failing
        /// step. The codes are -1 for the environment, -5 for profile extraction, -2 or -20 from
        /// CreateRegFile, -3 for registry import, -4 for the symlink, -6 to -13 or -22 from the
        /// service step, and -11 for port reservation. Each step relies on the earlier ones:
        /// extraction runs HD-unzip.exe from the placed ProgramFiles, the .reg file lands in the
        /// working directory that was set, and services point at the placed files. Nothing is
        /// undone here; Main decides on rollback.
        /// </summary>
        private static int InstallProduct(string[] args)
        {
            // SetupDriverFiles must run before AssignBrilaLixEnvironment. It flattens the
            // architecture-specific driver files into the staging ProgramFiles folder, which may
            // then be moved, and the driver-existence check looks for them there.
            if (!Strings.IsEngineLegacy())
                SetupDriverFiles();

            // Places the folders and sets sBrilaLixProgramFiles, sBrilaLixProgramData, the .old
            // paths and the working directory; the steps below read these.
            if (!AssignBrilaLixEnvironment(args))
            {
                return -1;
            }

            if (!Utils.IsOSWinXP())
            {
                // Must come before CalculateScreenSize. Without it, a DPI-unaware process would
                // get scaled screen metrics and size the window from them.
                SetProcessDPIAware();
            }

            if (Oem.Instance.IsCustomResolutionToBeSet)
            {
                CalculateScreenSize();
            }


            Logger.Info("Extracting InputMapperProfiles");
            if (!ExtractInputMapperProfiles())
            {
                return -5;
            }
            Logger.Info("Successfully Extracted Files");

            // Copies Android and UserData back from sBackupDataDir into the freshly placed data
            // folder. That is why it runs after AssignBrilaLixEnvironment has set both paths.
            if (sIsUpgradeScenario || Oem.Instance.IsRestoreToBeChecked)
                RestoreBackUpIfAny();
            else
                Logger.Info("Not an upgrade so not checking for backupdata");
            
            Logger.Info("Creating Reg File");
            int errorCode;
            // On failure errorCode carries PopulateDictionary's result: -20 when no GL render mode
            // is supported, and -2 for anything else, including a failed file write.
            if (!CreateRegFile(out errorCode))
            {
                return errorCode;
            }
            Logger.Info(string.Format("Successfully Created {0}", sSpecificRegFile));

            // Any existing registry symlink is removed before the import.
            // CreateSymlink.SymlinkCreator recreates it only after the import and after the
            // expanded .reg file is deleted.
            DeployUtils.DeleteRegistrySymlinkIfPresent();

            Logger.Info("Importing Registries and setting permissions");
            if (!DeployUtils.ImportRegistries(sSpecificRegFile))
            {
                return -3;
            }

            DeployUtils.GetAmdIdentification();

            Logger.Info("Successfully Imported Registries");

            // The .reg file holds the expanded paths and GUID and is deleted once imported; a
            // failed delete is only logged.
            DeleteRegFile();

            Logger.Info ("Creating Symlink for registries");
            if (!CreateSymlink.SymlinkCreator ()) {
                return -4;
            }
            Logger.Info ("Successfully Created Symlink");

            Logger.Info("calling the HD-quitmultiinstance process to stop other instances if running");
            // Runs HD-QuitMultiInstance.exe from the installed folder and blocks until it exits,
            // before any service is reinstalled.
            QuitPreviousInstance(sBrilaLixProgramFiles);

            // Only logs whether RpcSs exists and its state; the result never changes the install.
            CheckRpcSsStatus();

            // Any non-zero code from the service step ends the install here, so the HTTP ports are
            // never reserved.
            int servicesErrorCode = InstallServicesAndCreateResources();
            if (servicesErrorCode != 0)
                return servicesErrorCode;
            // Register ports now
            Logger.Info("Registering ports");
            if (!Utils.ReserveHTTPPorts())
            {
                return -11;
            }
            Logger.Info("Successfully registered ports");

            return 0;
        }

        /// <summary>
        /// Diagnostic only: scans every installed service for RpcSs and logs its status; exceptions
        /// are logged and ignored.
        /// </summary>
        private static void CheckRpcSsStatus()
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                bool found = false;
                Logger.Info("Looking for service RpcSs");
                foreach (ServiceController service in services)
                {
                    if (service.ServiceName == "RpcSs")
                    {
                        Logger.Info(string.Format("Current status = {1}",
                                service.ServiceName, service.Status));
                        found = true;
                    }
                }
                if (!found)
                {
                    Logger.Info("Service RpcSs not found");
                }

            }
            catch (Exception exp)
            {
                Logger.Error("Error Occured, Err: {0}", exp.ToString());
            }
        }

        /// <summary>
        /// Shared by a fresh install and by RollBackUpgrade, so it assumes only that the static
        /// paths point at a complete installed folder. It recomputes sDriverPath, and for the
        /// non-legacy engine writes the VM config files and registers COM components. It then
        /// installs and starts the kernel driver before the guest service, whose sc entry depends
        /// on it, then the log rotator and updater, then optional shortcuts and library. Codes: -6
        /// driver absent or not installed, -7 driver start, -8 guest, -9 log rotator, -10 updater,
        /// -12 VM config, -13 COM, -22 Virtualbox.xml.
        /// </summary>
        private static int InstallServicesAndCreateResources()
        {
            Logger.Info("In InstallServicesAndCreateResources");
            // The architecture matters only for the legacy engine; the other engine uses
            // BstkDrv.sys on both.
            if(IsOs64Bit())
            {
                Logger.Info("64 bit system");
                if (Strings.IsEngineLegacy())
                    sDriverPath = Path.Combine(sBrilaLixProgramFiles, "HD-Hypervisor-amd64.sys");
                else
                    sDriverPath = Path.Combine(sBrilaLixProgramFiles, "BstkDrv.sys");
            }
            else
            {
                Logger.Info("32 bit system");
                if (Strings.IsEngineLegacy())
                    sDriverPath = Path.Combine(sBrilaLixProgramFiles, "HD-Hypervisor-x86.sys");
                else
                    sDriverPath = Path.Combine(sBrilaLixProgramFiles, "BstkDrv.sys");
            }

            // in case the driver is not present in the directory where it is expected to be:
            if (!File.Exists(sDriverPath))
            {
                Logger.Error(string.Format("No File : {0}", sDriverPath));
                return -6;
            }

            // The config files are written and COM is registered before the driver, so a failure
            // here stops before any service is touched.
            if(!Strings.IsEngineLegacy())
            {
                Logger.Info("Installing VirtualXmlConfig");
                if(!InstallVirtualBoxConfig())
                {
                    return -22;
                }

                Logger.Info("Installing VMConfig");
                if(!InstallVmConfig())
                {
                    return -12;
                }

                Logger.Info("Register Com Component");
                if(!DeployUtils.RegisterComComponents(sBrilaLixProgramFiles))
                {
                    return -13;
                }
            }

            // InstallDriver reads these names, and InstallGuestService reads them through depend=,
            // so they must be set before both.
            sDriverName = Strings.BstHypervisorDrvName;
            sDriverDisplayName = Strings.BstHyperVisorDrvDisplayName;
            Logger.Info("the driver name is -->" + sDriverName);
            // Install the Driver (Hypervisor)
            Logger.Info("Installing Driver (Hypervisor)");
            if(!InstallDriver())
            {
                return -6;
            }
            Logger.Info("Successfully Installed Driver");

            // Start Driver(Hypervisor) service
            Logger.Info("Starting Driver (Hypervisor)");
            // Started right after install, because the guest service created next names this
            // driver as its dependency.
            if(!StartService(sDriverName))
            {
                return -7;
            }
            Logger.Info("Successfully Started Driver");

            // Install Android Service
            Logger.Info("Installing Android Service");
            if(!InstallGuestService())
            {
                return -8;
            }
            Logger.Info("Successfully Installed and started android service");

            // Install and then start the Log Rotator Service
            Logger.Info("Installing Log Rotator Service");
            if(!InstallLogRotatorService())
            {
                return -9;
            }
            Logger.Info("Successfully Installed Log Rotator service");

            Logger.Info("Installing {0}", Strings.BstUpdaterServiceDisplayName);
            if(!InstallUpdaterService())
            {
                return -10;
            }
            Logger.Info("Successfully Installed {0}", Strings.BstUpdaterServiceDisplayName);

            // The Start menu shortcut is tried only when the OEM names a shortcut and the desktop
            // shortcut was created; neither result affects the return code.
            string shortcutName = Oem.Instance.DeployToolDesktopShortcutName;
            if (!string.IsNullOrEmpty (shortcutName) && DeployUtils.CreateStartLauncherShortCut(sBrilaLixProgramFiles, shortcutName)) {
                Logger.Info ("the desktop shortcut created successfully, Now trying to create the start menu shortcut");
                DeployUtils.CreateStartMenuShortcut(shortcutName);
            }

            if(Oem.Instance.IsLibraryShortcutToBeCreated)
            {
                DeployUtils.CreateLibrary(sBrilaLixProgramFiles, sBrilaLixProgramData);
            }
            return 0;
        }
        #endregion

        #endregion

        #region UpgradeInstall
        /// <summary>
        /// Copies Android and UserData back from the .old data folder in sBackupDataDir. On a fresh
        /// install it runs only in the upgrade scenario or when the OEM asks for a restore check.
        /// Exceptions are logged and the install continues.
        /// </summary>
        private static void RestoreBackUpIfAny()
        {
            try
            {
                Logger.Info("at the start of restore back up");
                DeployUtils.RestoreAndroidUserData(Path.Combine(sBackupDataDir, @"Android"),
                                                Path.Combine(sBrilaLixProgramData, @"Android"));
                DeployUtils.RestoreHostUserData(Path.Combine(sBackupDataDir, @"UserData"),
                                                Path.Combine(sBrilaLixProgramData, @"UserData"));
            }
            catch (Exception exception)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", exception.ToString()));
            }
        }

        /// <summary>
        /// All four guest images must be present before a backup is tried: Root.fs and
        /// Prebundled.fs as files, Data.sparsefs and SDCard.sparsefs as directories. A single
        /// absent entry returns false.
        /// </summary>
        private static bool CheckIfAndroidFilesExists()
        {
            string rootPath = Path.Combine(sBrilaLixProgramData, @"Android\Root.fs");
            string prebundledPath = Path.Combine(sBrilaLixProgramData, @"Android\Prebundled.fs");
            string dataPath = Path.Combine(sBrilaLixProgramData, @"Android\Data.sparsefs");
            string sdcardPath = Path.Combine(sBrilaLixProgramData, @"Android\SDCard.sparsefs");

            if (File.Exists(rootPath) == false ||
                File.Exists(prebundledPath) == false ||
                Directory.Exists(dataPath) == false ||
                Directory.Exists(sdcardPath) == false)
            {
                Logger.Error("Android data files do not exists before starting back up");
                return false;
            }
            return true;
        }

        /// <summary>
        /// First tries a Directory.Move of the whole data folder to sBackupDataDir. Only when that
        /// throws, for example while another process holds a handle (those processes are logged),
        /// does it fall back to a recursive copy that leaves the source in place. Returns false
        /// when the guest images are absent or both attempts fail. Main then either exits with -21
        /// for a partial upgrade or continues with the final code forced to -19.
        /// </summary>
        private static bool BackUpDataFolder()
        {
            try
            {
                if (CheckIfAndroidFilesExists() == false)
                {
                    Logger.Error("Android files do not exists, not doing the back up");
                    return false;
                }
                Logger.Info("starting back up of ProgramData Folder, trying to move first");
                Directory.Move(sBrilaLixProgramData, sBackupDataDir);
                return true;
            }
            catch (Exception exception)
            {
                Logger.Error(string.Format("got execption when moving ProgramDataDir for backup, Err: {0}", exception.ToString()));
                DeployUtils.LogProcessesWithHandle(sBrilaLixProgramData);
                try
                {
                    DeployUtils.CopyRecursive(sBrilaLixProgramData, sBackupDataDir);
                    return true;
                }
                catch (Exception exception1)
                {
                    Logger.Error(string.Format("Error Occured, Err: {0}", exception1.ToString()));
                }
            }
            return false;
        }

        /// <summary>
        /// The same move-then-copy backup for the install folder into sBackupFilesDir, with no
        /// precondition check. A false result only marks the upgrade as not fully recoverable,
        /// which makes Main return -19.
        /// </summary>
        private static bool BackUpFilesFolder()
        {
            try
            {
                Logger.Info("starting back up of ProgramFiles Folder, trying to move first");
                Directory.Move(sBrilaLixProgramFiles, sBackupFilesDir);
                return true;
            }
            catch (Exception exp) {
                Logger.Error(string.Format("got execption when moving ProgramFilesDir for backup, Err: {0}", exp.ToString()));
                DeployUtils.LogProcessesWithHandle(sBrilaLixProgramFiles);
                Logger.Error("Will try to copy instead");
                try
                {
                    DeployUtils.CopyRecursive(sBrilaLixProgramFiles, sBackupFilesDir);
                    return true;
                }
                catch (Exception exp2)
                {
                    Logger.Error(string.Format("Error Occured, Err: {0}", exp2.ToString()));
                }
            }       
            return false;                     
        }
        #endregion

        #region Main
        /// <summary>
        /// Sends unhandled exceptions from the Windows Forms message loop and from any other thread
        /// to the log, then ends the process with exit code 1. SetUnhandledExceptionMode must be
        /// called before the first window is created, which is why Main calls this method right
        /// after logging starts.
        /// </summary>
        private static void InitExceptionHandlers()
        {
            Application.ThreadException += new ThreadExceptionEventHandler((obj, evt) =>
            {
                Logger.Error("HD-DeployTool: Unhandled Exception:");
                Logger.Error(evt.Exception.ToString());
                Environment.Exit(1);
            });

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((obj, evt) =>
            {
                Logger.Error("HD-DeployTool: Unhandled Exception:");
                Logger.Error(evt.ExceptionObject.ToString());
                Environment.Exit(1);
            });
        }
        /// <summary>
        /// Removes every "-s" and reports whether one was present.
        /// </summary>
        private static string[] CheckIfSilentMode(string[] args, out bool isSilent)
        {
            isSilent = false;
            int flagCount = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (String.Compare("-s", args[i], true) == 0 )
                {
                    isSilent = true;
                    flagCount++;
                }
            }
            if (isSilent)
            {
                // Example: -S, D:\a, E:\b, -s gives flagCount 2 and the two-element array D:\a,
                // E:\b. The comparison ignores case, so -S counts too.
                string[] modifiedArgs = new string[args.Length - flagCount];
                for (int i = 0, j = 0; i < args.Length; i++)
                {
                    if (String.Compare("-s", args[i], true) != 0)
                    {
                        modifiedArgs[j] = args[i];
                        j++;
                    }
                }
                return modifiedArgs;
            }
            return args;
        }
        
        /// <summary>
        /// This works like CheckIfSilentMode but for "-r".
        /// </summary>
        private static string[] CheckIfRecoverMode(string[] args, out bool isRecoverMode)
        {
            Logger.Info("inside check of recover mode");
            isRecoverMode = false;
            int flagCount = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (String.Compare("-r", args[i], true) == 0)
                {
                    isRecoverMode = true;
                    flagCount++;
                }
            }
            if (isRecoverMode)
            {
                // The array shrinks by one slot for each -r found, in any letter case, and the
                // remaining arguments keep their order.
                string[] modifiedArgs = new string[args.Length - flagCount];
                for (int i = 0, j = 0; i < args.Length; i++)
                {
                    if (String.Compare("-r", args[i], true) != 0)
                    {
                        modifiedArgs[j] = args[i];
                        j++;
                    }
                }
                return modifiedArgs;
            }
            return args;
        }

        /// <summary>
        /// Added to the process-wide ServicePointManager callback in Main, so it governs every
        /// HTTPS request this process makes through that stack. It accepts a certificate only when
        /// no SSL policy error was reported.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }
        
        /// <summary>
        /// Writes Manager\Virtualbox.xml from the template shipped in the staging ProgramFiles
        /// folder. It must run after AssignBrilaLixEnvironment, which sets the current directory and
        /// the data path.
        /// </summary>
        private static bool InstallVirtualBoxConfig()
        {
            Logger.Info("InstallVirtualBoxConfig()");
            string strExePath = Directory.GetCurrentDirectory();
            string filesPath = Path.Combine(strExePath, @"ProgramFiles");
            string strDestDir = Path.Combine (sBrilaLixProgramData, @"Manager");

            string strXmlPath = Path.Combine(strDestDir, @"Virtualbox.xml");
            string strAndroidVbox = Path.Combine(filesPath, "VirtualBox.xml.in");
            string content = null;

            try {
                using (StreamReader strinput = new StreamReader (strAndroidVbox)) {
                    content = strinput.ReadToEnd ();
                }
            } catch (Exception exp) {
                Logger.Error (string.Concat ("Cannot read '", strAndroidVbox, "': ", exp));
                return false;
            }
            // Only one token is replaced: the data folder with a trailing backslash. Backslashes
            // are not doubled here as they are in the .reg text.
            content = content.Replace ("@@USER_DEFINED_DIR@@", sBrilaLixProgramData + "\\");
            try {
                using (StreamWriter stroutput = new StreamWriter (strXmlPath)) {
                    stroutput.Write (content);
                }
            } catch (Exception exp) {
                Logger.Error (string.Concat ("Cannot write '", strXmlPath, "': ", exp));
                return false;
            }
            return true;            
        }
        
        /// <summary>
        /// Writes Android\Android.vbox in the data folder from the Android.vbox.in template under
        /// the working directory's ProgramFiles. It replaces the device DLL path, the user's
        /// Documents and Pictures folders, and the InputMapper and SharedFolder paths with plain,
        /// undoubled paths. Read and write errors are logged and return false, which
        /// InstallServicesAndCreateResources turns into -12. It needs the working directory and
        /// data path that AssignBrilaLixEnvironment sets.
        /// </summary>
        public static bool InstallVmConfig()
        {
            Logger.Info("InstallVmConfig()");
            string strExePath = Directory.GetCurrentDirectory();
            string filesPath = Path.Combine (strExePath, @"ProgramFiles");
            string strDestDir = Path.Combine (sBrilaLixProgramData,@"Android");

            // Create an Android VBox file for VBox
            string strXmlPath = Path.Combine (strDestDir, @"Android.vbox");
            string strAndroidVbox = Path.Combine(filesPath, "Android.vbox.in");
            string content = null;

            try {
                using (StreamReader strinput = new StreamReader (strAndroidVbox)) {
                    content = strinput.ReadToEnd ();
                }
            } catch (Exception exp) {
                Logger.Info (string.Concat ("Cannot read '", strAndroidVbox, "': ", exp));
                return false;
            }
            content = content.Replace("@@BSTDEVICES_DLL_PATH@@", Path.Combine(sBrilaLixProgramFiles, "bstdevices.dll"));
            content = content.Replace ("@@USER_DOCUMENTS_FOLDER@@", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            content = content.Replace ("@@USER_PICTURES_FOLDER@@", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            content = content.Replace ("@@INPUT_MAPPER_FOLDER@@", Path.Combine (sBrilaLixProgramData, @"UserData\InputMapper"));
            content = content.Replace ("@@BST_SHARED_FOLDER@@", Path.Combine (sBrilaLixProgramData, @"UserData\SharedFolder"));

            try {
                using (StreamWriter stroutput = new StreamWriter (strXmlPath)) {
                    stroutput.Write (content);
                }
            } catch (Exception exp) {
                Logger.Info (string.Concat ("Cannot write '", strXmlPath, "': ", exp));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs one install, repair or upgrade and returns or exits with its code. Early exits: -15
        /// when another instance holds the lock, -18 when recover mode finds services marked for
        /// deletion, -16 on a downgrade, -17 when the registry keys cannot be handled, and -2 when
        /// no GUID is obtained. If IsUpgrade is false, Main installs and returns InstallProduct's
        /// code. Otherwise it backs up and uninstalls the old install and runs
        /// DeployUtils.InstallUpgrade. That path gives -14 when uninstall fails, -21 when a partial
        /// upgrade cannot keep the data, and -19 when any backup failed.
        /// </summary>
        public static int Main(string[] args)
        {
            // A log path on the command line wins. Otherwise the log is a
            // DeployTool-<timestamp>.log in TEMP, with slashes and colons turned into hyphens and
            // spaces removed so the timestamp is a valid file name.
            string logPathFromArgs = DeployUtils.ParseArgsForLogFilePath(args);
            if (logPathFromArgs != "")
            {
                sDeployToolLogPath = logPathFromArgs;
                sDeployToolLogFileName = System.IO.Path.GetFileName(sDeployToolLogPath);
            }
            else
            {
				sTmpDir = Environment.GetEnvironmentVariable("TEMP");
                sDeployToolLogFileName = string.Format("DeployTool-{0}.log", DateTime.Now.ToString().Replace("/", "-").Replace(":", "-").Replace(" ", ""));
                sDeployToolLogPath = Path.Combine(sTmpDir, sDeployToolLogFileName);
            }
            // Logging starts before everything else so the exception handlers and every later step
            // can write to this file.
            Logger.InitLogAtPath(sDeployToolLogPath, "Installer");

            #region Initialising Unhandled Exceptions

            InitExceptionHandlers();

            #endregion

            #region HTTPSRequest-Certificate

            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            #endregion

            // Decided first because it controls whether the single-instance lock below is taken at
            // all.
            sIsUpgradeScenario = DeployUtils.IsUpgradeScenario(args);

            if (!sIsUpgradeScenario)
            { 
                // prevent multiple instances from running.
                if (Utils.IsAlreadyRunning(Strings.DeployToolLockName, out sDeployToolLock))
                {
                    Logger.Info("An instance of deploytool is already running. Quiting.");
                    Environment.Exit(-15);
                }
            }

            // tag.txt in the executable folder is always deleted. When a build-time OEM exists it
            // is rewritten as an underscore followed by the OEM name, so OEM abc gives _abc, and
            // that name also replaces sOem for the registry text.
            string tagFilePath = AppDomain.CurrentDomain.BaseDirectory;
            Logger.Info("the tag File  directory is " + tagFilePath);
            tagFilePath = System.IO.Path.Combine(tagFilePath, "tag.txt");
            if (File.Exists(tagFilePath))
            {
                File.Delete(tagFilePath);
            }
            if (!string.IsNullOrEmpty(Oem.Instance.BuildTimeOem))
            {
                TextWriter tw = File.CreateText(tagFilePath);
                tw.Write("_" + Oem.Instance.OEM);
                sOem = Oem.Instance.OEM;
                Logger.Info("creating tag file with _{0} as text", sOem);
                tw.Close();
            }

            // The tag file is copied into the staging ProgramFiles folder so it goes along when
            // AssignBrilaLixEnvironment moves or copies that folder.
            File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tag.txt"), System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"ProgramFiles\tag.txt"), true);
            Logger.Info("tag.txt file is copied to program files");
            // Fills sOemWindowMapper, which both parent-window notifications read later.
            if (Oem.Instance.IsAddMessagingSupport)
            {
                AddMessagingSupport();
            }

            #region Uninstalling existing services

            bool isRecoverMode = false;
            // -r is stripped first so the path arguments sit at positions 0 and 1 when
            // AssignBrilaLixEnvironment reads them.
            args = CheckIfRecoverMode(args, out isRecoverMode);
            Logger.Info("The args to deploytool post recovery check are");
            for (int i = 0; i < args.Length; i++)
            {
                Logger.Info("arg {0} : {1}", i, args[i]);
            }
            // Recover mode clears a previous install before going on: running processes are quit,
            // all four services are stopped and deleted, the registry symlink is removed on 64-bit
            // systems, and the base key tree is deleted. Registry errors are only logged. Once the
            // tree is gone, IsUpgrade later returns false and the fresh-install path runs.
            if (isRecoverMode)
            {
                Logger.Info("Installer running in recover mode");
                DeployUtils.QuitProcessesBeforeRecovery();
                if (!StopAndDeleteServices())
                {
                    Logger.Info("It Seems the services have been marked for deletion, User needs to reboot the machine, exiting with exit code -18, indicating need to reboot to continue with installation");
                    Environment.Exit(-18);
                }
                Logger.Info("Deleting Registries");
                /** if its 64 bit, we need to explicitly delete the x86 registry key**/
                try
                {
                    if (CreateSymlink.IsOs64Bit())
                    {
                        try
                        {
                            CreateSymlink.RemoveRegistrySymlink();
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e.ToString());
                        }
                    }
                    Registry.LocalMachine.DeleteSubKeyTree(Strings.RegBasePath);
                }
                catch (Exception e)
                {
                    Logger.Error("Error occurred, Err : {0}", e.ToString());
                }
            }
            #endregion
            string newVersion = "";
            // Skipped in recover mode, so a recover run is not stopped by a newer installed
            // version.
            if (!isRecoverMode && DeployUtils.IsDownGrade(out newVersion))
            {
                Logger.Info("Cannot downgrade version from {0} to {1}", newVersion, Strings.BstVersion);
                Environment.Exit(-16);
            }

            // On a fresh install on a system this check reports as 64-bit, a WOW64 copy of the
            // base key with no matching 64-bit key is treated as a leftover and deleted before new
            // keys are imported. An exception while opening or deleting the keys ends the process
            // with -17.
            if (IsOs64Bit() && !IsUpgrade())
            {
                try
                {
                    RegistryKey reg64 = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath);
                    RegistryKey reg32 = Registry.LocalMachine.OpenSubKey(Strings.RegWow64BasePath);
                    if (reg32 != null && reg64 == null)
                    {
                        reg32.Close();
                        Registry.LocalMachine.DeleteSubKeyTree(Strings.RegWow64BasePath);
                    }
                    if (reg32 != null)
                    {
                        reg32.Close();
                    }
                    if (reg64 != null)
                    {
                        reg64.Close();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Registry keys appear to be corrupted, will not be able to install");
                    Logger.Error(e.ToString());
                    Environment.Exit(-17);
                }
            }

            // assigning GUID here is important as many subsequent methods use the variable
            if (!UUID.GetGuidAndMakeBackup(out sUserGuid, out isNewGuid))
                return -2;

            #region assigning variable isUpgrade

            // Evaluated after recover mode has had the chance to delete the registry tree.
            isUpgrade = IsUpgrade();
            Logger.Info("The isUpgrade value is {0}", isUpgrade.ToString());
            #endregion

            // Started stats are sent only when this is not the upgrade-scenario run; that run
            // instead marks itself as the install step of an upgrade.
            if (sIsUpgradeScenario == false)
            {
                if (Oem.Instance.IsSendDeployToolInstallationStats)
                {
                    SendInstallStartedStats();
                }
            }
            else
            {
                isInstallOfUpgrade = true;
                Logger.Info("Starting installation of upgraded version");
            }

            #region Reassigning program data and fileses path to present installation if upgrade
            // The upgrade branch takes the install folder from the registry's InstallDir, read
            // from the key IsUpgrade just found, and the data folder from
            // Strings.BstCommonAppData. It then derives the parents and the .old backup paths.
            // Trailing backslashes are trimmed first, so InstallDir D:\Apps\ProgramFiles\ gives
            // the backup path D:\Apps\ProgramFiles.old.
            if (isUpgrade)
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath);
                sBrilaLixProgramFiles = (string)key.GetValue("InstallDir");
                sBrilaLixProgramData = Strings.BstCommonAppData;
                Logger.Info("the data dir is --->" + sBrilaLixProgramData);
                Logger.Info("the program files is ---> " + sBrilaLixProgramFiles);
                sBrilaLixProgramDataParentDir = (new DirectoryInfo(sBrilaLixProgramData.TrimEnd('\\'))).Parent.FullName;
                sBrilaLixProgramFilesParentDir = (new DirectoryInfo(sBrilaLixProgramFiles.TrimEnd('\\'))).Parent.FullName;
                sBackupDataDir = sBrilaLixProgramData.TrimEnd('\\') + ".old";
                sBackupFilesDir = sBrilaLixProgramFiles.TrimEnd('\\') + ".old";
            }
            #endregion

            #region Installation

            else
            {
                Logger.Info("trying to install the product now");
                bool isSilentMode = false;
                // Removes -s before InstallProduct so AssignBrilaLixEnvironment sees only the two
                // path arguments, or none.
                args = CheckIfSilentMode(args, out isSilentMode);
                int errorCode = InstallProduct(args);
                // -11 counts as success here. InstallProduct returns -11 when port reservation
                // fails, and by then the services are already installed.
                if (errorCode == 0 || errorCode == -11)
                {
                    // Run the post install script here as all prior requirements are done, its free and clear to proceed
                    // with configuration of package.
                    if(File.Exists(Strings.PostInstallScriptName))
                    {
                        // The script name is relative, so it resolves against the working
                        // directory AssignBrilaLixEnvironment set to the executable folder. Its
                        // contents are logged before it runs, and its exit code is not read.
                        Logger.Info("Running Post install script");
                        Logger.Info(File.ReadAllText(Strings.PostInstallScriptName));
                        Process process = new Process();

                        // Configure the process.
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.FileName = Strings.PostInstallScriptName;
                        // Doing only installfiles path as registries are present now in the system
                        process.StartInfo.Arguments = "\"" + sBrilaLixProgramFiles + "\"";
                        Logger.Info("Starting the post install script with args {0}", process.StartInfo.Arguments);
                        process.Start();
                        // Waits here for the process to exit.
                        process.WaitForExit();
                        Logger.Info("The post install process has fininshed");
                    }
                    if (Oem.Instance.IsNotifyDeployToolStatusToParentWindow)
                    {
                        // Sends WM_USER+8 to the parent window whose class and title
                        // AddMessagingSupport stored under tc_dt.
                        NotifyInstallationCompletedToParentWindow(sOemWindowMapper["tc_dt"][0], sOemWindowMapper["tc_dt"][1]);
                    }
                    // Without -s the user either gets the launcher started or a message box that
                    // blocks until dismissed; the exit code is returned only after that.
                    if (!isSilentMode)
                    {
                        if (Oem.Instance.IsAppPlayerToBeLaunchedAfterInstallation)
                        {
                            LaunchAppPlayer();
                        }
                        else
                        {
                            MessageBox.Show( "The product is successfully installed.\nUse Desktop shortcut to launch Brilalix App Player." , "Install Wizard", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                        }
                    }
                    if (Oem.Instance.IsSendDeployToolInstallationStats)
                    {
                        SendInstallCompletedStats();
                    }

                    try
                    {
                        // The TEMP log is copied into the installed Logs folder, overwriting a
                        // file of the same name; failure is only logged.
                        File.Copy(sDeployToolLogPath, Path.Combine(sBrilaLixProgramData, string.Format(@"Logs\{0}", sDeployToolLogFileName)), true);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(string.Format("Error Occured, Err: {0}", exception.ToString()));
                    }
                }
                else
                {
                    // In the upgrade scenario the failing code is returned with no rollback and no
                    // report from this run.
                    if (!sIsUpgradeScenario)
                    {
                        Logger.Info("Error Code: {0}", errorCode);
                        // -1 means AssignBrilaLixEnvironment failed before anything was moved into
                        // place, so there is nothing to roll back.
                        if (errorCode != -1)
                        {
                            bool bRollBackFreshInstallSuccess = RollBackFreshInstall();
                            if (!bRollBackFreshInstallSuccess)
                            {
                                // A failed rollback keeps the sign and ORs MARK_ROLLBACK_FAILURE
                                // into the magnitude: -3 becomes -(3 | 0x10000) = -65539.
                                errorCode = ((Math.Abs(errorCode) | MARK_ROLLBACK_FAILURE) * ((errorCode < 0) ? -1 : 1));
                            }
                        }
                        Logger.Info("Error Code After RollBackFreshInstall: {0}", errorCode);
                        Utils.ReportFailure(sDeployToolLogPath, sUserGuid.ToString(), "", errorCode, true);
                    }
                }
                Logger.Info("returning the error code {0}", errorCode);
                return errorCode;
            }

            #endregion


            #region Do-Upgrade

            // Backup the registries first
            DeployUtils.BackUpRegFile(sBackupRegFile);

            // Uninstall the program, so that all handles on Brilalix.sys and other files are closed, stop oem-services for the same reason
            int uninstallRes = DeployUtils.UninstallProduct(sDeployToolLogPath);
            // An uninstall failure stops the upgrade before any folder is moved, so there is
            // nothing to roll back; the code is -14 and the report is flagged as an upgrade.
            if(uninstallRes != 0)
            {
                Logger.Info("Upgrade failed, product could not be uninstalled");
                int exitCode = -14;
                
                try
                {
                    File.Copy(sDeployToolLogPath, Path.Combine(sBrilaLixProgramData, string.Format(@"Logs\{0}", sDeployToolLogFileName)), true);
                }
                catch (Exception exception)
                {
                    Logger.Error(string.Format("Error Occured, Err: {0}", exception.ToString()));
                }

                Utils.ReportFailure(sDeployToolLogPath, sUserGuid.ToString(), "true", exitCode, true);
                return exitCode;
            }
            // Stays true only if both folder backups succeed. It decides whether Main finally
            // returns errCode or -19.
            bool alltransactionsuccess = true;
            if (!BackUpDataFolder())
            {
                // Partial-upgrade detection looks at Update.fs in the new build's own ProgramData
                // next to the executable, not at the installed data folder.
                string UpdateDataDir = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "ProgramData");
                /**the partial upgrade is only applicable if there are any checksum mismatches. In other cases of failure like unable to copy handles present or to make a back up. We can continue with the update*/
                Logger.Info ("the UpdateDataDir path is {0}", UpdateDataDir);
                if (CheckIfBuildIsPartialUpgrade(UpdateDataDir)){
                    Logger.Error("Not able to preserve Android Data, Cannot continue with PARTIAL upgrade, Giving exit code -21");
                    Environment.Exit(-21);
                }
                else {
                    Logger.Error("Unable to preserve programdata files, Not a case of partial upgrade will continue with update");
                    alltransactionsuccess = false;
                }
            }
            // The install-folder backup is tried even when the data backup failed.
            if (!BackUpFilesFolder())
            {
                Logger.Error("Unable to preserve program Files, wont be able to roll back");
                alltransactionsuccess = false;
            }
            // Do the actual upgrade
            bool isSilentMode1 = false;
            // Only the out flag is read; the filtered array is not needed because InstallUpgrade
            // receives folder paths, not arguments.
            CheckIfSilentMode (args, out isSilentMode1);
            Logger.Info ("the isSilentMode value is : {0}", isSilentMode1);
            // Installs the new build into the parents of the current folders; 0 and -11 count as
            // success, as on a fresh install.
            int errCode = DeployUtils.InstallUpgrade(sBrilaLixProgramDataParentDir, sBrilaLixProgramFilesParentDir, isSilentMode1, sDeployToolLogPath);

            // If not success, roll back
            if (errCode != 0 && errCode != -11)
            {
                Logger.Info("Upgrade Failed, Rolling Back");
                Logger.Info("Error Code: {0}", errCode);

                // The rollback reimports the backed-up registry, copies the .old folders back and
                // reinstalls the services. Only a failure there adds MARK_ROLLBACK_FAILURE to the
                // code.
                bool bRollbackUpgradeSuccess = RollBackUpgrade(tagFilePath);
                if (!bRollbackUpgradeSuccess)
                {
                    errCode = ((Math.Abs(errCode) | MARK_ROLLBACK_FAILURE) * ((errCode < 0) ? -1 : 1));
                }

                Logger.Info("Error Code After RollBackUpgrade: {0}", errCode);
                Utils.ReportFailure(sDeployToolLogPath, sUserGuid.ToString(), "true", errCode, true);
            }
            //Else send stats
            else if (Oem.Instance.IsSendDeployToolInstallationStats)
            {
                SendInstallCompletedStats();
            }

            // Done
            DeleteBackup();

            try
            {
                File.Copy(sDeployToolLogPath, Path.Combine(sBrilaLixProgramData, string.Format(@"Logs\{0}", sDeployToolLogFileName)), true);
            }
            catch (Exception exception)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", exception.ToString()));
            }
            // Any failed backup forces -19, even when the upgrade returned 0 or its own error was
            // already reported above.
            if (alltransactionsuccess)
            {
                return errCode;
            }
            else
            {
                return -19;
            }
            #endregion
        }
        #endregion
        #region StopAndDeleteServices
        /// <summary>
        /// Stops and deletes the guest service, the driver, the updater and the log rotator, in
        /// that order, ignoring their errors. sc delete on a service with open handles only marks
        /// it for deletion, so the DeleteFlag value in the driver's and the guest service's keys is
        /// checked next. A value of 1 returns false, and Main exits with -18 so the user can
        /// reboot. An absent key or value throws, is logged and counts as cleanly deleted.
        /// </summary>
        private static bool StopAndDeleteServices()
        {
            Logger.Info("Trying to stop and Delete {0}", Strings.AndroidServiceName);
            StopServiceInternal(Strings.AndroidServiceName);
            UninstallServiceInternal(Strings.AndroidServiceName);
            Logger.Info("Trying to stop and Delete {0}", Strings.BstHypervisorDrvName);
            StopServiceInternal(Strings.BstHypervisorDrvName);
            UninstallServiceInternal(Strings.BstHypervisorDrvName);
            Logger.Info("Trying to stop and Delete {0}", Strings.BstUpdaterServiceName);
            StopServiceInternal(Strings.BstUpdaterServiceName);
            UninstallServiceInternal(Strings.BstUpdaterServiceName);
            Logger.Info("Trying to stop and Delete {0}", Strings.BstLogRotatorServiceName);
            StopServiceInternal(Strings.BstLogRotatorServiceName);
            UninstallServiceInternal(Strings.BstLogRotatorServiceName);
            try
            {
                Logger.Info("checking for marked for deletion flag in driver service");

                // The path is HKLM\system\CurrentControlSet\services\<name>, the key where the
                // service manager keeps DeleteFlag.
                string servicesKeyPath = @"system\CurrentControlSet\services";
                string servicePath = Path.Combine(servicesKeyPath, Strings.BstHypervisorDrvName);
                RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(servicePath);
                int valueofflag = (int)serviceKey.GetValue("DeleteFlag");

                if (valueofflag == 1)
                {
                    Logger.Info("the  service {0} has been marked for deletion, returning", Strings.BstHypervisorDrvName);
                    return false;
                }
            }
            catch (Exception e) { Logger.Info("Ignore Exception, trying to check DeleteFlag for service which tells if service is marked for deletion, will get exception if service cleanly deleted , ex:{0}", e.ToString());  }
            try
            {
                Logger.Info("checking for marked for deletion flag in android service");

                string servicesKeyPath = @"system\CurrentControlSet\services";
                string servicePath = Path.Combine(servicesKeyPath, Strings.AndroidServiceName);
                RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(servicePath);
                int valueofflag = (int)serviceKey.GetValue("DeleteFlag");

                if (valueofflag == 1)
                {
                    Logger.Info("the service {0} has been marked for deletion, returning", Strings.AndroidServiceName);
                    return false;
                }
            }
            catch(Exception e) { Logger.Info("Ignore Exception, trying to check DeleteFlag for service which tells if service is marked for deletion, will get exception if service cleanly deleted , ex:{0}", e.ToString());  }
            return true;
        }
        #endregion

        #region Rollback

        #region Rollback Database Restore
        /// <summary>
        /// Returns true only when dataDir\Android\Update.fs exists and is longer than zero bytes;
        /// an absent file, a zero-byte file or any exception returns false. Main calls it on the
        /// new build's staging ProgramData. CreateRegFile calls it on the installed data folder,
        /// where true adds a fifth block device for Update.fs.
        /// </summary>
        private static bool CheckIfBuildIsPartialUpgrade(string dataDir)
        {
            try
            {
                string droidDir = Path.Combine(dataDir, "Android");
                string upd_fs = Path.Combine(droidDir, "Update.fs");
                Logger.Info("Looking for the update.fs file at location {0}", upd_fs);

                if(File.Exists(upd_fs) == true)
                {
                    Logger.Info("Check for the size of the file, if size is greater than 0kb, mark for partial update");

                    FileInfo fileInfo = new FileInfo(upd_fs);
                    long length = fileInfo.Length;
                    if(length == 0)
                    {
                        Logger.Info("the update.fs file exists but the size if zero bytes, returning false for partial Upgrade");
                        return false;
                    }
                    Logger.Info("the update is with partial upgrade");
                    return true;
                }
            }
            catch(Exception e) { Logger.Error("caught exception err:{0}", e.ToString());  }
            return false;
        }
        #endregion

        #region Rollback Uninstaller
        /// <summary>
        /// Undoes a failed fresh install, and returns false at once when tag.txt is absent from the
        /// executable folder. Otherwise it quits the app player, then stops and deletes the log
        /// rotator, updater, guest service and driver, the guest service before the driver it
        /// depends on. It deregisters COM components and deletes the folders and the base registry
        /// tree. Service and COM errors are only logged; any other exception returns false, which
        /// Main turns into the MARK_ROLLBACK_FAILURE bit.
        /// </summary>
        private static bool RollBackFreshInstall()
        {
            try
            {
                Logger.Info("Inside RollBackFreshInstall");
            	string tagFilePath = AppDomain.CurrentDomain.BaseDirectory;
                Logger.Info("the tag File  directory is " + tagFilePath);
                tagFilePath = System.IO.Path.Combine(tagFilePath, "tag.txt");
                if (!System.IO.File.Exists(tagFilePath))
                {
                    Logger.Info("Unable to find the tag file so RollBack will not work.");
                    return false;
                }

                // stop app player
                StopAppPlayer();

                // stop oem logrotator service, delete it if it exists
                string oemRotator = Strings.BstLogRotatorServiceName;
                StopServiceInternal(oemRotator);
                UninstallServiceInternal(oemRotator);

                // stop updater service, uninstall it
                string updaterService = Strings.BstUpdaterServiceName;
                StopServiceInternal(updaterService);
                UninstallServiceInternal(updaterService);

                // stop oem android/service service, uninstall it
                string androidService = Strings.AndroidServiceName;
                StopServiceInternal(androidService);
                UninstallServiceInternal(androidService);

                // stop oem hypervisor/drv service, uninstall it
                string hvService = Strings.BstHypervisorDrvName;
                StopServiceInternal(hvService);
                UninstallServiceInternal(hvService);

                try
                {
                    DeployUtils.DeregisterComComponents(sBrilaLixProgramFiles);
                }
                catch (Exception)
                {
                    Logger.Error("Error in deregisterComComponent");
                }

                DeployUtils.DeleteBrilaLixFoldersAndRegistries(false, sBrilaLixProgramFiles, sBrilaLixProgramData, Strings.RegBasePath);
                Logger.Info("Done RollBackFreshInstall");
                return true;
            }
            catch(Exception e) { Logger.Error(string.Format("Error Occured, Err : {0} ", e.ToString()));  return false; }
        }
        #endregion
        #region Rollback Upgrade
        /// <summary>
        /// Brings back the install that was there before the upgrade. It quits the app player,
        /// reimports DeployToolBackup.reg and recreates the symlink, then copies the .old data and
        /// install folders back through DeployUtils.CopyRecursiveWithPendMoves. It puts tag.txt
        /// back and reinstalls all services through InstallServicesAndCreateResources. Each restore
        /// runs only if its backup exists, and only the service step decides the result: 0 returns
        /// true. The parent window, when configured, then gets WM_USER+12 whatever that result was.
        /// </summary>
        private static bool RollBackUpgrade(string tagFilePath)
        {
            bool result = false;
            try
            {
                Logger.Info("Inside RollBackUpgrade");
                // stop app player
                StopAppPlayer();

                // import registries which were backed up
                if (File.Exists(sBackupRegFile))
                {
                    DeployUtils.ImportRegistries (sBackupRegFile);
                    CreateSymlink.SymlinkCreator ();
                }

                // retsore back up data
                if (Directory.Exists(sBackupDataDir))
                {
                    DeployUtils.CopyRecursiveWithPendMoves(sBackupDataDir, sBrilaLixProgramData);
                    if (DeployUtils.SetFolderPermissions(sBrilaLixProgramData))
                    {
                        Logger.Info("Operation Successful");
                    }
                }

                // restore program files
                if (Directory.Exists(sBackupFilesDir))
                {
                    DeployUtils.CopyRecursiveWithPendMoves(sBackupFilesDir, sBrilaLixProgramFiles);
                }

                // add tag.txt if needed
                File.Copy(tagFilePath, Path.Combine(sBrilaLixProgramFiles, "tag.txt"), true);

                // install everything above
                int resourcesandservicecode = InstallServicesAndCreateResources();
                if (resourcesandservicecode == 0) result = true;
                if (Oem.Instance.IsNotifyDeployToolStatusToParentWindow)
                {
                    NotifyUpgradeFailedToParentWindow(sOemWindowMapper["tc_dt"][0], sOemWindowMapper["tc_dt"][1]);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(string.Format("Error Occured, Err : {0} ", exception.ToString()));
                result = false;
            }
            return result;
        }
        #endregion
        #region DeleteBackup
        /// <summary>
        /// Removes both .old folders and the backup .reg file after an upgrade, whether it
        /// succeeded or was rolled back. Each deletion has its own try, so one failure does not
        /// stop the others.
        /// </summary>
        private static void DeleteBackup()
        {
            try
            {
                DeployUtils.DeleteDirectory(sBackupDataDir);
            }
            catch (Exception exp)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", exp.ToString()));
            }

            try
            {
                DeployUtils.DeleteDirectory(sBackupFilesDir);
            }
            catch (Exception exp)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", exp.ToString()));
            }
            try
            {
                File.Delete(sBackupRegFile);
            }
            catch(Exception e) { Logger.Error(string.Format("Error Occured, Err: {0}", e.ToString())); }
        }
        #endregion

        #endregion

        #region LaunchAppPlayer
        /// <summary>
        /// Reads InstallDir from the freshly imported registry rather than using
        /// sBrilaLixProgramFiles, and starts HD-StartLauncher.exe from there. An exception here
        /// reaches the handlers set by InitExceptionHandlers.
        /// </summary>
        private static void LaunchAppPlayer()
        {
            // Start Dalnerio's UI

            Logger.Info("Launching AppPlayer");
            RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath);
            Logger.Info("the reg path is " + Strings.RegBasePath);
            string programFilesDir = (string)key.GetValue("InstallDir");
            string frontEndPath = Path.Combine(programFilesDir, "HD-StartLauncher.exe");
            DeployUtils.ExecuteHDFile(frontEndPath, "");
        }

        /// <summary>
        /// Runs HD-Quit.exe from the registry's InstallDir, or nothing when the base key is absent.
        /// All errors are logged and ignored so a rollback can go on.
        /// </summary>
        private static void StopAppPlayer()
        {
            Logger.Info("Stopping AppPlayer");

            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath);
                if (key != null)
                {
                    string programFilesDir = (string)key.GetValue("InstallDir");

                    string quitPath = Path.Combine(programFilesDir, "HD-Quit.exe");
                    DeployUtils.ExecuteHDFile(quitPath, "");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
        }
        #endregion

        #region RegistryAppender

        #region CalculateScreenSize
        /// <summary>
        /// Takes the primary screen size in pixels, asks Utils for the window and guest sizes that
        /// fit it, and stores them for the registry template. Only the widths are rounded down to
        /// an even number: a window width of 1281 becomes 1280, while an odd height is kept.
        /// </summary>
        private static void CalculateScreenSize()
        {
            int width = GetSystemMetrics(SM_CXSCREEN);
            int height = GetSystemMetrics(SM_CYSCREEN);

            // Now calculate window size
            int windowwidth, windowheight;
            Utils.GetWindowWidthAndHeight(width, height, out windowwidth, out windowheight);

            // Now calculate guest size
            int guestwidth, guestheight;
            Utils.GetGuestWidthAndHeight(width, height, out guestwidth, out guestheight);

            // Ensure that width and height are even.
            windowwidth -= windowwidth % 2;
            guestwidth -= guestwidth % 2;

            sWindowWidth = windowwidth;
            sWindowHeight = windowheight;
            sGuestWidth = guestwidth;
            sGuestHeight = guestheight;
        }
        #endregion

        #region ExtractInputMapperProfiles
        /// <summary>
        /// The profiles zip is extracted with the bundled unzip tool, which runs from
        /// sBrilaLixProgramFiles, so the files must already be in place. The zip is then deleted.
        /// The unzip exit code is only logged; a missing zip shows up as the File.Delete failure,
        /// which returns false.
        /// </summary>
        public static bool ExtractInputMapperProfiles()
        {
            try
            {
                string inputMapperProfilesFolder = Path.Combine(sBrilaLixProgramData, @"UserData\InputMapper");
                string profilesZipPath = Path.Combine(
                    inputMapperProfilesFolder,
                    @"Profiles.zip");

                Unzip(profilesZipPath, inputMapperProfilesFolder);
                CreateUserFilesFolder(inputMapperProfilesFolder);
                Logger.Info("Deleting the profile zip file at location {0}", profilesZipPath);
                File.Delete(profilesZipPath);
                return true;
            }
            catch (Exception exception)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", exception.ToString()));
                return false;
            }
        }
        #endregion

        #region CreateUserFilesFolder
        /// <summary>
        /// Makes sure the InputMapper UserFiles subfolder exists after the profiles are unzipped;
        /// Directory.CreateDirectory also creates any absent parents.
        /// </summary>
        public static void CreateUserFilesFolder(string folder)
        {
            string userFilesFolder = Path.Combine(folder, "UserFiles");
            if (!Directory.Exists(userFilesFolder))
            {
                Directory.CreateDirectory(userFilesFolder);
            }
        }
        #endregion

        #region Unzip

        /// <summary>
        /// Runs HD-unzip.exe from the installed folder without a window on the given zip and target
        /// folder, blocks until it exits and only logs the exit code, so a failed extraction does
        /// not throw here.
        /// </summary>
        private static void Unzip(string filePath, string targetPath)
        {
            Process process = new Process();
            // Configure the process.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.FileName = Path.Combine(sBrilaLixProgramFiles, "HD-unzip.exe");
            process.StartInfo.Arguments = string.Format("-qo \"{0}\" -d \"{1}\"",
                                                        filePath,
                                                        targetPath);
            Logger.Info(process.StartInfo.FileName + " " + process.StartInfo.Arguments);
            process.Start();
            // Waits here for the process to exit.
            process.WaitForExit();
            Logger.Info(string.Format("{0} {1} ExitCode = {2}",
                                      process.StartInfo.FileName,
                                      process.StartInfo.Arguments,
                                      process.ExitCode));
        }

        #endregion
        #endregion


        #region StartService

        /// <summary>
        /// Logs the name and turns any exception into false. Callers map false to their own code,
        /// such as -7 for the driver.
        /// </summary>
        public static bool StartService(string name)
        {
            Logger.Info (string.Format("Starting {0}", name));
            try {
                return StartServiceInternal (name);
            } catch (Exception exp) {
                Logger.Error (exp.ToString ());
                return false;
            }
        }

        /// <summary>
        /// A service that is already running or starting is waited on until it reports Running,
        /// with no timeout, so one stuck in StartPending blocks here. Otherwise Start is issued and
        /// true is returned without waiting for the service to come up. An exception, such as for a
        /// name that is not installed, returns false.
        /// </summary>
        private static bool StartServiceInternal(string name)
        {
            try
            {
                ServiceController service = new ServiceController (name);
                if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                {
                    service.WaitForStatus (ServiceControllerStatus.Running);
                    Logger.Info ("Service already running");
                    return true;
                }
                service.Start ();
                Logger.Info (string.Format("Successfully Started {0}", name));
                return true;
            }
            catch (Exception e)
            {
                Logger.Error (string.Format("Err Occured, Err: {0}", e.ToString()));
                return false;
            }
        }
        #endregion

        #region InstallServices

        /// <summary>
        /// Recreates the log rotator service from scratch: stop, delete, sc create with
        /// HD-LogRotatorService.exe, widen its security descriptor, then start it. sdshow prints
        /// the SDDL string, and the replace appends RP, WP, DT and DC (start, stop, pause/continue,
        /// change config) to the rights of the IU, interactive users, ACE. For example
        /// (A;;CCLCSWLOCRRC;;;IU) becomes (A;;CCLCSWLOCRRCRPWPDTDC;;;IU). A false result becomes
        /// -9.
        /// </summary>
        private static bool InstallLogRotatorService()
        {
            try
            {
                string name = Strings.BstLogRotatorServiceName;
                string disp = Strings.BstLogRotatorServiceDisplayName;
                string exec = Path.Combine(sBrilaLixProgramFiles, "HD-LogRotatorService.exe");
                StopServiceInternal(name);
                UninstallServiceInternal(name);

                if (!InstallSimpleServiceInternal(name, exec, disp))
                {
                    return false;
                }

                string cmdexec = "sc";
                string cmdargs = string.Format("sdshow {0}", name);
                DeployUtils.CmdRes res = DeployUtils.RunCmd(cmdexec, cmdargs);
                // Trim drops the whitespace around the sdshow output so the quoted sdset argument
                // holds only the SDDL string.
                cmdargs = string.Format("sdset {0} \"{1}\"", name, res.StdOut.Trim().Replace(";;;IU", "RPWPDTDC;;;IU"));
                DeployUtils.RunCmd(cmdexec, cmdargs);

                // LogRotatorService shall be the logrotator irrespective of engine being legacy or not.
                return StartService(name);
            }
            catch (Exception exp)
            {
                Logger.Error (string.Format("Error Occured, Err: {0}", exp.ToString()));
                return false;
            }
        }

        /// <summary>
        /// The same stop, delete, create, widen and start sequence as the log rotator, for
        /// HD-UpdaterService.exe; a false result becomes -10 in InstallServicesAndCreateResources.
        /// </summary>
        private static bool InstallUpdaterService()
        {
            try
            {
                string name = Strings.BstUpdaterServiceName;
                string disp = Strings.BstUpdaterServiceDisplayName;
                string exec = Path.Combine(sBrilaLixProgramFiles, "HD-UpdaterService.exe");
                StopServiceInternal(name);
                UninstallServiceInternal(name);

                if (!InstallSimpleServiceInternal(name, exec, disp))
                {
                    return false;
                }

                string cmdexec = "sc";
                string cmdargs = string.Format("sdshow {0}", name);
                DeployUtils.CmdRes res = DeployUtils.RunCmd(cmdexec, cmdargs);
                cmdargs = string.Format("sdset {0} \"{1}\"", name, res.StdOut.Trim().Replace(";;;IU", "RPWPDTDC;;;IU"));
                DeployUtils.RunCmd(cmdexec, cmdargs);

                // Engine Legacy or not HD-UpdaterService is the updater, not the new one.
                return StartService(name);
            }
            catch (Exception exp)
            {
                Logger.Error (string.Format("Error Occured, Err: {0}", exp.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Creates a demand-start service in its own process with sc, keeping the space after each
        /// option's equals sign that sc needs. True only means RunCmd returned without throwing,
        /// since sc's output is not inspected; an sc error shows up at the later StartService call.
        /// </summary>
        private static bool InstallSimpleServiceInternal(string name, string exec, string disp)
        {
            try
            {
                string cmdexec = "sc";
                string cmdargs = string.Format("create {0}   binPath= \"{1}\"   type= own   start= demand   DisplayName= \"{2}\"", name, exec, disp);
                DeployUtils.RunCmd(cmdexec, cmdargs);
                return true;
            }
            catch (Exception exp)
            {
                Logger.Error (string.Format("Error Occured, Err : {0}", exp.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Creates the guest service for the engine in use: HD-Service.exe for legacy,
        /// HD-Service-VBox.exe otherwise. The binPath quotes the executable and passes the service
        /// name and Android as arguments, giving "&lt;exe&gt;" &lt;name&gt; Android. depend= names
        /// sDriverName, so the service manager starts the driver first and the driver must be
        /// installed before this runs. In the format string, start is {6}, the display name {4} and
        /// the dependency {5}. The descriptor is then widened like the others and the service is
        /// started.
        /// </summary>
        private static bool InstallGuestService()
        {
            try
            {
                string name = Strings.AndroidServiceName;
                string exec;

                if (Strings.IsEngineLegacy())
                    exec = Path.Combine (sBrilaLixProgramFiles, "HD-Service.exe");
                else
                    exec = Path.Combine (sBrilaLixProgramFiles, "HD-Service-VBox.exe");

                string disp = Strings.AndroidServiceDisplayName;
                string depend = sDriverName;
                string start = "demand";

                // Uninstall the existing service, clear up any oddities before
                StopServiceInternal (name);
                UninstallServiceInternal (name);

                string cmdexec = "sc";
                string cmdargs = string.Format("create {0}   binPath= \"\\\"{1}\\\" {2} {3}\"   type= own   start= {6}   DisplayName= \"{4}\"   depend= \"{5}\"", name, exec, name, "Android", disp, depend, start);
                DeployUtils.RunCmd(cmdexec, cmdargs);

                cmdargs = string.Format("sdshow {0}", name);
                DeployUtils.CmdRes res = DeployUtils.RunCmd(cmdexec, cmdargs);
                cmdargs = string.Format("sdset {0} \"{1}\"", name, res.StdOut.Trim().Replace(";;;IU", "RPWPDTDC;;;IU"));
                DeployUtils.RunCmd(cmdexec, cmdargs);

                return StartService(name);
            }
            catch (Exception exp)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", exp.ToString()));
                return false;
            }
        }
        #endregion

        #region SetupDriverFiles
        /// <summary>
        /// Starts HD-QuitMultiInstance.exe from the given folder with default start settings and
        /// blocks until it exits; its exit code is not read.
        /// </summary>
        private static void QuitPreviousInstance(string path)
        {
            string quitPath = Path.Combine(path, "HD-QuitMultiInstance.exe");
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = quitPath;
            proc.Start();
            proc.WaitForExit();
        }

        /// <summary>
        /// Copies the contents of ProgramFiles\amd64 or ProgramFiles\x86, chosen by IsOs64Bit, up
        /// into ProgramFiles and deletes both architecture folders, so only the matching driver
        /// files stay. It resolves ProgramFiles from the working directory, which at this point is
        /// still the one the process started in. Both folders must exist or Directory.Delete
        /// throws, and nothing here catches it.
        /// </summary>
        private static void SetupDriverFiles()
        {
            string strExePath = Directory.GetCurrentDirectory();
            string filesPath = Path.Combine(strExePath, @"ProgramFiles");

            if (IsOs64Bit())
            {
                Logger.Info("64 bit system");
                string supportFilesPath = Path.Combine(filesPath, "amd64");
      
                DeployUtils.CopyRecursive(supportFilesPath, filesPath);
            }
            else
            {
                Logger.Info("32 bit system");
                string supportFilesPath = Path.Combine(filesPath, "x86");
                DeployUtils.CopyRecursive(supportFilesPath, filesPath);
            }
			Directory.Delete(Path.Combine(filesPath, "x86"), true);
			Directory.Delete(Path.Combine(filesPath, "amd64"), true);
        }
        #endregion

        #region AssignBrilaLixEnvironment
        /// <summary>
        /// Sets the working directory to the executable's folder and decides where ProgramFiles and
        /// ProgramData end up. With no arguments they stay in place. With two, args[0] and args[1]
        /// must be existing parent folders, and the targets become &lt;args[0]&gt;\ProgramFiles and
        /// &lt;args[1]&gt;\ProgramData. The upgrade-scenario run skips the count check but still
        /// reads both arguments. The method then sets the .old paths, checks that the driver file
        /// exists and sets data-folder permissions. Any failure, including a rethrown delete error,
        /// returns false, which InstallProduct reports as -1.
        /// </summary>
        private static bool AssignBrilaLixEnvironment(string[] args) {
            try
            {
                Logger.Info("Assigning BrilaLix Environment");
                string path;
                try
                {
                    // The entry assembly's location gives the executable folder. Making it the
                    // working directory is what lets the relative ProgramFiles, ProgramData, .reg
                    // and script names resolve next to the executable.
                    path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    Logger.Info("Set path to {0}", path);
                    Directory.SetCurrentDirectory(path);
                }
                catch (Exception exception)
                {
                    Logger.Error(string.Format("Error Occured, Err: {0}", exception.ToString()));
                    return false;
                }

                string strExePath = Directory.GetCurrentDirectory();
                string filesPath = Path.Combine(strExePath, @"ProgramFiles");
                string dataPath = Path.Combine(strExePath, @"ProgramData");

                /*if Lookind For Partner file*/
                if (Oem.Instance.IsLookForPartnerFile)
                {
                    // The partner file is looked up relative to the working directory just set.
                    // Its contents are only logged, and an absent file does not fail the step.
                    string filePath = "ELRITRO.txt";
                    if (File.Exists(filePath))
                    {
                        Logger.Info("ELRITRO file Content: {0}", File.ReadAllText(filePath));
                    }
                    else
                    {
                        Logger.Info("Could not find the file: {0}\\{1}", Directory.GetCurrentDirectory(), filePath);
                    }
                }

                // Runs after -r and -s were stripped, so flags do not count toward the two path
                // arguments.
                if (args.Length != 0 && args.Length != 2)
                {
                    if (!isInstallOfUpgrade)
                    {
                        Logger.Info(string.Format("Wrong number of arguments given {0}", string.Join(" ", args)));
                        return false;
                    }
                }
                Logger.Info("the filespath is ---> " + filesPath + "the data path is ---> " + dataPath);
                if(!Directory.Exists(filesPath) || !Directory.Exists(dataPath))
                {
                    Logger.Error("ProgramFiles or ProgramData folder does not exist in current folder");
                    return false;
                }

                if (args.Length == 2 || isInstallOfUpgrade )
                {
                    Logger.Info("the filespath is ->" + filesPath + " datafilepath->" + dataPath);
                    if (!Directory.Exists(args[0]) || !Directory.Exists(args[1]))
                    {
                        Logger.Error("Please provide valid paths as arguments");
                        return false;
                    }

                    sBrilaLixProgramFiles = Path.Combine(args[0], @"ProgramFiles");
                    sBrilaLixProgramData = Path.Combine(args[1], @"ProgramData");

                    // GetFullPath resolves relative arguments against the working directory set
                    // above, so the comparison with the staging paths below works on full paths.
                    sBrilaLixProgramFiles = Path.GetFullPath(sBrilaLixProgramFiles);
                    sBrilaLixProgramData = Path.GetFullPath(sBrilaLixProgramData);

                    string trimmedFilesPath = filesPath.TrimEnd('\\');

                    // The comparison ignores case, so a path that differs only in case is the
                    // staging folder itself and is neither deleted nor moved.
                    if (String.Compare(trimmedFilesPath, sBrilaLixProgramFiles.TrimEnd('\\'), true) != 0)
                    {
                        // If the root is same, just MOVE IT!
                        if (String.Compare(Directory.GetDirectoryRoot(filesPath), Directory.GetDirectoryRoot(sBrilaLixProgramFiles), true) == 0)
                        {
                            // An existing target is deleted first because Directory.Move fails
                            // when the destination exists, and Move is tried only on a shared root
                            // because it cannot cross volumes. A failed delete logs the processes
                            // holding handles and rethrows to the outer catch.
                            if(Directory.Exists(sBrilaLixProgramFiles))
                            {
                                try
                                {
                                    DeployUtils.DeleteDirectory(sBrilaLixProgramFiles);
                                }
                                catch (Exception ioe)
                                {
                                    Logger.Error("Got an IO Error while trying to delete previous programFilesFolder - {0}", sBrilaLixProgramFiles);
                                    DeployUtils.LogProcessesWithHandle(sBrilaLixProgramFiles);
                                    throw ioe;
                                }
                            }
                            try
                            {
                                // Only UnauthorizedAccessException falls back to copying, which
                                // leaves the staging folder behind; other errors reach the outer
                                // catch and return false.
                                Directory.Move(filesPath, sBrilaLixProgramFiles);
                            }
                            catch (UnauthorizedAccessException uae)
                            {
                                Logger.Error("Unable to move as access is denied, Err: {0}", uae.ToString());
                                DeployUtils.CopyRecursive(filesPath, sBrilaLixProgramFiles);
                            }
                        }
                        // otherwise, copy over!
                        else
                        {
                            DeployUtils.CopyRecursive (filesPath, sBrilaLixProgramFiles);
                        }
                    }

                    string trimmedDataPath = dataPath.TrimEnd('\\');

                    // The data folder follows the same keep, move or copy rules as the install
                    // folder above.
                    if (String.Compare(trimmedDataPath, sBrilaLixProgramData.TrimEnd('\\'), true) != 0)
                    {
                        // If the root is same, just MOVE IT!
                        if (String.Compare(Directory.GetDirectoryRoot(dataPath), Directory.GetDirectoryRoot(sBrilaLixProgramData), true) == 0)
                        {
                            if(Directory.Exists(sBrilaLixProgramData))
                            {
                                try
                                {
                                    DeployUtils.DeleteDirectory(sBrilaLixProgramData);
                                }
                                catch (Exception ioe)
                                {
                                    Logger.Error("Got an IO Error while trying to delete previous programDataDir - {0}", sBrilaLixProgramData);
                                    DeployUtils.LogProcessesWithHandle(sBrilaLixProgramData);
                                    throw ioe;
                                }
                            }
                            try
                            {
                                Directory.Move(dataPath, sBrilaLixProgramData);
                            }
                            catch (UnauthorizedAccessException uae)
                            {
                                Logger.Error("Unable to move as access is denied, Err: {0}", uae.ToString());
                                DeployUtils.CopyRecursive(dataPath, sBrilaLixProgramData);
                            }
                        }
                        // otherwise, copy over!
                        else
                        {
                            DeployUtils.CopyRecursive (dataPath, sBrilaLixProgramData);
                        }
                    }

                }
                else {
                    // No arguments: the staging folders are used as the final folders, in place.
                    sBrilaLixProgramFiles = filesPath;
                    sBrilaLixProgramData = dataPath;
                }

                // always assign backupdir afterwards
                sBackupDataDir = sBrilaLixProgramData.TrimEnd ('\\') + ".old";
                sBackupFilesDir = sBrilaLixProgramFiles.TrimEnd('\\') + ".old";

                // The driver path is checked here, after placement, so an absent driver fails the
                // environment step with -1 before any registry or service work;
                // InstallServicesAndCreateResources computes and checks it again.
                if (Strings.IsEngineLegacy ())
                {
                    if (IsOs64Bit ()) {
                        Logger.Info ("64 bit system");
                        sDriverPath = Path.Combine (sBrilaLixProgramFiles, "HD-Hypervisor-amd64.sys");
                    } else {
                        Logger.Info ("32 bit system");
                        sDriverPath = Path.Combine (sBrilaLixProgramFiles, "HD-Hypervisor-x86.sys");
                    }
                }
                else
                {
                    sDriverPath = Path.Combine (sBrilaLixProgramFiles, "BstkDrv.sys");
                }

                // in case the driver is not present in the directory where it is expected to be:
                if (!File.Exists (sDriverPath)) {
                    Logger.Error (string.Format("No File : {0}", sDriverPath));
                    return false;
                }

                // Permissions are set on the final data folder, and a false result also fails the
                // step.
                if (!DeployUtils.SetFolderPermissions (sBrilaLixProgramData)) {
                    return false;
                }

                return true;
            }
            catch(Exception exp) { Logger.Error(string.Format("Error Occured, Err: {0}", exp.ToString()));  return false; }    
        }
        #endregion

        #region HTTP/Messaging related
        /// <summary>
        /// Creates a fresh map and stores, under tc_dt, the window class name at index 0 and the
        /// window title at index 1 that both parent notifications pass to FindWindow.
        /// </summary>
        public static void AddMessagingSupport()
        {
            sOemWindowMapper = new Dictionary<string, string[]>();
            string[] value = { @"ELRITRO-BS-CALLBACK-WINDOW-CLASSNAME-7E0BA75452B3", @"ELRITRO-BS-CALLBACK-WINDOW-4741AA4C" };
            sOemWindowMapper.Add("tc_dt", value);
        }

        /// <summary>
        /// Finds the parent window by class and title and sends it WM_USER+12 (0x40C) with zero
        /// parameters; SendMessage waits until that window has handled the message. A window that
        /// cannot be found is logged and skipped.
        /// </summary>
        private static void NotifyUpgradeFailedToParentWindow(string className, string windowName)
        {
            Logger.Info("Sending UPGRADE_FAILED message to class = {0}, window = {1}", className, windowName);
            try
            {
                IntPtr pWindow = Window.FindWindow(className, windowName);
                if (pWindow == IntPtr.Zero)
                {
                    Logger.Info("Unable to find window : {0}", className);
                    return;
                }

                Window.SendMessage(pWindow, (0x400 /* WM_USER */ + 12), IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception exception)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", exception.ToString()));
            }
        }

        /// <summary>
        /// The same lookup as the upgrade-failed notice, but it sends WM_USER+8 (0x408) after a
        /// successful fresh install.
        /// </summary>
        private static void NotifyInstallationCompletedToParentWindow(string className, string windowName)
        {
            Logger.Info("Sending INSTALL_COMPLETED message to class = {0}, window = {1}", className, windowName);
            try
            {
                IntPtr pWindow = Window.FindWindow(className, windowName);
                if (pWindow == IntPtr.Zero)
                {
                    Logger.Info("Unable to find window : {0}", className);
                    return;
                }

                Window.SendMessage(pWindow, (0x400 /* WM_USER */ + 8), IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception exception)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", exception.ToString()));
            }
        }
        #endregion

        #region PopulateDictionary
        /// <summary>
        /// Builds the token map for CreateRegFile from the placed paths, build version, OEM
        /// settings, locale, GUID, screen sizes and shell folders. Each backslash in a path value
        /// is doubled for .reg string syntax, and numbers meant for dword fields become bare hex.
        /// errorCode stays -2 unless no GL render mode is supported, which returns -20; any
        /// exception returns false with -2. sBrilaLixProgramFiles, sBrilaLixProgramData, sUserGuid
        /// and the screen sizes must be set first.
        /// </summary>
        private static bool PopulateDictionary(out int errorCode)
        {
            errorCode = -2;
            try
            {
                sEnvironmentParams = new Dictionary<string, string>();
                sEnvironmentParams.Add("@@PROGRAMFILES@@", sBrilaLixProgramFiles.Replace("\\", "\\\\"));
                sEnvironmentParams.Add("@@PROGRAMDATA@@", sBrilaLixProgramData.Replace("\\", "\\\\"));
                // @@PARENTDIR@@ is the folder that holds the data folder: E:\Data for
                // E:\Data\ProgramData.
                sEnvironmentParams.Add("@@PARENTDIR@@", Directory.GetParent(sBrilaLixProgramData.TrimEnd('\\')).FullName.Replace("\\","\\\\"));
                sEnvironmentParams.Add("@@VERSIONSTRING@@", Strings.BstVersion);
                string versionString = Strings.BstVersion;
                string[] versions = versionString.Split(new char[] { '.' });
                sEnvironmentParams.Add("@@VERSIONMAJOR@@", string.Format("{0:X}", Convert.ToInt32(versions[0])).ToLower());
                sEnvironmentParams.Add("@@VERSIONMINOR@@", string.Format("{0:X}", Convert.ToInt32(versions[1])).ToLower());
                sEnvironmentParams.Add("@@VERSIONPATCH@@", string.Format("{0:X}", Convert.ToInt32(versions[2])).ToLower());
                sEnvironmentParams.Add("@@VERSIONBUILD@@", string.Format("{0:X}", Convert.ToInt32(versions[3])).ToLower());
                sEnvironmentParams.Add("@@MEMORY@@", string.Format("{0:X}", Utils.GetAndroidVMMemory()));

                // The 64-bit OEM feature mask is split into two 32-bit halves by
                // Features.GetHighLowFeatures, because a .reg dword holds only 32 bits.
                ulong oemfeatures = Oem.Instance.WindowsOEMFeatures;
                uint featureshigh, features;
                Features.GetHighLowFeatures(oemfeatures, out featureshigh, out features);
                sEnvironmentParams.Add("@@FEATURES@@", string.Format("{0:X}", features));
                sEnvironmentParams.Add("@@FEATURESHIGH@@", string.Format("{0:X}", featureshigh));
                // Put the new feature bits apart
                uint oemfeaturesbits = Oem.Instance.AndroidFeatureBits;
                // These two feature values are written as decimal strings, not hex like the
                // feature dwords above.
                sEnvironmentParams.Add ("@@OEMFEATURES@@", oemfeaturesbits.ToString());

                ulong oemappsfeaturesbits = Oem.Instance.AppsOEMFeaturesBits;
                sEnvironmentParams.Add("@@APPSFEATURES@@", oemappsfeaturesbits.ToString());
                sEnvironmentParams.Add("@@OPENWITHAPKHANDLERTEXT@@", Oem.Instance.OpenWithApkHandlerText);

                sEnvironmentParams.Add("@@ARMSWITCH@@", "true");
                sEnvironmentParams.Add("@@OEM@@", sOem);

                sEnvironmentParams.Add ("@@DNSVALUE@@", Oem.Instance.DNSValue);

                string cacode, pcode, country;
                string cultureCurrent = System.Globalization.CultureInfo.CurrentCulture.Name;
                Utils.GetCodesAndCountryInfoForDeployTool(out cacode, out pcode, out country, cultureCurrent, "");

                // An empty pcode gets its fixed default only after these backup calls, so the
                // backups keep what the lookup returned.
                Utils.BackUpCaCode(cacode);
                Utils.BackUpPCode(pcode);
                
                if(string.Compare(pcode, "") == 0 )
                {
                    pcode = "obdevan";
                }
                sEnvironmentParams.Add("@@CACODE@@", cacode);
                sEnvironmentParams.Add("@@PCODE@@", pcode);
                sEnvironmentParams.Add("@@COUNTRY@@", country);
                sEnvironmentParams.Add("@@GUID@@", sUserGuid.ToString());
                sEnvironmentParams.Add("@@LANG@@", System.Globalization.CultureInfo.CurrentCulture.Name);
                // Sizes are stored as lowercase hex for the FrameBuffer dwords: the default 1067
                // becomes 42b and 600 becomes 258.
                sEnvironmentParams.Add("@@WINDOWWIDTH@@", string.Format("{0:X}", sWindowWidth).ToLower());
                sEnvironmentParams.Add("@@WINDOWHEIGHT@@", string.Format("{0:X}", sWindowHeight).ToLower());
                sEnvironmentParams.Add("@@GUESTWIDTH@@", string.Format("{0:X}", sGuestWidth).ToLower());
                sEnvironmentParams.Add("@@GUESTHEIGHT@@", string.Format("{0:X}", sGuestHeight).ToLower());
                sEnvironmentParams.Add(@"@@USERPICTURESFOLDER@@", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures).Replace("\\", "\\\\"));
                sEnvironmentParams.Add(@"@@USERDOCUMENTSFOLDER@@", Environment.GetFolderPath(Environment.SpecialFolder.Personal).Replace("\\", "\\\\"));
                // The shared Pictures and Documents folders come from SHGetFolderPath by CSIDL and
                // the user's from Environment.GetFolderPath; all four get doubled backslashes for
                // .reg string syntax.
                sEnvironmentParams.Add(@"@@PUBLICPICTURESFOLDER@@", GetFolderPath(CSIDL_COMMON_PICTURES).Replace("\\", "\\\\"));
                sEnvironmentParams.Add(@"@@PUBLICDOCUMENTSFOLDER@@", GetFolderPath(CSIDL_COMMON_DOCUMENTS).Replace("\\", "\\\\"));

                int renderingmode;
                string statusmsg = "";
                string gpu_vendor = "";
                string gpu_name = "";
                // The GL check receives the installed folder, so it must run after the files are
                // placed; the mode it picks fills @@GLRENDERMODE@@ as lowercase hex.
                bool isSupported = Utils.CheckSupportedGlRenderMode(out renderingmode, out statusmsg, out gpu_vendor, out gpu_name, sBrilaLixProgramFiles);
                if (!isSupported)
                {
                    Logger.Info("This system supports neither Opengl nor DX");
                    errorCode = -20;
                    return false;
                }
                Logger.Info("Setting GlRendermode {0}", renderingmode);
                sEnvironmentParams.Add("@@GLRENDERMODE@@", string.Format("{0:X}", renderingmode).ToLower());

                return true;
            }
            catch (Exception exp) { Logger.Error(string.Format("Error Occured, Err : {0}", exp.ToString()));  return false;  }
        }
        #endregion
        #region GetFolderPath
        /// <summary>
        /// Resolves a CSIDL folder through SHGetFolderPath into a 260-character buffer, MAX_PATH;
        /// flags 0 ask for the folder's current path. Used with CSIDL_COMMON_PICTURES and
        /// CSIDL_COMMON_DOCUMENTS.
        /// </summary>
        public static string GetFolderPath(int CSIDL)
        {
            System.Text.StringBuilder Path = new System.Text.StringBuilder(260);
            SHGetFolderPath(IntPtr.Zero, CSIDL, IntPtr.Zero, 0, Path);
            return Path.ToString();
        }
        #endregion
        #region CreateRegFile
        /// <summary>
        /// Builds the registry import text: the generic template, then the guest block for either a
        /// partial update or a full install, then optional .apk file-association keys under
        /// HKEY_CLASSES_ROOT. Tokens are substituted only after all parts are joined, so the
        /// appended blocks can use the same @@...@@ names. On a partial update an extra
        /// BlockDevice\4 entry named sde1 points at Android\Update.fs. The result is written as
        /// UTF-16 (Encoding.Unicode), the encoding Registry Editor 5.00 files use, to
        /// sSpecificRegFile in the working directory.
        /// </summary>
        private static bool CreateRegFile(out int errorCode)
        {
            errorCode = -2;
            if (!PopulateDictionary(out errorCode))
            {
                return false;
            }

            string reg_file = sGenericRegFileContent;
            if (CheckIfBuildIsPartialUpgrade(sBrilaLixProgramData))
            {
                reg_file += BrilaLixRegFile.GuestAndroidRegFileContentPartialUpdate;
                reg_file += "[HKEY_LOCAL_MACHINE\\Software\\BrilaLix_@@OEM@@\\Guests\\Android\\BlockDevice\\4]\n\"Name\"=\"sde1\"\n\"Path\"=\"@@PROGRAMDATA@@\\\\Android\\\\Update.fs\"\n";
            }
            else
            {
                reg_file += BrilaLixRegFile.GuestAndroidRegFileContentForFullInstaller;
            }
            if (Oem.Instance.IsCreateApkHandlingRegistry)
            {
                reg_file += "[HKEY_CLASSES_ROOT\\BrilaLix.Apk]\n@=\"BrilaLix Android Package File\"\n\n[HKEY_CLASSES_ROOT\\BrilaLix.Apk\\DefaultIcon]\n@=\"@@PROGRAMFILES@@\\\\ProductLogo.ico\"\n\n[HKEY_CLASSES_ROOT\\BrilaLix.Apk\\shell]\n@=\"open\"\n\n[HKEY_CLASSES_ROOT\\BrilaLix.Apk\\shell\\open]\n@=\"@@OPENWITHAPKHANDLERTEXT@@\"\n\n[HKEY_CLASSES_ROOT\\BrilaLix.Apk\\shell\\open\\command]\n@=\"@@PROGRAMFILES@@\\\\HD-ApkHandler.exe \\\"%1\\\"\"\n[HKEY_CLASSES_ROOT\\.apk]\n@=\"BrilaLix.Apk\"";
            }
            try
            {
            // Every occurrence of each token is replaced, and a token with no dictionary entry
            // stays in the text as written.
            foreach (KeyValuePair<string, string> kvp in sEnvironmentParams)
            {
                reg_file = reg_file.Replace(kvp.Key, kvp.Value);
            }

            File.WriteAllText(sSpecificRegFile, reg_file, Encoding.Unicode);
            }
            catch (Exception exp)
            {
                Logger.Error(string.Format("Error occured, Err: {0}", exp.ToString()));
                return false;
            }
            return true;
        }

        #endregion

        #region DeleteRegFile

        /// <summary>
        /// Removes the expanded .reg file after import; a file that is not there is skipped, and
        /// errors are only logged.
        /// </summary>
        private static void DeleteRegFile()
        {
            try
            {
                Logger.Info("Deleting created reg file : {0}", sSpecificRegFile);
                if (File.Exists(sSpecificRegFile))
                {
                    File.Delete(sSpecificRegFile);
                }
            }
            catch(Exception exp) { Logger.Error(string.Format("Error Occured, Err: {0}", exp.ToString()));  }
        }
        #endregion

        #region OsSpecificStuff & InstallDriver
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr proc, ref bool isWow);
        /// <summary>
        /// Returns the Wow64 flag of the current process from IsWow64Process. The amd64 or x86
        /// driver choice and the WOW64 key cleanup in Main follow this value. A failing call throws
        /// ApplicationException wrapping the Win32 error.
        /// </summary>
        private static bool IsOs64Bit()
        {
            Process currentproc = Process.GetCurrentProcess();
            bool isWow64 = false;
            if (!IsWow64Process(currentproc.Handle, ref isWow64))
                throw new ApplicationException("Cannot determine if running in Wow64", new Win32Exception(Marshal.GetLastWin32Error()));
            Logger.Info ("isWow64 = " + isWow64);
            return isWow64;
        }

        /// <summary>
        /// Reinstalls the kernel driver service: stop and delete any existing one, run sc create
        /// with type= kernel and demand start at sDriverPath, then widen the IU rights in its
        /// descriptor as for the other services. sDriverName, sDriverDisplayName and sDriverPath
        /// must be set; false becomes -6.
        /// </summary>
        private static bool InstallDriver()
        {
            StopServiceInternal(sDriverName);
            UninstallServiceInternal(sDriverName);
            if (InstallDriverInternal(sDriverName, sDriverPath, sDriverDisplayName))
            {
                try
                {
                    string cmdexec = "sc";
                    string cmdargs = string.Format("sdshow {0}", sDriverName);
                    DeployUtils.CmdRes res = DeployUtils.RunCmd(cmdexec, cmdargs);
                    cmdargs = string.Format("sdset {0} \"{1}\"", sDriverName, res.StdOut.Trim().Replace(";;;IU", "RPWPDTDC;;;IU"));
                    DeployUtils.RunCmd(cmdexec, cmdargs);
                    return true;
                }
                catch(Exception exp) { Logger.Error(string.Format("Error Occured, Err: {0}", exp.ToString()));  return false;  }
            }
            else
            {
                return false;
            }
        }
        
        /// <summary>
        /// Kernel-driver form of InstallSimpleServiceInternal; true only means the sc call ran
        /// without an exception.
        /// </summary>
        private static bool InstallDriverInternal(string name, string path, string disp) {
            try
            {
                string cmdexec = "sc";
                string cmdargs = string.Format("create {0}   binPath= \"{1}\"   type= kernel   start= demand   DisplayName= \"{2}\"", name, path, disp);
                DeployUtils.RunCmd(cmdexec, cmdargs);
                return true;
            }
            catch (Exception exp)
            {
                Logger.Error(string.Format("Error Occured, Err: {0}", exp.ToString()));
                return false;
            }
        }
        #endregion

        #region StopServiceInternal
        /// <summary>
        /// Stops a service and waits, with no timeout, until it reports Stopped; a service that is
        /// already stopping is only waited on. Every exception, including the one for a service
        /// that does not exist, is logged and swallowed, so callers use it before deletion without
        /// checking whether the service is installed.
        /// </summary>
        private static void StopServiceInternal(string name)
        {
            try
            {
                Logger.Info("Stopping " + name);
                ServiceController service = new ServiceController(name);

                if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.StopPending)
                {
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                    Logger.Info("Service already stopped");
                    return;
                }
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            catch (Exception exp)
            {
                Logger.Error(string.Format("Error Occured but not breaking, Err : {0}", exp.ToString()));
            }
        }
        #endregion
        #region UninstallServiceInternal
        /// <summary>
        /// Runs sc delete for the name and ignores the outcome. A service that still has open
        /// handles is only marked for deletion, which StopAndDeleteServices detects through
        /// DeleteFlag.
        /// </summary>
        private static void UninstallServiceInternal(string name)
        {
            try
            {
                Logger.Info("Uninstalling {0}", name);
                string cmdexec = "sc";
                string cmdargs = string.Format("delete {0}", name);
                DeployUtils.RunCmd(cmdexec, cmdargs);
            }
            catch(Exception exp) { Logger.Error(string.Format("Error Occured but not breaking, Err : {0}", exp.ToString())); }
        }
        #endregion
    }
}
