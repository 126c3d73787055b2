/*
 * Makes and removes a registry link so that a 32-bit process on 64-bit Windows, reading the
 * Wow6432Node copy of the product key, lands in the 64-bit key. SymlinkCreator creates a link key
 * and writes its target as a native registry path. RemoveRegistrySymlink opens the link itself and
 * deletes it. Both call advapi32 and ntdll directly, and take both paths from Strings, which
 * derives them from the OEM.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// On 64-bit Windows the 32-bit view of the product key (RegWow64BasePath) is made a registry
    /// link to the 64-bit key (RegBasePath), so 32- and 64-bit programs read one tree.
    /// </summary>
    public static class CreateSymlink
    {
        private static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        private const int REG_OPTION_CREATE_LINK = 0x2;
        private const int REG_OPTION_OPEN_LINK = 0x8;
        private const int KEY_ALL_ACCESS = 0xF003F;
        private const int KEY_WOW64_64KEY = 0x100;
        private const int REG_LINK = 6;
        private const int ERROR_FILE_NOT_FOUND = 2;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr proc, ref bool isWow);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegCreateKeyEx(UIntPtr hKey, string subKey, int reserved, string lpClass,
            int options, int samDesired, IntPtr securityAttributes, out IntPtr result, out int disposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, int options, int samDesired, out IntPtr result);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(IntPtr hKey, string valueName, int reserved, int type, byte[] data, int dataSize);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        [DllImport("ntdll.dll")]
        private static extern int NtDeleteKey(IntPtr hKey);

        /// <summary>
        /// True only for a 32-bit process on 64-bit Windows (WOW64), as the deploy tools are built.
        /// </summary>
        public static bool IsOs64Bit()
        {
            bool isWow64 = false;
            if (!IsWow64Process(Process.GetCurrentProcess().Handle, ref isWow64))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return isWow64;
        }

        /// <summary>
        /// Returns true with nothing done when the process is not under WOW64, so callers can run
        /// it on any system. Every failure is logged and becomes false rather than an exception.
        /// </summary>
        public static bool SymlinkCreator()
        {
            try
            {
                if (!IsOs64Bit())
                {
                    return true;
                }
                IntPtr link;
                int disposition;
                // KEY_WOW64_64KEY makes the explicit Wow6432Node path be used as written instead
                // of being redirected again. REG_OPTION_CREATE_LINK makes the new key a link
                // rather than an ordinary key.
                int result = RegCreateKeyEx(HKEY_LOCAL_MACHINE, Strings.RegWow64BasePath, 0, null,
                    REG_OPTION_CREATE_LINK, KEY_ALL_ACCESS | KEY_WOW64_64KEY, IntPtr.Zero, out link, out disposition);
                if (result != 0)
                {
                    Logger.Error("Cannot create the registry link {0}, Err: {1}", Strings.RegWow64BasePath, result);
                    return false;
                }
                // The target must be a native path under \Registry\Machine. GetBytes adds no
                // terminating null, so the stored length is exactly the UTF-16 bytes of the path.
                byte[] target = System.Text.Encoding.Unicode.GetBytes("\\Registry\\Machine\\" + Strings.RegBasePath);
                result = RegSetValueEx(link, "SymbolicLinkValue", 0, REG_LINK, target, target.Length);
                // The handle is closed before the result is checked, so it is released on the
                // failure path as well as on success.
                RegCloseKey(link);
                if (result != 0)
                {
                    Logger.Error("Cannot point the registry link at {0}, Err: {1}", Strings.RegBasePath, result);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error Occured, Err: {0}", ex.ToString());
                return false;
            }
        }

        public static void RemoveRegistrySymlink()
        {
            IntPtr link;
            // REG_OPTION_OPEN_LINK opens the link key itself. Without it the open would follow the
            // link, and the delete below would act on the 64-bit product key.
            int result = RegOpenKeyEx(HKEY_LOCAL_MACHINE, Strings.RegWow64BasePath, REG_OPTION_OPEN_LINK,
                KEY_ALL_ACCESS | KEY_WOW64_64KEY, out link);
            // A missing link is not an error, so removal can safely be repeated.
            if (result == ERROR_FILE_NOT_FOUND)
            {
                return;
            }
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
            // NtDeleteKey returns an NTSTATUS, where zero means success, so its failure is
            // reported separately from the Win32 error above.
            result = NtDeleteKey(link);
            RegCloseKey(link);
            if (result != 0)
            {
                throw new ApplicationException("Cannot delete the registry link, NTSTATUS " + result);
            }
        }
    }
}
