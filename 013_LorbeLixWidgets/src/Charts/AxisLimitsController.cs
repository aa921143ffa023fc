/*
 * Keeps four limit values in sync in both directions between a shared AxesLimits model, four
 * limiter controls and the current x and y axes. Edits made in the limiter controls are checked by
 * AreLimitsValid: valid values are written to the model, and invalid ones are reset from the
 * model. Each model change sets the axis LimitMin/LimitMax, recomputes the axis GrowBy and emits a
 * ZoomToExtentDirection on LimitsRefresh. HasLimits, HasMismatch and ZoomExtentsTo are derived
 * from the model and the axis properties. Every subscription goes into one CompositeDisposable
 * that Dispose releases.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;
using System.Reactive.Linq;
using ReactiveUI;
using SciChart.Charting.Visuals;
using LorbeLix.Measurements.Base;

namespace Charts;

public class AxisLimitsController : ReactiveObject, IDisposable
{
    /// <summary>
    /// Expression-bodied, so each read builds a new range; GetDefaultGrowBy can change its copy
    /// without touching the default.
    /// </summary>
    public static IRange<double> DefaultGrowBy => new DoubleRange(0.05, 0.05);
    private readonly AxesLimits _limits;
    private readonly ChartLimiterControl _yMaxLimiter;
    private readonly ChartLimiterControl _yMinLimiter;
    private readonly ChartLimiterControl _xMaxLimiter;
    private readonly ChartLimiterControl _xMinLimiter;
    private readonly ObservableAsPropertyHelper<ZoomToBehavior> _zoomExtentsTo;
    public ZoomToBehavior ZoomExtentsTo => _zoomExtentsTo.Value;
    private readonly IConnectableObservable<ZoomToExtentDirection> _limitsRefresh;
    private readonly ObservableAsPropertyHelper<bool> _hasLimits;
    private readonly ObservableAsPropertyHelper<bool> _hasMismatch;
    public IObservable<ZoomToExtentDirection> LimitsRefresh => _limitsRefresh;
    public bool HasLimits => _hasLimits.Value;
    public bool HasMismatch => _hasMismatch.Value;

    public AxisLimitsController(AxesLimits limits, ChartLimiterControl yMaxLimiter, ChartLimiterControl yMinLimiter,
        ChartLimiterControl xMaxLimiter, ChartLimiterControl xMinLimiter,
        IObservable<NumericAxis> yAxis, IObservable<NumericAxis> xAxis)
    {
        _yMaxLimiter = yMaxLimiter;
        _yMinLimiter = yMinLimiter;
        _xMaxLimiter = xMaxLimiter;
        _xMinLimiter = xMinLimiter;
        _limits = limits;
        yAxis.Subscribe(a => _yMaxLimiter.Axis = a).DisposeWith(_cleanup);
        yAxis.Subscribe(a => _yMinLimiter.Axis = a).DisposeWith(_cleanup);
        xAxis.Subscribe(a => _xMaxLimiter.Axis = a).DisposeWith(_cleanup);
        xAxis.Subscribe(a => _xMinLimiter.Axis = a).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x._limits.YMax).Subscribe(v => _yMaxLimiter.Limit = v).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x._limits.YMin).Subscribe(v => _yMinLimiter.Limit = v).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x._limits.XMax).Subscribe(v => _xMaxLimiter.Limit = v).DisposeWith(_cleanup);
        this.WhenAnyValue(x => x._limits.XMin).Subscribe(v => _xMinLimiter.Limit = v).DisposeWith(_cleanup);
        // Runs whenever a limiter control's Limit changes or a new axis arrives. The fifth tuple
        // element is taken from the x axis and the sixth from the y axis.
        this.WhenAnyValue(
                x => x._yMaxLimiter.Limit, x => x._yMinLimiter.Limit, x => x._xMaxLimiter.Limit, x => x._xMinLimiter.Limit,
                (yMax, yMin, xMax, xMin) => (yMax, yMin, xMax, xMin))
            .CombineLatest(xAxis, yAxis, (lim, x, y) => (lim.yMax, lim.yMin, lim.xMax, lim.xMin, x.IsLogarithmicAxis, y.IsLogarithmicAxis))
            .Subscribe(UpdateLimits)
            .DisposeWith(_cleanup);
        // True when at least one of the four limits is finite. NaN and infinities both count as no
        // limit.
        this.WhenAnyValue(x => x._limits.XMin, x => x._limits.XMax, x => x._limits.YMin, x => x._limits.YMax,
                (xMin, xMax, yMin, yMax) => double.IsFinite(xMin) || double.IsFinite(xMax) || double.IsFinite(yMin) ||
                                            double.IsFinite(yMax))
            .ToProperty(this, x => x.HasLimits, out _hasLimits)
            .DisposeWith(_cleanup);
        // For each axis stream, Switch follows only the newest axis. That axis counts as auto when
        // AutoRange is Always and its GrowBy equals the value GetDefaultGrowBy gives for its own
        // LimitMin/LimitMax. HasMismatch is true when either axis is not auto.
        new[] { xAxis, yAxis }
            .Select(axes => axes.Select(a =>
                    a.ObserveDependencyProperty<AutoRange>(AxisCore.AutoRangeProperty)
                        .CombineLatest(
                            a.ObserveDependencyProperty<IRange<double>>(AxisCore.GrowByProperty),
                            a.ObserveDependencyProperty<double>(LimitableNumericAxis.LimitMinProperty),
                            a.ObserveDependencyProperty<double>(LimitableNumericAxis.LimitMaxProperty),
                            (autoRange, growBy, min, max) =>
                                autoRange == AutoRange.Always && growBy.Equals(GetDefaultGrowBy(a, min, max)))).Switch())
            .CombineLatest(axes => axes.Any(isAuto => !isAuto))
            .ToProperty(this, x => x.HasMismatch, out _hasMismatch)
            .DisposeWith(_cleanup);
        // Limits when limits exist and an axis is not auto, ClearLimits when limits exist and both
        // axes are auto, and Normal when there are no limits.
        this.WhenAnyValue(x => x.HasLimits, x => x.HasMismatch, (lim, push) =>
                    lim
                        ? push
                            ? ZoomToBehavior.Limits
                            : ZoomToBehavior.ClearLimits
                        : ZoomToBehavior.Normal)
            .ToProperty(this, x => x.ZoomExtentsTo, out _zoomExtentsTo)
            .DisposeWith(_cleanup);
        this.WhenAnyValue(x => x._limits.YMin, x => x._limits.YMax, (min, max) => (min, max))
            .CombineLatest(yAxis, (lim, axes) => (lim.min, lim.max, axes))
            .Subscribe(x => ApplyLimitsToAxis(x.axes, x.min, x.max))
            .DisposeWith(_cleanup);
        this.WhenAnyValue(x => x._limits.XMin, x => x._limits.XMax, (min, max) => (min, max))
            .CombineLatest(xAxis, (lim, axes) => (lim.min, lim.max, axes))
            .Subscribe(x => ApplyLimitsToAxis(x.axes, x.min, x.max))
            .DisposeWith(_cleanup);
        // Publish plus an immediate Connect shares one set of subscriptions. Late subscribers miss
        // the initial values that WhenAnyValue emits, so they only see later changes.
        _limitsRefresh = new[]
            {
                this.WhenAnyValue(x => x._limits.XMin).Select(_ => ZoomToExtentDirection.XMin),
                this.WhenAnyValue(x => x._limits.XMax).Select(_ => ZoomToExtentDirection.XMax),
                this.WhenAnyValue(x => x._limits.YMin).Select(_ => ZoomToExtentDirection.YMin),
                this.WhenAnyValue(x => x._limits.YMax).Select(_ => ZoomToExtentDirection.YMax),
            }
            .Merge()
            .Publish();
        _limitsRefresh.Connect().DisposeWith(_cleanup);
        // Each limit is passed on only its own side: null for the other side keeps the axis's
        // current GrowBy there.
        this.WhenAnyValue(x => x._limits.YMax).CombineLatest(yAxis, (limit, axis) => (axis, limit))
            .Subscribe(x => x.axis.GrowBy = GetDefaultGrowBy(x.axis, null, x.limit))
            .DisposeWith(_cleanup);
        this.WhenAnyValue(x => x._limits.YMin).CombineLatest(yAxis, (limit, axis) => (axis, limit))
            .Subscribe(x => x.axis.GrowBy = GetDefaultGrowBy(x.axis, x.limit, null))
            .DisposeWith(_cleanup);
        this.WhenAnyValue(x => x._limits.XMax).CombineLatest(xAxis, (limit, axis) => (axis, limit))
            .Subscribe(x => x.axis.GrowBy = GetDefaultGrowBy(x.axis, null, x.limit))
            .DisposeWith(_cleanup);
        this.WhenAnyValue(x => x._limits.XMin).CombineLatest(xAxis, (limit, axis) => (axis, limit))
            .Subscribe(x => x.axis.GrowBy = GetDefaultGrowBy(x.axis, x.limit, null))
            .DisposeWith(_cleanup);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this is already set when the
    /// constructor adds subscriptions to it.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new();

    /// <summary>
    /// A finite limit gives that side a grow of 0. A non-finite limit gives the 0.05 default. A
    /// null limit keeps the axis's current value. For example, with axis GrowBy (0.1, 0.2),
    /// minLimit 3 and maxLimit null, the result is (0, 0.2). With minLimit NaN, it is (0.05, 0.2).
    /// </summary>
    public static IRange<double> GetDefaultGrowBy(IAxis axis, double? minLimit, double? maxLimit)
    {
        var r = new DoubleRange(
            minLimit is { } min
                ? double.IsFinite(min)
                    ? 0
                    : DefaultGrowBy.Min
                : axis.GrowBy.Min,
            maxLimit is { } max
                ? double.IsFinite(max)
                    ? 0
                    : DefaultGrowBy.Max
                : axis.GrowBy.Max);
        // When the min side was given, a kept Max at or below -0.5 is raised to -0.5. The Min side
        // is handled the same way for the max limit.
        if (minLimit is not null && r.Max <= -0.5)
            r.Max = -0.5;
        if (maxLimit is not null && r.Min <= -0.5)
            r.Min = -0.5;
        return r;
    }

    public void Dispose()
    {
        _cleanup.Dispose();
    }

    /// <summary>
    /// On an invalid edit, the controls are set back to the model values, so the user's entry is
    /// discarded.
    /// </summary>
    private void UpdateLimits((double yMax, double yMin, double xMax, double xMin, bool yLogarithmic, bool xLogarithmic) limits)
    {
        if (AreLimitsValid(limits))
        {
            _limits.YMax = limits.yMax;
            _limits.YMin = limits.yMin;
            _limits.XMax = limits.xMax;
            _limits.XMin = limits.xMin;
        }
        else
        {
            _yMaxLimiter.Limit = _limits.YMax;
            _yMinLimiter.Limit = _limits.YMin;
            _xMaxLimiter.Limit = _limits.XMax;
            _xMinLimiter.Limit = _limits.XMin;
        }
    }

    /// <summary>
    /// NaN on either end of a pair skips the ordering check. For example, yMin 5 with yMax NaN
    /// passes, but yMin 5 with yMax 5 fails because the test is strictly less-than. The positivity
    /// checks require x limits above 0 when the fifth flag is set, and y limits above 0 when the
    /// sixth is set.
    /// </summary>
    public static bool AreLimitsValid((double yMax, double yMin, double xMax, double xMin, bool yLogarithmic, bool xLogarithmic) limits)
        => ((double.IsNaN(limits.yMax) || double.IsNaN(limits.yMin) || limits.yMin < limits.yMax) &&
                         (double.IsNaN(limits.xMin) || double.IsNaN(limits.xMax) || limits.xMin < limits.xMax) &&
                         (!limits.yLogarithmic || double.IsNaN(limits.xMax) || limits.xMax > 0) &&
                         (!limits.yLogarithmic || double.IsNaN(limits.xMin) || limits.xMin > 0) &&
                         (!limits.xLogarithmic || double.IsNaN(limits.yMax) || limits.yMax > 0) &&
                         (!limits.xLogarithmic || double.IsNaN(limits.yMin) || limits.yMin > 0));

    /// <summary>
    /// Axes that do not implement ILimitableAxis are left unchanged.
    /// </summary>
    private static void ApplyLimitsToAxis(IAxis axis, double min, double max)
    {
        if (axis is ILimitableAxis la)
        {
            la.LimitMin = min;
            la.LimitMax = max;
        }
    }
}
