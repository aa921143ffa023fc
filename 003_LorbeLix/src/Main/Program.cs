/*
 * Entry point that validates the parsed command line before any window exists. A parse error
 * appears in an error box and ends the process with exit code 1. A help request shows the usage
 * text and ends normally. Otherwise the in-house flag is copied into Context, then the WPF App is
 * created and run. The error check runs first, so an invalid command line never reaches the help
 * text or the main window.
 */
using System.Windows;

using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace Main;

public class Program
{
    /// <summary>
    /// WPF windows and MessageBox need a single-threaded apartment thread, so Main must keep this
    /// attribute.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var error = CommandLine.Instance.Error;
        if (error is not null)
        {
            MessageBox.Show(
                error,
                ProductInfo.Instance.ProductName,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // A nonzero exit code lets a calling script tell an invalid command line apart from a
            // normal help or run exit.
            Environment.ExitCode = 1;
            return;
        }

        if (CommandLine.Instance.IsHelp)
        {
            MessageBox.Show(
                "usage: TimeTaggerLab [parameters]\r\n\r\n--help\r\n    shows this text\r\n\r\n--select-device\r\n    selects the first available device\r\n\r\n--select-device [<serial_number>]\r\n   selects the device with given serial number\r\n\r\n--select-virtual\r\n    selects the virtual device\r\n\r\n--start-measurement\r\n    starts the first measurement from the workspace\r\n\r\n--start-measurement [<measurement_name> ...]\r\n    starts one or more measurements with given names,\r\n    use quotation marks for \"names with spaces\"\r\n\r\n--stream-block-size <max_events> <max_latency>\r\n   sets the stream block size with max events and latency\r\n\r\n--workspace <path>\r\n    uses the given directory as the workspace root\r\n    instead of the default one",
                ProductInfo.Instance.ProductName,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Assigned before App is constructed, so the value is already set when App initialization
        // runs.
        Context.InHouse = CommandLine.Instance.InHouse;
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
