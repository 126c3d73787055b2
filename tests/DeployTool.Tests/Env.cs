using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeployTool.Tests
{
    /// <summary>
    /// One machine for a test: its own TEMP and HOME, the built package and the stats stand-in.
    /// The test process and the programs it starts share one fresh registry folder
    /// (MONO_REGISTRY_PATH), which every Machine clears of the product's keys.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public const string ProductKey = @"Software\BrilaLix_nt2_dt";
        public const string OldProductKey = @"Software\BrilaLix";
        public const string BackupKey = @"Software\BrilaLixInstallerBackup";
        public static readonly string Root;
        private static readonly string sTestRoot = Path.Combine(Path.GetTempPath(), "deploytool-tests-" + Process.GetCurrentProcess().Id);

        public readonly string Dir, Temp, Home, StatsFile;
        private readonly Process mStatsServer;

        static Machine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(sTestRoot, "registry")).FullName);
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "DeployTool.slnx")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            Root = dir;
        }

        public Machine()
        {
            Dir = Directory.CreateDirectory(Path.Combine(sTestRoot, Guid.NewGuid().ToString("N"))).FullName;
            Temp = Directory.CreateDirectory(Path.Combine(Dir, "temp")).FullName;
            Home = Directory.CreateDirectory(Path.Combine(Dir, "home")).FullName;
            foreach (string key in new[] { ProductKey, OldProductKey, BackupKey })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            StatsFile = Path.Combine(Dir, "stats.txt");
            mStatsServer = Start(Path.Combine(Root, "out/StatsServer/StatsServer.exe"), port + " " + StatsFile, Dir);
            Assert.StartsWith("listening", mStatsServer.StandardOutput.ReadLine());
            SetValue(ProductKey + @"\Agent\Cloud", "Host", "http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            mStatsServer.Kill();
        }

        /// <summary>
        /// A copy of the built installer package with the test's Oem.cfg: prompts off.
        /// </summary>
        public string CopyPackage(string name, params string[] oemSettings)
        {
            string dest = Path.Combine(Dir, name);
            Directory.CreateDirectory(dest);
            Process.Start("cp", "-a \"" + Path.Combine(Root, "out/package") + "/.\" \"" + dest + "\"").WaitForExit();
            SetOem(dest, new[] { "IsUninstallationPromptEnabled=false", "IsAndroidUserDataToBePreserved=false" }.Concat(oemSettings).ToArray());
            return dest;
        }

        /// <summary>
        /// What an install leaves behind on Windows, where the reg file is imported: the product's
        /// folders under dir and its key. Paths carry no trailing separator here, since Mono's
        /// Process.Start does not map backslashes.
        /// </summary>
        public void PlaceInstalledProduct(string dir, string version, string guid)
        {
            string package = CopyPackage("installed-package");
            Directory.Move(Path.Combine(package, "ProgramFiles"), Path.Combine(dir, "ProgramFiles"));
            Directory.Move(Path.Combine(package, "ProgramData"), Path.Combine(dir, "ProgramData"));
            File.WriteAllText(Path.Combine(dir, "ProgramFiles/tag.txt"), "_nt2_dt");
            SetValue(ProductKey, "InstallDir", Path.Combine(dir, "ProgramFiles"));
            SetValue(ProductKey, "DataDir", Path.Combine(dir, "ProgramData"));
            SetValue(ProductKey, "Version", version);
            SetValue(ProductKey, "USER_GUID", guid);
            SetValue(ProductKey + @"\Config", "OEM", "nt2_dt");
        }

        public static void SetOem(string dir, params string[] settings)
        {
            foreach (string cfg in new[] { Path.Combine(dir, "Oem.cfg"), Path.Combine(dir, "ProgramFiles/Oem.cfg") }.Where(File.Exists))
            {
                List<string> lines = File.ReadAllLines(cfg).ToList();
                foreach (string setting in settings)
                {
                    lines.RemoveAll(l => l.StartsWith(setting.Split('=')[0] + "="));
                    lines.Add(setting);
                }
                File.WriteAllLines(cfg, lines);
            }
        }

        public Process Start(string exe, string args, string workDir)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, args);
            info.UseShellExecute = false;
            info.WorkingDirectory = workDir;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["TEMP"] = Temp;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The uninstaller deletes its own folder, stand-ins included; Windows keeps its DLLs in
            // System32, and here out/native plays that part.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "out/native");
            return Process.Start(info);
        }

        /// <summary>
        /// Runs a program to its end and returns its exit code (0 to 255 here: -1 is 255).
        /// </summary>
        public int Run(string exe, string args, string workDir, out string output)
        {
            using (Process proc = Start(exe, args, workDir))
            {
                output = proc.StandardOutput.ReadToEnd();
                Assert.True(proc.WaitForExit(180000), exe + " did not end");
                return proc.ExitCode;
            }
        }

        public int Run(string exe, string args, string workDir)
        {
            string output;
            return Run(exe, args, workDir, out output);
        }

        /// <summary>
        /// The text of every deploy tool log written in this machine's TEMP.
        /// </summary>
        public string Log()
        {
            return string.Concat(Directory.GetFiles(Temp, "DeployTool-*.log").Select(File.ReadAllText));
        }

        public string[] Stats()
        {
            return File.Exists(StatsFile) ? File.ReadAllLines(StatsFile).Select(Uri.UnescapeDataString).ToArray() : new string[0];
        }

        public static void SetValue(string keyPath, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        public static object GetValue(string keyPath, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key == null ? null : key.GetValue(name);
            }
        }
    }
}
