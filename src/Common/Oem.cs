/*
 * Loads Oem.cfg into a case-insensitive dictionary the first time Instance is read, then answers
 * every property from that one copy. Each typed getter parses the stored text on every read.
 * Strings are returned as they are, booleans come from "1" or "true", and numbers are read as
 * decimal or as 0x-prefixed hex. The private constructor keeps Instance as the only way to get the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// The OEM settings of this build, read once from Oem.cfg (plain key=value lines) beside the
    /// running exe. A key that is absent keeps its default.
    /// </summary>
    public class Oem
    {
        private static Oem sInstance;
        /// <summary>
        /// Keys ignore case, so a line such as oem=x sets the OEM property.
        /// </summary>
        private readonly Dictionary<string, string> mValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Oem Instance
        {
            get
            {
                if (sInstance == null)
                {
                    sInstance = new Oem(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Oem.cfg"));
                }
                return sInstance;
            }
        }

        private Oem(string cfgPath)
        {
            // A missing file is not an error; the dictionary simply stays empty.
            if (!File.Exists(cfgPath))
            {
                Logger.Info("No oem config at {0}, using defaults", cfgPath);
                return;
            }
            foreach (string line in File.ReadAllLines(cfgPath))
            {
                // Only the first '=' splits the line, so "A = b=c" gives key A and value b=c. A
                // line is skipped if it has no '=', starts with '=', or has '#' as its first
                // non-blank character. A later duplicate key overwrites an earlier one.
                int i = line.IndexOf('=');
                if (i > 0 && !line.TrimStart().StartsWith("#"))
                {
                    mValues[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
        }

        internal string GetString(string key, string defaultValue)
        {
            string value;
            return mValues.TryGetValue(key, out value) ? value : defaultValue;
        }

        internal bool GetBool(string key, bool defaultValue)
        {
            string value = GetString(key, null);
            // Only "1" or "true", in any case, gives true. Any other present value, such as "yes"
            // or "0", gives false rather than the default.
            return value == null ? defaultValue : (value == "1" || string.Compare(value, "true", true) == 0);
        }

        /// <summary>
        /// An absent key gives 0. "0x1F" is read as hex and gives 31, anything else is read as
        /// decimal, and text that does not parse makes Convert throw out of the property.
        /// </summary>
        private ulong GetNumber(string key)
        {
            string value = GetString(key, null);
            if (value == null)
            {
                return 0;
            }
            return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToUInt64(value.Substring(2), 16) : Convert.ToUInt64(value);
        }

        /// <summary>
        /// These properties reread the dictionary on each access, so they cost a lookup and, for
        /// numbers and booleans, a parse every time.
        /// </summary>
        public string OEM { get { return GetString("OEM", "brilalix"); } }
        public string BuildTimeOem { get { return GetString("BuildTimeOem", ""); } }
        public string DeployToolDesktopShortcutName { get { return GetString("DeployToolDesktopShortcutName", ""); } }
        public string OpenWithApkHandlerText { get { return GetString("OpenWithApkHandlerText", "Open with App Player"); } }
        public string DNSValue { get { return GetString("DNSValue", ""); } }
        public ulong WindowsOEMFeatures { get { return GetNumber("WindowsOEMFeatures"); } }
        /// <summary>
        /// The cast keeps only the low 32 bits, so 0x100000001 gives 1.
        /// </summary>
        public uint AndroidFeatureBits { get { return (uint)GetNumber("AndroidFeatureBits"); } }
        public ulong AppsOEMFeaturesBits { get { return GetNumber("AppsOEMFeaturesBits"); } }
        public bool IsCustomResolutionToBeSet { get { return GetBool("IsCustomResolutionToBeSet", true); } }
        public bool IsRestoreToBeChecked { get { return GetBool("IsRestoreToBeChecked", false); } }
        public bool IsLibraryShortcutToBeCreated { get { return GetBool("IsLibraryShortcutToBeCreated", false); } }
        public bool IsAddMessagingSupport { get { return GetBool("IsAddMessagingSupport", false); } }
        public bool IsSendDeployToolInstallationStats { get { return GetBool("IsSendDeployToolInstallationStats", true); } }
        public bool IsNotifyDeployToolStatusToParentWindow { get { return GetBool("IsNotifyDeployToolStatusToParentWindow", false); } }
        public bool IsAppPlayerToBeLaunchedAfterInstallation { get { return GetBool("IsAppPlayerToBeLaunchedAfterInstallation", false); } }
        public bool IsLookForPartnerFile { get { return GetBool("IsLookForPartnerFile", false); } }
        public bool IsCreateApkHandlingRegistry { get { return GetBool("IsCreateApkHandlingRegistry", true); } }
        public bool IsAndroidDataToBeRestored { get { return GetBool("IsAndroidDataToBeRestored", true); } }
        public bool IsUninstallationPromptEnabled { get { return GetBool("IsUninstallationPromptEnabled", true); } }
        public bool IsAndroidUserDataToBePreserved { get { return GetBool("IsAndroidUserDataToBePreserved", true); } }
        public bool IsLocalAppDataToBeCleanedUp { get { return GetBool("IsLocalAppDataToBeCleanedUp", true); } }
    }
}
