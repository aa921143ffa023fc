/*
 * The Win32 entry points that Catcher, ConsoleHelpers and ProcessInfoProvider call.
 */
using System.Runtime.InteropServices;

namespace LorbeLix.Foundation;

internal static class NativeMethods
{
	/// <summary>
	/// CharSet.Unicode marshals the strings as UTF-16 and binds the wide-character MessageBoxW.
	/// </summary>
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

	/// <summary>
	/// SetLastError lets callers read the failure code through Marshal.GetLastWin32Error after a
	/// false result.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool AttachConsole(uint dwProcessId);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool AllocConsole();

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool FreeConsole();

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern IntPtr GetStdHandle(uint nStdHandle);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool SetStdHandle(uint nStdHandle, IntPtr hHandle);

	[DllImport("kernel32.dll")]
	public static extern uint GetFileType(IntPtr hFile);

	/// <summary>
	/// Sequential layout keeps the fields in this order, as the native structure has them. dwLength
	/// must hold the structure's size, Marshal.SizeOf of it, before GlobalMemoryStatusEx is called.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct MEMORYSTATUSEX
	{
		public uint dwLength;
		public uint dwMemoryLoad;
		public ulong ullTotalPhys;
		public ulong ullAvailPhys;
		public ulong ullTotalPageFile;
		public ulong ullAvailPageFile;
		public ulong ullTotalVirtual;
		public ulong ullAvailVirtual;
		public ulong ullAvailExtendedVirtual;
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
}
