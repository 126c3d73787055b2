/*
 * Uninstalls the app player in a fixed sequence driven by Main. It refuses to run without a
 * tag.txt beside its own executable. It can then ask the user to confirm, keep data and give
 * feedback. After that it stops the running binaries, removes three services and a driver with "sc
 * delete", and hands folder, registry and shortcut cleanup to DeployUtils. Static fields carry
 * state between the steps: the service, driver and registry names (RenameVariablesForOldReg
 * switches them to legacy values), the install and data directories, the user GUID, and the
 * clean-uninstall and upgrade flags. Most steps catch and log their own exceptions so later steps
 * still run, while StopBinaries and the environment lookup end the process with a negative exit
 * code.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using BrilaLix.hyperDroid.Common;
using Interop = BrilaLix.hyperDroid.Common.Interop;
using System.Windows.Forms;
using BrilaLix.hyperDroid.DeployTool;
using System.Threading;
using System.ServiceProcess;
using System.Management;
using System.Collections.Generic;
using System.Web;

namespace BrilaLix.hyperDroid.Tool
{
	public class DeployTool
	{
		// Command runner internal class
		public class CmdRes
		{
			/// <summary>
			/// Collects a command's output: StdOut gets the trimmed non-blank stdout lines, StdErr
			/// gets every stderr line, and each line is followed by "\n".
			/// </summary>
			public string StdOut = "";
			public string StdErr = "";
		}

		/// <summary>
		/// Set true when the user confirms the uninstall prompt or the first argument is "-f" in
		/// any case; it is passed to DeployUtils.DeleteBrilaLixFoldersAndRegistries.
		/// </summary>
		private static bool sIsCleanUninstall = false;
		/// <summary>
		/// When set, the confirmation and success dialogs, the started stats, data preservation and
		/// feedback are all skipped.
		/// </summary>
		private static bool sIsUpgradeScenario = false;
		/// <summary>
		/// Milliseconds KillComServer waits for each killed process to exit, which is 10 seconds.
		/// </summary>
		private const int PROC_KILL_TIMEOUT = 10000;
		private const uint UNINSTALL_COMPLETED_MESSAGE = 1033;
		/// <summary>
		/// Sent as the ver query parameter of the feedback URL.
		/// </summary>
		private const string APP_VERSION = "0.10.41.5771";

		/// <summary>
		/// Filled from the InstallDir and DataDir values under sRegBasePath by
		/// AssignBrilaLixEnvironment, and null until then.
		/// </summary>
		private static string sBrilaLixProgramFiles;
		private static string sBrilaLixProgramData;

		/// <summary>
		/// These five names hold the current-layout defaults. RenameVariablesForOldReg overwrites
		/// them with legacy names, so every use must come after that call in Main.
		/// </summary>
		private static string sDriverName = Strings.BstHypervisorDrvName;
		private static string sRegBasePath = Strings.RegBasePath;
		private static string sUpdaterServiceName = Strings.BstUpdaterServiceName;
		private static string sLogRotatorServiceName = Strings.BstLogRotatorServiceName;
		private static string sGuestServiceName = Strings.AndroidServiceName;
		/// <summary>
		/// Read once when the class is first used; it is added to both stats payloads when
		/// non-empty.
		/// </summary>
		private static string sOem = Utils.GetOemFromRegistry();
		/// <summary>
		/// Read from USER_GUID after the legacy-layout check; it is empty when the key or the value
		/// is missing.
		/// </summary>
		private static string sUserGuid;
		/// <summary>
		/// Maps a key to a pair of window class and window title; only AddMessagingSupport creates
		/// it.
		/// </summary>
		public static Dictionary<string, string[]> sOemWindowMapper = null;

		/// <summary>
		/// Declares Win32 MoveFileEx with Unicode strings. SetLastError lets
		/// Marshal.GetLastWin32Error give the failure code after a false return.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "MoveFileEx", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

		public enum InstallType
		{
			INSTALL,
			UNINSTALL,
			UPGRADE
		};

		public enum InstallStatus
		{
			STARTED,
			COMPLETED,
			FAILED,
		};

		/// <summary>
		/// The values match the Win32 MOVEFILE_* flags, so they can be ORed together and passed
		/// straight to MoveFileEx.
		/// </summary>
		[Flags]
		public enum MoveFileFlags
		{
			None = 0,
			ReplaceExisting = 1,
			CopyAllowed = 2,
			DelayUntilReboot = 4,
			WriteThrough = 8,
			CreateHardlink = 16,
			FailIfNotTrackable = 32
		}

		/// <summary>
		/// Sends unhandled exceptions to the log and ends the process with exit code 1, covering
		/// both the UI thread (ThreadException) and every other thread (UnhandledException).
		/// </summary>
		private static void InitExceptionHandlers()
		{
			Application.ThreadException += (obj, evt) =>
			{
				Logger.Error("HD-DeployToolUninstaller: Unhandled Exception:");
				Logger.Error(evt.Exception.ToString());
				Environment.Exit(1);
			};
			// This must run before any window or message box exists, which is why Main calls it
			// before the confirmation dialog. CatchException routes UI-thread exceptions to the
			// handler above instead of the default dialog.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			AppDomain.CurrentDomain.UnhandledException += (obj, evt) =>
			{
				Logger.Error("HD-DeployToolUninstaller: Unhandled Exception:");
				Logger.Error(evt.ExceptionObject.ToString());
				Environment.Exit(1);
			};
		}

		// Backward compatibility for users of the old registry structure
		private static void RenameVariablesForOldReg()
		{
			// Points the later service, driver and registry steps at the legacy installation.
			Logger.Info("Inside Rename function");
			sDriverName = "BstHdDrv";
			sRegBasePath = @"Software\BrilaLix\";
			sUpdaterServiceName = "BstHdUpdaterSvc";
			sLogRotatorServiceName = "BstHdLogRotatorSvc";
			sGuestServiceName = "BstHdAndroidSvc";
			Logger.Info("the values after renaming is {0} {1} {2} {3} {4} ", sDriverName, sRegBasePath, sUpdaterServiceName,
			            sLogRotatorServiceName, sGuestServiceName);
		}

		// Backward compatibility for users of the old registry structure
		private static bool IsUpgradeFromOldRegStructure()
		{
			// Returns true only when three things hold: the legacy key has a non-empty Version,
			// the Android guest key's bootparameters hold an OEM=value entry, and that value with
			// a "_" prefix is found in Strings.OEM. Any exception gives false, for example a
			// missing bootparameters value or an "OEM" entry without "=".
			Logger.Info("inside the isupgrade old structure");
			string key = "";
			try
			{
				using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software\\BrilaLix"))
				{
					Logger.Info("OLDREG trying the Old RegKey");
					if (regKey != null)
					{
						Logger.Info("OLDREG the old key is not null");
						key = (string)regKey.GetValue("Version", "");
						Logger.Info("the version value is" + key);
						if (key != "")
						{
							using (
								RegistryKey android =
									Registry.LocalMachine.OpenSubKey("Software\\BrilaLix\\Guests\\Android"))
							{
								if (android != null)
								{
									string oemFromReg = "";
									string bootParams = (string)android.GetValue("bootparameters");
									Logger.Info("OLDREG: the value of bootparams is " + bootParams);
									// Parameters are space-separated name=value pairs. For "x=1
									// OEM=abc" the loop stops at the second pair and yields "abc".
									string[] bootParamsSplit = bootParams.Split(' ');

									foreach (string eachBootParam in bootParamsSplit)
									{
										string[] eachBootParamSplit = eachBootParam.Split('=');
										if (eachBootParamSplit[0] == "OEM")
										{
											oemFromReg = eachBootParamSplit[1];
											Logger.Info("OLDREG the old oemName is " + oemFromReg);
											break;
										}
									}
									// With no OEM entry this leaves just "_", which is checked
									// against Strings.OEM like any other value.
									oemFromReg = "_" + oemFromReg;
									Logger.Info("OLDREG:the oemName after edit" + oemFromReg);
									if (Strings.OEM.Contains(oemFromReg))
									{
										Logger.Info("OLDREG: the oemName matches");
										return true;
									}
								}
								else
								{
									Logger.Info("the android key is null");
								}
							}
						}
						else
						{
							Logger.Info("the version is empty");
						}
					}
					// Reached whenever no match was returned, including when the key exists.
					Logger.Info("the old key is null");
				}
				return false;
			} catch (Exception)
			{
				return false;
			}
		}


		/// <summary>
		/// Exit codes: -1 when tag.txt is absent or HD-Quit cannot be run, -2 when the install
		/// registry key cannot be read, 0 on success or when the user cancels at a prompt, and 1
		/// from the unhandled-exception handlers.
		/// </summary>
		public static int Main(string[] args)
		{
			// An empty result means no log path argument was given. In that case a log named after
			// the current local time is created in %TEMP%, with "/" and ":" turned into "-" and
			// spaces removed.
			var logPath = DeployUtils.ParseArgsForLogFilePath(args);
			var tempLogPath = "";

			if (logPath != "")
			{
				tempLogPath = logPath;
			} else
			{
				var userTempFolder = Environment.GetEnvironmentVariable("TEMP");
				var logFileName = string.Format("DeployTool-{0}.log", DateTime.Now.ToString().Replace("/", "-").Replace(":", "-").Replace(" ", ""));
				tempLogPath = Path.Combine(userTempFolder, logFileName);
			}
			Logger.InitLogAtPath(tempLogPath, "Uninstaller");
			InitExceptionHandlers();

			var tagFileDir = AppDomain.CurrentDomain.BaseDirectory;
			Logger.Info("the tag File  directory is " + tagFileDir);
			var tagFilePath = Path.Combine(tagFileDir, "tag.txt");
			// tag.txt is looked up in the executable's own directory, not in the working
			// directory.
			if (!(File.Exists(tagFilePath)))
			{
				Logger.Info("the tag file not present beside the uninstaller, returning from the installation process");
				return -1;
			}

			sIsUpgradeScenario = DeployUtils.IsUpgradeScenario(args);

			// Answering No exits with 0 before anything is changed; answering Yes also makes the
			// uninstall clean.
			if (Oem.Instance.IsUninstallationPromptEnabled && !sIsUpgradeScenario)
			{
				DialogResult choice = MessageBox.Show("Are you sure you want to uninstall Dalnerio App Player ?",
					"Brilalix Uninstaller", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

				if (choice == DialogResult.No)
				{
					Logger.Info("The User Cancelled Uninstallation");
					Environment.Exit(0);
				}

				sIsCleanUninstall = true;
			}
			if (!sIsUpgradeScenario && Oem.Instance.IsSendDeployToolInstallationStats)
			{
				SendUninstallStartedStats();
			}

			// The old registry layout is detected before the GUID is read, so GetUserGuid reads
			// the legacy key set by RenameVariablesForOldReg when that layout is in use.
			if (IsUpgradeFromOldRegStructure())
			{
				Logger.Info("Calling Renaming Function for Old Reg");
				RenameVariablesForOldReg();
			}

			// Update Reg with GUID
			sUserGuid = GetUserGuid();
			Logger.Info("The guid is {0}", sUserGuid);

			Utils.BackUpGuid(sUserGuid);

			// Only the first argument is checked for "-f", and the check ignores case.
			if (args.Length > 0 && string.Compare(args[0], "-f", true) == 0)
			{
				sIsCleanUninstall = true;
			}

			for (int i = 0; i < args.Length; i++)
			{
				Logger.Info(string.Format("args[{0}] = {1}", i, args[i]));
			}

			// AssignBrilaLixEnvironment must run before anything that uses sBrilaLixProgramFiles or
			// sBrilaLixProgramData; StopBinaries, DeleteTagFile and the folder removal all build
			// paths from them.
			if (!AssignBrilaLixEnvironment())
			{
				Logger.Info("Looks like appplayer is not installed");
				Environment.Exit(-2);
			}

			// Preservation runs before the folders are deleted, so the %TEMP% backups are taken
			// while the data still exists. Gadget data is backed up only when the user answered
			// Yes for app data.
			if (!sIsUpgradeScenario)
			{
				if (Oem.Instance.IsAndroidUserDataToBePreserved)
				{
					Logger.Info("Preserve Android User Data");
					if (PreserveAndroidUserData())
					{
						PreserveGadgetUserData();
					}
				}

				if (Oem.Instance.IsUninstallationPromptEnabled)
					AskForFeedback();
			}

			// For non-legacy engines, matching processes running from the install directory are
			// killed before HD-Quit runs.
			if (!Strings.IsEngineLegacy())
				KillComServer();
			Logger.Info("Running HD-Quit");
			// A failure here ends the process with -1, leaving the services, driver and files in
			// place.
			StopBinaries();
			Logger.Info("Uninstalling {0}", sLogRotatorServiceName);
			UninstallLogRotatorService();
			Logger.Info("Uninstalling {0}", sUpdaterServiceName);
			UninstallUpdaterService();
			Logger.Info("Uninstalling {0}", sGuestServiceName);
			UninstallGuestService();
			Logger.Info("Uninstalling {0}", sDriverName);
			UninstallDriver();

			// The clean flag and the possibly renamed registry path decide what DeployUtils
			// removes.
			DeployUtils.DeleteBrilaLixFoldersAndRegistries(sIsCleanUninstall, sBrilaLixProgramFiles, sBrilaLixProgramData, sRegBasePath);

			string shortcutName = Oem.Instance.DeployToolDesktopShortcutName;
			if (!string.IsNullOrEmpty(shortcutName))
			{
				DeployUtils.DeleteStartLauncherShortcut(shortcutName);
				DeployUtils.DeleteStartMenuShortcut(shortcutName);
			}

			if (Oem.Instance.IsLocalAppDataToBeCleanedUp)
				DeployUtils.CleanUpLocalAppData();

			if (Oem.Instance.IsLibraryShortcutToBeCreated)
				DeployUtils.DeleteLibrary();

			if (Oem.Instance.IsUninstallationPromptEnabled && !sIsUpgradeScenario)
			{
				MessageBox.Show("The product has been successfully uninstalled.", "Uninstall Wizard",
								MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			}

			if (!DeployUtils.IsUpgradeScenario(args) && Oem.Instance.IsSendDeployToolInstallationStats)
			{
				SendUninstallCompletedStats();
			}

			DeleteTagFile();
			if (Oem.Instance.IsNotifyDeployToolStatusToParentWindow)
			{
				// sOemWindowMapper is filled only by AddMessagingSupport, which
				// AssignBrilaLixEnvironment calls when IsAddMessagingSupport is set; if that flag
				// is off while IsNotifyDeployToolStatusToParentWindow is on, this line
				// dereferences a null dictionary.
				NotifyUninstallationCompletedToParentWindow(sOemWindowMapper["tc_dt"][0], sOemWindowMapper["tc_dt"][1]);
			}

			return 0;
		}

		/// <summary>
		/// Returns "" when the key or the USER_GUID value is absent.
		/// </summary>
		private static string GetUserGuid()
		{
			using (var reg = Registry.LocalMachine.OpenSubKey(sRegBasePath))
			{
				if (reg != null)
				{
					return (string)reg.GetValue("USER_GUID", "");
				}
			}
			return "";
		}

		/// <summary>
		/// The first check uses a relative path, so it targets the current working directory; the
		/// second targets the install directory. Failures are only logged.
		/// </summary>
		private static void DeleteTagFile()
		{
			try
			{
				// Deleting the tag file beside deploytool exe
				if (File.Exists("tag.txt"))
				{
					Logger.Info("deleting the tag.txt file");
					File.Delete("tag.txt");
				}

				// deleting the tag file beside HD-unInstallerExe
				if (File.Exists(Path.Combine(sBrilaLixProgramFiles, "tag.txt")))
				{
					Logger.Info("deleting the tag txt file from program files");
					File.Delete(Path.Combine(sBrilaLixProgramFiles, "tag.txt"));
				}
			} catch (Exception e)
			{
				Logger.Error("Error occured, Err : {0}", e.ToString());
			}
		}

		/// <summary>
		/// Builds on Utils.GetUserData and adds the status, the lower-cased type "uninstall", the
		/// installer type, the GUID and the OEM. Dictionary.Add throws if one of these keys is
		/// already present; the catch then logs it and nothing is sent.
		/// </summary>
		private static void SendUninstallCompletedStats()
		{
			try
			{
				Logger.Info("sending uninstall completed stats");
				Dictionary<string, string> param = Utils.GetUserData();

				param.Add("install_status", InstallStatus.COMPLETED.ToString());
				param.Add("install_type", InstallType.UNINSTALL.ToString().ToLowerInvariant());
				param.Add("installer_type", "Deploytool");
				param.Add("guid", sUserGuid);

				if (!String.IsNullOrEmpty(sOem))
				{
					Logger.Info("Adding {0} as oem in post params.", sOem);
					param.Add("oem", sOem);
				}

				DeployUtils.SendInstallStats(param, sOem);

			} catch (Exception e)
			{
				Logger.Error("Got exception in sending stats, ex:{0}", e.ToString());
			}
		}

		/// <summary>
		/// Sends the same payload as the completed stats but with STARTED and without the GUID,
		/// because Main calls this before sUserGuid is read.
		/// </summary>
		private static void SendUninstallStartedStats()
		{
			try
			{
				Logger.Info("sending uninstall started stats");
				Dictionary<string, string> param = Utils.GetUserData();

				param.Add("install_status", InstallStatus.STARTED.ToString());
				param.Add("install_type", InstallType.UNINSTALL.ToString().ToLowerInvariant());
				param.Add("installer_type", "Deploytool");

				if (!String.IsNullOrEmpty(sOem))
				{
					Logger.Info("Adding {0} as oem in post params.", sOem);
					param.Add("oem", sOem);
				}

				DeployUtils.SendInstallStats(param, sOem);
			} catch (Exception e)
			{
				Logger.Error("Got exception is sending uininstall started : {0}", e.ToString());
			}
		}

		/// <summary>
		/// Runs HD-Quit.exe from the install directory, blocks until it exits, then waits two more
		/// seconds; the exit code is only logged. Any failure, such as a missing executable, exits
		/// the whole tool with -1.
		/// </summary>
		private static void StopBinaries()
		{
			try
			{
				string fileName = Path.Combine(sBrilaLixProgramFiles, "HD-Quit.exe");

				var proc = new Process();
				proc.StartInfo.FileName = fileName;
				proc.Start();
				proc.WaitForExit();

				Thread.Sleep(2000);
				Logger.Info(String.Format("Exit Code = {0}", proc.ExitCode));

			} catch (Exception e)
			{
				Logger.Error(String.Format("Error occured, Err: {0}", e.ToString()));
				Environment.Exit(-1);
			}
		}

		/// <summary>
		/// Stopping comes before deleting. If stopping throws, for example because the service does
		/// not exist, the delete is skipped and the error is logged.
		/// </summary>
		private static void UninstallLogRotatorService()
		{
			try
			{
				StopServiceInternal(sLogRotatorServiceName);
				UninstallServiceInternal(sLogRotatorServiceName);
			} catch (Exception e)
			{
				Logger.Error("Error Occured, Err: {0}", e.ToString());
			}
		}

		/// <summary>
		/// Follows the same stop-then-delete pattern for the updater service.
		/// </summary>
		private static void UninstallUpdaterService()
		{
			try
			{
				StopServiceInternal(sUpdaterServiceName);
				UninstallServiceInternal(sUpdaterServiceName);
			} catch (Exception e)
			{
				Logger.Error("Error Occured, Err: {0}", e.ToString());
			}
		}

		/// <summary>
		/// PreserveAndroidUserData may already have stopped this service, in which case
		/// StopServiceInternal simply finds it stopped.
		/// </summary>
		private static void UninstallGuestService()
		{
			try
			{
				StopServiceInternal(sGuestServiceName);
				UninstallServiceInternal(sGuestServiceName);
			} catch (Exception e)
			{
				Logger.Error("Error Occured, Err: {0}", e.ToString());
			}
		}

		//This functions supports interaction with a specific OEM dlls by pass in win messages.
		//This is used by an OEM to pass messages to the client process.
		public static void AddMessagingSupport()
		{
			// Replaces any earlier map. The "tc_dt" entry holds the class name and title that Main
			// uses once the uninstall has finished.
			sOemWindowMapper = new Dictionary<string, string[]>();
			string[] dt =
				{"TGP-BS-CALLBACK-WINDOW-CLASSNAME-7E0BA75452B3", "TGP-BS-CALLBACK-WINDOW-4741AA4C"};
			sOemWindowMapper.Add("tc_dt", dt);
		}

		/// <summary>
		/// Finds a top-level window by class and title and sends it UNINSTALL_COMPLETED_MESSAGE
		/// with zero arguments; a window that is not found is logged and ignored.
		/// </summary>
		private static void NotifyUninstallationCompletedToParentWindow(string className, string windowName)
		{
			Logger.Info("Sending UNINSTALL_COMPLETED message to class = {0}, window = {1}", className, windowName);
			try
			{
				IntPtr windowId = Interop.Window.FindWindow(className, windowName);
				if (windowId == IntPtr.Zero)
				{
					Logger.Info("Unable to find window : {0}", className);
					return;
				}
				Interop.Window.SendMessage(windowId, UNINSTALL_COMPLETED_MESSAGE, IntPtr.Zero, IntPtr.Zero);
			} catch (Exception e)
			{
				Logger.Error(String.Format("Error Occured, Err: {0}", e.ToString()));
			}
		}

		/// <summary>
		/// A missing registry key leaves regKey null, so GetValue throws; the catch turns that into
		/// false, which Main treats as not installed. Messaging support is set up here, before the
		/// values are read.
		/// </summary>
		private static bool AssignBrilaLixEnvironment()
		{
			Logger.Info("the reg base path is " + sRegBasePath);
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(sRegBasePath);
			try
			{
				if (Oem.Instance.IsAddMessagingSupport)
				{
					AddMessagingSupport();
				}


				sBrilaLixProgramFiles = (String)regKey.GetValue("InstallDir");
				sBrilaLixProgramData = (String)regKey.GetValue("DataDir");

				Logger.Info(String.Format("filedir = {0}, datadir = {1}", sBrilaLixProgramFiles, sBrilaLixProgramData));
				regKey.Close();
				return true;
			} catch (Exception e)
			{
				Logger.Error(String.Format("Error Occured, Err: {0}", e.ToString()));
				return false;
			}
		}

		private static void UninstallDriver()
		{
			try
			{
				StopServiceInternal(sDriverName);
				UninstallServiceInternal(sDriverName);
			} catch (Exception e)
			{
				Logger.Error(String.Format("Error Occured, Err: {0}", e.ToString()));
			}
		}


		/// <summary>
		/// Yes stops the guest service, backs up the data and SD card sparse folders to %TEMP%, and
		/// returns true even if a copy failed. No returns false with nothing copied. Cancel exits
		/// the process with 0. DataDir is read after the dialog, and a missing key leaves baseDir
		/// empty.
		/// </summary>
		private static bool PreserveAndroidUserData()
		{
			DialogResult choice =
				MessageBox.Show(
					"Do you want to keep all your apps and data ? \n Note : This might take some sapce on your system depending upon app data size you currently have.",
					"Brilalix App Player", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information,
					MessageBoxDefaultButton.Button2);

			var baseDir = "";

			try
			{
				using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(sRegBasePath))
				{
					if (regKey != null)
					{
						baseDir = (string)regKey.GetValue("DataDir");
					}
				}
			} catch (Exception e)
			{
				e.ToString();
			}

			Logger.Info("The base dir is " + baseDir);
			if (choice == DialogResult.Yes)
			{
				//Preserve user data i.e apps' data, appsetting, etc and dalnerio settings.

				Logger.Info("The user choses to save the apps data");

				var userTempFolder = Environment.GetEnvironmentVariable("TEMP");
				var srcDirData = Path.Combine(baseDir, @"Android\Data.sparsefs");
				var srcDirSdCard = Path.Combine(baseDir, @"Android\SDCard.sparsefs");
				// Copying runs if either folder exists. CopyDir treats a missing source as
				// success, so one missing folder does not fail the backup.
				bool isSparseDirsExists = Directory.Exists(srcDirData) || Directory.Exists(srcDirSdCard);

				var dstDirData = Path.Combine(userTempFolder, "BST_Data.sparsefs_backup");
				var dstDirSdCard = Path.Combine(userTempFolder, "BST_SDCard.sparsefs_backup");

				//Stop android service
				try
				{
					StopServiceInternal(sGuestServiceName);
				} catch (Exception e2)
				{
					Logger.Error(e2.ToString());
				}

				if (isSparseDirsExists)
				{
					bool ret = CopyDir(srcDirData, dstDirData, false);
					Logger.Info("Copied srcsparsedata " + ret);
					// The SD card copy is tried only after the data copy succeeded, so ret
					// reflects the first failure.
					if (ret)
					{
						ret = CopyDir(srcDirSdCard, dstDirSdCard, false);
					}

					Logger.Info("Copied srcsparsesdcard " + ret);
					// On failure both backups are removed, so no partial pair is left unless a
					// delete itself fails.
					if (!ret)
					{
						// Could not copy successully.
						// Restoring back to normal
						try
						{
							Directory.Delete(dstDirData, true);
						} catch (Exception ex)
						{
							Logger.Error("Cannot delete dir. Err : " + ex.Message);
						}

						try
						{
							Directory.Delete(dstDirSdCard, true);
						} catch (Exception ex)
						{
							Logger.Error("Cannot delete dir. Err : " + ex.Message);
						}
					} else
					{
						Logger.Info("Files Successfully copied");
					}
				}

				// Returns true for Yes whatever the copy outcome.
				return true;
			} else if (choice == DialogResult.Cancel)
			{
				//Exit, no changes.
				Logger.Info("The user chooses to exit the uninstallation process.");
				Environment.Exit(0);
			}

			return false;

		}


		/// <summary>
		/// Returns true when srcDir is missing or empty, and deletes an empty srcDir. Otherwise it
		/// returns false if any file copy failed. The old destination is deleted first, with up to
		/// four seconds spent waiting for it to disappear.
		/// </summary>
		private static bool CopyDir(String srcDir, String dstDir, bool deleteAfterCopy)
		{
			var ret = true;
			if (!Directory.Exists(srcDir))
			{
				Logger.Error("Directory does not exist: " + srcDir);
				return true;
			}

			if (Utils.IsDirectoryEmpty(srcDir))
			{
				Logger.Info("{0} is empty. Deleting it.", srcDir);
				Directory.Delete(srcDir, true);
				return true;
			}
			
			Logger.Info("Copy: " + srcDir + " -> " + dstDir);
			if (Directory.Exists(dstDir))
			{
				Logger.Info("Deleting stale folder: " + dstDir);
				try
				{
					Directory.Delete(dstDir, true);
				} catch (Exception e)
				{
					Logger.Error("Exception when deleting " + dstDir + ". Ignoring");
					Logger.Error(e.Message);
				}
			}

			Thread.Sleep(1000);
			var cnt = 3;
			// Waits up to three more seconds for the recursive delete to take effect before the
			// folder is recreated.
			while (cnt > 0 && Directory.Exists(dstDir))
			{
				cnt--;
				Thread.Sleep(1000);
			}

			Directory.CreateDirectory(dstDir);
			// AllDirectories lists every nested folder, so each folder's files are copied in this
			// loop; only srcDir's own files are left for the block below.
			var dirs = Directory.GetDirectories(srcDir, "*", SearchOption.AllDirectories);

			// Every level of subdirectories is copied, each to the same relative place.
			foreach (string dir in dirs)
			{
				// Keeps the relative path: for srcDir "C:\D\A" and dir "C:\D\A\x\y", the suffix
				// "\x\y" is appended to dstDir. This relies on srcDir having no trailing
				// separator.
				var newDir = dstDir + dir.Substring(srcDir.Length);
				Directory.CreateDirectory(newDir);
				var files = Directory.GetFiles(dir);
				foreach (string file in files)
				{
					var srcFile = file;
					var dstFile = newDir + "\\" + Path.GetFileName(file);
					Logger.Info("Copy: " + srcFile + " -> " + dstFile);
					try
					{
						// A failed file is logged and skipped, the remaining files are still
						// copied, and the result becomes false.
						File.Copy(srcFile, dstFile);
					} catch (Exception e)
					{
						Logger.Error("Exception when copying " + srcFile);
						Logger.Error(e.Message);
						ret = false;
					}
				}
			}

			{
				var files = Directory.GetFiles(srcDir);
				foreach (string file in files)
				{
					var srcFile = file;
					var dstFile = Path.Combine(dstDir, Path.GetFileName(file));
					Logger.Info("Copy: " + srcFile + " -> " + dstFile);
					try
					{
						File.Copy(srcFile, dstFile);
					} catch (Exception e)
					{
						Logger.Error("Exception when copying " + srcFile);
						Logger.Error(e.Message);
						ret = false;
					}
				}
				// The source is removed even if some copies failed.
				if (deleteAfterCopy)
				{
					Logger.Info("Deleting folder: " + srcDir);
					try
					{
						Directory.Delete(srcDir, true);
					} catch (Exception e)
					{
						Logger.Error("Exception when deleting " + srcDir + ". Ignoring");
						Logger.Error(e.Message);
					}
				}
				return ret;
			}
		}

		/// <summary>
		/// Backs up each file directly inside UserData\Gadget to %TEMP%\BST_&lt;name&gt;_backup,
		/// replacing stale copies. It then copies four other UserData folders with CopyDir and
		/// ignores their results. If the Gadget folder is absent, none of the four folders is
		/// backed up.
		/// </summary>
		private static void PreserveGadgetUserData()
		{
			Logger.Info("In Preserve Gadget User Data");
			var baseDir = "";

			try
			{
				using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(sRegBasePath))
				{
					if (regKey != null)
					{
						baseDir = (string)regKey.GetValue("DataDir");
					}
				}
			} catch (Exception e)
			{
				e.ToString();
			}

			var userTempFolder = Environment.GetEnvironmentVariable("TEMP");
			var srcDirInputMapper = Path.Combine(baseDir, @"UserData\InputMapper");
			var srcDirGadgetData = Path.Combine(baseDir, @"UserData\Gadget");
			var srcDirLibraryData = Path.Combine(baseDir, @"UserData\Library");
			var srcDirAppsyncData = Path.Combine(baseDir, @"UserData\AppSync");
			var srcDirSharedFolder = Path.Combine(baseDir, @"UserData\SharedFolder");

			var dstDirInputMapper = Path.Combine(userTempFolder, "BST_InputMapper_backup");
			var dstDirLibraryData = Path.Combine(userTempFolder, "BST_Library_backup");
			var dstDirAppsyncData = Path.Combine(userTempFolder, "BST_AppSync_backup");
			var dstDirSharedFolder = Path.Combine(userTempFolder, "BST_SharedFolder_backup");

			if (!Directory.Exists(srcDirGadgetData))
			{
				Logger.Info("Directory does not exist " + srcDirGadgetData);
				return;
			}

			var gadgetFiles = Directory.GetFiles(srcDirGadgetData);
			foreach (String file in gadgetFiles)
			{
				var srcFile = file;
				var dstFile = userTempFolder + "\\" + "BST_" + Path.GetFileName(file) + "_backup";
				if (File.Exists(dstFile))
				{
					Logger.Info("Deleting stale gadget file " + dstFile);
					// This delete sits outside the try, so an error here is not caught in this
					// method and ends in the unhandled-exception handler.
					File.Delete(dstFile);
				}

				Logger.Info("Copy: " + srcFile + " -> " + dstFile);
				try
				{
					File.Copy(srcFile, dstFile);
				} catch (Exception e)
				{
					Logger.Error("Exception when copying. Ignoring.");
					Logger.Error(e.Message);
				}
			}

			CopyDir(srcDirInputMapper, dstDirInputMapper, false);
			CopyDir(srcDirLibraryData, dstDirLibraryData, false);
			CopyDir(srcDirAppsyncData, dstDirAppsyncData, false);
			CopyDir(srcDirSharedFolder, dstDirSharedFolder, false);
		}

		/// <summary>
		/// Opens the feedback URL through the shell, with User.GUID and APP_VERSION as query
		/// parameters. If it cannot be opened, this is logged and the uninstall continues.
		/// </summary>
		private static void AskForFeedback()
		{
			Logger.Info("Asking for feedback");
			try
			{
				Process.Start(String.Format("{0}/uninstallfeedback?guid={1}&ver={2}",
							  Strings.ChannelsUrl, User.GUID, APP_VERSION));
			} catch (Exception e)
			{
				Logger.Error("Looks like there is no browser available");
				Logger.Error(e.ToString());
			}
		}

		/// <summary>
		/// Blocks until the service reports Stopped, with no timeout; a service already in
		/// StopPending is just waited on. Reading Status throws InvalidOperationException for a
		/// service that does not exist, and the callers catch it.
		/// </summary>
		private static void StopServiceInternal(String name)
		{
			Logger.Info("Stopping " + name);
			var serviceController = new ServiceController(name);
			if (serviceController.Status == ServiceControllerStatus.Stopped ||
			    serviceController.Status == ServiceControllerStatus.StopPending)
			{
				serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
				Logger.Info("Service already stopped");
			} else
			{
				serviceController.Stop();
				serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
			}
		}

		/// <summary>
		/// A nonzero exit code makes RunCmd throw, so a failed deletion reaches the callers' catch
		/// blocks.
		/// </summary>
		private static void UninstallServiceInternal(string name)
		{
			string cmd = @"sc";
			string args = String.Format(@"delete {0}", name);
			RunCmd(cmd, args);
		}

		/// <summary>
		/// Kills each process with this image name whose executable lies directly in the install
		/// directory. It reads Strings.RegBasePath rather than sRegBasePath, so the legacy rename
		/// does not affect it. A missing key or InstallDir value throws out to Main.
		/// </summary>
		private static void KillComServer()
		{
			Logger.Info("KillComServer()");

			string installDir = null;

			using (var reg = Registry.LocalMachine.OpenSubKey(Strings.RegBasePath))
				installDir = (string)reg.GetValue("InstallDir");

			// Appending "\" before GetFullPath makes both paths end in one separator, so "C:\X"
			// and "C:\X\" compare equal; the comparison ignores case.
			string fullInstallDir = Path.GetFullPath(installDir + @"\");

			var queryString = "SELECT * FROM Win32_Process WHERE Name = 'VBoxSVC.exe'";
			var comQuery = new WqlObjectQuery(queryString);
			var comSearcher = new ManagementObjectSearcher(comQuery);
			foreach (ManagementObject obj in comSearcher.Get())
			{
				Logger.Info("Considering " + obj["ProcessId"] + " -> " + obj["ExecutablePath"]);
				string processDir = Path.GetDirectoryName((string)obj["ExecutablePath"]);
				string fullProcessDir = Path.GetFullPath(processDir + @"\");

				if (string.Compare(fullProcessDir, fullInstallDir, true) == 0)
				{
					// WMI returns ProcessId as a boxed UInt32, so it must be unboxed to that type
					// before it is converted to int.
					Process proc = Process.GetProcessById((int)(UInt32)obj["ProcessId"]);
					Logger.Info("Trying to kill PID " + proc.Id);
					proc.Kill();
					// A timeout is only logged, and the loop moves on to the next process.
					if (!proc.WaitForExit(PROC_KILL_TIMEOUT))
					{
						Logger.Info("Timeout waiting for process to die");
					}
				}
			}
		}

		/// <summary>
		/// Runs the command without a window and logs stdout and stderr lines as they arrive. It
		/// throws ApplicationException on a nonzero exit code and otherwise returns the collected
		/// output.
		/// </summary>
		private static CmdRes RunCmd(string cmd, string args)
		{
			Logger.Info("Command Runner");
			Logger.Info("  cmd:  " + cmd);
			Logger.Info("  args: " + args);

			CmdRes res = new CmdRes();

			using (Process proc = new Process())
			{
				proc.StartInfo.FileName = cmd;
				proc.StartInfo.Arguments = args;
				proc.StartInfo.UseShellExecute = false;
				proc.StartInfo.CreateNoWindow = true;
				proc.StartInfo.RedirectStandardInput = true;
				proc.StartInfo.RedirectStandardOutput = true;
				proc.StartInfo.RedirectStandardError = true;

				proc.OutputDataReceived += (sender, line) =>
				{
					var lineData = line.Data;
					// Blank stdout lines and the final null are skipped.
					if (lineData != null && (lineData = lineData.Trim()) != String.Empty)
					{
						Logger.Info(proc.Id + " OUT: " + lineData);
						res.StdOut += lineData + "\n";
					}
				};

				proc.ErrorDataReceived += (sender, line) =>
				{
					// Stderr lines are kept as they are, including the end-of-stream null, which
					// adds an empty line.
					Logger.Info(proc.Id + " ERR: " + line.Data);
					res.StdErr += line.Data + "\n";
				};

				proc.Start();
				proc.BeginOutputReadLine();
				proc.BeginErrorReadLine();
				// The parameterless WaitForExit also waits for the asynchronous reads to finish,
				// so res is complete after it returns.
				proc.WaitForExit();

				Logger.Info(proc.Id + " EXIT: " + proc.ExitCode);

				if (proc.ExitCode != 0)
				{
					throw new ApplicationException("Command  returned exit code " +
												   proc.ExitCode);
				}
			}

			return res;
		}
	}
}
