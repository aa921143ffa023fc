/*
 * Each test builds a CommandLine from an argument list and asserts which flags, values and error
 * messages the parser produces. The assertions cover plain flags, options with an optional or
 * required value, and options that take a run of names. They also cover where parsing stops on bad
 * input.
 */
using LorbeLix.Primitives;

namespace LorbeLix.Tests;

public class CommandLineTests
{
    /// <summary>
    /// Puts an executable name ahead of the arguments, so each test passes only the options it
    /// checks.
    /// </summary>
    private static CommandLine Parse(params string[] args) => new(["LorbeLix.exe", .. args]);

    [Fact]
    public void HelpAndSelectVirtualAreFlags()
    {
        var commandLine = Parse("--help", "--select-virtual");

        Assert.Null(commandLine.Error);
        Assert.True(commandLine.IsHelp);
        Assert.True(commandLine.SelectVirtual);
        Assert.False(commandLine.SelectDevice);
    }

    [Fact]
    public void UnknownOptionEndsParsingWithAnError()
    {
        // Parsing is expected to stop at the unknown option: --inhouse before it still sets
        // InHouse, while --help after it is never read.
        var commandLine = Parse("--inhouse", "--frobnicate", "--help");

        Assert.Equal("Invalid command line parameter: '--frobnicate'.", commandLine.Error);
        Assert.True(commandLine.InHouse);
        Assert.False(commandLine.IsHelp);
    }

    [Fact]
    public void SelectDeviceTakesAnOptionalSerial()
    {
        var withSerial = Parse("--select-device", "2138000XYZ");
        // An argument that is itself an option is not taken as the serial, so the serial stays
        // null and --select-virtual is still parsed.
        var withoutSerial = Parse("--select-device", "--select-virtual");

        Assert.True(withSerial.SelectDevice);
        Assert.Equal("2138000XYZ", withSerial.DeviceSerialNumber);
        Assert.True(withoutSerial.SelectDevice);
        Assert.Null(withoutSerial.DeviceSerialNumber);
        Assert.True(withoutSerial.SelectVirtual);
    }

    [Fact]
    public void StartMeasurementCollectsNamesUpToTheNextOption()
    {
        // --start-measurement is expected to set SelectDevice too.
        var commandLine = Parse("--start-measurement", "Counter", "Histogram with spaces", "--help");

        Assert.True(commandLine.StartMeasurement);
        Assert.True(commandLine.SelectDevice);
        Assert.Equal(["Counter", "Histogram with spaces"], commandLine.MeasurementNames);
        Assert.True(commandLine.IsHelp);
    }

    [Fact]
    public void StreamBlockSizeNeedsTwoNumbers()
    {
        Assert.Equal((1000, 50), Parse("--stream-block-size", "1000", "50").StreamBlockSize);

        var missing = Parse("--stream-block-size", "1000");
        Assert.Null(missing.StreamBlockSize);
        Assert.Equal("Expected --stream-block-size <maxEvents> <maxLatency>.", missing.Error);

        // A negative count is rejected with an error.
        Assert.NotNull(Parse("--stream-block-size", "-5", "50").Error);
    }

    [Fact]
    public void WorkspaceNeedsAPath()
    {
        Assert.Equal("/data/ws", Parse("--workspace", "/data/ws").WorkspacePath);
        // An option straight after --workspace is not taken as the path.
        Assert.Equal("Expected --workspace <path>.", Parse("--workspace", "--help").Error);
    }
}
