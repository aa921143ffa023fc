/*
 * Chart surface helpers that find legend modifiers, compare axis values at pixel resolution and
 * build export copies. An export copy is made by invoking the surface's non-public in-memory clone
 * at its current size. Each cloned axis then gets the label and tick providers of the source axis
 * at the same index. For a white theme, a patched light theme is registered once per process and
 * applied only to the clone; series strokes are darkened, and text colors are set after the clone
 * has rendered.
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
    private static bool _brightSparkPatchedCreated;

    public static LegendModifier[] GetLegendModifiers(this SciChartSurface surface)
    {
        // Only a ModifierGroup is searched; any other single modifier, even a legend modifier,
        // yields an empty array.
        if(surface.ChartModifier is ModifierGroup modifierGroup)
        {
            return modifierGroup.ChildModifiers.OfType<LegendModifier>().ToArray();
        }

        return [];
    }

    public static SciChartSurface CloneForExport(this SciChartSurface surface, bool useWhiteTheme)
    {
        // Clone via the non-public in-memory clone method of the surface.
        var createCloneMethod = surface.GetType().GetMethod("CreateCloneOfSurfaceInMemory", BindingFlags.Instance | BindingFlags.NonPublic);
        var clone = (SciChartSurface)createCloneMethod.Invoke(surface, [new Size(surface.ActualWidth, surface.ActualHeight)]);
        {
            // Copy axis customizations to clone; this otherwise gets lost and have to be manually applied in the exportMethod parameters.
            // Add axes customizations below.
            // LabelProvider.
            // TickProvider.
            {
                // Pairing stops at the shorter axis list, so extra axes on either surface are
                // skipped.
                var xAxisCloneMinIndex = Math.Min(surface.XAxes.Count, clone.XAxes.Count);
                for(int index = 0; index < xAxisCloneMinIndex; index++)
                {
                    clone.XAxes[index].LabelProvider = surface.XAxes[index].LabelProvider;
                    clone.XAxes[index].TickProvider = surface.XAxes[index].TickProvider;
                }
            }
            {
                var yAxisCloneMinIndex = Math.Min(surface.YAxes.Count, clone.YAxes.Count);
                for(int index = 0; index < yAxisCloneMinIndex; index++)
                {
                    clone.YAxes[index].LabelProvider = surface.YAxes[index].LabelProvider;
                    clone.YAxes[index].TickProvider = surface.YAxes[index].TickProvider;
                }
            }
        }
        if(!useWhiteTheme)
        {
            return clone;
        }
        // Switch to light theme.
        // Copy the BrightSpark theme, so we do not change it for all surfaces in the application.
        if(!_brightSparkPatchedCreated)
        {
            var newTheme = new ResourceDictionary()
            {
                Source = new Uri("pack://application:,,,/SciChart.Charting;component/Themes/BrightSpark.xaml"),
                // Set the default color, for some reason this does not work to set per element.
                ["MinorGridLineBrush"] = new SolidColorBrush(Color.FromArgb(119, 187, 187, 187)),
            };
            ThemeManager.AddTheme("BrightSparkPatched", newTheme);
            _brightSparkPatchedCreated = true;
        }
        ThemeManager.SetTheme(clone, "BrightSparkPatched");
        for(int seriesIndex = 0; seriesIndex < clone.RenderableSeries.Count; seriesIndex++)
        {
            clone.RenderableSeries[seriesIndex].Stroke = ChartUtilities.GetDarkColor(clone.RenderableSeries[seriesIndex].Stroke);
        }

        // The returned bitmap is discarded; the call renders the clone before its TextBlocks are
        // recolored.
        clone.ExportToBitmapSource();
        // For every element in clone, set foreground to the clone's foreground, only works for TextBlocks.
        clone.ForEachDescendent<TextBlock>(x => x.Foreground = clone.Foreground);
        // Switch to light theme finished.
        return clone;
    }
    // Compares two values by their rounded screen coordinates, so values that land on the same pixel compare as equal.
    public static int CompareValuesOnScreen(this IAxis axis, double a, double b)
    {
        // For example, coordinates 100.3 and 100.6 differ by -0.3, which rounds to 0, so the
        // values compare as equal; 100.2 and 101.0 give -1.
        var calculator = axis.GetCurrentCoordinateCalculator();
        var x = calculator.GetCoordinate(a);
        var y = calculator.GetCoordinate(b);
        // Do not round for infinities.
        return !double.IsFinite(x) || !double.IsFinite(y) ? x.CompareTo(y) : Math.Sign(Math.Round(x - y));
    }
}
