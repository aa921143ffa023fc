/*
 * Holds the user settings as one lazily created shared instance, read from a settings file at a
 * path taken from the service locator. When no file exists, a fresh instance is built with error
 * reports turned on only while usage statistics are being collected and uploaded. Property setters
 * raise change notifications, and the error-report flag is pushed to Context.HomeCaller both on
 * creation and on every change. Save writes the current instance back to the same path; nothing
 * here saves automatically, so callers must call it after changing settings.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using DynamicData.Binding;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Primitives;
using LorbeLix.Widgets;
using LorbeLix.Widgets.Charting;
using ElriVik.TimeTagger;

namespace LorbeLix;

public class ApplicationSettings : NotifierPropertyChanged
{
    public class SavedNetworkServer(string address)
    {
        public string Address { get; } = address;
    }

    /// <summary>
    /// Resolved once, when the type is first used, so SiDirectory must be registered with the
    /// locator before any member of this class is touched.
    /// </summary>
    private static readonly string _applicationSettingsPath = Locator.Current.GetService<SiDirectory>().ApplicationSettingsPath;

    private static int _beenHereCounter;

    private static ApplicationSettings _instance;

    private Theme _theme;

    private bool _sendErrorReports;

    private string _exportPath;

    private ChartSettings _chartSettings = Locator.Current.GetService<ChartSettings>();

    public static ApplicationSettings Instance
    {
        get
        {
            if (_instance == null)
            {
                ApplicationSettings instance;
                if (File.Exists(_applicationSettingsPath))
                {
                    instance = Safe.Call(
                        () => Serializer.Deserialize<ApplicationSettings>(_applicationSettingsPath),
                        () =>
                            $"Cannot read application settings from '{_applicationSettingsPath}'.");
                }
                else
                {
                    instance = new();
                    instance.SendErrorReports = TT.getUsageStatisticsStatus()
                                                == UsageStatisticsStatus.CollectingAndUploading;
                }

                _instance = instance;
                // The theme is set to Dark on every load, replacing any value read from the file.
                _instance.Theme = Theme.MaterialDark;
                // Counts how many times the instance is built; the check holds only for the first
                // build.
                Checker.MustBe(++_beenHereCounter == 1);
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
            Context.HomeCaller.SetIsAutosendEnabled(value);
            NotifyPropertyChanged(ref _sendErrorReports, value);
        }
    }

    public string ExportPath
    {
        get => _exportPath;

        set => NotifyPropertyChanged(ref _exportPath, value);
    }

    public ChartSettings ChartSettings
    {
        get => _chartSettings;

        set => NotifyPropertyChanged(ref _chartSettings, value);
    }

    /// <summary>
    /// Populate makes deserialization fill this get-only collection in place instead of needing a
    /// setter.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public IObservableCollection<SavedNetworkServer> Servers { get; } =
        new ObservableCollectionExtended<SavedNetworkServer>();

    public void Save()
    {
        Safe.Call(
            () => Serializer.Serialize(_applicationSettingsPath, this),
            () => $"Cannot write application settings to '{_applicationSettingsPath}'.");
    }
}
