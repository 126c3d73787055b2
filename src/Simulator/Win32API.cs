using System;
using System.Runtime.InteropServices;

namespace Simulator
{
	/// <summary>
	/// The user32.dll calls UninstallAppPlayer makes to close the game client's window.
	/// </summary>
	public static class Win32API
	{
		[DllImport("user32.dll")]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll")]
		public static extern bool PostMessage(IntPtr hWnd, uint Msg, uint wParam, uint lParam);
	}
}
