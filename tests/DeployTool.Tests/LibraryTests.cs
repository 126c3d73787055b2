using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.DeployTool;
using BrilaLix.hyperDroid.Tool;
using Microsoft.Win32;
using Simulator;
using Xunit;

namespace DeployTool.Tests
{
    /// <summary>
    /// The libraries in this process, on the registry the Machine sets up.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void RegistryInfoReadsBackWhatItWritesAndDefaultsWhenAbsent()
        {
            using (new Machine())
            {
                // The name picks the key under SOFTWARE, so a fresh key gives the defaults checked
                // below: "" for strings, 2871 for the frontend port, -1 for the agent port and 0
                // for the GPS source.
                RegistryInfo info = new RegistryInfo("BrilaLix_nt2_dt");
                Assert.Equal("", info.Version);
                Assert.Equal("", info.InstallDir);
                Assert.Equal(2871, info.FrontendServerPort);
                Assert.Equal(-1, info.AgentServerPort);
                Assert.Equal(0, info.GpsSource);

                // Property setters and Write both store in the registry, and the getters read them
                // back from there.
                info.GpsSource = 2;
                info.GpsMode = 1;
                info.Write(RegistryHive.LocalMachine, @"SOFTWARE\BrilaLix_nt2_dt\Config", "AgentServerPort", 2861);
                info.Write(RegistryHive.LocalMachine, @"SOFTWARE\BrilaLix_nt2_dt", "InstallDir", "/games/BS/ProgramFiles/");

                Assert.Equal(2, info.GpsSource);
                Assert.Equal(1, info.GpsMode);
                Assert.Equal(2861, info.AgentServerPort);
                // InstallDir comes back exactly as written, trailing separator included.
                Assert.Equal("/games/BS/ProgramFiles/", info.InstallDir);
                // Another product name reads another key, so the value written above is not seen.
                Assert.Equal("", new RegistryInfo("BrilaLix_other").InstallDir);
            }
        }

        [Fact]
        public void RegistryInfoReportsAWriteErrorOnlyWhenShowErrorIsOn()
        {
            using (new Machine())
            {
                RegistryInfo info = new RegistryInfo("BrilaLix_nt2_dt");
                StringWriter console = new StringWriter();
                TextWriter saved = Console.Out;
                Console.SetOut(console);
                try
                {
                    // A null value makes Write return false, and with ShowError on by default the
                    // message goes to the console.
                    Assert.False(info.Write(RegistryHive.LocalMachine, @"SOFTWARE\BrilaLix_nt2_dt", "Bad", null));
                    Assert.Contains("Writing registry BAD", console.ToString());
                    info.ShowError = false;
                    // The buffer is cleared so the next check sees only what the second Write
                    // prints.
                    console.GetStringBuilder().Clear();
                    Assert.False(info.Write(RegistryHive.LocalMachine, @"SOFTWARE\BrilaLix_nt2_dt", "Bad", null));
                    Assert.Equal("", console.ToString());
                }
                finally
                {
                    Console.SetOut(saved);
                }
            }
        }

