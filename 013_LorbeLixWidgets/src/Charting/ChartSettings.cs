/*
 * Holds the display settings shared by charting widgets: heatmap palette, rendering priority and
 * whether a failed hardware-accelerated renderer may fall back silently. Every setter goes through
 * NotifyPropertyChanged, so bound views and other listeners learn of changes.
 */
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets.Charting
{
    /// <summary>
    /// Class which contains properties for the settings of any charting widget
    /// </summary>
    public class ChartSettings : NotifierPropertyChanged
    {
        /// <summary>
        /// These defaults apply until a setter runs: GreyAtoB palette, LowLatency priority, and no
        /// silent fallback.
        /// </summary>
        private HeatmapPaletteType _heatmapPalette = HeatmapPaletteType.GreyAtoB;
        private RenderPriority _renderPriority = RenderPriority.High;
        private bool _allowSilentFallbackToSoftwareRendering;

        /// <summary>
        /// The color palette that should be used if the data is rendered as a heatmap.
        /// </summary>
        public HeatmapPaletteType HeatmapPalette
        {
            get => _heatmapPalette;
            // The backing field is passed by reference because the setter does nothing else, so
            // NotifyPropertyChanged itself must store the value and raise the change.
            set => NotifyPropertyChanged(ref _heatmapPalette, value);
        }

        /// <summary>
        /// Defines the immediacy of data processing and the rendering:
        /// Low latency = smooth updates, but possibly lower throughput, Max throughput = max rendered data, but with possible stuttering
        /// </summary>
        public RenderPriority RenderPriority
        {
            get => _renderPriority;
            set => NotifyPropertyChanged(ref _renderPriority, value);
        }

        /// <summary>
        /// If true, Firefly doesn't show an error if hardware-accelerated rendering doesn't work.
        /// </summary>
        public bool AllowSilentFallbackToSoftwareRendering
        {
            get => _allowSilentFallbackToSoftwareRendering;
            set => NotifyPropertyChanged(ref _allowSilentFallbackToSoftwareRendering, value);
        }
    }
}
