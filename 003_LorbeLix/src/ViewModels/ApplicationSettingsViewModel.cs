/*
 * Keeps an editable copy of the user's preferences for the settings screen. The constructor copies
 * values from the shared ApplicationSettings instance, and the usage-statistics status from TT.
 * The bindable properties hold the user's edits, and nothing reaches the model until
 * SaveSettingsCommand copies them back and persists them. Render priority is shown as three
 * nullable flags, one per level, and is converted to and from the single model value.
 */
using System.Reactive;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Primitives;
using LorbeLix.Widgets;
using ElriVik.TimeTagger;

namespace LorbeLix.ViewModels;

public class ApplicationSettingsViewModel : ReactiveObject
{
    /// <summary>
    /// Shared instance, read only once at construction, so changes made elsewhere afterwards are
    /// not picked up by this view model.
    /// </summary>
    private readonly ApplicationSettings _applicationSettings = ApplicationSettings.Instance;
    public bool UseTailorMadeCulture => true;
    public ReactiveCommand<Unit, Unit> SaveSettingsCommand { get; }

    public ApplicationSettingsViewModel()
    {
        LoadFromModel();
        SaveSettingsCommand = ReactiveCommand.Create(() =>
        {
            SaveToModel();
            // SaveToModel runs first so that Save persists the values just copied in, not the old
            // ones.
            _applicationSettings.Save();
        });
    }

    private bool _darkMode;
    public bool DarkMode { get => _darkMode; set => this.RaiseAndSetIfChanged(ref _darkMode, value); }

    private bool _sendErrorReports;
    public bool SendErrorReports { get => _sendErrorReports; set => this.RaiseAndSetIfChanged(ref _sendErrorReports, value); }

    private bool _uploadUsageStatistics;
    public bool UploadUsageStatistics { get => _uploadUsageStatistics; set => this.RaiseAndSetIfChanged(ref _uploadUsageStatistics, value); }

    private HeatmapPaletteType _heatmapPaletteType;
    /// <summary>
    /// A None value is ignored and the previous palette is kept. If the stored palette is None, the
    /// field keeps its initial default.
    /// </summary>
    public HeatmapPaletteType HeatmapPaletteType { get => _heatmapPaletteType; set { if (value != HeatmapPaletteType.none) this.RaiseAndSetIfChanged(ref _heatmapPaletteType, value); } }

    /// <summary>
    /// The three priority flags act as one radio group: RenderPriorityToBools sets exactly one of
    /// them to true.
    /// </summary>
    private bool? _lowRenderPriority;
    public bool? LowRenderPriority { get => _lowRenderPriority; set => this.RaiseAndSetIfChanged(ref _lowRenderPriority, value); }

    private bool? _normalRenderPriority;
    public bool? NormalRenderPriority { get => _normalRenderPriority; set => this.RaiseAndSetIfChanged(ref _normalRenderPriority, value); }

    private bool? _highRenderPriority;
    public bool? HighRenderPriority { get => _highRenderPriority; set => this.RaiseAndSetIfChanged(ref _highRenderPriority, value); }

    private bool _allowSilentFallbackToSoftwareRendering;
    /// <summary>
    /// Has a private setter that only LoadFromModel uses, so saving writes back the loaded value
    /// unchanged.
    /// </summary>
    public bool AllowSilentFallbackToSoftwareRendering { get => _allowSilentFallbackToSoftwareRendering; private set => this.RaiseAndSetIfChanged(ref _allowSilentFallbackToSoftwareRendering, value); }

    private void LoadFromModel()
    {
        HeatmapPaletteType = _applicationSettings.ChartSettings.HeatmapPalette;
        RenderPriorityToBools(_applicationSettings.ChartSettings.RenderPriority);
        AllowSilentFallbackToSoftwareRendering = _applicationSettings.ChartSettings.AllowSilentFallbackToSoftwareRendering;

        DarkMode = _applicationSettings.Theme == Theme.MaterialDark;
        SendErrorReports = _applicationSettings.SendErrorReports;
        // Only CollectingAndUploading counts as checked. Any other status shows unchecked, and
        // saving then stores Disabled.
        UploadUsageStatistics = TT.getUsageStatisticsStatus() == UsageStatisticsStatus.CollectingAndUploading;
    }

    private void SaveToModel()
    {
        _applicationSettings.Theme = DarkMode ? Theme.MaterialDark : Theme.FluentLight;

        // The theme is re-applied only when it actually changed, so a save with the same theme
        // does not restyle the UI.
        if (ThemeSelector.CurrentTheme != _applicationSettings.Theme)
            ThemeSelector.ApplyTheme(_applicationSettings.Theme);

        _applicationSettings.ChartSettings.HeatmapPalette = HeatmapPaletteType;
        _applicationSettings.ChartSettings.RenderPriority = BoolsToRenderPriority();
        _applicationSettings.ChartSettings.AllowSilentFallbackToSoftwareRendering = AllowSilentFallbackToSoftwareRendering;

        _applicationSettings.SendErrorReports = SendErrorReports;

        TT.setUsageStatisticsStatus(UploadUsageStatistics ? UsageStatisticsStatus.CollectingAndUploading : UsageStatisticsStatus.Disabled);
    }

    /// <summary>
    /// For example, Normal yields Low=false, Normal=true, High=false.
    /// </summary>
    private void RenderPriorityToBools(RenderPriority renderPriority)
    {
        LowRenderPriority = renderPriority == RenderPriority.Low;
        NormalRenderPriority = renderPriority == RenderPriority.Normal;
        HighRenderPriority = renderPriority == RenderPriority.High;
    }

    /// <summary>
    /// Checks the flags in the order Low, Normal, High, and the first one that is true wins. If
    /// none is true, the method calls Checker.ShouldNotBeHere and then returns Normal.
    /// </summary>
    private RenderPriority BoolsToRenderPriority()
    {
        if (LowRenderPriority == true)
            return RenderPriority.Low;
        if (NormalRenderPriority == true)
            return RenderPriority.Normal;
        if (HighRenderPriority == true)
            return RenderPriority.High;

        Checker.ShouldNotBeHere();
        return RenderPriority.Normal;
    }
}
