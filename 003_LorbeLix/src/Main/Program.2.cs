/*
 * Entry point that checks the command line before any window opens. A parse error or a help
 * request is reported in a message box, and the program returns without starting the application.
 * Otherwise it records the in-house flag and starts the WPF application.
 */
using System;
using System.Windows;
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace Main;

public class Program
{
    /// <summary>
    /// WPF windows and message boxes must run on a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // The error is checked before help, so a command line with an error reports that error
        // even when help was also asked for.
        var commandLineError = CommandLine.Instance.Error;
        if (commandLineError != null)
        {
            MessageBox.Show(commandLineError, ProductInfo.Instance.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            // A nonzero exit code tells a calling script that startup failed. The help path
            // returns with the default code of 0.
            Environment.ExitCode = 1;
            return;
        }

        if (CommandLine.Instance.IsHelp)
        {
            MessageBox.Show("""
                            usage: TimeTaggerLab [parameters]

                            --help
                                shows this text

                            --select-device
                                selects the first available device

                            --select-device [<serial_number>]
                               selects the device with given serial number

                            --select-virtual
                                selects the virtual device

                            --start-measurement
                                starts the first measurement from the workspace

                            --start-measurement [<measurement_name> ...]
                                starts one or more measurements with given names,
                                use quotation marks for "names with spaces"

                            --stream-block-size <max_events> <max_latency>
                               sets the stream block size with max events and latency
                            """, ProductInfo.Instance.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // This is set before the App is constructed, so any startup code that reads it sees the
        // command-line value.
        Context.InHouse = CommandLine.Instance.InHouse;

        var app = new App();

        // InitializeComponent loads the XAML-defined application setup and must run before Run,
        // which blocks until the application shuts down.
        app.InitializeComponent();
        app.Run();
    }
}
