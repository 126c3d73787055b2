using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// Names of this build's registry keys, services and files, all derived from the OEM.
    /// </summary>
    public static class Strings
    {
        public static readonly string RegBasePath = "Software\\BrilaLix_" + Oem.Instance.OEM;
        public static readonly string RegWow64BasePath = "Software\\Wow6432Node\\BrilaLix_" + Oem.Instance.OEM;
        public static readonly string AndroidKeyBasePath = RegBasePath + "\\Guests\\Android";
        public const string VersionKeyName = "Version";
        public const string BstVersion = "0.10.41.5771";
        public const string PostInstallScriptName = "PostInstall.bat";
        public static readonly string DeployToolLockName = "Global\\BrilaLixDeployToolLock_" + Oem.Instance.OEM;

        public static readonly string BstHypervisorDrvName = "BstHdDrv_" + Oem.Instance.OEM;
        public static readonly string BstHyperVisorDrvDisplayName = "BrilaLix Hypervisor (" + Oem.Instance.OEM + ")";
        public static readonly string AndroidServiceName = "BstHdAndroidSvc_" + Oem.Instance.OEM;
        public static readonly string AndroidServiceDisplayName = "BrilaLix Android Service (" + Oem.Instance.OEM + ")";
        public static readonly string BstUpdaterServiceName = "BstHdUpdaterSvc_" + Oem.Instance.OEM;
        public static readonly string BstUpdaterServiceDisplayName = "BrilaLix Updater Service (" + Oem.Instance.OEM + ")";
        public static readonly string BstLogRotatorServiceName = "BstHdLogRotatorSvc_" + Oem.Instance.OEM;
        public static readonly string BstLogRotatorServiceDisplayName = "BrilaLix Log Rotator Service (" + Oem.Instance.OEM + ")";

        public const string LibraryName = "BrilaLix Apps";
        public const string MyAppsDir = "My Apps";

        /// <summary>
        /// The OEM tags this product knows, each with its leading underscore as in tag.txt.
        /// </summary>
        public static readonly List<string> OEM = new List<string> { "_brilalix", "_nt2_dt", "_tc_dt" };

        /// <summary>
        /// The cloud host: the Host value that the reg file writes under Agent\Cloud, read once.
        /// </summary>
        public static readonly string ChannelsUrl = ReadValue(RegBasePath + "\\Agent\\Cloud", "Host", "https://cloudsync.example");

        /// <summary>
        /// The installed data folder, as the reg file writes it.
        /// </summary>
        public static string BstCommonAppData
        {
            get { return ReadValue(RegBasePath, "DataDir", ""); }
        }

        public static bool IsEngineLegacy()
        {
            return Oem.Instance.GetBool("IsEngineLegacy", true);
        }

        internal static string ReadValue(string keyPath, string name, string defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key == null ? defaultValue : key.GetValue(name, defaultValue).ToString();
            }
        }
    }
}
