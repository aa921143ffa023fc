/*
 * Holds the application-wide user settings as one lazily created shared instance, loaded from a
 * JSON settings file or built with defaults, and written back by Save. Each setter raises change
 * notification through NotifierPropertyChanged, so bound UI follows edits. The error-report flag
 * is also pushed to Context.HomeCaller, so automatic crash sending stays in step with the setting.
 * The settings path and chart settings come from the Splat locator, so those services must be
 * registered before the class is first touched.
 */
using System.Linq;
using DynamicData.Binding;
using LorbeLix.Foundation;
using LorbeLix.Primitives;
using LorbeLix.Widgets;
using System;
using System.IO;
using System.Text.Json.Serialization;
using Splat;
using LorbeLix.Widgets.Charting;
using ElriVik.TimeTagger;

namespace LorbeLix;

public class ApplicationSettings : NotifierPropertyChanged
{
    /// <summary>
    /// Resolved once during type initialization, so SiDirectory must already be registered in the
    /// locator when any static member is first used.
    /// </summary>
    private static readonly string _applicationSettingsPath =
        Splat.Locator.Current.GetService<SiDirectory>().ApplicationSettingsPath;

    /// <summary>
    /// Counts how many times the creation branch of Instance has run.
    /// </summary>
    private static int _beenHereCounter;

    private static ApplicationSettings? _instance;

    /// <summary>
    /// The property has no setter, so Populate makes the deserializer add saved servers into this
    /// existing collection instead of replacing it.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public IObservableCollection<SavedNetworkServer> Servers { get; } =
        new ObservableCollectionExtended<SavedNetworkServer>();

    private Theme _theme;
    
    private bool _sendErrorReports;
    
    private string? _exportPath;
    
    private ChartSettings _chartSettings = Splat.Locator.Current.GetService<ChartSettings>();

    public static ApplicationSettings Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = File.Exists(_applicationSettingsPath)
                    ? Safe.Call(() => Serializer.Deserialize<ApplicationSettings>(_applicationSettingsPath),
                        () => $"Cannot read application settings from '{_applicationSettingsPath}'.")!
                    : new ApplicationSettings()
                    {
                        SendErrorReports = TT.getUsageStatisticsStatus() ==
                                               UsageStatisticsStatus.CollectingAndUploading
                    };
                // Stored theme values are overridden on every load.
                _instance.Theme = Theme.LightTheme;
                Checker.MustBe(++_beenHereCounter == 1);

                // Syncs the error sender with the final flag value, whether it came from the file
                // or from the usage-statistics default.
                Context.HomeCaller.SetIsAutosendEnabled(_instance.SendErrorReports);
            }

            return _instance;
        }
    }

    public static bool IsInstanceCreated => _instance != null;

    public double Version => 0.0;

    public Theme Theme
    {
        get => _theme;
        set => NotifyPropertyChanged(ref _theme, value);
    }

    public bool SendErrorReports
    {
        get => _sendErrorReports;
        set
        {
            // The home caller is updated before the notification fires, including when the value
            // has not changed.
            Context.HomeCaller.SetIsAutosendEnabled(value);
            NotifyPropertyChanged(ref _sendErrorReports, value);
        }
    }

    public string? ExportPath
    {
        get => _exportPath;
        set => NotifyPropertyChanged(ref _exportPath, value);
    }

    public ChartSettings ChartSettings
    {
        get => _chartSettings;
        set => NotifyPropertyChanged(ref _chartSettings, value);
    }

    public void Save() => Safe.Call(() => Serializer.Serialize(_applicationSettingsPath, this),
        () => $"Cannot write application settings to '{_applicationSettingsPath}'.");

    public class SavedNetworkServer(string address)
    {
        public string Address => address;
    }
}
