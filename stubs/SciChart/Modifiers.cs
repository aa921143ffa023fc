/*
 * Stand-in for the charting library's chart modifiers and legend data (SciChart.Charting.ChartModifiers,
 * SciChart.Charting.Model.ChartData), written from the program's calls. A modifier is attached to a
 * surface, receives the mouse events of the surface's modifier layer and the end of each render pass,
 * and acts through the axes: the zoom and pan modifiers set visible ranges from pixel positions, the
 * legend modifier lists the surface's series. Only the rubber band of the zoom modifier is shown
 * (a rectangle on the modifier layer while dragging); nothing else is drawn.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using SciChart.Charting.Model.ChartData;
using SciChart.Charting.Utility;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Utility;
using SciChart.Core.Utility.Mouse;
using SciChart.Data.Model;

namespace SciChart.Charting.Model.ChartData
{
    /// <summary>The data a legend shows: one entry per series of the surface.</summary>
    public class ChartDataObject
    {
        public ObservableCollection<SeriesInfo> SeriesInfo { get; } = [];
    }

    /// <summary>A legend entry.</summary>
    public class SeriesInfo : INotifyPropertyChanged
    {
        private string _seriesName = string.Empty;
        private bool _isVisible;
        private Color _stroke;

        public SeriesInfo(IRenderableSeries renderableSeries)
        {
            RenderableSeries = renderableSeries;
            Refresh();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public IRenderableSeries RenderableSeries { get; }

        public string SeriesName
        {
            get => _seriesName;
            private set => Set(ref _seriesName, value);
        }

        public bool IsVisible
        {
            get => _isVisible;
            private set => Set(ref _isVisible, value);
        }

        public Color Stroke
        {
            get => _stroke;
            private set => Set(ref _stroke, value);
        }

        /// <summary>Reads name, visibility and colour again from the series.</summary>
        internal void Refresh()
        {
            SeriesName = RenderableSeries.DataSeries?.SeriesName ?? string.Empty;
            IsVisible = RenderableSeries.IsVisible;
            Stroke = RenderableSeries.Stroke;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace SciChart.Charting.ChartModifiers
{
    /// <summary>Which mouse action starts a modifier's operation.</summary>
    public enum ExecuteOn
    {
        MouseLeftButton,
        MouseMiddleButton,
        MouseRightButton,
        MouseDoubleClick,
        MouseMove,
    }

    /// <summary>A chart modifier as a surface sees it.</summary>
    public interface IChartModifier
    {
        ISciChartSurface ParentSurface { get; set; }

        bool IsAttached { get; set; }

        bool IsEnabled { get; set; }

        void OnAttached();

        void OnDetached();

        void OnModifierMouseDown(ModifierMouseArgs e);

        void OnModifierMouseMove(ModifierMouseArgs e);

        void OnModifierMouseUp(ModifierMouseArgs e);

        void OnModifierMouseWheel(ModifierMouseArgs e);

        void OnModifierDoubleClick(ModifierMouseArgs e);

        void OnParentSurfaceRendered(SciChartRenderedMessage e);
    }

    /// <summary>Shared part of the modifiers: attachment to a surface and the event hooks.</summary>
    public abstract class ChartModifierBase : ContentControl, IChartModifier
    {
        public static readonly DependencyProperty ParentSurfaceProperty = DependencyProperty.Register(
            nameof(ParentSurface), typeof(ISciChartSurface), typeof(ChartModifierBase), new PropertyMetadata(null));

        protected ChartModifierBase()
        {
            IsEnabledChanged += (_, _) => OnIsEnabledChanged();
        }

        public ISciChartSurface ParentSurface
        {
            get => (ISciChartSurface)GetValue(ParentSurfaceProperty);
            set => SetValue(ParentSurfaceProperty, value);
        }

        /// <summary>The modifier layer of the parent surface.</summary>
        public IChartModifierSurface ModifierSurface => ParentSurface?.ModifierSurface!;

        public bool IsAttached { get; set; }

        public ExecuteOn ExecuteOn { get; set; } = ExecuteOn.MouseLeftButton;

        public virtual void OnAttached()
        {
        }

        public virtual void OnDetached()
        {
        }

        public virtual void OnModifierMouseDown(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseMove(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseUp(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseWheel(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierDoubleClick(ModifierMouseArgs e)
        {
        }

        public virtual void OnParentSurfaceRendered(SciChartRenderedMessage e)
        {
        }

        internal virtual void RaiseParentSurfaceMouseLeave() => OnParentSurfaceMouseLeave();

        protected virtual void OnParentSurfaceMouseLeave()
        {
        }

        protected virtual void OnIsEnabledChanged()
        {
        }

        /// <summary>A point given relative to the parent surface, made relative to another element of it.</summary>
        protected Point GetPointRelativeTo(Point point, IHitTestable relativeTo) =>
            ParentSurface is UIElement surface && relativeTo is UIElement target && !ReferenceEquals(surface, target)
                ? surface.TranslatePoint(point, target)
                : point;

        /// <summary>Whether the pressed buttons are the ones that start this modifier's operation.</summary>
        protected bool MatchesExecuteOn(MouseButtons mouseButtons, ExecuteOn executeOn) => executeOn switch
        {
            ExecuteOn.MouseLeftButton => mouseButtons.HasFlag(MouseButtons.Left),
            ExecuteOn.MouseMiddleButton => mouseButtons.HasFlag(MouseButtons.Middle),
            ExecuteOn.MouseRightButton => mouseButtons.HasFlag(MouseButtons.Right),
            ExecuteOn.MouseMove => true,
            _ => false,
        };

        /// <summary>Attaches the modifier to a surface (or detaches it, for null).</summary>
        internal void AttachTo(ISciChartSurface? surface)
        {
            if (IsAttached)
            {
                OnDetached();
                IsAttached = false;
            }

            ParentSurface = surface!;
            if (surface is not null)
            {
                IsAttached = true;
                OnAttached();
            }
        }
    }

    /// <summary>Several modifiers acting on one surface; mouse events go to each enabled child.</summary>
    [ContentProperty(nameof(ChildModifiers))]
    public class ModifierGroup : ChartModifierBase
    {
        public ModifierGroup()
        {
            ChildModifiers.CollectionChanged += OnChildModifiersChanged;
        }

        public ObservableCollection<IChartModifier> ChildModifiers { get; } = [];

        public override void OnAttached()
        {
            foreach (var child in ChildModifiers.OfType<ChartModifierBase>())
            {
                child.AttachTo(ParentSurface);
            }
        }

        public override void OnDetached()
        {
            foreach (var child in ChildModifiers.OfType<ChartModifierBase>())
            {
                child.AttachTo(null);
            }
        }

        public override void OnModifierMouseDown(ModifierMouseArgs e) => ForEnabled(child => child.OnModifierMouseDown(e));

        public override void OnModifierMouseMove(ModifierMouseArgs e) => ForEnabled(child => child.OnModifierMouseMove(e));

        public override void OnModifierMouseUp(ModifierMouseArgs e) => ForEnabled(child => child.OnModifierMouseUp(e));

        public override void OnModifierMouseWheel(ModifierMouseArgs e) => ForEnabled(child => child.OnModifierMouseWheel(e));

        public override void OnModifierDoubleClick(ModifierMouseArgs e) => ForEnabled(child => child.OnModifierDoubleClick(e));

        public override void OnParentSurfaceRendered(SciChartRenderedMessage e)
        {
            foreach (var child in ChildModifiers.ToList())
            {
                child.OnParentSurfaceRendered(e);
            }
        }

        internal override void RaiseParentSurfaceMouseLeave()
        {
            foreach (var child in ChildModifiers.OfType<ChartModifierBase>().ToList())
            {
                child.RaiseParentSurfaceMouseLeave();
            }
        }

        private void ForEnabled(Action<IChartModifier> action)
        {
            foreach (var child in ChildModifiers.Where(child => child.IsEnabled).ToList())
            {
                action(child);
            }
        }

        private void OnChildModifiersChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var old in e.OldItems?.OfType<ChartModifierBase>() ?? [])
            {
                old.AttachTo(null);
                RemoveLogicalChild(old);
            }

            foreach (var added in e.NewItems?.OfType<ChartModifierBase>() ?? [])
            {
                AddLogicalChild(added);
                if (IsAttached)
                {
                    added.AttachTo(ParentSurface);
                }
            }
        }
    }

    /// <summary>Zooms the axes to the rectangle dragged with the mouse.</summary>
    public class RubberBandXyZoomModifier : ChartModifierBase
    {
        private const double MinDragDistance = 4;

        private Shape? _rubberBand;
        private Point _startPoint;
        private bool _isDragging;

        /// <summary>When true only the X axes are zoomed and the band spans the full height.</summary>
        public bool IsXAxisOnly { get; set; }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            if (!IsEnabled || ModifierSurface is null || !MatchesExecuteOn(e.MouseButtons, ExecuteOn))
            {
                return;
            }

            _startPoint = GetPointRelativeTo(e.MousePoint, ModifierSurface);
            _rubberBand = new Rectangle
            {
                Stroke = Brushes.SteelBlue,
                Fill = new SolidColorBrush(Color.FromArgb(0x33, 0x46, 0x82, 0xB4)),
                IsHitTestVisible = false,
                Width = 0,
                Height = 0,
            };
            Canvas.SetLeft(_rubberBand, _startPoint.X);
            Canvas.SetTop(_rubberBand, _startPoint.Y);
            ModifierSurface.Children.Add(_rubberBand);
            _isDragging = true;
            e.Handled = true;
        }

        public override void OnModifierMouseMove(ModifierMouseArgs e)
        {
            if (!_isDragging || _rubberBand is null)
            {
                return;
            }

            var point = GetPointRelativeTo(e.MousePoint, ModifierSurface);
            Canvas.SetLeft(_rubberBand, Math.Min(point.X, _startPoint.X));
            _rubberBand.Width = Math.Abs(point.X - _startPoint.X);
            Canvas.SetTop(_rubberBand, IsXAxisOnly ? 0 : Math.Min(point.Y, _startPoint.Y));
            _rubberBand.Height = IsXAxisOnly ? ModifierSurface.ActualHeight : Math.Abs(point.Y - _startPoint.Y);
        }

        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
            if (!_isDragging)
            {
                return;
            }

            _isDragging = false;
            if (_rubberBand is not null)
            {
                ModifierSurface?.Children.Remove(_rubberBand);
                _rubberBand = null;
            }

            var endPoint = GetPointRelativeTo(e.MousePoint, ModifierSurface);
            var dx = Math.Abs(endPoint.X - _startPoint.X);
            var dy = Math.Abs(endPoint.Y - _startPoint.Y);
            if (dx >= MinDragDistance || !IsXAxisOnly && dy >= MinDragDistance)
            {
                PerformZoom(_startPoint, endPoint);
            }
        }

        /// <summary>Zooms the X axes (and, unless X only, the Y axes) to the pixels between the two points.</summary>
        public virtual void PerformZoom(Point startPoint, Point endPoint)
        {
            if (ParentSurface is not { } surface)
            {
                return;
            }

            if (Math.Abs(endPoint.X - startPoint.X) >= 1)
            {
                foreach (var axis in surface.XAxes.ToList())
                {
                    axis.Zoom(startPoint.X, endPoint.X, TimeSpan.Zero);
                }
            }

            if (!IsXAxisOnly && Math.Abs(endPoint.Y - startPoint.Y) >= 1)
            {
                foreach (var axis in surface.YAxes.ToList())
                {
                    axis.Zoom(startPoint.Y, endPoint.Y, TimeSpan.Zero);
                }
            }
        }
    }

    /// <summary>Pans the axes while the mouse is dragged.</summary>
    public class ZoomPanModifier : ChartModifierBase
    {
        private Point _lastPoint;

        public bool IsDragging { get; private set; }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            if (!IsEnabled || !MatchesExecuteOn(e.MouseButtons, ExecuteOn))
            {
                return;
            }

            _lastPoint = e.MousePoint;
            IsDragging = true;
            e.Handled = true;
        }

        public override void OnModifierMouseMove(ModifierMouseArgs e)
        {
            if (!IsDragging || ParentSurface is not { } surface)
            {
                return;
            }

            var dx = e.MousePoint.X - _lastPoint.X;
            var dy = e.MousePoint.Y - _lastPoint.Y;
            _lastPoint = e.MousePoint;
            foreach (var axis in surface.XAxes.ToList())
            {
                Shift(axis, dx);
            }

            foreach (var axis in surface.YAxes.ToList())
            {
                Shift(axis, dy);
            }
        }

        public override void OnModifierMouseUp(ModifierMouseArgs e) => IsDragging = false;

        /// <summary>Moves the visible range so the data follows the mouse by the given pixels.</summary>
        private static void Shift(IAxis axis, double pixels)
        {
            if (pixels == 0 || axis.VisibleRange?.AsDoubleRange() is not { } range)
            {
                return;
            }

            var calculator = axis.GetCurrentCoordinateCalculator();
            axis.Zoom(calculator.GetCoordinate(range.Min) - pixels, calculator.GetCoordinate(range.Max) - pixels, TimeSpan.Zero);
        }
    }

    /// <summary>Zooms the axes in or out around the mouse with the mouse wheel.</summary>
    public class MouseWheelZoomModifier : ChartModifierBase
    {
        /// <summary>Fraction of the visible range kept per wheel notch when zooming in.</summary>
        public double GrowFactor { get; set; } = 0.9;

        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            if (!IsEnabled || ParentSurface is not { } surface || e.Delta == 0)
            {
                return;
            }

            OverrideKeyboardAction(e.Modifier);
            var factor = Math.Pow(GrowFactor, e.Delta / 120.0);
            foreach (var axis in surface.XAxes.ToList())
            {
                ZoomAround(axis, e.MousePoint.X, factor);
            }

            foreach (var axis in surface.YAxes.ToList())
            {
                ZoomAround(axis, e.MousePoint.Y, factor);
            }

            e.Handled = true;
        }

        /// <summary>Lets a subclass react to the keys held during a wheel action before the zoom.</summary>
        protected virtual void OverrideKeyboardAction(MouseModifier modifier)
        {
        }

        private static void ZoomAround(IAxis axis, double pixel, double factor)
        {
            if (axis.VisibleRange?.AsDoubleRange() is not { } range)
            {
                return;
            }

            var calculator = axis.GetCurrentCoordinateCalculator();
            var min = calculator.GetCoordinate(range.Min);
            var max = calculator.GetCoordinate(range.Max);
            axis.Zoom(pixel + (min - pixel) * factor, pixel + (max - pixel) * factor, TimeSpan.Zero);
        }
    }

    /// <summary>Scales an X axis when it is dragged: the half that is dragged moves its end of the range.</summary>
    public class XAxisDragModifier : ChartModifierBase
    {
        /// <summary>
        /// The range after dragging from lastPoint to currentPoint: in the second half the maximum
        /// follows the drag, in the first half the minimum. Throws when the range would invert.
        /// </summary>
        protected virtual IRange CalculateScaledRange(Point currentPoint, Point lastPoint, bool isSecondHalf, IAxis axis)
        {
            var range = axis.VisibleRange.AsDoubleRange();
            var calculator = axis.GetCurrentCoordinateCalculator();
            var shift = calculator.GetDataValue(currentPoint.X) - calculator.GetDataValue(lastPoint.X);
            var scaled = isSecondHalf ? new DoubleRange(range.Min, range.Max - shift) : new DoubleRange(range.Min - shift, range.Max);
            if (!(scaled.Max > scaled.Min) || !double.IsFinite(scaled.Min) || !double.IsFinite(scaled.Max))
            {
                throw new InvalidOperationException("The dragged range would be empty or inverted.");
            }

            return scaled;
        }
    }

    /// <summary>Zooms the surface to the extents of its data on double click.</summary>
    public class ZoomExtentsModifier : ChartModifierBase
    {
        public ZoomExtentsModifier()
        {
            ExecuteOn = ExecuteOn.MouseDoubleClick;
        }

        public override void OnModifierDoubleClick(ModifierMouseArgs e)
        {
            if (IsEnabled && ExecuteOn == ExecuteOn.MouseDoubleClick)
            {
                PerformZoom();
                e.Handled = true;
            }
        }

        protected virtual void PerformZoom() => ParentSurface?.ZoomExtents();
    }

    /// <summary>A modifier that looks at the series of the surface.</summary>
    public abstract class InspectSeriesModifierBase : ChartModifierBase
    {
        /// <summary>Whether a series takes part: it must be visible and hold data.</summary>
        protected virtual bool IsSeriesValid(IRenderableSeries series) =>
            series is not null && series.IsVisible && series.DataSeries is not null;
    }

    /// <summary>A modifier working on vertical lines through the chart.</summary>
    public abstract class VerticalSliceModifierBase : InspectSeriesModifierBase
    {
        /// <summary>Whether a point relative to the element lies inside it.</summary>
        public bool IsPointWithinBounds(Point point, IHitTestable element) =>
            point.X >= 0 && point.Y >= 0 && point.X <= element.ActualWidth && point.Y <= element.ActualHeight;
    }

    /// <summary>Follows the mouse over the series (hook for subclasses; shows no tooltip).</summary>
    public class RolloverModifier : VerticalSliceModifierBase
    {
    }

    /// <summary>Holds the vertical line annotations (markers) of a chart.</summary>
    public class VerticalSliceModifier : VerticalSliceModifierBase
    {
        public VerticalLineAnnotationCollection VerticalLines { get; set; } = [];
    }

    /// <summary>Keeps the legend data (one entry per series of the surface) up to date.</summary>
    public class LegendModifier : InspectSeriesModifierBase
    {
        public bool ShowLegend { get; set; } = true;

        public DataTemplate? LegendItemTemplate { get; set; }

        public ChartDataObject LegendData { get; } = new();

        public override void OnAttached() => RefreshLegendData();

        public override void OnDetached() => LegendData.SeriesInfo.Clear();

        public override void OnParentSurfaceRendered(SciChartRenderedMessage e) => RefreshLegendData();

        /// <summary>Rebuilds the entries when the series changed, otherwise refreshes them.</summary>
        private void RefreshLegendData()
        {
            var series = ParentSurface?.RenderableSeries?.ToList() ?? [];
            var entries = LegendData.SeriesInfo;
            if (!series.SequenceEqual(entries.Select(entry => entry.RenderableSeries)))
            {
                entries.Clear();
                foreach (var item in series)
                {
                    entries.Add(new SeriesInfo(item));
                }

                return;
            }

            foreach (var entry in entries)
            {
                entry.Refresh();
            }
        }
    }
}
