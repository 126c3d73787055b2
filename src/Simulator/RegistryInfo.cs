/*
 * Reads settings of an installed deployment from the Windows registry:
 * HKEY_LOCAL_MACHINE\SOFTWARE\<deployName> with its Config and Guests\Android\Config subkeys, plus
 * one value under the current user's hive. Every property getter calls Read on each access, so a
 * result reflects the registry at that moment, and the backing fields only keep the last value
 * read or its fallback. Read and Write follow the same steps: pick a registry view from the OS
 * bitness, open the base key, open or create the subkey, then read or set one value whose name is
 * upper-cased. Exceptions while reading or setting a value are printed through ShowErrorMessage
 * when ShowError is true, and become null or false.
 */
using System;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Simulator
{
	/// <summary>
	/// 读注册表,获取BS_SDK相关信息
	/// </summary>
	public class RegistryInfo
	{
		/// <summary>
		/// The name becomes the key under SOFTWARE for every HKEY_LOCAL_MACHINE lookup below; for
		/// example "BrilaLix_nt2_dt" makes AgentServerPort read SOFTWARE\BrilaLix_nt2_dt\Config.
		/// </summary>
		public RegistryInfo(string BS_DeployName)
		{
			this.deployName = BS_DeployName;
		}

		private string deployName = null;

        /// <summary>
        /// When false, errors caught in Read and Write are dropped without any console output.
        /// </summary>
        private bool showError = true;
        public bool ShowError
        {
            get { return showError; }
            set { showError = value; }
        }
		/// <summary>
		/// 是否兼容
		/// </summary>
		private bool compatible = false;
		/// <summary>
		/// 是否为兼容模式
		/// </summary>
		public bool Compatible
		{
			get
			{
				// Unlike the other properties, this reads HKEY_CURRENT_USER under a fixed path
				// that does not depend on deployName.
				object value = Read(RegistryHive.CurrentUser, @"SOFTWARE\BrilaLix", "Compatible");
				if (value == null)
					return false;
				// True only when the stored value's text is exactly "0"; a stored 1, any other
				// text, or a missing value all give false.
				return compatible = value.ToString().Equals("0");
			}
		}

		/// <summary>
		/// 默认安装路径对应的类型为LOCAL_MACHINE
		/// </summary>
        private string version = "";
		/// <summary>
		/// 版本号
		/// </summary>
		public string Version
		{
			get
			{
				//HKEY_LOCAL_MACHINE\SOFTWARE\BrilaLix_nt2_dt\Version
				object value = Read(RegistryHive.LocalMachine, "SOFTWARE\\" + deployName, "Version");
				// A missing key or value gives an empty string, which UninstallAppPlayer takes to
				// mean nothing is installed.
				if (value == null)
					return version = "";

				return version = value.ToString();
			}
		}
        
        /// <summary>
        /// BS的安装位置
        /// </summary>
        private string installDir = "";
        public string InstallDir
        {
            get
            {
                //HKEY_LOCAL_MACHINE\SOFTWARE\Brilalix_nt2_dt\InstallDir
                object value = Read(RegistryHive.LocalMachine, "SOFTWARE\\" + deployName, "InstallDir");
                if (value == null)
                    return installDir = "";
                return installDir = value.ToString();
            }
        }
        
        /// <summary>
        /// Surface端口
        /// </summary>
        private int frontendServerPort = 2871;
        public int FrontendServerPort
        {
            get
            {
                //\HKEY_LOCAL_MACHINE\SOFTWARE\BrilaLix_nt2_dt\Guests\Android\Config\FrontendServerPort
                object value = Read(RegistryHive.LocalMachine, "SOFTWARE\\" + deployName + "\\Guests\\Android\\Config", "FrontendServerPort");
                if (value == null)
                    return frontendServerPort = 2871;
                // The value is unboxed straight to int, so it must be stored as a DWORD; a string
                // value would make this cast throw InvalidCastException, outside Read's try block.
                return frontendServerPort = (int)value;
            }
        }

        /// <summary>
        /// Agent端口
        /// </summary>
        private int agentServerPort = 2861;
        public int AgentServerPort
        {
            get
            {
                //\HKEY_LOCAL_MACHINE\SOFTWARE\BrilaLix_nt2_dt\Config\AgentServerPort
                object value = Read(RegistryHive.LocalMachine, "SOFTWARE\\" + deployName + "\\Config", "AgentServerPort");
                // When missing, this returns -1 rather than the field's initial 2861, and it
                // overwrites the field with -1.
                if (value == null)
                    return agentServerPort = -1;
                return agentServerPort = (int)value;
            }
        }

        private int gpsMode = 0;
        public int GpsMode
        {
            get
            {
                //\HKEY_LOCAL_MACHINE\SOFTWARE\BrilaLix_nt2_dt\Guests\Android\Config\GpsMode
                object value = Read(RegistryHive.LocalMachine, "SOFTWARE\\" + deployName + "\\Guests\\Android\\Config", "GpsMode");
                if (value == null)
                    return gpsMode = 0;
                return gpsMode = (int)value;
            }
            set
            {
                // Write's bool result is dropped, so a failed write shows only as a console
                // message, and only while ShowError is true.
                Write(RegistryHive.LocalMachine, "SOFTWARE\\" + deployName + "\\Guests\\Android\\Config", "GpsMode", value);
            }
        }

        private int gpsSource = 0;
        public int GpsSource
        {
            get
            {
                //\HKEY_LOCAL_MACHINE\SOFTWARE\BrilaLix_nt2_dt\Guests\Android\Config\GpsSource
                object value = Read(RegistryHive.LocalMachine, "SOFTWARE\\" + deployName + "\\Guests\\Android\\Config", "GpsSource");
                if (value == null)
                    return gpsSource = 0;
                return gpsSource = (int)value;
            }
            set
            {
                Write(RegistryHive.LocalMachine, "SOFTWARE\\" + deployName + "\\Guests\\Android\\Config", "GpsSource", value);
            }
        }

        private string gpsLatitude = "";
        public string GpsLatitude
        {
            get
            {
                //\HKEY_LOCAL_MACHINE\SOFTWARE\BrilaLix_nt2_dt\Guests\Android\Config\GpsLatitude
                object value = Read(RegistryHive.LocalMachine, "SOFTWARE\\" + deployName + "\\Guests\\Android\\Config", "GpsLatitude");
                if (value == null)
                    return gpsLatitude = "";
                // Latitude and longitude come back as text via ToString, whatever kind the value
                // is stored as, so a DWORD 30 reads as "30".
                return gpsLatitude = value.ToString();
            }
        }

        private string gpsLongitude = "";
        public string GpsLongitude
        {
            get
            {
                //\HKEY_LOCAL_MACHINE\SOFTWARE\BrilaLix_nt2_dt\Guests\Android\Config\GpsLongitude
                object value = Read(RegistryHive.LocalMachine, "SOFTWARE\\" + deployName + "\\Guests\\Android\\Config", "GpsLongitude");
                if (value == null)
                    return gpsLongitude = "";
                return gpsLongitude = value.ToString();
            }
        }

        /// <summary>
        /// 读取注册表中的值
        /// </summary>
        /// <param name="baseRegistry"></param>
        /// <param name="subKeyPath"></param>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public object Read(RegistryHive baseRegistry, string subKeyPath, string keyName)
        {
            // An empty path or value name returns null before any key is opened.
            if (subKeyPath == string.Empty || keyName == string.Empty)
                return null;
            // The view follows the OS, not the process: on 64-bit Windows even a 32-bit process
            // reads the native 64-bit hive instead of the WOW6432Node view.
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            RegistryKey localKey = RegistryKey.OpenBaseKey(baseRegistry, view);
            // OpenSubKey opens read-only and returns null for a missing subkey; the base key can
            // be closed at once because only the subkey handle is used afterwards.
            RegistryKey currentSubKey = localKey.OpenSubKey(subKeyPath);
            localKey.Close();
            if (currentSubKey == null)
                return null;
            try
            {
                // Registry value names are case-insensitive, so the upper-cased "GPSMODE" finds a
                // value stored as "GpsMode"; a missing value gives null.
                return currentSubKey.GetValue(keyName.ToUpper());
            }

            catch (Exception e)
            {
                this.ShowErrorMessage(e, "Reading registry " + keyName.ToUpper());
                return null;
            }
            finally
            {
                // Runs on every way out of the try, including after the catch, so the subkey
                // handle is released in each case.
                currentSubKey.Close();
            }
        }

        /// <summary>
        /// 向注册表写值
        /// </summary>
        /// <param name="baseRegistry"></param>
        /// <param name="subKeyPath"></param>
        /// <param name="keyName"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public bool Write(RegistryHive baseRegistry, string subKeyPath, string keyName, object Value)
        {
            if (subKeyPath == string.Empty || keyName == string.Empty)
                return false;
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            RegistryKey localKey = RegistryKey.OpenBaseKey(baseRegistry, view);
            // CreateSubKey opens the key writable and creates any missing part of the path, so a
            // first GpsMode write can build Guests\Android\Config.
            RegistryKey currentSubKey = localKey.CreateSubKey(subKeyPath);
            localKey.Close();
            if (currentSubKey == null)
                return false;
            try
            {
                // SetValue picks the registry kind from the boxed type, so the int setters store
                // DWORDs that their getters' int casts read back.
                currentSubKey.SetValue(keyName.ToUpper(), Value);
                return true;
            }

            catch (Exception e)
            {
                this.ShowErrorMessage(e, "Writing registry " + keyName.ToUpper());
                return false;
            }
            finally
            {
                currentSubKey.Close();
            }
        }

        /// <summary>
        /// 统一的错误提示
        /// </summary>
        /// <param name="e"></param>
        /// <param name="Title"></param>
        private void ShowErrorMessage(Exception e, string Title)
        {
            if (showError)
            {
                Console.WriteLine("Error: " + Title + ": " + e);
            }
        }
	}
}
