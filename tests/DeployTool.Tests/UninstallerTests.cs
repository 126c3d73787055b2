/*
 * Runs HD-DeployTool_Uninstaller.exe against a product that Machine lays out in a scratch folder,
 * then checks the exit code and what the run leaves behind: registry values, folders, shortcuts,
 * stats posts and log lines. Each test owns one Machine in a using block, places version
 * 0.10.41.5771 with a fixed GUID under m.Dir, and starts the uninstaller from ProgramFiles with
 * m.Dir as the working folder. A run with "-f" is expected to remove the data folders, and a run
 * without it to keep them.
 */
using System;
using System.IO;
using BrilaLix.hyperDroid.Common;
using Xunit;

namespace DeployTool.Tests
{
    /// <summary>
    /// HD-DeployTool_Uninstaller.exe run from an installed product's ProgramFiles.
    /// </summary>
    public class UninstallerTests
    {
        /// <summary>
        /// Fixed GUID given to PlaceInstalledProduct, so that the tests can find it again in the
        /// stats, in the backup key and in USER_GUID after a stopped run.
        /// </summary>
        private const string Guid1 = "11111111-2222-3333-4444-555555555555";

        [Fact]
        public void CleanUninstallRemovesKeyFoldersAndShortcutsPostsStatsAndKeepsTheGuid()
        {
            using (Machine m = new Machine())
            {
                m.PlaceInstalledProduct(m.Dir, "0.10.41.5771", Guid1);
                string desktop = Directory.CreateDirectory(Path.Combine(m.Home, "Public/Desktop")).FullName;
                string startMenu = Directory.CreateDirectory(Path.Combine(m.Home, "Public/Start Menu")).FullName;
                File.WriteAllText(Path.Combine(desktop, "Dalnerio App Player.lnk"), "");
                File.WriteAllText(Path.Combine(startMenu, "Dalnerio App Player.lnk"), "");

                // Exit code 0 marks a finished uninstall; the checks after it only make sense if
                // this run succeeded.
                Assert.Equal(0, m.Run(Path.Combine(m.Dir, "ProgramFiles/HD-DeployTool_Uninstaller.exe"), "-f", m.Dir));

                Assert.Null(Machine.GetValue(Machine.ProductKey, "Version"));
                Assert.False(Directory.Exists(Path.Combine(m.Dir, "ProgramFiles")));
                Assert.False(Directory.Exists(Path.Combine(m.Dir, "ProgramData")));
                Assert.False(File.Exists(Path.Combine(desktop, "Dalnerio App Player.lnk")));
                Assert.False(File.Exists(Path.Combine(startMenu, "Dalnerio App Player.lnk")));
                string[] stats = m.Stats();
                // The STARTED post must name the uninstall type and the nt2_dt oem, and the
                // COMPLETED post must carry the placed GUID.
                Assert.Contains(stats, s => s.Contains("install_status=STARTED") && s.Contains("install_type=uninstall") && s.Contains("oem=nt2_dt"));
                Assert.Contains(stats, s => s.Contains("install_status=COMPLETED") && s.Contains("guid=" + Guid1));

                // A reinstall takes the GUID the uninstall backed up; without a backup it makes a new one.
                Guid guid;
                bool isNew;
                Assert.True(UUID.GetGuidAndMakeBackup(out guid, out isNew));
                Assert.Equal(new Guid(Guid1), guid);
                // The first call finds the backup, so isNew stays false; deleting BackupKey next
                // leaves the second call nothing to restore from.
                Assert.False(isNew);
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Machine.BackupKey);
                Assert.True(UUID.GetGuidAndMakeBackup(out guid, out isNew));
                Assert.True(isNew);
                Assert.NotEqual(new Guid(Guid1), guid);
            }
        }

        [Fact]
        public void UninstallWithoutCleanFlagKeepsFoldersAndRemovesTheTag()
        {
            using (Machine m = new Machine())
            {
                m.PlaceInstalledProduct(m.Dir, "0.10.41.5771", Guid1);

                Assert.Equal(0, m.Run(Path.Combine(m.Dir, "ProgramFiles/HD-DeployTool_Uninstaller.exe"), "", m.Dir));

                Assert.Null(Machine.GetValue(Machine.ProductKey, "Version"));
                // Without "-f", user data such as apps.json survives while tag.txt in ProgramFiles
                // is still deleted.
                Assert.True(File.Exists(Path.Combine(m.Dir, "ProgramData/UserData/Gadget/apps.json")));
                Assert.False(File.Exists(Path.Combine(m.Dir, "ProgramFiles/tag.txt")));
            }
        }

        [Fact]
        public void MissingTagFileOrProductKeyStopsTheUninstaller()
        {
            using (Machine m = new Machine())
            {
                m.PlaceInstalledProduct(m.Dir, "0.10.41.5771", Guid1);
                string exe = Path.Combine(m.Dir, "ProgramFiles/HD-DeployTool_Uninstaller.exe");
                File.Delete(Path.Combine(m.Dir, "ProgramFiles/tag.txt"));
                // Without tag.txt the run exits with 255 and leaves USER_GUID as placed, so the
                // product key was not cleared.
                Assert.Equal(255, m.Run(exe, "-f", m.Dir));
                Assert.Equal(Guid1, Machine.GetValue(Machine.ProductKey, "USER_GUID"));

                File.WriteAllText(Path.Combine(m.Dir, "ProgramFiles/tag.txt"), "_nt2_dt");
                // Without the product key the stats would go to the template's cloud host.
                Machine.SetOem(m.Dir, "IsSendDeployToolInstallationStats=false");
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Machine.ProductKey);
                // 256 - 2, that is 254, is the code for a run that finds no product key;
                // ProgramData is still there afterwards, so nothing was removed.
                Assert.Equal(256 - 2, m.Run(exe, "-f", m.Dir));
                Assert.True(Directory.Exists(Path.Combine(m.Dir, "ProgramData")));
            }
        }

        [Fact]
        public void InstallInTheOldRegistryStructureIsRemovedWithTheOldNames()
        {
            using (Machine m = new Machine())
            {
                m.PlaceInstalledProduct(m.Dir, "0.10.41.5771", Guid1);
                // Stats are turned off before the product key is deleted, as in the previous test.
                Machine.SetOem(m.Dir, "IsSendDeployToolInstallationStats=false");
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Machine.ProductKey);
                // The old key gets the same three values the current key holds, with an older
                // version, so only the old structure describes the install.
                Machine.SetValue(Machine.OldProductKey, "Version", "0.9.0.0");
                Machine.SetValue(Machine.OldProductKey, "InstallDir", Path.Combine(m.Dir, "ProgramFiles"));
                Machine.SetValue(Machine.OldProductKey, "DataDir", Path.Combine(m.Dir, "ProgramData"));
                // Stored under the lower-case name the uninstaller reads: Mono matches value names
                // case-sensitively.
                Machine.SetValue(Machine.OldProductKey + @"\Guests\Android", "bootparameters", "root=/dev/sda1 OEM=nt2_dt amd=1");

                Assert.Equal(0, m.Run(Path.Combine(m.Dir, "ProgramFiles/HD-DeployTool_Uninstaller.exe"), "-f", m.Dir));

                // The whole old product key has to be gone, not just its values.
                Assert.Null(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Machine.OldProductKey));
                Assert.False(Directory.Exists(Path.Combine(m.Dir, "ProgramFiles")));
                // The log line, with its trailing newline, shows that the old-structure path
                // reached the driver removal step.
                Assert.Contains("Uninstalling BstHdDrv" + Environment.NewLine, m.Log());
            }
        }
    }
}
