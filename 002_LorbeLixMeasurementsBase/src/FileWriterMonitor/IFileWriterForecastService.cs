/*
 * Publishes a stream of disk-write forecasts for each drive, where every emission is a complete
 * list.
 */
using System;
using System.Collections.Generic;

namespace LorbeLix.Measurements.Base.FileWriterMonitor;

public interface IFileWriterForecastService
{
    IObservable<IReadOnlyList<DriveFileWriteForecast>> Forecasts { get; }
}
