/*
 * Wraps shlwapi, user32 and shell32 calls: it resolves a file name against the search path,
 * broadcasts a settings-change message to top-level windows, and tests whether a file is a Windows
 * GUI executable. The methods share no state and can be called in any order.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PBM
{
	/// <summary>
	/// Thin wrappers over shell and user32 calls used by the launcher; each method returns
	/// the raw Windows result instead of throwing.
	/// </summary>
	internal static class Win32
	{
		[DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
		private static extern bool PathFindOnPath([MarshalAs(UnmanagedType.LPTStr)] StringBuilder pszFile, IntPtr unused);

		public static bool findOnPath(string pszFile, out string fullPath)
		{
			// PathFindOnPath rewrites the buffer in place, so it is given MAX_PATH (260)
			// characters of capacity.
			StringBuilder sb = new StringBuilder(pszFile, 260);
			bool success = PathFindOnPath(sb, IntPtr.Zero);
			// On failure the buffer may hold only the input, so null is returned instead.
			fullPath = success ? sb.ToString() : null;
			return success;
		}

		#region WM_SETTINGCHANGE
		private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffffU);

		private const uint WM_SETTINGCHANGE = 0x0000001a;

		[Flags]
		private enum SendMessageTimeoutFlags : uint
		{
			SMTO_NORMAL = 0x0000,
			SMTO_BLOCK = 0x0001,
			SMTO_ABORTIFHUNG = 0x0002,
			SMTO_NOTIMEOUTIFNOTHUNG = 0x0008,
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern int SendMessageTimeout(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags fuFlags, uint timeout, out UIntPtr lpdwResult);

		/// <summary>
		/// Returns nonzero on success, or zero if the send failed or timed out; hung windows are
		/// skipped, and each window gets up to 1000 ms.
		/// </summary>
		public static int broadcastSettingChanged()
		{
			UIntPtr result;
			return SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, UIntPtr.Zero, IntPtr.Zero, SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, 1000, out result);
		}
		#endregion

		#region PE file checking
		private const uint SHGFI_EXETYPE = 0x00002000;

		/// <summary>
		/// With SHGFI_EXETYPE and no info struct, the return value packs the executable's signature
		/// in the low word and its Windows version in the high word.
		/// </summary>
		[DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Auto)]
		static extern ExeType GetExeType(string pszPath, uint dwFileAttributes = 0, IntPtr psfi = default(IntPtr), uint cbFileInfo = 0, uint uFlags = SHGFI_EXETYPE);

		[Flags]
		enum ExeType
		{
			None = 0,

			WinNT = 0x04000000,

			PE = ('E' << 8) | 'P',
			NE = ('E' << 8) | 'N',
			MZ = ('Z' << 8) | 'M',
		}

		public static bool isWindowsExe(string executable)
		{
			ExeType type = GetExeType(executable, 0);
			// A GUI exe yields something like 0x04004550, so the low word 0x4550 equals PE and the
			// high word is nonzero, giving true. A console exe returns a high word of 0, giving
			// false.
			return ((int)type & 0xffff) == (int)ExeType.PE && ((int)type >> 16) != 0;
		}
		#endregion
	}
}
