using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DeployTool.Tests
{
    public class UninstallAppPlayerTests
    {
        /// <summary>
        /// The game folder holds the installer package, UninstallAppPlayer and, in BS, the product.
        /// </summary>
        [Fact]
        public void ClosesTheGameWindowAndRunsTheUninstaller()
        {
            using (Machine m = new Machine())
            {
                string game = m.CopyPackage("game");
                foreach (string file in Directory.GetFiles(Path.Combine(Machine.Root, "out/UninstallAppPlayer")))
                {
                    File.Copy(file, Path.Combine(game, Path.GetFileName(file)), true);
                }
                string bs = Directory.CreateDirectory(Path.Combine(game, "BS")).FullName;
                m.Run(Path.Combine(game, "HD-DeployTool.exe"), bs + " " + bs + " -s", game);
                // What the reg file's import writes on Windows, plus the upper-case names that
                // RegistryInfo reads (Mono matches value names case-sensitively).
                Machine.SetValue(Machine.ProductKey, "InstallDir", Path.Combine(bs, "ProgramFiles"));
                Machine.SetValue(Machine.ProductKey, "DataDir", Path.Combine(bs, "ProgramData"));
                Machine.SetValue(Machine.ProductKey, "Version", "0.10.41.5771");
                Machine.SetValue(Machine.ProductKey, "VERSION", "0.10.41.5771");
                Machine.SetValue(Machine.ProductKey, "INSTALLDIR", Path.Combine(bs, "ProgramFiles") + "/");
                // BS_API starts BS\ProgramFiles\HD-DeployTool_Uninstaller.exe, which Mono finds
                // through a link of that literal name.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ln",
                    @"-s BS/ProgramFiles/HD-DeployTool_Uninstaller.exe ""BS\ProgramFiles\HD-DeployTool_Uninstaller.exe""")
                    { WorkingDirectory = game, UseShellExecute = false }).WaitForExit();

                bool closed = false;
                ManualResetEvent shown = new ManualResetEvent(false);
                Thread ui = new Thread(() =>
                {
                    Form form = new Form { Text = "JaldaLioMainForm" };
                    form.Shown += (s, e) => shown.Set();
                    form.FormClosed += (s, e) => closed = true;
                    Application.Run(form);
                });
                ui.Start();
                Assert.True(shown.WaitOne(30000));

                // Started from another folder, it still finds the uninstaller under its own.
                string output;
                m.Run(Path.Combine(game, "UninstallAppPlayer.exe"), "", m.Dir, out output);

                Assert.True(ui.Join(10000));
                Assert.True(closed);
                Assert.Contains("AppPlayer 卸载成功!", output);
                Assert.Null(Machine.GetValue(Machine.ProductKey, "Version"));

                m.Run(Path.Combine(game, "UninstallAppPlayer.exe"), "", game, out output);
                Assert.Contains("AppPlayer had been Uninstalled Already!!!", output);
            }
        }
    }
}
