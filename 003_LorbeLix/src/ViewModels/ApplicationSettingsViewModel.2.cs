/*
 * Copies the shared application settings into bindable properties when constructed, lets the view
 * edit them, and writes them back when SaveSettingsCommand runs. LoadFromModel reads the
 * ApplicationSettings instance and the usage statistics status. SaveToModel reverses each mapping
 * and applies a changed theme, and the command then persists the settings. Render priority is held
 * as three nullable flags, which are converted from a single RenderPriority value and back to one.
 */
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Primitives;
using LorbeLix.Widgets;
using ElriVik.TimeTagger;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;


namespace LorbeLix.ViewModels
{
    public class ApplicationSettingsViewModel : ReactiveObject
    {

        private bool _darkMode;
        private bool _sendErrorReports;
        private bool _uploadUsageStatistics;
        private HeatmapPaletteType _heatmapPaletteType;
        /// <summary>
        /// One of three flags that mirror RenderPriority: RenderPriorityToBools sets exactly one of
        /// them true, and BoolsToRenderPriority reads them back.
        /// </summary>
        private bool? _lowRenderPriority;
        private bool? _normalRenderPriority;
        private bool? _highRenderPriority;
        private bool _allowSilentFallbackToSoftwareRendering;



        public bool UseTailorMadeCulture => true;


        public ReactiveCommand<Unit, Unit> SaveSettingsCommand { get; }
        private readonly ApplicationSettings _applicationSettings = ApplicationSettings.Instance;


        public ApplicationSettingsViewModel()
        {
            // Runs before the command is created, so the properties hold the stored values from
            // the start; edits stay in this object until the command saves them.
            LoadFromModel();

            SaveSettingsCommand = ReactiveCommand.Create(() =>
            {
                // SaveToModel has to run before Save, or the persisted settings would miss the
                // edits made in the view.
                SaveToModel();
                _applicationSettings.Save();
            });
        }

        public bool DarkMode
        {
            get => _darkMode;
            set => this.RaiseAndSetIfChanged(ref _darkMode, value);
        }

        public bool SendErrorReports
        {
            get => _sendErrorReports;
            set => this.RaiseAndSetIfChanged(ref _sendErrorReports, value);
        }

        public bool UploadUsageStatistics
        {
            get => _uploadUsageStatistics;
            set => this.RaiseAndSetIfChanged(ref _uploadUsageStatistics, value);
        }

        public HeatmapPaletteType HeatmapPaletteType
        {
            get => _heatmapPaletteType;
            set
            {
                // None is ignored and the field keeps its previous value, so if the model holds
                // None, LoadFromModel leaves the palette unchanged.
                if (value != HeatmapPaletteType.None)
                {
                    this.RaiseAndSetIfChanged(ref _heatmapPaletteType, value);
                }
            }
        }

        public bool? LowRenderPriority
        {
            get => _lowRenderPriority;
            set => this.RaiseAndSetIfChanged(ref _lowRenderPriority, value);
        }

        public bool? NormalRenderPriority
        {
            get => _normalRenderPriority;
            set => this.RaiseAndSetIfChanged(ref _normalRenderPriority, value);
        }

        public bool? HighRenderPriority
        {
            get => _highRenderPriority;
            set => this.RaiseAndSetIfChanged(ref _highRenderPriority, value);
        }

        public bool AllowSilentFallbackToSoftwareRendering
        {
            get => _allowSilentFallbackToSoftwareRendering;
            // The setter is private and only LoadFromModel assigns it, so SaveToModel writes back
            // exactly the loaded value.
            private set => this.RaiseAndSetIfChanged(ref _allowSilentFallbackToSoftwareRendering, value);
        }


        private void LoadFromModel()
        {
            HeatmapPaletteType = _applicationSettings.ChartSettings.HeatmapPalette;
            RenderPriorityToBools(_applicationSettings.ChartSettings.RenderPriority);
            AllowSilentFallbackToSoftwareRendering = _applicationSettings.ChartSettings.AllowSilentFallbackToSoftwareRendering;
            DarkMode = _applicationSettings.Theme == Theme.Dark;
            SendErrorReports = _applicationSettings.SendErrorReports;
            // True only for CollectingUploading, so any other status loads as false; saving false
            // then writes Disabled rather than the earlier status.
            UploadUsageStatistics = TT.getUsageStatisticsStatus() == UsageStatisticsStatus.CollectingUploading;
        }

        private void SaveToModel()
        {
            _applicationSettings.Theme = DarkMode ? Theme.Dark : Theme.Light;
            // The theme is applied only when it differs from the current one, so saving an
            // unchanged theme does not apply it again.
            if (ThemeSelector.CurrentTheme != _applicationSettings.Theme)
            {
                ThemeSelector.ApplyTheme(_applicationSettings.Theme);
            }
            _applicationSettings.ChartSettings.HeatmapPalette = HeatmapPaletteType;
            _applicationSettings.ChartSettings.RenderPriority = BoolsToRenderPriority();
            _applicationSettings.ChartSettings.AllowSilentFallbackToSoftwareRendering = AllowSilentFallbackToSoftwareRendering;
            _applicationSettings.SendErrorReports = SendErrorReports;
            TT.setUsageStatisticsStatus(UploadUsageStatistics ? UsageStatisticsStatus.CollectingUploading : UsageStatisticsStatus.Disabled);
        }

        private void RenderPriorityToBools(RenderPriority renderPriority)
        {
            LowRenderPriority = renderPriority == RenderPriority.Low;
            NormalRenderPriority = renderPriority == RenderPriority.Normal;
            HighRenderPriority = renderPriority == RenderPriority.High;
        }

        private RenderPriority BoolsToRenderPriority()
        {
            // The flags are checked in the order Low, Normal, High, and the first true one wins:
            // Low false, Normal true and High true gives Normal. A null flag counts as not
            // selected.
            if (LowRenderPriority == true)
            {
                return RenderPriority.Low;
            }
            if (NormalRenderPriority == true)
            {
                return RenderPriority.Normal;
            }
            if (HighRenderPriority == true)
            {
                return RenderPriority.High;
            }

            // Reached only when no flag is true; Normal is returned if the checker call returns.
            Checker.ShouldNotBeHere();
            return RenderPriority.Normal;
        }
    }
}
