/*
 * Each test runs HD-DeployTool.exe as a child process from a fresh copy of the built package, on a
 * Machine that gives it its own TEMP, HOME, product registry keys and stats endpoint. A test sets
 * registry values or Oem.cfg keys, runs the tool, then checks the exit code, the moved folders,
 * the log text from Machine.Log, registry values and the URL-unescaped stats lines from
 * Machine.Stats. Exit codes come back as 0 to 255, so a negative code is compared as 256 plus that
 * code: -1 is 255 and -16 is 240.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DeployTool.Tests
{
    /// <summary>
    /// HD-DeployTool.exe run from a copy of the package. Here every install ends with -1 (255) at
    /// the folder-permissions step, after the folders were placed (see README).
    /// </summary>
    public class InstallerTests
    {
        [Fact]
        public void FreshInstallPlacesFoldersCarriesTagBacksUpGuidAndSendsStats()
        {
            using (Machine m = new Machine())
            {
                string package = m.CopyPackage("package");
                string files = Directory.CreateDirectory(Path.Combine(m.Dir, "files")).FullName;
                string data = Directory.CreateDirectory(Path.Combine(m.Dir, "data")).FullName;

                // The first path takes ProgramFiles and the second ProgramData, as the asserts
                // below show; the run is expected to stop with -1 after both folders were placed.
                Assert.Equal(255, m.Run(Path.Combine(package, "HD-DeployTool.exe"), files + " " + data + " -s", package));

                // tag.txt carries the OEM tag, the same suffix as Machine.ProductKey.
                Assert.Equal("_nt2_dt", File.ReadAllText(Path.Combine(files, "ProgramFiles/tag.txt")));
                Assert.True(File.Exists(Path.Combine(files, "ProgramFiles/HD-DeployTool_Uninstaller.exe")));
                Assert.True(Directory.Exists(Path.Combine(data, "ProgramData/Android/Data.sparsefs")));
                // The package's own ProgramFiles is gone, so the folders were moved, not copied.
                Assert.False(Directory.Exists(Path.Combine(package, "ProgramFiles")));
                Assert.Contains("Setting directory permissions", m.Log());
                // The GUID is read from the backup key, and the STARTED line must carry that same
                // GUID with is_new_guid=true, since no earlier install existed here.
                string guid = (string)Machine.GetValue(Machine.BackupKey, "USER_GUID");
                string[] stats = m.Stats();
                Assert.Contains(stats, s => s.Contains("install_status=STARTED") && s.Contains("guid=" + guid) && s.Contains("is_new_guid=true"));
                Assert.Contains(stats, s => s.Contains("install_status=FAILED") && s.Contains("error_code=-1"));
            }
        }

        [Fact]
        public void VirtualBoxEngineFlattensTheDriverFilesOfThisArchitecture()
        {
            using (Machine m = new Machine())
            {
                // SetOem replaces any existing IsEngineLegacy line in Oem.cfg rather than adding a
                // second one.
                string package = m.CopyPackage("package", "IsEngineLegacy=false");
                string dir = Directory.CreateDirectory(Path.Combine(m.Dir, "install")).FullName;

                Assert.Equal(255, m.Run(Path.Combine(package, "HD-DeployTool.exe"), dir + " " + dir, package));

                // The driver file lands directly in ProgramFiles, and neither architecture
                // subfolder is left behind.
                Assert.True(File.Exists(Path.Combine(dir, "ProgramFiles/BstkDrv.sys")));
                Assert.False(Directory.Exists(Path.Combine(dir, "ProgramFiles/amd64")));
                Assert.False(Directory.Exists(Path.Combine(dir, "ProgramFiles/x86")));
            }
        }

        [Fact]
        public void WrongArgumentsAndDowngradeAreRefusedWithNothingMoved()
        {
            using (Machine m = new Machine())
            {
                string package = m.CopyPackage("package");
                string exe = Path.Combine(package, "HD-DeployTool.exe");

                // One path instead of two: the tool refuses with -1 and logs why.
                Assert.Equal(255, m.Run(exe, m.Dir, package));
                Assert.Contains("Wrong number of arguments", m.Log());

                // An installed version recorded in the registry that the tool takes as newer than
                // the package, so it refuses with -16.
                Machine.SetValue(Machine.ProductKey, "Version", "0.10.99.0");
                Assert.Equal(256 - 16, m.Run(exe, m.Dir + " " + m.Dir, package));

                // Both refusals must happen before anything is moved out of the package.
                Assert.True(Directory.Exists(Path.Combine(package, "ProgramFiles")));
                Assert.True(Directory.Exists(Path.Combine(package, "ProgramData")));
            }
        }

        [Fact]
        public void RecoverModeDeletesTheProductKeyBeforeInstalling()
        {
            using (Machine m = new Machine())
            {
                string package = m.CopyPackage("package");
                string dir = Directory.CreateDirectory(Path.Combine(m.Dir, "install")).FullName;
                // The test expects recover mode to delete this value, even though it would
                // otherwise make the tool refuse as a downgrade.
                Machine.SetValue(Machine.ProductKey, "Version", "0.10.99.0");

                // Each flag given twice: both are removed before the argument count is checked.
                Assert.Equal(255, m.Run(Path.Combine(package, "HD-DeployTool.exe"), dir + " " + dir + " -r -s -r -s", package));

                Assert.Null(Machine.GetValue(Machine.ProductKey, "Version"));
                Assert.Contains("Installer running in recover mode", m.Log());
                Assert.True(File.Exists(Path.Combine(dir, "ProgramFiles/tag.txt")));
                Assert.Contains(m.Stats(), s => s.Contains("install_status=FAILED") && s.Contains("error_code=-1"));
            }
        }

        [Fact]
        public void FailedUpgradeIsRolledBackAndReportsTheRollbackFailure()
        {
            using (Machine m = new Machine())
            {
                string installed = Directory.CreateDirectory(Path.Combine(m.Dir, "installed")).FullName;
                m.PlaceInstalledProduct(installed, "0.10.40.0", "11111111-2222-3333-4444-555555555555");
                string userImage = Path.Combine(installed, "ProgramData/Android/Data.sparsefs/user.img");
                // User data written into the old install, so the test can see whether the rollback
                // brought the old folders back.
                File.WriteAllText(userImage, "user data");
                string package = m.CopyPackage("package");

                // The exit code is not checked; the test looks only at the log, the registry, the
                // files and the stats.
                m.Run(Path.Combine(package, "HD-DeployTool.exe"), m.Dir + " " + m.Dir + " -s", package);

                string log = m.Log();
                // The upgrade runs the installed uninstaller with -u and its own log file.
                Assert.Contains("HD-DeployTool_Uninstaller.exe -u -logfile:", log);
                Assert.Contains("Uninstaller", log);
                Assert.Null(Machine.GetValue(Machine.ProductKey, "Version"));
                // The old ProgramData was renamed to ProgramData.old and copied back during the
                // rollback.
                Assert.Contains("Copying " + installed + "/ProgramData.old to", log);
                // The child installer placed the new folders; the rollback brought the old ones back.
                Assert.Equal("user data", File.ReadAllText(userImage));
                Assert.True(File.Exists(Path.Combine(installed, "ProgramFiles/tag.txt")));
                Assert.False(Directory.Exists(Path.Combine(installed, "ProgramData.old")));
                Assert.False(Directory.Exists(Path.Combine(installed, "ProgramFiles.old")));
                // Single also checks that exactly one FAILED line was sent.
                string failed = m.Stats().Single(s => s.Contains("install_status=FAILED"));
                // Substring(11) skips the 11 characters of "error_code=", so "error_code=-65537"
                // gives -65537.
                int code = int.Parse(failed.Split('&').Single(f => f.StartsWith("error_code=")).Substring(11));
                // The bit is tested on the magnitude, so either sign passes: -65537 gives 65537,
                // and 65537 & 0x10000 is 0x10000.
                Assert.Equal(0x10000, Math.Abs(code) & 0x10000);
            }
        }
    }
}
