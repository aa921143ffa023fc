/*
 * Starts other programs for the application: the shell opens links and folders, and commands run
 * hidden, plainly or elevated (Windows asks the user), reporting their exit code.
 */
using System.Diagnostics;
using LorbeLix.Foundation;
using Microsoft.Extensions.Logging;

namespace LorbeLix.Primitives;

public static class ProcessHelperService
{
    /// <summary>
    /// A failure to start the browser is logged, not thrown.
    /// </summary>
    public static void TryNavigateUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e)
        {
            Context.Logger.LogWarning("Navigating to {Url}, NOK, {Message}", url, e.Message);
        }
    }

    public static void OpenDirectory(string directory)
        => Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true })?.Dispose();

    public static Task<int> RunCommandAsync(string fileName, string arguments, CancellationToken cancellationToken)
        => RunAsync(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true }, cancellationToken);

    /// <summary>
    /// Declining the elevation prompt gives 1223, the code Windows uses for a cancelled operation.
    /// </summary>
    public static async Task<int> RunCommandElevatedAsync(string fileName, string arguments, CancellationToken cancellationToken)
    {
        try
        {
            return await RunAsync(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }, cancellationToken);
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            return 1223;
        }
    }

    private static async Task<int> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken)
    {
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"{startInfo.FileName} did not start.");
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }
}
