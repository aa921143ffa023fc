/*
 * Holds a measurement and its chart settings for a chart view, and logs at trace level the
 * software-rendering fallback flag and the render priority together with the measurement's
 * configuration name.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting;

public sealed class ChartsViewModel : ReactiveObject, IDisposable
{
    private readonly ILogger _logger = Context.Logger;
    /// <summary>
    /// Owns both logging subscriptions; Dispose ends them together.
    /// </summary>
    private readonly CompositeDisposable _cleanup = [];

    public ChartsViewModel(IMeasurement measurement, ChartSettings chartSettings)
    {
        Measurement = measurement;
        ChartSettings = chartSettings;

        // WhenAnyValue emits the current value on subscribe, so each setting is logged once at
        // construction and again on each change it reports.
        this
            .WhenAnyValue(x => x.ChartSettings.AllowSilentFallbackToSoftwareRendering)
            .Subscribe(
                allowFallback =>
                {
                    _logger.LogTrace(
                        "Measurement: {MeasurementName}, AllowSilentFallbackToSoftwareRendering: {AllowSilentFallbackToSoftwareRendering}",
                        Measurement.Configuration?.Name,
                        allowFallback
                    );
                }
            )
            .DisposeWith(_cleanup);

        this
            .WhenAnyValue(x => x.ChartSettings.RenderPriority)
            .Subscribe(
                renderPriority =>
                {
                    _logger.LogTrace(
                        "Measurement: {MeasurementName}, RenderPriority: {RenderPriority}",
                        Measurement.Configuration?.Name,
                        renderPriority
                    );
                }
            )
            .DisposeWith(_cleanup);
    }

    /// <summary>
    /// Set once in the constructor; the subscriptions watch properties on this instance and don't
    /// follow a replacement of it.
    /// </summary>
    public ChartSettings ChartSettings { get; }

    public IMeasurement Measurement { get; }

    public void Dispose() => _cleanup.Dispose();
}
