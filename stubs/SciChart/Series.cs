/*
 * Stand-in for the charting library's renderable series, point markers, palette providers, drawing
 * providers and heatmap colour helpers (SciChart.Charting.Visuals.RenderableSeries*,
 * SciChart.Charting.Visuals.PointMarkers, SciChart.Charting.Visuals.PaletteProviders,
 * SciChart.Charting.Common.Databinding), written from the program's calls. A renderable series holds
 * its data series and the styling set on it and asks its surface for a render pass when its data
 * changes; it draws nothing. Its hit test finds the data point nearest to a pixel column through the
 * axes' coordinate conversion.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Numerics.CoordinateCalculators;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.RenderableSeries.DrawingProviders;
using SciChart.Data.Model;
using SciChart.Drawing.Common;

namespace SciChart.Charting.Visuals.PointMarkers
{
    /// <summary>The marker drawn at each point of a series.</summary>
    public interface IPointMarker
    {
        Color Fill { get; set; }

        Color Stroke { get; set; }

        double Width { get; set; }

        double Height { get; set; }
    }

    public abstract class BasePointMarker : ContentControl, IPointMarker
    {
        public Color Fill { get; set; } = Colors.Transparent;

        public Color Stroke { get; set; } = Colors.Transparent;
    }

    /// <summary>A round point marker.</summary>
    public class EllipsePointMarker : BasePointMarker
    {
    }
}

namespace SciChart.Charting.Visuals.PaletteProviders
{
    using SciChart.Charting.Visuals.RenderableSeries;

    /// <summary>Colours individual points of a series.</summary>
    public interface IPaletteProvider
    {
        void OnBeginSeriesDraw(IRenderableSeries series);
    }

    public interface IStrokePaletteProvider : IPaletteProvider
    {
        /// <summary>The stroke colour of the point at index, or null to keep the series colour.</summary>
        Color? OverrideStrokeColor(IRenderableSeries series, int index, IPointMetadata metadata);
    }

    public interface IFillPaletteProvider : IPaletteProvider
    {
        /// <summary>The fill of the point at index, or null to keep the series fill.</summary>
        Brush OverrideFillBrush(IRenderableSeries series, int index, IPointMetadata metadata);
    }
}

namespace SciChart.Charting.Visuals.RenderableSeries.DrawingProviders
{
    using SciChart.Charting.Visuals.RenderableSeries;

    /// <summary>Draws one part of a series during a render pass.</summary>
    public interface ISeriesDrawingProvider
    {
        void OnDraw(IRenderContext2D renderContext, IRenderPassData renderPassData);
    }

    /// <summary>A drawing provider bound to one series.</summary>
    public abstract class BaseDrawingProvider<T> : ISeriesDrawingProvider where T : IRenderableSeries
    {
        protected BaseDrawingProvider(T renderableSeries)
        {
            RenderableSeries = renderableSeries;
        }

        public T RenderableSeries { get; }

        public abstract void OnDraw(IRenderContext2D renderContext, IRenderPassData renderPassData);
    }
}

namespace SciChart.Charting.Visuals.RenderableSeries
{
    /// <summary>A series as surfaces, modifiers and palette providers see it.</summary>
    public interface IRenderableSeries
    {
        IDataSeries? DataSeries { get; set; }

        Color Stroke { get; set; }

        int StrokeThickness { get; set; }

        bool AntiAliasing { get; set; }

        IPaletteProvider? PaletteProvider { get; set; }

        IPointMarker? PointMarker { get; set; }

        /// <summary>The Y value columns grow from.</summary>
        double ZeroLineY { get; set; }

        bool IsVisible { get; set; }

        double Opacity { get; set; }

        string XAxisId { get; set; }

        string YAxisId { get; set; }

        IHitTestProvider HitTestProvider { get; }
    }

    /// <summary>Finds data points of a series at a position on the surface.</summary>
    public interface IHitTestProvider
    {
        /// <summary>The point nearest to the pixel column of the given point (interpolated between points if asked).</summary>
        HitTestInfo VerticalSliceHitTest(Point rawPoint, bool interpolate);
    }

    /// <summary>The result of a hit test.</summary>
    public struct HitTestInfo
    {
        public static HitTestInfo Empty => new() { HitTestPoint = new Point(double.NaN, double.NaN) };

        /// <summary>Pixel position of the point found (NaN when nothing was found).</summary>
        public Point HitTestPoint { get; set; }
    }

    /// <summary>What a drawing provider receives for one render pass.</summary>
    public interface IRenderPassData
    {
        bool IsVerticalChart { get; }

        IPointSeries PointSeries { get; }

        ICoordinateCalculator<double> XCoordinateCalculator { get; }

        ICoordinateCalculator<double> YCoordinateCalculator { get; }
    }

    /// <summary>
    /// Shared part of the series: holds the data series and the styling set on it, and asks the
    /// parent surface for a render pass when the data changes.
    /// </summary>
    public abstract class BaseRenderableSeries : ContentControl, IRenderableSeries
    {
        private IDataSeries? _dataSeries;
        private bool _isVisible = true;

        protected BaseRenderableSeries()
        {
            HitTestProvider = new NearestPointHitTestProvider(this);
        }

        public IDataSeries? DataSeries
        {
            get => _dataSeries;
            set
            {
                if (ReferenceEquals(_dataSeries, value))
                {
                    return;
                }

                if (_dataSeries is not null)
                {
                    _dataSeries.DataSeriesChanged -= OnDataSeriesChanged;
                }

                _dataSeries = value;
                if (_dataSeries is not null)
                {
                    _dataSeries.DataSeriesChanged += OnDataSeriesChanged;
                }

                ParentSurface?.InvalidateElement();
            }
        }

        public Color Stroke { get; set; } = Colors.White;

        public int StrokeThickness { get; set; } = 1;

        public bool AntiAliasing { get; set; } = true;

        public IPaletteProvider? PaletteProvider { get; set; }

        public IPointMarker? PointMarker { get; set; }

        public double ZeroLineY { get; set; }

        /// <summary>Whether the series is shown (settable, unlike <see cref="UIElement.IsVisible"/>).</summary>
        public new bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                ParentSurface?.InvalidateElement();
            }
        }

        public string XAxisId { get; set; } = AxisCore.DefaultAxisId;

        public string YAxisId { get; set; } = AxisCore.DefaultAxisId;

        /// <summary>Extra drawing steps of the series (none by default: the stand-in draws nothing itself).</summary>
        public IEnumerable<ISeriesDrawingProvider> DrawingProviders { get; set; } = [];

        public IHitTestProvider HitTestProvider { get; }

        internal ISciChartSurface? ParentSurface { get; private set; }

        public ISciChartSurface? GetParentSurface() => ParentSurface;

        internal void SetParentSurface(ISciChartSurface? surface) => ParentSurface = surface;

        /// <summary>A series of the same type holding the same data and styling, for an export copy of a surface.</summary>
        internal BaseRenderableSeries CloneForExport()
        {
            var clone = (BaseRenderableSeries)Activator.CreateInstance(GetType())!;
            clone.DataSeries = DataSeries;
            clone.Stroke = Stroke;
            clone.StrokeThickness = StrokeThickness;
            clone.AntiAliasing = AntiAliasing;
            clone.PaletteProvider = PaletteProvider;
            clone.PointMarker = PointMarker;
            clone.ZeroLineY = ZeroLineY;
            clone.IsVisible = IsVisible;
            clone.Opacity = Opacity;
            clone.XAxisId = XAxisId;
            clone.YAxisId = YAxisId;
            CopyTo(clone);
            return clone;
        }

        /// <summary>Copies what a subclass adds when an export copy is made.</summary>
        protected virtual void CopyTo(BaseRenderableSeries clone)
        {
        }

        private void OnDataSeriesChanged(object? sender, EventArgs e) => ParentSurface?.InvalidateElement();
    }

    /// <summary>A line through the points of the series.</summary>
    public class FastLineRenderableSeries : BaseRenderableSeries
    {
        public double[]? StrokeDashArray { get; set; }

        protected override void CopyTo(BaseRenderableSeries clone)
        {
            if (clone is FastLineRenderableSeries line)
            {
                line.StrokeDashArray = StrokeDashArray;
            }
        }
    }

    /// <summary>Columns from <see cref="BaseRenderableSeries.ZeroLineY"/> to each point.</summary>
    public abstract class BaseColumnRenderableSeries : BaseRenderableSeries
    {
        public Brush? Fill { get; set; }
    }

    public class FastColumnRenderableSeries : BaseColumnRenderableSeries
    {
    }

    /// <summary>Colours of a heatmap: gradient stops spread over the values from Minimum to Maximum.</summary>
    public class HeatmapColorPalette
    {
        public ObservableCollection<GradientStop> GradientStops { get; set; } = [];

        public double Minimum { get; set; }

        public double Maximum { get; set; } = 1;
    }

    /// <summary>A heatmap of a uniform heatmap data series.</summary>
    public class FastUniformHeatmapRenderableSeries : BaseRenderableSeries
    {
        public HeatmapColorPalette? ColorMap { get; set; }

        /// <summary>Whether the colour range follows the data's peak values.</summary>
        public bool AutoPeakDetection { get; set; } = true;

        protected override void CopyTo(BaseRenderableSeries clone)
        {
            if (clone is FastUniformHeatmapRenderableSeries heatmap)
            {
                heatmap.ColorMap = ColorMap;
                heatmap.AutoPeakDetection = AutoPeakDetection;
            }
        }
    }

    /// <summary>Finds the point whose X is nearest to the X at a pixel column, through the series' axes.</summary>
    internal sealed class NearestPointHitTestProvider : IHitTestProvider
    {
        private readonly BaseRenderableSeries _series;

        public NearestPointHitTestProvider(BaseRenderableSeries series)
        {
            _series = series;
        }

        public HitTestInfo VerticalSliceHitTest(Point rawPoint, bool interpolate)
        {
            var surface = _series.ParentSurface;
            var data = _series.DataSeries;
            if (surface is null || data is null or IHeatmapDataSeries || data.Count == 0)
            {
                return HitTestInfo.Empty;
            }

            var xAxis = surface.XAxes.FirstOrDefault(axis => axis.Id == _series.XAxisId) ?? surface.XAxis;
            var yAxis = surface.YAxes.FirstOrDefault(axis => axis.Id == _series.YAxisId) ?? surface.YAxis;
            if (xAxis is null || yAxis is null)
            {
                return HitTestInfo.Empty;
            }

            var xCalculator = xAxis.GetCurrentCoordinateCalculator();
            var yCalculator = yAxis.GetCurrentCoordinateCalculator();
            var x = xCalculator.GetDataValue(rawPoint.X);
            IList xs = data.XValues;
            IList ys = data.YValues;
            var nearest = -1;
            var distance = double.PositiveInfinity;
            for (var i = 0; i < xs.Count && i < ys.Count; i++)
            {
                var d = Math.Abs(RangeFactory.ToDouble(xs[i]) - x);
                if (d < distance)
                {
                    distance = d;
                    nearest = i;
                }
            }

            if (nearest < 0)
            {
                return HitTestInfo.Empty;
            }

            var xValue = RangeFactory.ToDouble(xs[nearest]);
            var yValue = RangeFactory.ToDouble(ys[nearest]);
            if (interpolate)
            {
                var other = x > xValue ? nearest + 1 : nearest - 1;
                if (other >= 0 && other < xs.Count && other < ys.Count)
                {
                    var x2 = RangeFactory.ToDouble(xs[other]);
                    var y2 = RangeFactory.ToDouble(ys[other]);
                    if (x2 != xValue)
                    {
                        yValue += (y2 - yValue) * (x - xValue) / (x2 - xValue);
                        xValue = x;
                    }
                }
            }

            return new HitTestInfo
            {
                HitTestPoint = new Point(xCalculator.GetCoordinate(xValue), yCalculator.GetCoordinate(yValue)),
            };
        }
    }
}

namespace SciChart.Charting.Common.Databinding
{
    /// <summary>Turns a collection of gradient stops into a brush running from bottom (first stop) to top.</summary>
    public class GradientStopsToLinearGradientBrushConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not IEnumerable<GradientStop> stops)
            {
                return null;
            }

            var collection = new GradientStopCollection(stops.Select(stop => new GradientStop(stop.Color, stop.Offset)));
            return new LinearGradientBrush(collection, new Point(0, 1), new Point(0, 0));
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
