/*
 * Exposes a channel group's fitting settings as an editable chart range and writes edits back to
 * the group. Setting Start or End replaces the group's Fitting with a copy built from the new
 * value and the current data bounds. Refresh then reads the values back, so the getters show what
 * the fitting actually kept. Changes to the group's fitting, marker flag or colour indices, and
 * each new fit result, all arrive on the main thread and call Refresh. Dispose ends both
 * subscriptions.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting;

public sealed class EditableFitRange : ReactiveObject, IEditableChartRange, IDisposable
{
    private readonly MeasurementChannelList _group;
    /// <summary>
    /// Latest fit result, which supplies DataBounds. It is null until the first fit arrives.
    /// </summary>
    private MeasurementFit? _fit;
    private double? _start;
    private double? _end;

    public double? Start
    {
        get => _start;
        set
        {
            // Without a fitting the edit is dropped, and Refresh sets the value back to null.
            var fitting = _group.Fitting;
            if (fitting != null)
                _group.Fitting = fitting.WithFitStart(value, DataBounds);
            Refresh();
        }
    }

    public double? End
    {
        get => _end;
        set
        {
            var fitting = _group.Fitting;
            if (fitting != null)
                _group.Fitting = fitting.WithFitEnd(value, DataBounds);
            Refresh();
        }
    }
    
    public DataInterval? DataBounds
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }
    
    public bool ShowMarkers
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }
    
    public int ColorIndex
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    private readonly CompositeDisposable _cleanup = new();

    public EditableFitRange(MeasurementChannelList group, IObservable<MeasurementFit> fits)
    {
        _group = group;

        // WhenAnyValue emits the current values on subscribe, so the first Refresh runs here.
        group.WhenAnyValue(g => g.Fitting, g => g.ShowFitRangeMarkers, g => g.ColorIndices)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => Refresh())
            .DisposeWith(_cleanup);

        fits.ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(fit =>
            {
                _fit = fit;
                Refresh();
            })
            .DisposeWith(_cleanup);
    }

    private void Refresh()
    {
        var fitting = _group.Fitting;
        // Uses the group's first colour index and falls back to 0 when there is none.
        ColorIndex = _group.ColorIndices.FirstOrDefault() ?? 0;
        DataBounds = fitting != null ? _fit?.DataBounds : null;
        // The backing fields are set directly because the public setters write back to the group.
        this.RaiseAndSetIfChanged(ref _start, fitting?.FitStart, nameof(Start));
        this.RaiseAndSetIfChanged(ref _end, fitting?.FitEnd, nameof(End));
        // Markers need both the group's flag and an existing fitting.
        ShowMarkers = _group.ShowFitRangeMarkers && fitting is not null;
    }

    public void Dispose() => _cleanup.Dispose();
}
