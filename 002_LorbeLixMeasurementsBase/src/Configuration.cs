/*
 * Holds the persisted settings shared by every measurement configuration: run mode, duration,
 * autosave options, legend position, axis limits, display state and a unique Id. The constructor
 * fills in defaults, taking the legend position from ChartFeatureMatrix for the concrete type. It
 * also subscribes to the channel groups, so line color indices are recomputed whenever a group or
 * its channel count changes. After loading, Validate replaces hyphenated Ids and undefined legend
 * positions, and DeepCopy clones through the serializer with a fresh Id.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reactive.Disposables.Fluent;
using System.Text.Json.Serialization;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// The base class for all configurations. Derived classes are nested in the matching
/// measurement class.
/// </summary>
public abstract class Configuration : ConfigurationBase
{
    /// <inheritdoc cref="ConfigurationBase.ChannelGroupRole" />
    protected override string ChannelGroupRole => "Trace";

    #region Parameters

    /// <summary>
    /// Backing field for ShowFrequencyCounterInSubchart; the constructor derives its start value
    /// from Options.
    /// </summary>
    private bool _showFrequencyCounterInSubchart;

    /// <summary>
    /// Indicates whether the counter (default) or the frequency counter is shown. The latter is only
    /// available for counterRateMonitor and check the corresponding ChartFeature.
    /// </summary>
    [PresentationParameter]
    [Browsable(false)]
    public bool ShowFrequencyCounterInSubchart
    {
        get => _showFrequencyCounterInSubchart;
        set => NotifyPropertyChanged(ref _showFrequencyCounterInSubchart, value);
    }

    /// <summary>
    /// Indicates whether the X-axis has a logarithmic scale (base 10) or a linear scale.
    /// </summary>
    [Browsable(false)]
    public bool IsXAxisLogarithmic { get; set; } = false;

    /// <summary>
    /// Indicates whether the Y-axis has a logarithmic scale (base 10) or a linear scale.
    /// </summary>
    [Browsable(false)]
    public bool IsYAxisLogarithmic { get; set; } = false;

    /// <summary>
    /// The constructor sets this to the matrix default for the concrete type, and Validate resets
    /// it to that default when the loaded value is not a defined enum member.
    /// </summary>
    private CornerPosition _legendPosition;

    /// <summary>
    /// Indicates the position of the legend in the chart.
    /// </summary>
    [Browsable(false)]
    public CornerPosition LegendPosition
    {
        get => _legendPosition;
        set => NotifyPropertyChanged(ref _legendPosition, value);
    }

    /// <summary>
    /// The axes limits.
    /// </summary>
    [Browsable(false)]
    public AxesLimits AxesLimits { get; init; } = new();

    /// <summary>
    /// The default values for several configurations.
    /// </summary>
    [JsonIgnore]
    [Browsable(false)]
    public virtual ConfigurationOptions Options => new();

    /// <summary>
    /// Provides <see cref="UnitOfMeasure"/> for X-axis of the chart preview.
    /// </summary>
    [JsonIgnore]
    [Browsable(false)]
    public virtual UnitOfMeasure XUnit => UnitOfMeasure.Seconds;

    /// <summary>
    /// Provides <see cref="UnitOfMeasure"/> for Y-axis of the chart preview.
    /// </summary>
    [JsonIgnore]
    [Browsable(false)]
    public virtual UnitOfMeasure YUnit => UnitOfMeasure.Counts;

    /// <summary>
    /// This parameter is specific to the current measurement run and not a configuration
    /// parameter to be edited by the user. It is only placed and named UpdateInterval as it is set
    /// for the preview and will be used by all measure/uncorrelated/... measurements.
    /// </summary>
    [DisplayName("Update interval")]
    [Category(nameof(ParameterCategory.Display))]
    [Display(Order = 900)]
    [Browsable(false)]
    public NumericParameter<int> UpdateInterval { get; set; }

    private RunMode _runMode = RunMode.Infinite;

    /// <summary>
    /// Indicates if the measurement is started manually, runs for a set duration or repeatedly.
    /// </summary>
    [DisplayName("Mode")]
    [Category("Capture settings")]
    [Display(Order = 200)]
    public RunMode RunMode
    {
        get => _runMode;
        set => NotifyPropertyChanged(ref _runMode, value);
    }

    private NumericParameter<long> _startForDuration;

    /// <summary>
    /// The duration of the measurement in the unit of picoseconds in case RunMode is set to <see cref="RunMode.StartForDuration"/>,
    /// otherwise the formatted string "∞".
    /// </summary>
    [DisplayName("Duration")]
    [Category("Capture settings")]
    public NumericParameter<long> StartForDuration
    {
        get => _startForDuration;
        set => NotifyPropertyChanged(ref _startForDuration, value);
    }

    /// <summary>
    /// This parameter is used in the XAML file since in this context no Converter can be used if
    /// the 'condition' (EnumValue value) is directly bound to the Visible=RunMode in the XAML
    /// file: NumericType is a struct.
    /// </summary>
    [DisplayName("Duration")]
    [Category("Capture settings")]
    public string InfiniteStartForDuration => "∞";

    #region Autosave Settings

    /// <summary>
    /// If enabled the main chart will be saved periodically and at the end for each measurement.
    /// </summary>
    [DisplayName("Autosave data")]
    [ReadOnlyWhileMeasurementRunning]
    [Category("Capture settings")]
    [Description("Save the measurement data periodically (every 60 seconds) and at the end of each measurement.")]
    public bool AutosaveMainData
    {
        get;
        set => NotifyPropertyChanged(ref field, value);
    }

    /// <summary>
    /// If enabled all raw time tags will be saved to a .ttbin file for each measurement. Not available for simulation measurements.
    /// </summary>
    [DisplayName("Autosave time tags")]
    [ReadOnlyWhileMeasurementRunning]
    [Category("Capture settings")]
    [Description("Record all raw time tags to a .ttbin file. Only saves physical input channels (direct measurement inputs or indirect inputs via processors).")]
    public bool AutosaveTimeTags
    {
        get;
        set => NotifyPropertyChanged(ref field, value);
    } = false;

    /// <summary>
    /// Indicates the directory in which the autosave files will be saved. Each manual or repeating measurement will write an autosave file.
    /// </summary>
    [DisplayName("Autosave directory")]
    [ReadOnlyWhileMeasurementRunning]
    [Category("Capture settings")]
    [Description("The directory in which to store the autosave files. A new file will be created for each manual or repeating measurement.")]
    public string AutosaveDirectory
    {
        get;
        set
        {
            // A blank or not fully qualified value is dropped and the previous directory stays.
            // The initial default is written straight to the backing field, so it bypasses this
            // check.
            if (CheckIsFullyQualified(value, "autosave directory"))
            {
                NotifyPropertyChanged(ref field, value);
            }
        }
    } = _defaultAutosaveDirectory.Value;

    /// <summary>
    /// The default directory is resolved from the Splat service locator on the first use of Value,
    /// which is when the first configuration is constructed, not when the type loads.
    /// </summary>
    private static readonly Lazy<string> _defaultAutosaveDirectory = new(() => Locator.Current.GetService<SiDirectory>().DefaultAutosaveDirectory);

    #endregion

    /// <summary>
    /// Indicates whether the measurement is shown in the Main window.
    /// </summary>
    [Browsable(false)]
    public bool IsOpen
    {
        get;
        set => NotifyPropertyChanged(ref field, value);
    }

    /// <summary>
    /// Index of this measurement in a grid
    /// </summary>
    [Browsable(false)]
    public int DisplayIndex
    {
        get;
        set => NotifyPropertyChanged(ref field, value);
    } = -1;

    #endregion

    /// <summary>
    /// Gets or sets the unique Id of this measurement.
    /// </summary>
    public override string Id { get; set; } = MeasurementHelper.CreateUniqueMeasurementId();

    /// <summary>
    /// The base class constructor for the configurations.
    /// </summary>
    protected Configuration()
    {
        // The update interval is expressed in milliseconds (Milli), while the duration below
        // uses picoseconds (Pico).
        UpdateInterval = new(125, 1, 1000) { Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Milli };
        // The first argument, 1_000_000_000_000 in picoseconds, is one second.
        StartForDuration = new(1_000_000_000_000L, 1L, long.MaxValue) { Unit = UnitType.Time, ExpectedUnitFactor = UnitFactor.Pico };
        // GetType() is the concrete nested configuration type, which the matrix maps to its
        // measurement row. Options is virtual and is read here before the derived constructor body
        // runs, so an override must not depend on state set there.
        LegendPosition = ChartFeatureMatrix.GetLegendDefaultPosition(GetType());
        ShowFrequencyCounterInSubchart = Options.DefaultAuxiliaryChart == AuxiliaryChartType.FrequencyCounter;
        // Recomputes color indices whenever a channel group is added, removed or replaced; the
        // subscription ends with Cleanup.
        ChannelGroups.Connect().Subscribe(_ => UpdateColorIndices()).DisposeWith(Cleanup);
        // Also recomputes when the number of channels inside any current group changes, because
        // that changes the total line count.
        ChannelGroups.Connect().MergeMany(group => group.Channels.Connect().CountChanged()).Subscribe(_ => UpdateColorIndices()).DisposeWith(Cleanup);
    }

    /// <summary>
    /// Checks the loaded values and replaces an invalid Id or legend position.
    /// </summary>
    protected override void Validate()
    {
        // Runs on loaded values. Any Id that contains a hyphen is regenerated, so a loaded Id
        // survives only if it has none.
        if (Id.Contains('-'))
        {
            // The Id may be shared with the counterpart in the simulated channel source
            Id = MeasurementHelper.CreateUniqueMeasurementId();
        }

        // A saved file can hold a numeric value outside CornerPosition. Such a value falls back to
        // the matrix default, is logged and is shown as a warning.
        if (!Enum.IsDefined(LegendPosition))
        {
            LegendPosition = ChartFeatureMatrix.GetLegendDefaultPosition(GetType());
            Context.Logger.LogWarning("Parameter 'Legend position' of the measurement {UserMeasurementName} had an invalid value. Replaced with the default.", Name);
            MessagingInteractions.ShowASubtleNotification($"Parameter 'Legend position' of the measurement '{Name}' had an invalid value. Replaced with the default.", NotificationSeverity.Warning);
        }
    }

    /// <summary>
    /// We do not know the working directory of Firefly or Desktop and what the user can provide as relative paths.
    /// Show an error message and return false, without changing anything.
    /// </summary>
    protected bool CheckIsFullyQualified(string path, string parameterDescription)
    {
        // Example: on Windows "C:\data" passes, while "data" (relative) and "\data" (rooted only)
        // fail, as do null and blank strings.
        if (!string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path))
        {
            return true;
        }

        // Without a name, the message identifies the configuration by its type name instead of the
        // measurement name.
        if (string.IsNullOrEmpty(Name))
        {
            // Should not occur as the properties are only available to edit per measurement, not global.
            Checker.ShouldNotBeHere("Ignored the {ParameterDescription} {UserDirectoryPath} of a {ConfigurationType}, it is not a full (rooted) path", [parameterDescription, path, GetType().Name]);
        }
        else
        {
            Checker.ShouldNotBeHere("Ignored the {ParameterDescription} {UserDirectoryPath} of the measurement {UserMeasurementName}, it is not a full (rooted) path", [parameterDescription, path, Name]);
        }

        // Callers such as the AutosaveDirectory setter treat false as keeping the current value.
        return false;
    }

    /// <summary>
    /// Returns a copy. The ID is newly generated.
    /// </summary>
    public Configuration DeepCopy(ConfigurationSerializer serializer)
    {
        // The copy is made by a serialize and deserialize round trip, so only serialized members
        // carry over. JsonIgnore properties come from the new instance.
        var json = serializer.Serialize(this);
        var result = serializer.Deserialize<Configuration>(json, out _);
        // A fresh Id keeps the copy from sharing the original's identity, and the copy starts
        // closed rather than shown in the main window.
        result.Id = MeasurementHelper.CreateUniqueMeasurementId();
        result.IsOpen = false;
        return result;
    }

    /// <summary>
    /// When channels cannot be added, a group counts as a single line whatever its channel count.
    /// </summary>
    protected virtual int GetLineCount(MeasurementChannelList group) => !ChannelOptions.CanAddChannels ? 1 : group.Channels.Count;

    private void UpdateColorIndices()
    {
        // Example: groups with 2 and 3 lines give a total of 5. Because i runs from 0 to 4 across
        // both groups, the first group gets the indices for 0 and 1 of 5 and the second gets those
        // for 2, 3 and 4 of 5.
        var totalChannels = ChannelGroups.Items.Sum(GetLineCount);
        var i = 0;
        foreach (var group in ChannelGroups.Items)
        {
            var groupLines = GetLineCount(group);
            // The builder capacity equals the line count, and MoveToImmutable needs Count to equal
            // Capacity. So GetLineCount must return the same value here as it did for the total
            // above.
            var builder = ImmutableArray.CreateBuilder<int?>(groupLines);
            for (var j = 0; j < groupLines; j++)
            {
                builder.Add(LineColors.GetColorIndex(i++, totalChannels));
            }
            group.ColorIndices = builder.MoveToImmutable();
        }
    }
}