        [Fact]
        public void MergeJsonAndRestoreHostUserDataBringBackTheUsersApps()
        {
            using (Machine m = new Machine())
            {
                // The old UserData has five folders, each holding a user.txt that contains the
                // folder's name, so a copied file shows where it came from.
                string old = Path.Combine(m.Dir, "old/UserData");
                string shipped = Path.Combine(m.Dir, "new/UserData");
                foreach (string dir in new[] { "Gadget", "AppSync", "Library", "SharedFolder", "InputMapper/UserFiles" })
                {
                    Directory.CreateDirectory(Path.Combine(old, dir));
                    File.WriteAllText(Path.Combine(old, dir, "user.txt"), dir);
                }
                Directory.CreateDirectory(Path.Combine(shipped, "Gadget"));
                // The shipped list is the package's own apps.json, into which the old user apps
                // are merged.
                File.Copy(Path.Combine(Machine.Root, "stubs/package/ProgramData/UserData/Gadget/apps.json"), Path.Combine(shipped, "Gadget/apps.json"));
                // User and system apps interleaved: every user app counts, wherever it stands.
                File.WriteAllText(Path.Combine(old, "Gadget/apps.json"),
                    "[{\"name\":\"Chat\",\"img\":\"c.png\",\"package\":\"com.example.chat\",\"activity\":\".C\",\"system\":\"0\"}," +
                    "{\"name\":\"OldBrowser\",\"img\":\"b.png\",\"package\":\"com.android.browser.old\",\"activity\":\".B\",\"system\":\"1\"}," +
                    "{\"name\":\"Settings\",\"img\":\"s.png\",\"package\":\"com.android.settings\",\"activity\":\".S\",\"system\":\"0\"}," +
                    "{\"name\":\"Game\",\"img\":\"g.png\",\"package\":\"com.example.game\",\"activity\":\".G\",\"system\":\"0\",\"version\":\"3\"}]");

                // The old folder is the source and the shipped one the target that gets restored
                // into.
                Assert.True(DeployUtils.RestoreHostUserData(old, shipped));

                string merged = File.ReadAllText(Path.Combine(shipped, "Gadget/apps.json"));
                // User apps (system "0") are carried over with their extra members, such as
                // version.
                Assert.Contains("\"package\":\"com.example.game\"", merged);
                Assert.Contains("\"package\":\"com.example.chat\"", merged);
                Assert.Contains("\"version\":\"3\"", merged);
                // Splitting on the package name gives one more part than it has matches: the
                // settings entry, marked as a user app in the old file, must appear exactly once
                // after the merge.
                Assert.Equal(1, merged.Split(new[] { "com.android.settings\"" }, StringSplitOptions.None).Length - 1);
                // A system app (system "1") of the old list is not carried over.
                Assert.DoesNotContain("com.android.browser.old", merged);
                foreach (string dir in new[] { "AppSync", "Library", "SharedFolder", "InputMapper/UserFiles" })
                {
                    Assert.Equal(dir, File.ReadAllText(Path.Combine(shipped, dir, "user.txt")));
                }
            }
        }

        /// <summary>
        /// The uninstaller backs the Android data up with its own CopyDir, the installer restores
        /// it with DeployUtils.CopyDir and deletes the backup only when every file was copied.
        /// </summary>
        [Fact]
        public void CopyDirCopiesEveryLevelAndKeepsTheSourceWhenACopyFails()
        {
            using (Machine m = new Machine())
            {
                string data = Path.Combine(m.Dir, "Data.sparsefs");
                string backup = Path.Combine(m.Dir, "BST_Data.sparsefs_backup");
                string restored = Path.Combine(m.Dir, "restored");
                Directory.CreateDirectory(Path.Combine(data, "a/b"));
                File.WriteAllText(Path.Combine(data, "a/b/deep.img"), "deep");
                File.WriteAllText(Path.Combine(data, "user.img"), "user");

                // The uninstaller's CopyDir is private and static, so it is found by reflection on
                // the built executable.
                Assembly uninstaller = Assembly.LoadFrom(Path.Combine(Machine.Root, "out/package/ProgramFiles/HD-DeployTool_Uninstaller.exe"));
                MethodInfo backupCopy = uninstaller.GetType("BrilaLix.hyperDroid.Tool.DeployTool").GetMethod("CopyDir", BindingFlags.NonPublic | BindingFlags.Static);
                // With false the uninstaller leaves the data folder in place; with true
                // DeployUtils.CopyDir deletes its source, the backup, once every file was copied.
                Assert.True((bool)backupCopy.Invoke(null, new object[] { data, backup, false }));
                Assert.True(DeployUtils.CopyDir(backup, restored, true));
                Assert.Equal("deep", File.ReadAllText(Path.Combine(restored, "a/b/deep.img")));
                Assert.False(Directory.Exists(backup));

                // A stale file that cannot be replaced, as a locked one on Windows.
                string stale = Path.Combine(m.Dir, "stale");
                Directory.CreateDirectory(stale);
                File.WriteAllText(Path.Combine(stale, "user.img"), "stale");
                // chattr +i makes the file immutable, so overwriting it fails, and the copy into
                // stale is expected to fail.
                Process.Start("chattr", "+i \"" + Path.Combine(stale, "user.img") + "\"").WaitForExit();
                try
                {
                    // The copy reports false and leaves its source, restored, untouched.
                    Assert.False(DeployUtils.CopyDir(restored, stale, true));
                    Assert.Equal("user", File.ReadAllText(Path.Combine(restored, "user.img")));
                }
                finally
                {
                    // The flag is cleared again so the test folder can be deleted afterwards.
                    Process.Start("chattr", "-i \"" + Path.Combine(stale, "user.img") + "\"").WaitForExit();
                }
            }
        }

