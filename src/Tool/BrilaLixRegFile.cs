namespace BrilaLix.hyperDroid.Tool
{
    /// <summary>
    /// The .reg text of the Guests\Android key, appended by CreateRegFile after the generic
    /// template. BootParameters holds space-separated name=value pairs for the guest kernel.
    /// </summary>
    public static class BrilaLixRegFile
    {
        private const string GuestAndroidKey =
            "[HKEY_LOCAL_MACHINE\\Software\\BrilaLix_@@OEM@@\\Guests\\Android]\n" +
            "\"Memory\"=dword:@@MEMORY@@\n";

        private const string BootParameters =
            "root=/dev/sda1 DATA=/dev/sdb1 SDCARD=/dev/sdc1 PREBUNDLEDAPPSFS=/dev/sdd1 HOST=WIN" +
            " OEMFEATURES=@@OEMFEATURES@@ APPSFEATURES=@@APPSFEATURES@@ ARMSWITCH=@@ARMSWITCH@@" +
            " DNS=@@DNSVALUE@@ CACODE=@@CACODE@@ PCODE=@@PCODE@@ COUNTRY=@@COUNTRY@@ LANG=@@LANG@@ OEM=@@OEM@@";

        public static readonly string GuestAndroidRegFileContentForFullInstaller =
            GuestAndroidKey + "\"BootParameters\"=\"" + BootParameters + "\"\n\n";

        /// <summary>
        /// A build that ships only Update.fs: the guest also mounts it from block device sde1.
        /// </summary>
        public static readonly string GuestAndroidRegFileContentPartialUpdate =
            GuestAndroidKey + "\"BootParameters\"=\"" + BootParameters + " UPDATE=/dev/sde1\"\n\n";
    }
}
