using System;
using System.ComponentModel;

namespace LorbeLix.Foundation;

public static class ConsoleHelpers
{
    /// <summary>
    /// -1 is ATTACH_PARENT_PROCESS. A new console is allocated only if attaching to the parent
    /// fails.
    /// </summary>
    public static void PrepareConsole()
    {
        // Attach to parent process console, if not possible allocate console
        if (!NativeMethods.AttachConsole(unchecked((uint)-1)) && !NativeMethods.AllocConsole())
        {
            throw new Win32Exception("AllocConsole(): NOK.");
        }

        // Redirect stdout to console
        var handle = NativeMethods.GetStdHandle(unchecked((uint)-11));
        // -11 is STD_OUTPUT_HANDLE. Type 2 (FILE_TYPE_CHAR) means stdout already goes to a
        // character device and type 3 (FILE_TYPE_PIPE) to a pipe, so it is left unchanged.
        var fileType = NativeMethods.GetFileType(handle);
        if (fileType == 2 || fileType == 3) // means console output or a pipe
        {
            return;
        }

        var newStdOut = new IntPtr(7);
        if (!NativeMethods.SetStdHandle(unchecked((uint)-11), newStdOut))
        {
            throw new Win32Exception("SetStdHandle(): NOK.");
        }
    }

    public static void FreeConsole()
    {
        NativeMethods.FreeConsole();
    }
}
