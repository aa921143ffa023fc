/*
 * Gives the process a console, attaching to the parent's or else allocating one, and throws
 * Win32Exception if both fail; the queried standard handle is left alone when it is the console or
 * a pipe and replaced otherwise.
 */
using System.ComponentModel;

namespace LorbeLix.Foundation;

public static class ConsoleHelpers
{
	private const uint _fileTypeChar = 2;
	private const uint _fileTypePipe = 3;

	public static void PrepareConsole()
	{
		if (!NativeMethods.AttachConsole(0xFFFFFFFF) && !NativeMethods.AllocConsole())
			throw new Win32Exception("AllocConsole(): NOK.");
		if (NativeMethods.GetFileType(NativeMethods.GetStdHandle(unchecked((uint)-11))) is _fileTypeChar or _fileTypePipe)
			return;
		if (!NativeMethods.SetStdHandle(unchecked((uint)-11), 7))
			throw new Win32Exception("SetStdHandle(): NOK.");
	}

	public static void FreeConsole()
	{
		NativeMethods.FreeConsole();
	}
}
