/*
 * Uninstalls the deployed app player by launching the deploy tool's uninstaller executable and
 * printing what it finds. RunCmd starts an executable with optional arguments and can wait for it
 * to exit; the three short overloads fill in an empty argument string or PROCESS_BLOCK.
 * UninstallAppPlayer checks RegistryInfo first: an empty Version means nothing is installed and it
 * returns null, while a different install directory or version only prints a warning. It then runs
 * the uninstaller with -s for SILENT or with no arguments for NORMAL, and prints success when the
 * exit code is 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Simulator;

namespace UninstallAppPlayer
{
    /*只有进程阻塞：阻塞执行直至进程结束(只传必要的参数，剩下可选的参数用默认的。（RunCmd(cmdFullName, Block)))
     * 既有必要参数又有进程参数：（RunCmd(cmdFullName, cmdParams)）
     * 既有必要参数又有阻塞进程：（RunCmd(cmdFullName, Block)）
     * 既有必要参数又有进程参数又有进程阻塞：（RunCmd(cmdFullName, cmdParams, Block)）
     */
    public enum Block
    {
        PROCESS_BLOCK,
        PROCESS_NOT_BLOCK,
    }
    public enum Mode   // Normal: UnInstall with GUI ; Silent: UnInstall without GUI;
    {
        SILENT,
        NORMAL,
    }

	/// <summary>
	/// 向BS_DeployTool.exe发送命令
	/// </summary>
    public class BS_API
    {
        RegistryInfo regInfo = null;
        private string deployToolBasePath = null;

        public BS_API(RegistryInfo registerInfo,string deployToolPath)
        {
            this.regInfo = registerInfo;
            this.deployToolBasePath = deployToolPath;
        }

        #region ================= 执行命令块 =====================
        /// <summary>
		/// 调用命令行
		/// </summary>
		/// <param name="cmdFullName">命令的全路径</param>
		/// <param name="cmdParam">命令参数</param>
		/// <param name="b">是否阻塞进程</param>
		public Process RunCmd(string cmdFullName, string cmdParam, Block b)
		{
			// Runs cmdFullName with optional arguments and optionally waits for it to exit. A start
			// failure is printed, and the returned process then never started.
			Process process = new Process();
			process.StartInfo.FileName = cmdFullName;
			process.StartInfo.UseShellExecute = false;
            process.StartInfo.Verb = "runas";
			// An empty parameter string leaves Arguments unset, which is how the overloads without
			// cmdParam start the command with no arguments.
			if (cmdParam != string.Empty)
			{
				process.StartInfo.Arguments = cmdParam;
			}
            try
            {
                process.Start();

            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error: Starting " + cmdFullName + ": " + e.Message);
            }
			if (b == Block.PROCESS_BLOCK)
			{
				// Waiting here is what lets a caller read ExitCode from the returned process right
				// away.
				process.WaitForExit();
			}
			return process;
		}
        public Process RunCmd(string cmdFullName)
        {
            return this.RunCmd(cmdFullName, string.Empty, Block.PROCESS_BLOCK);
        }
        public Process RunCmd(string cmdFullName, string cmdParam)
        {
            return this.RunCmd(cmdFullName, cmdParam, Block.PROCESS_BLOCK);
        }
        public Process RunCmd(string cmdFullName, Block b)
        {
            return this.RunCmd(cmdFullName, string.Empty, b);
        } 
        #endregion ================== 执行命令块 =====================

        #region UNINSTALL APPPLAYER

        public Process UninstallAppPlayer()
        {
            return UninstallAppPlayer(Mode.NORMAL);
        }

        public Process UninstallAppPlayer(Mode mode)
        {
            //判断是否已经安装
            if (regInfo.Version == string.Empty)
            {
                System.Console.WriteLine("AppPlayer had been Uninstalled Already!!!");
                return null;
            }

            #region 判断是否应该执行使用当前卸载路径.

            string installDir = regInfo.InstallDir;
            string appBasePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // ApplicationBase ends with a separator, so this gives for example
            // C:\App\BS\ProgramFiles\, which must equal InstallDir exactly, trailing backslash and
            // letter case included.
            appBasePath += "BS\\ProgramFiles\\";
            // The directory and version checks only print; neither one stops the uninstall below.
            if (!appBasePath.Equals(installDir))
            {
                System.Console.WriteLine("App Directory: " + appBasePath);
                System.Console.WriteLine("BS_InstallDir: " + installDir);
                System.Console.WriteLine("Error: The Installed BS_SDK is NOT installed by current APP!!!");
            }

            #endregion 判断是否应该执行使用当前安装路径.

            if (!regInfo.Version.Equals("0.10.39.5761"))
            {
                System.Console.WriteLine("Error: The Installed AppPlayer Version does NOT match the UnInstaller version!!!");
            }

            // With the "BS" base passed in by Main, this becomes BS\ProgramFiles\HD-DeployTool_Uninstaller.exe
            // under this program's own folder, whatever the current working directory.
            string deployPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                this.deployToolBasePath + "\\ProgramFiles" + "\\HD-DeployTool_Uninstaller.exe");
            Process p;
            if (mode == Mode.SILENT)   //静默卸载
            {
                p = this.RunCmd(deployPath, "-s");
            }
            else
            {
                p = this.RunCmd(deployPath); // 带图标窗口卸载
            }

            //卸载完成后，校验是否卸载成功
            if (p.ExitCode == 0)
            {
                System.Console.WriteLine("AppPlayer 卸载成功!");
            }
            return p;
        }
        #endregion UNINSTALL APPPLAYER
    }
}
