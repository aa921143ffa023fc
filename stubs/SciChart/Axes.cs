/*
 * Stand-in for the charting library's axes, tick and label providers and numeric helpers
 * (SciChart.Charting.Visuals.Axes*, SciChart.Charting.Numerics.*, SciChart.Charting.Model,
 * SciChart.Charting.Services), written from the program's calls. An axis holds the values set on it
 * (dependency properties where the program's XAML and code observe or style them), computes its data
 * range from the series of its parent surface, converts between data values and pixels linearly (or
 * in decades on a logarithmic axis) over the size of the surface's render area, and sets its visible
 * range when zoomed or auto-ranged. Axes draw nothing.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting.Model;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Services;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;

namespace SciChart.Charting.Model
{
    /// <summary>Spacing of major and minor ticks.</summary>
    public interface IAxisDelta
    {
        IComparable MajorDelta { get; }

        IComparable MinorDelta { get; }
    }

    /// <summary>Spacing of major and minor ticks in axis units.</summary>
    public interface IAxisDelta<T> : IAxisDelta where T : IComparable
    {
        new T MajorDelta { get; }

        new T MinorDelta { get; }
    }

    /// <summary>Tick spacing on a numeric axis.</summary>
    public class DoubleAxisDelta : IAxisDelta<double>
    {
        public DoubleAxisDelta(double minorDelta, double majorDelta)
        {
            MinorDelta = minorDelta;
            MajorDelta = majorDelta;
        }

        public double MajorDelta { get; }

        public double MinorDelta { get; }

        IComparable IAxisDelta.MajorDelta => MajorDelta;

        IComparable IAxisDelta.MinorDelta => MinorDelta;
    }
}

namespace SciChart.Charting.Services
{
    /// <summary>What an axis is told when it computes its range for a render pass.</summary>
    public struct RenderPassInfo
    {
        /// <summary>Size of the area series are rendered in.</summary>
        public Size ViewportSize { get; set; }
    }
}

namespace SciChart.Charting.Common.Extensions
{
    /// <summary>The program imports this namespace but calls nothing in it; this keeps the import valid.</summary>
    public static class ChartingExtensionsMarker
    {
    }
}

namespace SciChart.Charting.Numerics.CoordinateCalculators
{
    /// <summary>Converts between data values and pixel coordinates along one axis.</summary>
    public interface ICoordinateCalculator<T> where T : IComparable
    {
        bool IsHorizontalAxisCalculator { get; }

        double GetCoordinate(T dataValue);

        T GetDataValue(double pixelCoordinate);
    }

    /// <summary>
    /// Linear (or logarithmic) mapping of [min, max] onto [0, size] pixels; a vertical axis counts
    /// pixels from the top, so its maximum lies at 0.
    /// </summary>
    internal sealed class DoubleCoordinateCalculator : ICoordinateCalculator<double>
    {
        private readonly double _min;
        private readonly double _max;
        private readonly double _size;
        private readonly double _logBase;

        public DoubleCoordinateCalculator(double min, double max, double size, bool isHorizontal, double logBase)
        {
            _logBase = logBase;
            _min = Transform(min);
            _max = Transform(max);
            _size = size;
            IsHorizontalAxisCalculator = isHorizontal;
        }

        public bool IsHorizontalAxisCalculator { get; }

        public double GetCoordinate(double dataValue)
        {
            var span = _max - _min;
            var fraction = span == 0 ? 0.5 : (Transform(dataValue) - _min) / span;
            return IsHorizontalAxisCalculator ? fraction * _size : (1 - fraction) * _size;
        }

        public double GetDataValue(double pixelCoordinate)
        {
            var fraction = _size > 0 ? pixelCoordinate / _size : 0;
            if (!IsHorizontalAxisCalculator)
            {
                fraction = 1 - fraction;
            }

            var value = _min + fraction * (_max - _min);
            return _logBase > 1 ? Math.Pow(_logBase, value) : value;
        }

        private double Transform(double value) =>
            _logBase > 1 ? value > 0 ? Math.Log(value, _logBase) : double.NaN : value;
    }
}

namespace SciChart.Charting.Numerics.DeltaCalculators
{
    /// <summary>Chooses the tick spacing for a range.</summary>
    public interface IDeltaCalculator
    {
        /// <summary>A spacing of about maxTicks major ticks over the range, each split into minorsPerMajor minors.</summary>
        IAxisDelta GetDeltaFromRange(IComparable min, IComparable max, int minorsPerMajor, int maxTicks);
    }

    public static class DeltaCalculatorFactory
    {
        /// <summary>The calculator for numeric axes: major spacing of 1, 2 or 5 times a power of ten.</summary>
        public static IDeltaCalculator Numeric { get; } = new NumericDeltaCalculator();
    }

    internal sealed class NumericDeltaCalculator : IDeltaCalculator
    {
        public IAxisDelta GetDeltaFromRange(IComparable min, IComparable max, int minorsPerMajor, int maxTicks)
        {
            var span = Math.Abs(Convert.ToDouble(max, CultureInfo.InvariantCulture) - Convert.ToDouble(min, CultureInfo.InvariantCulture));
            if (!double.IsFinite(span) || span == 0)
            {
                return new DoubleAxisDelta(0.1, 1);
            }

            var rough = span / Math.Max(1, maxTicks);
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            var residual = rough / magnitude;
            var nice = residual <= 1 ? 1 : residual <= 2 ? 2 : residual <= 5 ? 5 : 10;
            var major = nice * magnitude;
            return new DoubleAxisDelta(major / Math.Max(1, minorsPerMajor), major);
        }
    }
}

namespace SciChart.Charting.Numerics.TickProviders
{
    /// <summary>Chooses where an axis puts its ticks.</summary>
    public interface ITickProvider
    {
    }

    public interface ITickProvider<T> : ITickProvider where T : IComparable
    {
        IList<T> GetMajorTicks(IRange<T> tickRange, IAxisDelta<T> tickDelta);

        IList<T> GetMinorTicks(IRange<T> tickRange, IAxisDelta<T> tickDelta);
    }

    public abstract class TickProvider<T> : ITickProvider<T> where T : IComparable
    {
        public IList<T> GetMajorTicks(IRange<T> tickRange, IAxisDelta<T> tickDelta) => CalculateMajorTicks(tickRange, tickDelta);

        public IList<T> GetMinorTicks(IRange<T> tickRange, IAxisDelta<T> tickDelta) => CalculateMinorTicks(tickRange, tickDelta);

        protected abstract IList<T> CalculateMajorTicks(IRange<T> tickRange, IAxisDelta<T> tickDelta);

        protected virtual IList<T> CalculateMinorTicks(IRange<T> tickRange, IAxisDelta<T> tickDelta) =>
            CalculateMinorTicks(tickRange, tickDelta, CalculateMajorTicks(tickRange, tickDelta));

        protected abstract IList<T> CalculateMinorTicks(IRange<T> tickRange, IAxisDelta<T> tickDelta, IList<T> majorTicks);
    }

    /// <summary>Ticks at the multiples of the major (and minor) spacing inside the range.</summary>
    public class NumericTickProvider : TickProvider<double>
    {
        private const int MaxTicks = 10000;

        protected override IList<double> CalculateMajorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta) =>
            Multiples(tickRange.Min, tickRange.Max, tickDelta.MajorDelta);

        protected override IList<double> CalculateMinorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta, IList<double> majorTicks)
        {
            var major = tickDelta.MajorDelta;
            return Multiples(tickRange.Min, tickRange.Max, tickDelta.MinorDelta)
                .Where(tick => !(major > 0) || Math.Abs(Math.IEEERemainder(tick, major)) > major * 1e-9)
                .ToArray();
        }

        /// <summary>The multiples of step between min and max, rounded to the step's precision.</summary>
        protected virtual IList<double> Multiples(double min, double max, double step)
        {
            if (!(step > 0) || !double.IsFinite(min) || !double.IsFinite(max) || max < min || (max - min) / step > MaxTicks)
            {
                return [];
            }

            var first = Math.Ceiling(min / step);
            var last = Math.Floor(max / step);
            var ticks = new List<double>();
            for (var k = first; k <= last; k++)
            {
                ticks.Add(k * step);
            }

            return ticks;
        }
    }

    /// <summary>As <see cref="NumericTickProvider"/>, computed in decimal so the ticks carry no binary rounding error.</summary>
    public class HighPrecisionNumericTickProvider : NumericTickProvider
    {
        private const double DecimalLimit = 7.9e27;

        protected override IList<double> Multiples(double min, double max, double step)
        {
            if (!(step > 1e-27) || !(Math.Abs(min) < DecimalLimit) || !(Math.Abs(max) < DecimalLimit) || !(step < DecimalLimit))
            {
                return base.Multiples(min, max, step);
            }

            var baseTicks = base.Multiples(min, max, step);
            var decimalStep = (decimal)step;
            return baseTicks.Select(tick => (double)(Math.Round((decimal)tick / decimalStep) * decimalStep)).ToArray();
        }
    }

    /// <summary>Major ticks at the powers of the base inside the range, minor ticks at their multiples.</summary>
    public class LogarithmicNumericTickProvider : NumericTickProvider
    {
        public double LogarithmicBase { get; set; } = 10;

        protected override IList<double> CalculateMajorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
        {
            if (!(tickRange.Min > 0) || !(tickRange.Max >= tickRange.Min) || !(LogarithmicBase > 1))
            {
                return [];
            }

            var first = Math.Ceiling(Math.Log(tickRange.Min, LogarithmicBase) - 1e-9);
            var last = Math.Floor(Math.Log(tickRange.Max, LogarithmicBase) + 1e-9);
            var ticks = new List<double>();
            for (var k = first; k <= last && ticks.Count < 1000; k++)
            {
                ticks.Add(Math.Pow(LogarithmicBase, k));
            }

            return ticks;
        }

        protected override IList<double> CalculateMinorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta, IList<double> majorTicks)
        {
            if (!(tickRange.Min > 0) || !(tickRange.Max >= tickRange.Min) || !(LogarithmicBase > 1))
            {
                return [];
            }

            var first = Math.Floor(Math.Log(tickRange.Min, LogarithmicBase));
            var last = Math.Ceiling(Math.Log(tickRange.Max, LogarithmicBase));
            var ticks = new List<double>();
            for (var k = first; k < last && ticks.Count < 10000; k++)
            {
                var decade = Math.Pow(LogarithmicBase, k);
                for (var m = 2; m < LogarithmicBase; m++)
                {
                    var tick = m * decade;
                    if (tick >= tickRange.Min && tick <= tickRange.Max)
                    {
                        ticks.Add(tick);
                    }
                }
            }

            return ticks;
        }
    }
}

namespace SciChart.Charting.Visuals.Axes.LabelProviders
{
    /// <summary>Turns axis values into label text.</summary>
    public interface ILabelProvider
    {
        string FormatLabel(IComparable dataValue);

        string FormatCursorLabel(IComparable dataValue);
    }

    public abstract class LabelProviderBase : ILabelProvider
    {
        public abstract string FormatLabel(IComparable dataValue);

        public virtual string FormatCursorLabel(IComparable dataValue) => FormatLabel(dataValue);
    }

    /// <summary>Formats numbers with <see cref="TextFormatting"/> in the current culture.</summary>
    public class NumericLabelProvider : LabelProviderBase
    {
        public string TextFormatting { get; set; } = "G6";

        public override string FormatLabel(IComparable dataValue) =>
            dataValue switch
            {
                null => string.Empty,
                IFormattable formattable => formattable.ToString(TextFormatting, CultureInfo.CurrentCulture),
                _ => dataValue.ToString() ?? string.Empty,
            };

        public override string FormatCursorLabel(IComparable dataValue) => FormatLabel(dataValue);
    }
}

namespace SciChart.Charting.Visuals.Axes
{
    /// <summary>When an axis fits its visible range to the data.</summary>
    public enum AutoRange
    {
        Once,
        Always,
        Never,
    }

    /// <summary>Side of the chart an axis sits on.</summary>
    public enum AxisAlignment
    {
        Default,
        Left,
        Right,
        Top,
        Bottom,
    }

    /// <summary>An axis as the program uses it.</summary>
    public interface IAxis
    {
        string Id { get; set; }

        AutoRange AutoRange { get; set; }

        string AxisTitle { get; set; }

        AxisAlignment AxisAlignment { get; set; }

        Orientation Orientation { get; set; }

        IRange<double> GrowBy { get; set; }

        IRange VisibleRange { get; set; }

        /// <summary>The range of the data of the series on this axis.</summary>
        IRange DataRange { get; }

        ITickProvider TickProvider { get; set; }

        ILabelProvider LabelProvider { get; set; }

        bool DrawMinorTicks { get; set; }

        bool DrawMajorBands { get; set; }

        Brush TickTextBrush { get; set; }

        Style TitleStyle { get; set; }

        bool IsLogarithmicAxis { get; }

        bool IsXAxis { get; }

        ISciChartSurface? ParentSurface { get; }

        object DataContext { get; set; }

        Visibility Visibility { get; set; }

        ICoordinateCalculator<double> GetCurrentCoordinateCalculator();

        /// <summary>The data value at a pixel coordinate along the axis.</summary>
        IComparable GetDataValue(double pixelCoordinate);

        /// <summary>The data range grown by <see cref="GrowBy"/>: the range zooming to extents shows.</summary>
        IRange GetMaximumRange();

        /// <summary>Sets the visible range to the values between two pixel coordinates.</summary>
        void Zoom(double fromCoord, double toCoord, TimeSpan duration);
    }

    /// <summary>An axis that places its points by index.</summary>
    public interface ICategoryAxis : IAxis
    {
    }

    /// <summary>The values an axis holds and the conversions between data and pixels.</summary>
    public abstract class AxisCore : ContentControl, IAxis
    {
        public const string DefaultAxisId = "DefaultAxisId";

        public static readonly DependencyProperty AutoRangeProperty = DependencyProperty.Register(
            nameof(AutoRange), typeof(AutoRange), typeof(AxisCore),
            new PropertyMetadata(AutoRange.Once, (d, e) => ((AxisCore)d).OnAutoRangeChanged()));

        public static readonly DependencyProperty AxisTitleProperty = DependencyProperty.Register(
            nameof(AxisTitle), typeof(string), typeof(AxisCore), new PropertyMetadata(null));

        public static readonly DependencyProperty AxisAlignmentProperty = DependencyProperty.Register(
            nameof(AxisAlignment), typeof(AxisAlignment), typeof(AxisCore),
            new PropertyMetadata(AxisAlignment.Default, (d, e) => ((AxisCore)d).UpdateOrientation()));

        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
            nameof(Orientation), typeof(Orientation), typeof(AxisCore), new PropertyMetadata(Orientation.Horizontal));

        public static readonly DependencyProperty GrowByProperty = DependencyProperty.Register(
            nameof(GrowBy), typeof(IRange<double>), typeof(AxisCore), new PropertyMetadata(new DoubleRange(0, 0)));

        public static readonly DependencyProperty VisibleRangeProperty = DependencyProperty.Register(
            nameof(VisibleRange), typeof(IRange), typeof(AxisCore), new PropertyMetadata(null));

        private bool _autoRangedOnce;

        protected AxisCore()
        {
            SetCurrentValue(VisibleRangeProperty, new DoubleRange(0, 10));
        }

        public string Id { get; set; } = DefaultAxisId;

        public AutoRange AutoRange
        {
            get => (AutoRange)GetValue(AutoRangeProperty);
            set => SetValue(AutoRangeProperty, value);
        }

        public string AxisTitle
        {
            get => (string)GetValue(AxisTitleProperty);
            set => SetValue(AxisTitleProperty, value);
        }

        public AxisAlignment AxisAlignment
        {
            get => (AxisAlignment)GetValue(AxisAlignmentProperty);
            set => SetValue(AxisAlignmentProperty, value);
        }

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        public IRange<double> GrowBy
        {
            get => (IRange<double>)GetValue(GrowByProperty);
            set => SetValue(GrowByProperty, value);
        }

        public IRange VisibleRange
        {
            get => (IRange)GetValue(VisibleRangeProperty);
            set => SetValue(VisibleRangeProperty, value);
        }

        public ITickProvider TickProvider { get; set; } = new NumericTickProvider();

        public ILabelProvider LabelProvider { get; set; } = new NumericLabelProvider();

        public bool DrawMinorTicks { get; set; } = true;

        public bool DrawMajorBands { get; set; } = true;

        public Brush TickTextBrush { get; set; } = Brushes.Black;

        public Style TitleStyle { get; set; } = null!;

        public virtual bool IsLogarithmicAxis => false;

        /// <summary>True for an X axis of its surface, false for a Y axis.</summary>
        public bool IsXAxis { get; private set; } = true;

        public ISciChartSurface? ParentSurface { get; private set; }

        /// <summary>The data range of the series on this axis, or the visible range when there is no data.</summary>
        public IRange DataRange => ComputeDataRange() ?? VisibleRange.AsDoubleRange();

        protected virtual double LogBase => 0;

        public ICoordinateCalculator<double> GetCurrentCoordinateCalculator()
        {
            var range = VisibleRange?.AsDoubleRange() ?? new DoubleRange(0, 10);
            var horizontal = Orientation == Orientation.Horizontal;
            return new DoubleCoordinateCalculator(range.Min, range.Max, AxisLength(horizontal), horizontal, IsLogarithmicAxis ? LogBase : 0);
        }

        public IComparable GetDataValue(double pixelCoordinate) => GetCurrentCoordinateCalculator().GetDataValue(pixelCoordinate);

        public abstract IRange GetMaximumRange();

        public void Zoom(double fromCoord, double toCoord, TimeSpan duration)
        {
            var calculator = GetCurrentCoordinateCalculator();
            var a = calculator.GetDataValue(fromCoord);
            var b = calculator.GetDataValue(toCoord);
            if (!double.IsFinite(a) || !double.IsFinite(b) || a == b)
            {
                return;
            }

            VisibleRange = new DoubleRange(Math.Min(a, b), Math.Max(a, b));
            (ParentSurface as SciChartSurface)?.SetZoomState(ZoomStates.UserZooming);
        }

        /// <summary>Called by the surface when the axis is attached as an X or Y axis, or detached.</summary>
        internal void Attach(ISciChartSurface? surface, bool isXAxis)
        {
            ParentSurface = surface;
            IsXAxis = isXAxis;
            UpdateOrientation();
        }

        /// <summary>Applies auto-ranging for a render pass: Always each pass, Once on the first pass with data.</summary>
        internal void ApplyAutoRange(RenderPassInfo renderPassInfo)
        {
            if (AutoRange == AutoRange.Never || AutoRange == AutoRange.Once && _autoRangedOnce || ComputeDataRange() is null)
            {
                return;
            }

            var range = IsXAxis ? GetMaximumRange() : CalculateYRangeCore(renderPassInfo);
            if (range is not null)
            {
                SetCurrentValue(VisibleRangeProperty, range);
                _autoRangedOnce = true;
            }
        }

        /// <summary>Zooms to the maximum range (X) or the range of the data in view (Y).</summary>
        internal void ZoomToExtents(RenderPassInfo renderPassInfo)
        {
            var range = IsXAxis ? GetMaximumRange() : CalculateYRangeCore(renderPassInfo);
            if (range is not null)
            {
                VisibleRange = range;
            }
        }

        internal abstract IRange? CalculateYRangeCore(RenderPassInfo renderPassInfo);

        /// <summary>Grows a data range by <see cref="GrowBy"/>; an empty span is widened so the range can be shown.</summary>
        protected IRange<double> Grow(DoubleRange data)
        {
            var min = data.Min;
            var max = data.Max;
            if (min == max)
            {
                (min, max) = IsLogarithmicAxis && min > 0 ? (min / LogBase, max * LogBase) : min == 0 ? (-1, 1) : (min - Math.Abs(min) * 0.1, max + Math.Abs(max) * 0.1);
            }

            var range = new DoubleRange(min, max);
            var growBy = GrowBy;
            if (growBy is null)
            {
                return range;
            }

            return IsLogarithmicAxis ? range.GrowByLog(growBy.Min, growBy.Max, LogBase) : range.GrowBy(growBy.Min, growBy.Max);
        }

        /// <summary>The series of the parent surface bound to this axis by axis id.</summary>
        protected IEnumerable<IRenderableSeries> SeriesOnThisAxis()
        {
            if (ParentSurface?.RenderableSeries is not { } all)
            {
                return [];
            }

            return all.Where(series => series.DataSeries is not null && (IsXAxis ? series.XAxisId : series.YAxisId) == Id).ToList();
        }

        /// <summary>The X axis a series is bound to on the parent surface.</summary>
        protected IAxis? XAxisOf(IRenderableSeries series) =>
            ParentSurface?.XAxes.FirstOrDefault(axis => axis.Id == series.XAxisId) ?? ParentSurface?.XAxis;

        /// <summary>Smallest and largest finite value (positive only on a logarithmic axis), or null.</summary>
        protected DoubleRange? FiniteRange(IEnumerable<double> values)
        {
            var min = double.PositiveInfinity;
            var max = double.NegativeInfinity;
            foreach (var value in values)
            {
                if (!double.IsFinite(value) || IsLogarithmicAxis && value <= 0)
                {
                    continue;
                }

                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }

            return min <= max ? new DoubleRange(min, max) : null;
        }

        protected static IEnumerable<double> AsDoubles(IList values)
        {
            foreach (var value in values)
            {
                yield return RangeFactory.ToDouble(value);
            }
        }

        private DoubleRange? ComputeDataRange()
        {
            var ranges = new List<DoubleRange>();
            foreach (var series in SeriesOnThisAxis())
            {
                var data = series.DataSeries!;
                var range = IsLogarithmicAxis && data is not IHeatmapDataSeries
                    ? FiniteRange(AsDoubles(IsXAxis ? data.XValues : data.YValues))
                    : (IsXAxis ? data.XRange : data.YRange)?.AsDoubleRange();
                if (range is not null && double.IsFinite(range.Min) && double.IsFinite(range.Max))
                {
                    ranges.Add(range);
                }
            }

            return ranges.Count == 0 ? null : new DoubleRange(ranges.Min(r => r.Min), ranges.Max(r => r.Max));
        }

        private double AxisLength(bool horizontal)
        {
            var surface = ParentSurface;
            double[] candidates = surface is null
                ? [horizontal ? ActualWidth : ActualHeight]
                : [horizontal ? surface.RenderSurface.ActualWidth : surface.RenderSurface.ActualHeight, horizontal ? surface.ActualWidth : surface.ActualHeight];
            return candidates.FirstOrDefault(length => length > 0);
        }

        private void OnAutoRangeChanged()
        {
            if (AutoRange == AutoRange.Once)
            {
                _autoRangedOnce = false;
            }

            ParentSurface?.InvalidateElement();
        }

        private void UpdateOrientation()
        {
            SetCurrentValue(OrientationProperty, AxisAlignment switch
            {
                AxisAlignment.Left or AxisAlignment.Right => Orientation.Vertical,
                AxisAlignment.Top or AxisAlignment.Bottom => Orientation.Horizontal,
                _ => IsXAxis ? Orientation.Horizontal : Orientation.Vertical,
            });
        }
    }

    /// <summary>An axis with the range calculations the program overrides.</summary>
    public abstract class AxisBase : AxisCore
    {
        protected AxisBase()
        {
            ModifierAxisCanvas = new ModifierAxisCanvas();
            Content = ModifierAxisCanvas;
        }

        /// <summary>The canvas over the axis that modifiers place their elements on.</summary>
        public IAnnotationCanvas ModifierAxisCanvas { get; }

        /// <summary>The data range grown by GrowBy; the visible range when there is no data.</summary>
        public override IRange GetMaximumRange()
        {
            var data = DataRange.AsDoubleRange();
            return double.IsFinite(data.Min) && double.IsFinite(data.Max) ? Grow(data) : VisibleRange;
        }

        /// <summary>
        /// For a Y axis, the range of the Y values whose X lies in the visible range of their X axis,
        /// grown by GrowBy; the maximum range when no point is in view. For an X axis, the maximum range.
        /// </summary>
        public virtual IRange CalculateYRange(RenderPassInfo renderPassInfo)
        {
            if (IsXAxis)
            {
                return GetMaximumRange();
            }

            var inView = new List<double>();
            foreach (var series in SeriesOnThisAxis())
            {
                var data = series.DataSeries!;
                var xRange = XAxisOf(series)?.VisibleRange?.AsDoubleRange();
                if (data is IHeatmapDataSeries || xRange is null)
                {
                    var range = data.YRange?.AsDoubleRange();
                    if (range is not null)
                    {
                        inView.Add(range.Min);
                        inView.Add(range.Max);
                    }

                    continue;
                }

                var xs = data.XValues;
                var ys = data.YValues;
                for (var i = 0; i < xs.Count && i < ys.Count; i++)
                {
                    var x = RangeFactory.ToDouble(xs[i]);
                    if (x >= xRange.Min && x <= xRange.Max)
                    {
                        inView.Add(RangeFactory.ToDouble(ys[i]));
                    }
                }
            }

            return FiniteRange(inView) is { } yRange ? Grow(yRange) : GetMaximumRange();
        }

        internal override IRange? CalculateYRangeCore(RenderPassInfo renderPassInfo) => CalculateYRange(renderPassInfo);
    }

    /// <summary>An axis of double values.</summary>
    public class NumericAxis : AxisBase
    {
    }

    /// <summary>A numeric axis whose points are placed by index (0, 1, 2, ...).</summary>
    public class CategoryNumericAxis : NumericAxis, ICategoryAxis
    {
    }

    /// <summary>The axes of one side of a surface.</summary>
    public class AxisCollection : ObservableCollection<IAxis>
    {
    }

    /// <summary>
    /// A panel that places each child by the attached Left, Top, Right and Bottom distances (NaN
    /// means unset): Left or else Right fixes x, Top or else Bottom fixes y.
    /// </summary>
    public class AxisCanvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = RegisterSide("Left");
        public static readonly DependencyProperty TopProperty = RegisterSide("Top");
        public static readonly DependencyProperty RightProperty = RegisterSide("Right");
        public static readonly DependencyProperty BottomProperty = RegisterSide("Bottom");

        public static double GetLeft(UIElement element) => (double)element.GetValue(LeftProperty);

        public static void SetLeft(UIElement element, double value) => element.SetValue(LeftProperty, value);

        public static double GetTop(UIElement element) => (double)element.GetValue(TopProperty);

        public static void SetTop(UIElement element, double value) => element.SetValue(TopProperty, value);

        public static double GetRight(UIElement element) => (double)element.GetValue(RightProperty);

        public static void SetRight(UIElement element, double value) => element.SetValue(RightProperty, value);

        public static double GetBottom(UIElement element) => (double)element.GetValue(BottomProperty);

        public static void SetBottom(UIElement element, double value) => element.SetValue(BottomProperty, value);

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }

            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                var size = child.DesiredSize;
                var x = Pick(GetLeft(child), GetRight(child), finalSize.Width - size.Width);
                var y = Pick(GetTop(child), GetBottom(child), finalSize.Height - size.Height);
                child.Arrange(new Rect(new Point(x, y), size));
            }

            return finalSize;
        }

        private static double Pick(double near, double far, double span) =>
            !double.IsNaN(near) ? near : !double.IsNaN(far) ? span - far : 0;

        private static DependencyProperty RegisterSide(string name) =>
            DependencyProperty.RegisterAttached(name, typeof(double), typeof(AxisCanvas),
                new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsParentArrange));
    }

    /// <summary>The canvas over an axis that modifiers add their elements to.</summary>
    public class ModifierAxisCanvas : AxisCanvas, IAnnotationCanvas
    {
    }
}

namespace SciChart.Charting.Visuals.Axes.LogarithmicAxis
{
    /// <summary>An axis with logarithmic scale.</summary>
    public interface ILogarithmicAxis : IAxis
    {
        double LogarithmicBase { get; set; }
    }

    /// <summary>A numeric axis scaled in powers of <see cref="LogarithmicBase"/>.</summary>
    public class LogarithmicNumericAxis : NumericAxis, ILogarithmicAxis
    {
        public LogarithmicNumericAxis()
        {
            SetCurrentValue(VisibleRangeProperty, new DoubleRange(1, 10));
            TickProvider = new LogarithmicNumericTickProvider();
        }

        public double LogarithmicBase { get; set; } = 10;

        public override bool IsLogarithmicAxis => true;

        protected override double LogBase => LogarithmicBase;
    }
}