        [Fact]
        public void HandleToolOutputLargerThanThePipeIsReadWithoutHanging()
        {
            using (Machine m = new Machine())
            {
                string handle = Path.Combine(m.Dir, "HD-Handle.exe");
                // A script that writes 200000 'x' bytes to standard output, more than a pipe
                // buffer holds.
                File.WriteAllText(handle, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\000' x\n");
                Process.Start("chmod", "+x \"" + handle + "\"").WaitForExit();
                string cwd = Directory.GetCurrentDirectory();
                // The installer runs it from its own folder.
                Directory.SetCurrentDirectory(m.Dir);
                try
                {
                    // Wait returns false if LogProcessesWithHandle has not returned within 30
                    // seconds, so a call stuck on a full pipe fails the test instead of hanging
                    // it.
                    Assert.True(Task.Run(() => DeployUtils.LogProcessesWithHandle(m.Dir)).Wait(30000));
                }
                finally
                {
                    Directory.SetCurrentDirectory(cwd);
                }
            }
        }

        [Fact]
        public void OemReadsItsKeysAndKeepsDefaultsForMissingOnes()
        {
            string cfg = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
            // A comment line, spaces around '=', a boolean given as 1, a hexadecimal value wider
            // than 32 bits and one boolean given as false.
            File.WriteAllText(cfg, "# comment\nOEM = tc_dt\nIsAddMessagingSupport=1\nWindowsOEMFeatures=0x500000003\nIsLookForPartnerFile=false\n");
            // The constructor is not public, so Activator builds it from the path; the file is
            // deleted right after, so every value checked below must already have been read.
            Oem oem = (Oem)Activator.CreateInstance(typeof(Oem), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { cfg }, null);
            File.Delete(cfg);

            Assert.Equal("tc_dt", oem.OEM);
            Assert.True(oem.IsAddMessagingSupport);
            Assert.Equal(0x500000003UL, oem.WindowsOEMFeatures);
            Assert.False(oem.IsLookForPartnerFile);
            // Keys missing from the file keep their defaults: true, "" and 0.
            Assert.True(oem.IsSendDeployToolInstallationStats);
            Assert.Equal("", oem.BuildTimeOem);
            Assert.Equal(0u, oem.AndroidFeatureBits);
        }

        [Fact]
        public void FeatureBitsAreSplitIntoTwoDwordsAndTestedFromTheRegistry()
        {
            using (new Machine())
            {
                uint high, low;
                // 0x0000000580000003 splits into a high dword of 5 and a low dword of 0x80000003.
                Features.GetHighLowFeatures(0x0000000580000003UL, out high, out low);
                Assert.Equal(5u, high);
                Assert.Equal(0x80000003u, low);

                string config = Machine.ProductKey + @"\Guests\Android\Config";
                // With no Features value in the registry yet, no bit counts as set.
                Assert.False(Features.IsFeatureEnabled(8192UL));
                // A DWORD is stored as an int, so 0x80002000 is cast unchecked to -2147475456
                // while keeping the same bits.
                Machine.SetValue(config, "Features", unchecked((int)0x80002000));
                Machine.SetValue(config, "FeaturesHigh", 1);
                // 8192 is 0x2000 in the low dword, and 0x80000000 is its top bit even though the
                // stored int is negative.
                Assert.True(Features.IsFeatureEnabled(8192UL));
                Assert.True(Features.IsFeatureEnabled(0x80000000UL));
                // 0x100000000 is bit 32, which maps to bit 0 of FeaturesHigh, set to 1 above.
                Assert.True(Features.IsFeatureEnabled(0x100000000UL));
                // 33554432 is 0x2000000, which is not set in 0x80002000.
                Assert.False(Features.IsFeatureEnabled(33554432UL));
            }
        }

        [Fact]
        public void OemTagLookupAndCloudHostFromTheRegistryElseTheDefault()
        {
            using (new Machine())
            {
                Assert.Contains("_nt2_dt", Strings.OEM);
                Assert.DoesNotContain("_", Strings.OEM);
                Assert.StartsWith("http://127.0.0.1:", ChannelsUrlAsFirstRead());
                Registry.LocalMachine.DeleteSubKeyTree(Machine.ProductKey);
                // With the product key deleted, the built-in default URL is used instead.
                Assert.Equal("https://cloudsync.example", ChannelsUrlAsFirstRead());
            }
        }

        /// <summary>
        /// Strings reads the host once, so each read is made by a fresh application domain.
        /// </summary>
        private static string ChannelsUrlAsFirstRead()
        {
            AppDomain domain = AppDomain.CreateDomain("strings", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The lambda runs inside the new domain, and SetData hands the string back to this
                // one.
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("url", Strings.ChannelsUrl));
                return (string)domain.GetData("url");
            }
            finally
            {
                // Unloading the domain throws away its static state, so the next call reads the
                // registry again.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void WindowAndGuestKeepTheDefaultShapeWithRoomForTaskbarAndFrame()
        {
            // Screens of 16:9, about 16:9, 4:3 and 5:4.
            foreach (int[] screen in new[] { new[] { 1920, 1080 }, new[] { 1366, 768 }, new[] { 1024, 768 }, new[] { 1280, 1024 } })
            {
                int width, height, guestWidth, guestHeight;
                Utils.GetWindowWidthAndHeight(screen[0], screen[1], out width, out height);
                Utils.GetGuestWidthAndHeight(screen[0], screen[1], out guestWidth, out guestHeight);
                // width * 600 / height between 1065 and 1069 keeps the shape close to 16:9, as
                // 1067 / 600 is about 1.78.
                Assert.InRange(width * 600.0 / height, 1065, 1069);
                // The size fits the screen less 16 wide and 88 high and touches one of those
                // limits: on 1920x1080 the room is 1904x992 and the height limits, giving about
                // 1764x992; on 1024x768 the room is 1008x680 and the width limits, giving about
                // 1008x567.
                Assert.True(width <= screen[0] - 16 && height <= screen[1] - 88);
                Assert.True(width == screen[0] - 16 || height == screen[1] - 88);
                Assert.Equal(width, guestWidth);
                Assert.Equal(height, guestHeight);
            }
        }

        [Fact]
        public void CodesComeFromTheirBackupElseFromTheCulture()
        {
            using (new Machine())
            {
                string cacode, pcode, country;
                // With no backups stored, the country and the CA code come from the culture's
                // region (en-US gives US) and the P code falls back to the given default.
                Utils.GetCodesAndCountryInfoForDeployTool(out cacode, out pcode, out country, "en-US", "dflt");
                Assert.Equal("US", country);
                Assert.Equal("US", cacode);
                Assert.Equal("dflt", pcode);

                Utils.BackUpCaCode("CA1");
                // An empty P code backup is stored as well, and it is then returned in place of
                // the default.
                Utils.BackUpPCode("");
                Utils.GetCodesAndCountryInfoForDeployTool(out cacode, out pcode, out country, "zh-Hans-CN", "dflt");
                // The country still comes from the culture: zh-Hans-CN gives CN, while the CA code
                // now comes from its backup.
                Assert.Equal("CN", country);
                Assert.Equal("CA1", cacode);
                Assert.Equal("", pcode);
            }
        }

        [Fact]
        public void EveryPlaceholderOfTheAndroidFragmentsIsFilled()
        {
            using (Machine m = new Machine())
            {
                Type tool = typeof(BrilaLix.hyperDroid.DeployTool.DeployTool);
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
                // PopulateDictionary builds paths from these private static folders, so they are
                // pointed into the test's own folder.
                tool.GetField("sBrilaLixProgramFiles", flags).SetValue(null, Path.Combine(m.Dir, "ProgramFiles"));
                tool.GetField("sBrilaLixProgramData", flags).SetValue(null, Path.Combine(m.Dir, "ProgramData"));
                // The method's out int is passed in this array, and Invoke writes the result back
                // into args[0].
                object[] args = { 0 };
                // Without HD-GLCheck.exe no renderer is found: -20, after every other entry is added.
                Assert.False((bool)tool.GetMethod("PopulateDictionary", flags).Invoke(null, args));
                Assert.Equal(-20, args[0]);
                var filled = (Dictionary<string, string>)tool.GetField("sEnvironmentParams", flags).GetValue(null);

                string fragments = BrilaLixRegFile.GuestAndroidRegFileContentForFullInstaller + BrilaLixRegFile.GuestAndroidRegFileContentPartialUpdate;
                // Splitting on "@@" puts each placeholder name at an odd index: "a@@OEM@@b" gives
                // a, OEM and b, and index 1 is OEM.
                string[] placeholders = fragments.Split(new[] { "@@" }, StringSplitOptions.None).Where((part, i) => i % 2 == 1).ToArray();
                Assert.Contains("OEM", placeholders);
                // Every placeholder of both fragments, written back between its "@@" marks, must
                // be a key of the filled dictionary.
                Assert.All(placeholders, p => Assert.Contains("@@" + p + "@@", filled.Keys));
                Assert.Contains("OEM=@@OEM@@", BrilaLixRegFile.GuestAndroidRegFileContentForFullInstaller);
                Assert.Contains("UPDATE=/dev/sde1", BrilaLixRegFile.GuestAndroidRegFileContentPartialUpdate);
            }
        }
    }
}
