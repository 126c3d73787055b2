/*
 * Entry point that uninstalls the app player for the deployment named BrilaLix_nt2_dt, taking the
 * uninstaller from the BS folder under this program's directory. It asks a running window to
 * close, pauses, then runs a normal uninstall with its GUI.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Simulator;
using UninstallAppPlayer;

namespace UninstallAppPlayer
{
    class Program
    {
        private const uint WM_CLOSE = 0x10;

        static void Main(string[] args)
        {
            RegistryInfo regInfo = new RegistryInfo("BrilaLix_nt2_dt");
            BS_API bsAPI = new BS_API(regInfo, "BS");
            // Any exception in these steps prints a failure line and waits for a key press.
            try
            {
                Console.WriteLine("=== UnInstalling AppPlayer ... ===");
                KillRunningApp();
                // The close request is only posted, not awaited, so this pause is all the time the
                // window gets to shut down.
                Thread.Sleep(500);
                bsAPI.UninstallAppPlayer();
                Console.WriteLine("UnInstallAppPlayer Completely !!!");
            }
            catch
            {
                Console.WriteLine("UninstallAppPlayer.exe Failed!!!");
                Console.ReadKey();
            }
        }

        private static void KillRunningApp()
        {
            IntPtr wndHandle = Win32API.FindWindow(null, "JaldaLioMainForm");
            if (wndHandle == IntPtr.Zero) return;
            Console.WriteLine("===UnInstall: Kill JaldaLio Process ===");
            Win32API.PostMessage(wndHandle, WM_CLOSE, 0u, 0u);
        }

        private static void Kill_BS_Processes()
        {
            Console.WriteLine("===UnInstall: Start Kill ALL BlueStatck Processes ===");

            //Killing All Processes
            Process[] procs = Process.GetProcesses();
            foreach (Process proc in procs)
            {
                // A case-insensitive substring test, so any process with HD- anywhere in its name
                // matches.
                if (proc.ProcessName.IndexOf("HD-", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Console.WriteLine(proc.ProcessName);
                    proc.Kill();
                }
            }

            Console.WriteLine("===UnInstall: End Kill ===");
            Thread.Sleep(1000);
        }
    }
}
