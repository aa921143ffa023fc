/*
 * Stops Syncfusion's document split panels from placing their splitter where either group would
 * end up smaller than the minimum size. Enable registers class handlers once, so every
 * TDISplitPanel re-checks its position when loaded and when resized. After loading, it also
 * re-checks whenever the user releases the splitter. The check reads and writes a non-public
 * Offset property through reflection and limits it to a symmetric range around the centre.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorbeLix.Foundation;
using Syncfusion.Windows.Tools.Controls;

namespace LorbeLix.Utilities;

/// <summary>
/// Keeps Syncfusion's even document split from producing groups narrower than
/// <see cref="MinimumSize"/>.
/// </summary>
public static class DocumentGroupSizeGuard
{
    public const double MinimumSize = 200;
    private const double SplitterSize = 5;

    /// <summary>
    /// Resolved once; it stays null if the panel type has no such member, and Enable then refuses
    /// to hook anything.
    /// </summary>
    private static readonly PropertyInfo? _offset = typeof(TDISplitPanel)
        .GetProperty("Offset", BindingFlags.Instance | BindingFlags.NonPublic);

    private static bool _isEnabled;

    public static void Enable()
    {
        if (_isEnabled)
        {
            return;
        }

        // Set before the reflection check so that a missing property is reported only once,
        // however often Enable is called.
        _isEnabled = true;

        if (_offset?.PropertyType != typeof(double))
        {
            Checker.ShouldNotBeHere(
                "TDISplitPanel has no internal Offset; document groups can be squeezed again");
            return;
        }

        // Class handlers apply to every TDISplitPanel created afterwards, with no per-instance
        // subscription needed.
        EventManager.RegisterClassHandler(
            typeof(TDISplitPanel),
            FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((sender, _) => Clamp((TDISplitPanel)sender)));

        EventManager.RegisterClassHandler(
            typeof(TDISplitPanel),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => OnLoaded((TDISplitPanel)sender)));
    }

    private static void OnLoaded(TDISplitPanel panel)
    {
        if (FindSplitter(panel) is { } splitter)
        {
            // Let the user keep posting groups to edge tabs; clamp once the drag
            // stops so the committed position is never geometrically impossible.
            splitter.IsPressedChanged -= OnSplitterPressedChanged;
            // Removing first keeps the handler attached only once when a panel is loaded more than
            // once, for example after redocking.
            splitter.IsPressedChanged += OnSplitterPressedChanged;
        }

        Clamp(panel);
    }

    private static void OnSplitterPressedChanged(object? sender, EventArgs e)
    {
        if (VisualTreeHelper.GetParent((DependencyObject)sender!) is TDISplitPanel panel)
        {
            // Queued instead of run inline, so the clamp happens after the press-state change has
            // been fully processed.
            panel.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                () => Clamp(panel));
        }
    }

    private static void Clamp(TDISplitPanel panel)
    {
        if (FindSplitter(panel) is not { } splitter)
        {
            return;
        }

        // A horizontal splitter stacks the groups vertically, so height is the dimension being
        // divided.
        var available = splitter.Orientation == Orientation.Horizontal
            ? panel.ActualHeight
            : panel.ActualWidth;

        if (available <= 0)
        {
            return;
        }

        // Each group get half minus one splitter.
        var extreme = Math.Max((available - SplitterSize) / 2 - MinimumSize, 0);
        var current = (double)_offset!.GetValue(panel)!;
        var clamped = Math.Clamp(current, -extreme, extreme);

        // Skipping unchanged values avoids invalidating layout, which would raise SizeChanged
        // again.
        if (clamped == current)
        {
            return;
        }

        _offset.SetValue(panel, clamped);
        panel.InvalidateMeasure();
        panel.InvalidateArrange();
    }

    /// <summary>
    /// Only direct visual children are searched, and the first splitter found is used.
    /// </summary>
    private static Splitter? FindSplitter(TDISplitPanel panel)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(panel); i++)
        {
            if (VisualTreeHelper.GetChild(panel, i) is Splitter splitter)
            {
                return splitter;
            }
        }

        return null;
    }
}
