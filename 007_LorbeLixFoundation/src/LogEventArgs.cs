using Microsoft.Extensions.Logging;
using System;

/// <summary>
/// The <see cref="LogEventArgs"/> class is passed as the event argument within a log event.
/// </summary>
/// <remarks>The arguments are: the event id, the timestamp, the log level and the message.</remarks>
public class LogEventArgs : EventArgs
{
    /// <summary>
    /// This property returns the id of the logged event.
    /// </summary>
    public int EventId { get; }

    /// <summary>
    /// This property returns the time when the event was logged.
    /// </summary>
    public DateTime Timestamp { get; }

    /// <summary>
    /// This property returns the log level or severity of the logged event.
    /// </summary>
    public LogLevel LogLevel { get; }

    /// <summary>
    /// This property returns the logged message.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// This constructor is used to pass log information to subscribers of a log event.
    /// </summary>
    /// <param name="eventId">The id of the logged event.</param>
    /// <param name="timestamp">The timestamp of the logged event.</param>
    /// <param name="logLevel">The log level or severity of the logged event.</param>
    /// <param name="message">The logged message.</param>
    public LogEventArgs(int eventId, DateTime timestamp, LogLevel logLevel, string message)
    {
        EventId = eventId;
        Timestamp = timestamp;
        LogLevel = logLevel;
        Message = message;
    }

    /// <summary>
    /// Returns a string representation for formatted output.
    /// </summary>
    /// <returns>Formatted string representing log information.</returns>
    public override string ToString() => $"{Timestamp:yyyy-MM-dd HH:mm:ss} | {LogLevel.ToShortString()} | {Message}";
}
