/*
 * Turns a measurement's channel groups into chart range markers and tracks the visible horizontal
 * range. The constructor builds one pipeline on the main-thread scheduler. Each channel group
 * becomes an editable fit range fed by that group's fit from every new frame, and each range
 * becomes a marker set tied to this viewport. All markers are flattened into one bound collection.
 * Every subscription joins one composite, so disposal stops them all.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

public sealed class ChartsViewModel : ReactiveObject, IChartViewport, IDisposable
{
    private readonly ILogger                 _logger  = Context.Logger;
    private readonly CompositeDisposable     _cleanup = new();
    private          VisibleChartRange       _visibleXRange;

    public IMeasurement                     Measurement { get; }
    public ChartSettings                    ChartSettings     { get; }
    public ReadOnlyObservableCollection<RangeMarkerViewModel> RangeMarkers  { get; }


    public VisibleChartRange VisibleXRange
    {
        get => _visibleXRange;
        // Raises a change notification only when the new range differs from the stored one.
        set => this.RaiseAndSetIfChanged(ref _visibleXRange, value);
    }

    public ChartsViewModel(IMeasurement measurement, ChartSettings chartSettings)
    {
        Measurement           = measurement;
        ChartSettings = chartSettings;

        // One shared frame stream feeds every group's fit range, and a null frame yields a null
        // fit. Without fitting, the group stream is empty, so RangeMarkers stays empty.
        // DisposeMany disposes a range and its markers when their group is removed.
        var frames = measurement.WhenAnyValue(m => m.CurrentData)
                                .ObserveOn(RxSchedulers.MainThreadScheduler);

        (measurement
            .Configuration!.Options.IsFittingAvailable
            ? measurement.Configuration.ChannelGroups.Connect()
            : Observable.Empty<IChangeSet<MeasurementChannelList>>())
                        .ObserveOn(RxSchedulers.MainThreadScheduler)
                        .Transform(group => new EditableFitRange(
                                       group,
                                       frames.Select(frame => frame?.GetFit(group.Id))))
                        .DisposeMany()
                        .Transform(range => new ChartRangeMarkers(range, this))
                        .DisposeMany()
                        .TransformMany(markers => markers.Markers)
                        .Bind(out var markers)
                        .Subscribe()
                        .DisposeWith(_cleanup);

        // The collection only exists after Bind runs, so this assignment must follow the pipeline.
        RangeMarkers
            = markers;

        this.WhenAnyValue(x => x.ChartSettings.AllowSilentFallbackToSoftwareRendering)
            .Subscribe(allowFallback =>
                       {
                           _logger.LogTrace("Measurement: {UserMeasurementName} ({MeasurementApiName}), AllowSilentFallbackToSoftwareRendering: {AllowSilentFallbackToSoftwareRendering}", Measurement.Configuration.Name, Measurement.Description?.ApiName, allowFallback);
                       })
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.ChartSettings.RenderPriority)
            .Subscribe(renderPriority =>
                       {
                           _logger.LogTrace("Measurement: {UserMeasurementName} ({MeasurementApiName}), RenderPriority: {RenderPriority}", Measurement.Configuration.Name, Measurement.Description?.ApiName, renderPriority);
                       })
            .DisposeWith(_cleanup);
    }

    /// <summary>
    /// Ends every subscription. DisposeMany then disposes the ranges and marker sets still held.
    /// </summary>
    public void Dispose() => _cleanup.Dispose();
}
