/*
 * Supplies Serilog pieces that keep user paths and names out of logs, plus a listener that does
 * nothing. ScrubbingTextFormatter renders each event with a fixed template in invariant culture
 * and scrubs paths from the whole line. UserDataRedactingEnricher replaces the values of
 * properties that UserDataRedactor flags by name. LogListener hears the messages that the
 * logger factory's event source logger writes and reports each of them. NullLogListener drops
 * event subscriptions, so its handlers are never called.
 */
using System;
using System.IO;
using System.Diagnostics.Tracing;
using System.Linq;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace LorbeLix.Foundation;

/// <summary>
/// Listens to the "Microsoft-Extensions-Logging" event source that AddEventSourceLogger feeds.
/// </summary>
internal sealed class LogListener : EventListener, ILogListener
{
    private const string _sourceName = "Microsoft-Extensions-Logging";
    private const EventKeywords _formattedMessage = (EventKeywords)4;

    public event EventHandler<LogEventArgs>? LogEventReported;

    protected override void OnEventSourceCreated(EventSource eventSource)
    {
        if (eventSource.Name == _sourceName)
            EnableEvents(eventSource, EventLevel.Verbose, _formattedMessage);
    }

    protected override void OnEventWritten(EventWrittenEventArgs eventData)
    {
        if (eventData.EventName != "FormattedMessage" || eventData.Payload is null)
            return;
        var payload = eventData.PayloadNames!.Zip(eventData.Payload).ToDictionary(p => p.First, p => p.Second);
        LogEventReported?.Invoke(this, new LogEventArgs(
            Convert.ToInt32(payload["EventId"]),
            eventData.TimeStamp.ToLocalTime(),
            (Microsoft.Extensions.Logging.LogLevel)Convert.ToInt32(payload["Level"]),
            payload["FormattedMessage"] as string ?? ""));
    }
}

internal class NullLogListener : ILogListener
{
    public static readonly NullLogListener Instance = new();

    public event EventHandler<LogEventArgs>? LogEventReported
    {
        add { }
        remove { }
    }

    public void Dispose() { }
}

/// <summary>
/// Wraps an output formatter so that it outputs the same but passed user data is redacted.
/// </summary>
/// <param name="outputTemplate"></param>
internal sealed class ScrubbingTextFormatter(string outputTemplate, UserDataRedactor userDataRedactor)
    : Serilog.Formatting.ITextFormatter
{
    private readonly MessageTemplateTextFormatter _inner = new(outputTemplate, System.Globalization.CultureInfo.InvariantCulture);

    public void Format(LogEvent logEvent, TextWriter output)
    {
        // Rendered into a buffer first so the complete line, message and properties alike, is
        // scrubbed before anything reaches output.
        var formatterOutput = new StringWriter();
        _inner.Format(logEvent, formatterOutput);

        output.Write(
            userDataRedactor.ScrubPathsInText(formatterOutput.ToString()));
    }
}

/// <summary>
/// Enricher that replaces the value of specific log properties with redacted values from UserDataRedactor.
/// Redacts paths (applies RedactPath) or usernames (applies RedactUserName) as determined by the property
/// name. Uses the corresponding redaction method to ensure paths and usernames are consistently redacted
/// throughout logs, preventing exposure of real usernames and paths in version control.
/// </summary>
/// <param name="userDataRedactor"></param>
internal sealed class UserDataRedactingEnricher(UserDataRedactor userDataRedactor) : Serilog.Core.ILogEventEnricher
{
    public void Enrich(
        LogEvent logEvent,
        Serilog.Core.ILogEventPropertyFactory propertyFactory)
    {
        var properties = new System.Collections.Generic.List<Serilog.Events.LogEventProperty>();
        foreach (var prop in logEvent.Properties)
        {
            // Properties not flagged by name keep their values untouched.
            if (userDataRedactor.IsUserDataPropertyName(prop.Key))
            {
                // String scalars are taken raw; other values render with Serilog's "l" format,
                // which leaves strings unquoted.
                var propertyValue = prop.Value is Serilog.Events.ScalarValue sv && sv.Value is string str
                    ? str
                    : prop.Value.ToString("l", System.Globalization.CultureInfo.InvariantCulture) ?? "";
                properties.Add(
                    propertyFactory.CreateProperty(
                        prop.Key,
                        userDataRedactor.Redact(prop.Key, propertyValue)));
            }
        }

        // Updates are applied after the loop because changing Properties while enumerating it
        // would throw. AddOrUpdateProperty replaces the original value.
        foreach (var property in properties)
        {
            logEvent.AddOrUpdateProperty(property);
        }
    }
}
