using Microsoft.Extensions.Logging;

/// <summary>
/// The <see cref="LogLevelExtensions"/> class is used to provide extension methods for the <see cref="LogLevel"/> enumeration.
/// </summary>
internal static class LogLevelExtensions
{
    /// <summary>
    /// This method returns the string representation of a log level.
    /// </summary>
    /// <param name="logLevel">The log level to convert.</param>
    /// <returns>Short string representation of the log level given.</returns>
    public static string ToShortString(this LogLevel logLevel) => logLevel switch
    {
        LogLevel.Trace => "Trc",
        LogLevel.Debug => "Dbg",
        LogLevel.Information => "Inf",
        LogLevel.Warning => "Wrn",
        LogLevel.Error => "Err",
        LogLevel.Critical => "Crt",
        _ => "???"
    };
}
