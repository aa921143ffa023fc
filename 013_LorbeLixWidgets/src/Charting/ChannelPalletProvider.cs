/*
 * Colours each point of a series by its index, taking the fill brush and the stroke colour from
 * ChartUtilities, so points 0, 1 and 2 get the colours for 0, 1 and 2. No per-draw setup is
 * needed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;

namespace LorbeLix.Widgets.Charting;

[SuppressMessage("Style", "IDE0060:Remove unused parameter")]
internal class ChannelPalletProvider : IFillPaletteProvider, IStrokePaletteProvider {
    public void OnBeginSeriesDraw(IRenderableSeries series) {
    }

    public Brush OverrideFillBrush(IRenderableSeries series, int index, IPointMetadata metadata) {
        return ChartUtilities.GetBrush(index);
    }

    public Color? OverrideStrokeColor(IRenderableSeries series, int index, IPointMetadata metadata) {
        return ChartUtilities.GetColor(index);
    }
}
