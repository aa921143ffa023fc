/*
 * Parses the process arguments once into a shared, read-only set of startup options: flags, a main
 * window size, a device serial, measurement names, a stream block size and a workspace path. The
 * constructor walks the arguments from left to right and switches on each exact option string.
 * Options that take values consume the arguments after them by advancing the loop index. Parsing
 * stops at the first problem and leaves a message in Error; options read before that point stay
 * set, and later arguments are ignored.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace LorbeLix.Primitives;

#nullable disable annotations
#pragma warning disable SA1402

/// <summary>
/// Represents the parsed application command line.
/// </summary>
///
/// <remarks>
/// The --inhouse command puts TimeTagger Lab in "in-house mode".
/// </remarks>
public class CommandLine {
    /// <summary>
    /// The only Instance of CommandLine representing the application command line.
    /// </summary>
    public static CommandLine Instance { get; } = new CommandLine(Environment.GetCommandLineArgs());

    /// <summary>
    /// Parser error for incorrectly entered command line.
    /// </summary>
    public string Error { get; }

    /// <summary>
    /// Tells whether <see cref="_inhouseCommand"/> is specified.
    /// </summary>
    public bool InHouse { get; }

    /// <summary>
    /// Tells whether <see cref="_startupTestCommand"/> is specified.
    /// </summary>
    public bool IsStartupTest { get; }

    /// <summary>
    /// Tells whether <see cref="_crashReportTestCommand"/> is specified.
    /// </summary>
    public bool IsCrashReportTest { get; }

    /// <summary>
    /// Tells whether <see cref="_skipUpdateCheckCommand"/> is specified.
    /// </summary>
    public bool SkipUpdateCheck { get; }

    /// <summary>
    /// Size of the main window. Null if <see cref="_windowSizeCommand"/> is not given.
    /// </summary>
    public Size? WindowSize { get; }

    /// <summary>
    /// Set when --help appears; parsing carries on after it, so later options are still read.
    /// </summary>
    public bool IsHelp { get; }

    /// <summary>
    /// Set when --simulate-update appears; the option takes no value.
    /// </summary>
    public bool IsSimulateUpdate { get; }

    /// <summary>
    /// Tells whether <see cref="_selectDeviceCommand"/> is specified.
    /// </summary>
    public bool SelectDevice { get; }

    /// <summary>
    /// Serial number given alongside <see cref="_selectDeviceCommand"/>.
    /// </summary>
    public string DeviceSerialNumber { get; }

    /// <summary>
    /// Tells whether <see cref="_selectVirtualCommand"/> is specified.
    /// </summary>
    public bool SelectVirtual { get; }

    /// <summary>
    /// Tells whether <see cref="_startMeasurementCommand"/> is specified.
    /// Also implies <see cref="SelectDevice"/>.
    /// </summary>
    public bool StartMeasurement { get; }

    /// <summary>
    /// Names collected alongside <see cref="_startMeasurementCommand"/>.
    /// </summary>
    public List<string> MeasurementNames { get; } = [];

    /// <summary>
    /// Stream block size given alongside <see cref="_streamBlockSizeCommand"/>.
    /// </summary>
    public (int maxEvents, int maxLatency)? StreamBlockSize { get; }

    /// <summary>
    /// Path given alongside <see cref="_workspaceCommand"/>.
    /// </summary>
    public string WorkspacePath { get; }

    /// <summary>
    /// Matching is exact and case-sensitive because each argument is compared with the constant
    /// strings in a switch, so '--Help' or '--help=1' reaches the default branch and sets Error.
    /// </summary>
    public CommandLine(string[] args) {
        // Starts at 1 because index 0 of Environment.GetCommandLineArgs holds the program itself,
        // and Instance passes that array unchanged.
        for (var i = 1; i < args.Length; ++i) {
            switch (args[i]) {
                case _inhouseCommand:
                    InHouse = true;
                    continue;
                case _startupTestCommand:
                    IsStartupTest = true;
                    continue;
                case _crashReportTestCommand:
                    IsCrashReportTest = true;
                    continue;
                case _skipUpdateCheckCommand:
                    SkipUpdateCheck = true;
                    continue;
                case _windowSizeCommand:
                    if (i + 1 < args.Length) {
                        // Takes the next argument even if it is another option. For '--window-size
                        // 800x600' the split gives '800' and '600', which yields Size(800, 600);
                        // the split is on lowercase 'x' only, so '800X600' fails.
                        var tokens = args[++i].Trim().Split('x');
                        // TryParseInt accepts digits only, so '800 x 600' fails because its tokens
                        // keep inner spaces, and so does a signed value; Error is then set below.
                        if (tokens.Length == 2 &&
                            TryParseInt(tokens[0], out var width) &&
                            TryParseInt(tokens[1], out var height)) {
                            WindowSize = new Size(width, height);
                        }
                    }

                    // Also reached when no argument follows the option at all.
                    if (!WindowSize.HasValue) {
                        Error = $"Expected {_windowSizeCommand} <width>x<height>, e.g. 400x300.";
                        return;
                    }

                    continue;
                case _helpCommand:
                    IsHelp = true;
                    continue;
                case _selectDeviceCommand:
                    SelectDevice = true;
                    // The serial is optional: a following argument that begins with '--' is left
                    // for the loop as the next option, and DeviceSerialNumber stays null.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) {
                        DeviceSerialNumber = args[++i];
                    }

                    continue;
                case _selectVirtualCommand:
                    SelectVirtual = true;
                    continue;
                case _startMeasurementCommand:
                    StartMeasurement = true;
                    SelectDevice = true;
                    // Collects every following argument up to the next one starting with '--', so
                    // '--start-measurement A "B C" --help' yields the names A and 'B C'. With no
                    // names the list stays empty, and repeating the option appends more names.
                    while (i + 1 < args.Length && !args[i + 1].StartsWith("--")) {
                        MeasurementNames.Add(args[++i]);
                    }

                    continue;
                case _streamBlockSizeCommand:
                    // Needs two more arguments, as in '--stream-block-size 1000 50', which gives
                    // (1000, 50). If fewer remain, nothing is consumed and Error is set. A failed
                    // first parse skips the second because of &&, and parsing ends either way.
                    if (i + 2 < args.Length) {
                        if (TryParseInt(args[++i], out var maxEvents) &&
                            TryParseInt(args[++i], out var maxLatency)) {
                            StreamBlockSize = (maxEvents, maxLatency);
                        }
                    }

                    if (!StreamBlockSize.HasValue) {
                        Error = $"Expected {_streamBlockSizeCommand} <maxEvents> <maxLatency>.";
                        return;
                    }

                    continue;
                case _simulateUpdateCommand:
                    IsSimulateUpdate = true;
                    continue;
                case _workspaceCommand:
                    // A following argument starting with '--' is not taken as the path, so
                    // '--workspace --help' leaves the path unset and ends with Error.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) {
                        WorkspacePath = args[++i];
                    }

                    if (WorkspacePath == null) {
                        Error = $"Expected {_workspaceCommand} <path>.";
                        return;
                    }

                    continue;
                // Any unknown text ends parsing here, including a stray value after a flag, as in
                // '--inhouse extra'.
                default:
                    Error = $"Invalid command line parameter: '{args[i]}'.";
                    return;
            }
        }
    }

    /// <summary>
    /// NumberStyles.None with the invariant culture allows only decimal digits, with no sign,
    /// whitespace or separators: '007' gives 7, while '-5', ' 400' and values too large for int
    /// fail.
    /// </summary>
    private static bool TryParseInt(string s, out int result) =>
        int.TryParse(
            s,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out result
        );

    /// <summary>
    /// Exact option strings matched by the constructor; they must stay constants to serve as case
    /// labels.
    /// </summary>
    private const string _inhouseCommand = "--inhouse";
    private const string _startupTestCommand = "--startup-test";
    private const string _crashReportTestCommand = "--crash-report-test";
    private const string _windowSizeCommand = "--window-size";
    private const string _helpCommand = "--help";
    private const string _selectDeviceCommand = "--select-device";
    private const string _selectVirtualCommand = "--select-virtual";
    private const string _startMeasurementCommand = "--start-measurement";
    private const string _streamBlockSizeCommand = "--stream-block-size";
    private const string _simulateUpdateCommand = "--simulate-update";
    private const string _skipUpdateCheckCommand = "--skip-update-check";
    private const string _workspaceCommand = "--workspace";

    public const string Usage = """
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

        --workspace <path>
            uses the given directory as the workspace root
            instead of the default one
        """;
}
