/*
 * Forwards each telemetry record, tagged with its session id, to the current device through
 * TT.addUsageStatisticsFrontendData.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using ElriVik.TimeTagger;

namespace LorbeLix.Utilities;

public class TimeTaggerTelemetryExporter(IMetaTimeTagger metaTimeTagger) : ITelemetryExporter
{
  private readonly IMetaTimeTagger _metaTimeTagger = metaTimeTagger;

  public void SendRecord(ulong sessionId, string jsonRawData)
  {
    // An ApplicationException from the send is logged at trace level and dropped. Exceptions of
    // other types propagate to the caller.
    try
    {
      TT.addUsageStatisticsFrontendData(sessionId, jsonRawData, _metaTimeTagger.Device);
    }
    catch (ApplicationException e)
    {
      Context.Logger.LogTrace(e, "Failed to send telemetry data. SessionId: {SessionId}", sessionId);
    }
  }
}
