/*
 * Chooses a stroke and fill colour for each data point from its point index. An explicit colour
 * index is used where the given list holds a non-null one, and LineColors' default for that index
 * and point count is used otherwise. Both overrides route through GetColorIndex, so stroke and
 * fill always agree.
 */
using System.Collections.Generic;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Widgets.Charting
{
    /// <summary>
    /// Provides a color based on a color index, which in turn can be explicitly set two different types of color behaviors.
    /// <list type="bullet">
    ///     <item><term>Based on measurement</term><description>Using a color index offset a color based on the color index the measurement channel is assigned to</description></item>
    ///     <item><term>Channels</term><description>All channels can be assigned a specific color index which the same channel will always use</description></item>
    /// </list>
    /// If a channel color can not be found it will be assigned the next color based on measurement index.
    /// </summary>
    internal class ChannelPaletteProvider : IStrokePaletteProvider, IFillPaletteProvider
    {
        /// <summary>
        /// Entries are matched by point position. A null entry, or a position past the end of the
        /// list, means the default colour.
        /// </summary>
        private IReadOnlyList<int?> _colorIndices;

        public ChannelPaletteProvider(IReadOnlyList<int?> colorIndices = null)
            => _colorIndices = colorIndices;

        /// <summary>
        /// Nothing needs to be prepared per series, because every colour is computed per point.
        /// </summary>
        public void OnBeginSeriesDraw(IRenderableSeries series)
        {
        }

        public Brush OverrideFillBrush(IRenderableSeries series, int index, IPointMetadata metadata)
            => ChartUtilities.GetBrush(GetColorIndex(index, series.DataSeries.Count));

        public Color? OverrideStrokeColor(IRenderableSeries series, int index, IPointMetadata metadata)
            => ChartUtilities.GetColor(GetColorIndex(index, series.DataSeries.Count));

        /// <summary>
        /// The point index arrives as seriesIndex and the series' point count as pointCount. With
        /// _colorIndices = [3, null], index 0 gives 3, while index 1 and index 5 both fall back to
        /// the LineColors value.
        /// </summary>
        private int GetColorIndex(int seriesIndex, int pointCount)
        {
            int colorIndex = LineColors.GetColorIndex(seriesIndex, pointCount);

            if (_colorIndices is null || seriesIndex >= _colorIndices.Count)
            {
                return colorIndex;
            }

            return _colorIndices[seriesIndex] ?? colorIndex;
        }
    }
}
