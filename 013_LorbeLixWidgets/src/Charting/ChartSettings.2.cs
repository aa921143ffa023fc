/*
 * Holds chart display options (heatmap palette, render priority, and whether a silent fallback to
 * software rendering is allowed) as properties that raise change notifications for bound views.
 */
using LorbeLix.Foundation;
using LorbeLix.Primitives;


namespace LorbeLix.Widgets.Charting;

public class ChartSettings : NotifierPropertyChanged
{
    private HeatmapPaletteType _heatmapPalette = HeatmapPaletteType.Turbo;
    private RenderPriority _renderPriority = RenderPriority.Normal;
    private bool _allowSilentFallbackToSoftwareRendering = false;

    public HeatmapPaletteType HeatmapPalette
    {
        get => _heatmapPalette;
        // Each setter routes through NotifyPropertyChanged(ref field, value) to write the backing
        // field and raise the notification; assigning the field directly would skip the
        // notification.
        set => NotifyPropertyChanged(ref _heatmapPalette, value);
    }

    public RenderPriority RenderPriority
    {
        get => _renderPriority;
        set => NotifyPropertyChanged(ref _renderPriority, value);
    }

    public bool AllowSilentFallbackToSoftwareRendering
    {
        get => _allowSilentFallbackToSoftwareRendering;
        set => NotifyPropertyChanged(ref _allowSilentFallbackToSoftwareRendering, value);
    }
}
