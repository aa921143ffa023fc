/*
 * Windows calls that the program makes outside WPF: processor affinity for the backend, modal
 * dialog styling, the system DPI, the default browser, and the keep-awake and shutdown-block state.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LorbeLix.Foundation;

public static class PlatformMethods
{
	private const int _gwlStyle = -16;
	private const int _gwlExStyle = -20;
	private const int _wsMinimizeBox = 0x00020000;
	private const int _wsMaximizeBox = 0x00010000;
	private const int _wsExDlgModalFrame = 0x00000001;
	private const uint _esContinuous = 0x80000000;
	private const uint _esSystemRequired = 0x00000001;
	private const int _logPixelsX = 88;
	private const int _logPixelsY = 90;

	/// <summary>
	/// Leaves the first processor to the rest of the system: the process runs on all others.
	/// </summary>
	public static void GiveProcessorAway()
	{
		if (!OperatingSystem.IsWindows() || Environment.ProcessorCount < 2)
			return;
		var all = Environment.ProcessorCount == 64 ? ~0L : (1L << Environment.ProcessorCount) - 1;
		Process.GetCurrentProcess().ProcessorAffinity = (IntPtr)(all & ~1L);
	}

	/// <summary>
	/// No minimize and maximize boxes and a dialog frame.
	/// </summary>
	public static void RestyleToModalDialog(IntPtr windowHandle)
	{
		SetWindowLong(windowHandle, _gwlStyle, GetWindowLong(windowHandle, _gwlStyle) & ~(_wsMinimizeBox | _wsMaximizeBox));
		SetWindowLong(windowHandle, _gwlExStyle, GetWindowLong(windowHandle, _gwlExStyle) | _wsExDlgModalFrame);
	}

	public static (int dpiX, int dpiY) GetSystemDpi()
	{
		var screen = GetDC(IntPtr.Zero);
		try
		{
			return (GetDeviceCaps(screen, _logPixelsX), GetDeviceCaps(screen, _logPixelsY));
		}
		finally
		{
			ReleaseDC(IntPtr.Zero, screen);
		}
	}

	/// <summary>
	/// The executable that the user's choice for http links opens.
	/// </summary>
	public static string GetDefaultBrowserPath()
	{
		var progId = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice")?.GetValue("ProgId") as string
			?? throw new InvalidOperationException("No default browser is set.");
		var command = Registry.ClassesRoot.OpenSubKey($@"{progId}\shell\open\command")?.GetValue(null) as string
			?? throw new InvalidOperationException($"No open command for {progId}.");
		return command.StartsWith('"') ? command[1..command.IndexOf('"', 1)] : command.Split(' ')[0];
	}

	/// <summary>
	/// While set, the system does not go to sleep.
	/// </summary>
	public static void SetThreadAwakeState(bool isAwake)
		=> SetThreadExecutionState(isAwake ? _esContinuous | _esSystemRequired : _esContinuous);

	public static void SetShutdownBlockReason(IntPtr windowHandle, string reason)
		=> ShutdownBlockReasonCreate(windowHandle, reason);

	public static void RemoveShutdownBlockReason(IntPtr windowHandle)
		=> ShutdownBlockReasonDestroy(windowHandle);

	[DllImport("user32.dll")]
	private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

	[DllImport("user32.dll")]
	private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

	[DllImport("user32.dll")]
	private static extern IntPtr GetDC(IntPtr hWnd);

	[DllImport("user32.dll")]
	private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

	[DllImport("gdi32.dll")]
	private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

	[DllImport("kernel32.dll")]
	private static extern uint SetThreadExecutionState(uint esFlags);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string reason);

	[DllImport("user32.dll")]
	private static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);
}
