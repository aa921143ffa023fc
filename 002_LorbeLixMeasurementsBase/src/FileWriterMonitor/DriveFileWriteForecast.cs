using System;
using System.Collections.Generic;

namespace LorbeLix.Measurements.Base.FileWriterMonitor;

/// <summary>
/// Represents the forecast of a <see cref="System.IO.DriveInfo"/> when it will be
/// full if all running measurements keep on writing files until then.
/// </summary>
/// <param name="DriveRoot">
/// The full path to the root of the drive.
/// </param>
/// <param name="AvailableFreeBytes">
/// The total number of bytes which are free for use as reported by the operating system
/// or <c>null</c> if the drive was removed.
/// </param>
/// <param name="TimeUntilFull">
/// The time range in which the drive is expected to be full or <c>null</c>
/// if no measurement is writing files or none writes at a measurable rate.
/// </param>
/// <param name="IsWarning">
/// Whether the <paramref name="TimeUntilFull"/> is lower than the warning threshold.
/// </param>
/// <param name="WriteRates">
/// The per measurement write rates the forecast is based on.
/// </param>
public record DriveFileWriteForecast(
    string DriveRoot,
    long? AvailableFreeBytes,
    TimeSpan? TimeUntilFull,
    bool IsWarning,
    IReadOnlyList<MeasurementFileWriteRateInfo> WriteRates);
