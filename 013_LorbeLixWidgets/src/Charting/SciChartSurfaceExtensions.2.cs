/*
 * Extension helpers for SciChart surfaces. One finds the legend modifiers. CloneForExport copies a
 * surface by reflection, restores each axis's label and tick providers, and can apply a patched
 * light theme with fixed series colours. CompareValuesOnScreen compares two axis values by their
 * rounded pixel distance.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SciChart.Charting;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;

namespace LorbeLix.Widgets.Charting;

public static class SciChartSurfaceExtensions
{
    /// <summary>
    /// Returns an empty array when the chart modifier is not a ModifierGroup.
    /// </summary>
    public static LegendModifier[] GetLegendModifiers(this SciChartSurface surface)
    {
        if (surface.ChartModifier is ModifierGroup mg)
            return mg.ChildModifiers.OfType<LegendModifier>().ToArray();
        return [];
    }

    /// <summary>
    /// Ensures the patched theme is registered with ThemeManager only once per process.
    /// </summary>
    private static bool _brightSparkPatchedCreated;
    public static SciChartSurface CloneForExport(this SciChartSurface surface, bool useWhiteTheme)
    {
        // Calls a non-public SciChart method by name, sized to the source surface's current actual
        // size.
        var creator = surface.GetType().GetMethod("CreateCloneOfSurfaceInMemory", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var clone = (SciChartSurface) creator.Invoke(surface, [new Size(surface.ActualWidth, surface.ActualHeight)])!;

        // Copy axis properties that are overwritten by the clone function
        for (int i = 0, xAxisCount = Math.Min(surface.XAxes.Count, clone.XAxes.Count); i < xAxisCount; i++)
        {
            clone.XAxes[i].LabelProvider = surface.XAxes[i].LabelProvider;
            clone.XAxes[i].TickProvider = surface.XAxes[i].TickProvider;
        }

        for (int i = 0, yAxisCount = Math.Min(surface.YAxes.Count, clone.YAxes.Count); i < yAxisCount; i++)
        {
            clone.YAxes[i].LabelProvider = surface.YAxes[i].LabelProvider;
            clone.YAxes[i].TickProvider = surface.YAxes[i].TickProvider;
        }

        if (!useWhiteTheme)
            return clone;

        // Force the light theme into the clone.
        if (!_brightSparkPatchedCreated)
        {
            var patchedResource = new ResourceDictionary()
            {
                Source = new Uri("pack://application:,,,/SciChart.Charting;component/Themes/BrightSpark.xaml"),
                ["MinorGridLineBrush"] = new SolidColorBrush(Color.FromArgb(0x77, 0xBB, 0xBB, 0xBB)),
            };
            ThemeManager.AddTheme("BrightSparkPatched", patchedResource);
            _brightSparkPatchedCreated = true;
        }

        ThemeManager.SetTheme(clone, "BrightSparkPatched");

        // Fix series colors, as the clone will take them from the SciChart stylesheet.
        for (int i = 0; i < clone.RenderableSeries.Count; i++)
            clone.RenderableSeries[i].Stroke = ChartUtilities.GetDarkColor(i);

        // The returned bitmap is discarded; the call comes before the TextBlock pass that copies
        // the clone's foreground colour.
        clone.ExportToBitmapSource();
        clone.ForEachDescendent<TextBlock>(x => x.Foreground = clone.Foreground);

        return clone;
    }

    /// <summary>
    /// Returns 0 when the two values land within half a pixel of each other, after rounding. For
    /// example, coordinates 100.3 and 100.1 differ by 0.2, which rounds to 0. Non-finite
    /// coordinates fall back to a plain comparison.
    /// </summary>
    public static int CompareValuesOnScreen(this IAxis axis, double a, double b)
    {
        var coordinateCalculator = axis.GetCurrentCoordinateCalculator();
        double aCoordinate = coordinateCalculator.GetCoordinate(a);
        double bCoordinate = coordinateCalculator.GetCoordinate(b);

        return double.IsFinite(aCoordinate) && double.IsFinite(bCoordinate)
            ? Math.Sign(Math.Round(aCoordinate - bCoordinate))
            : aCoordinate.CompareTo(bCoordinate);
    }
}
