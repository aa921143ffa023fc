namespace LorbeLix.Measurements;

/// <summary>
/// Photon-number-resolving methods whose weighted average presets a processor can apply.
/// </summary>
public enum PnrMethod
{
    TimeOverThreshold,
    RisingEdgeSlope,
    ArrivalTime,
}
