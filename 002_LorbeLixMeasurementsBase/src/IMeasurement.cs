/*
 * Defines the contract for a measurement: its current data, configuration, state, capture
 * duration, and the snapshots of main and monitor channels taken at start. Whether it can start,
 * pause or restart is exposed as observables. The lifecycle calls are start, stop, abort, restart
 * and delete, and main and monitor data are exported to a file path.
 */
using System;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using LorbeLix.Graphs;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base;

public interface IMeasurement: IMeasurementOrProcessor, IDisposable
{
    DataFrame         CurrentData          { get; }
    IObservable<bool> CanStart             { get; }
    IObservable<bool> CanPause             { get; }
    IObservable<bool> CanRestart           { get; }
    DirtTracker       DirtTracker          { get; }
    Configuration     Configuration      { get; }

    MeasurementState               State                 { get; }
    long                             CaptureDuration       { get; }
    MeasurementDescription           Description           { get; }
    ChannelCollectionSnapshot        MonitorChannelsAtStart { get; }
    ChannelCollectionSnapshot        MainChannelsAtStart  { get; }

    void Start(bool clearData = false);
    void Stop();
    void Abort();
    void Restart();
    void Delete();

    bool IsAbortAvailable { get; set; }
    FileWriterMonitor.FileWriterStatus FileWriterStatus { get; }

    void ExportMainData(string filepath);
    void ExportMonitorData(string filepath);
}
