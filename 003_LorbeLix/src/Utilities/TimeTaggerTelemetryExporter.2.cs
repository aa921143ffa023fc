/*
 * Forwards frontend telemetry records to the native usage-statistics call for the wrapped tagger's
 * device.
 */
using System;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;

namespace LorbeLix.Utilities;

public class TimeTaggerTelemetryExporter : ITelemetryExporter
{
    private IMetaTimeTagger tagger;

    public TimeTaggerTelemetryExporter(IMetaTimeTagger metaTimeTagger)
    {
        tagger = metaTimeTagger;
    }


    public void SendRecord(ulong sessionId, string jsonRawData)
    {
        try
        {
            TimeTagger.TT.addUsageStatisticsFrontendData(sessionId, jsonRawData, tagger.Device);
        }
        catch (ApplicationException apex)
        {
            // Only ApplicationException is caught and logged at trace level, so a failed send does
            // not reach the caller; other exceptions still propagate.
            Context.Logger.LogTrace(apex, "Failed to send telemetry data. SessionId: {SessionId}", sessionId);
        }
    }
}
