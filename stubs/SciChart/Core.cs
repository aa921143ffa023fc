/*
 * Stand-in for the charting library's core and drawing namespaces (SciChart.Core*, SciChart.Drawing*),
 * written from the program's calls: export formats, update suspension, mouse arguments for chart
 * modifiers, the render-surface and render-context interfaces a drawing provider receives, and the
 * hardware-acceleration switches. The stand-in has no GPU engine: the switches only record what is
 * set, and the engine never reports that it runs.
 */
using System.Windows;
using System.Windows.Media;

namespace SciChart.Core
{
    /// <summary>Image formats a surface can be exported to.</summary>
    public enum ExportType
    {
        Png,
        Jpeg,
        Bmp,
    }
}

namespace SciChart.Core.Extensions
{
    /// <summary>The program imports this namespace but calls nothing in it; this keeps the import valid.</summary>
    public static class CoreExtensionsMarker
    {
    }
}

namespace SciChart.Core.Framework
{
    /// <summary>Returned by SuspendUpdates; disposing it resumes updates.</summary>
    public interface IUpdateSuspender : IDisposable
    {
    }

    /// <summary>Something whose updates can be suspended while a batch of changes is made.</summary>
    public interface ISuspendable
    {
        bool IsSuspended { get; }

        IUpdateSuspender SuspendUpdates();
    }

    /// <summary>Counts nested suspensions and calls back when the last one ends.</summary>
    internal sealed class UpdateSuspender : IUpdateSuspender
    {
        private readonly Action _onDispose;
        private bool _disposed;

        public UpdateSuspender(Action onDispose)
        {
            _onDispose = onDispose;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _onDispose();
        }
    }
}

namespace SciChart.Core.Utility
{
    /// <summary>An element whose bounds a point can be tested against.</summary>
    public interface IHitTestable
    {
        double ActualWidth { get; }

        double ActualHeight { get; }

        /// <summary>True when the point, relative to this element, lies inside it.</summary>
        bool IsPointWithinBounds(Point point);
    }
}

namespace SciChart.Core.Utility.Mouse
{
    /// <summary>Mouse buttons, as flags.</summary>
    [Flags]
    public enum MouseButtons
    {
        None = 0,
        Left = 1,
        Middle = 2,
        Right = 4,
    }

    /// <summary>Keyboard modifiers held during a mouse action, as flags.</summary>
    [Flags]
    public enum MouseModifier
    {
        None = 0,
        Shift = 1,
        Ctrl = 2,
        Alt = 4,
    }

    /// <summary>A mouse event as a chart modifier receives it.</summary>
    public class ModifierMouseArgs : EventArgs
    {
        public ModifierMouseArgs()
        {
        }

        public ModifierMouseArgs(Point mousePoint, MouseButtons mouseButtons, MouseModifier modifier, int delta)
        {
            MousePoint = mousePoint;
            MouseButtons = mouseButtons;
            Modifier = modifier;
            Delta = delta;
        }

        /// <summary>The mouse position relative to the chart surface.</summary>
        public Point MousePoint { get; set; }

        public MouseButtons MouseButtons { get; set; }

        public MouseModifier Modifier { get; set; }

        /// <summary>Mouse wheel delta, 0 for other events.</summary>
        public int Delta { get; set; }

        public bool Handled { get; set; }
    }
}

namespace SciChart.Drawing.Common
{
    /// <summary>The element series are rendered on.</summary>
    public interface IRenderSurface2D
    {
        double ActualWidth { get; }

        double ActualHeight { get; }
    }

    /// <summary>A pen created by a render context.</summary>
    public interface IPen2D : IDisposable
    {
        Color Color { get; }

        float StrokeThickness { get; }
    }

    /// <summary>What a drawing provider draws with during a render pass.</summary>
    public interface IRenderContext2D : IDisposable
    {
        IPen2D CreatePen(Color color, bool antiAliasing, float strokeThickness, double opacity = 1.0,
            double[]? strokeDashArray = null, PenLineCap strokeEndLineCap = PenLineCap.Round);

        /// <summary>Draws a polyline through the points.</summary>
        void DrawLines(IPen2D pen, IEnumerable<Point> points);
    }
}

namespace SciChart.Drawing.HighSpeedRasterizer
{
    using SciChart.Drawing.Common;

    /// <summary>
    /// The software render surface a chart surface holds. The stand-in renders no series, so the
    /// surface only occupies the chart area.
    /// </summary>
    public class HighSpeedRenderSurface : FrameworkElement, IRenderSurface2D
    {
    }
}

namespace SciChart.Drawing.VisualXcceleratorRasterizer
{
    /// <summary>Settings for restarting the hardware engine.</summary>
    public class VxRenderSettings
    {
    }

    /// <summary>
    /// Switches of the hardware-accelerated engine. The stand-in has no such engine: the per-surface
    /// switches are attached properties that only hold what is set, and the engine never runs.
    /// </summary>
    public static class VisualXcceleratorEngine
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(VisualXcceleratorEngine), new PropertyMetadata(false));

        public static readonly DependencyProperty DowngradeWithoutExceptionProperty = DependencyProperty.RegisterAttached(
            "DowngradeWithoutException", typeof(bool), typeof(VisualXcceleratorEngine), new PropertyMetadata(true));

        /// <summary>Always false: there is no hardware engine in the stand-in.</summary>
        public static bool IsRunning => false;

        public static bool UseAutoShutdown { get; set; } = true;

        /// <summary>Completes at once; there is no engine to start.</summary>
        public static Task RestartEngineAsync(VxRenderSettings? settings = null) => Task.CompletedTask;

        public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

        public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

        public static void SetDowngradeWithoutException(DependencyObject element, bool value) =>
            element.SetValue(DowngradeWithoutExceptionProperty, value);

        public static bool GetDowngradeWithoutException(DependencyObject element) =>
            (bool)element.GetValue(DowngradeWithoutExceptionProperty);
    }
}
