/*
 * Holds one chunk of processor output and finds a group's fit within it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Represents one chunk of processor output.
/// </summary>
public class DataFrame
{
    /// <summary>
    /// This may be null if the frame is published by a MonitorProcessor and doesn't contain UI related data.
    /// </summary>
    public required IReadOnlyList<MeasurementData> MeasurementData { get; init; }

    /// <summary>
    /// This may be null if the frame includes <see cref="MeasurementData"/>, or if it is published by
    /// an exclusively computation-related MonitorProcessor.
    /// </summary>
    public object MonitorBackendData { get; init; }

    public MeasurementFit GetFit(Guid groupId)
    {
        // Returns the Fit of the first data entry with the matching group id. It returns null when
        // MeasurementData is null or no entry matches.
        var data = MeasurementData?.FirstOrDefault(data => data.GroupId == groupId);
        return data?.Fit;
    }
}
