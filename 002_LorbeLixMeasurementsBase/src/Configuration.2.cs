/*
 * Base for measurement configurations: it holds the capture, autosave and chart presentation
 * settings that the UI edits, raising change notifications through the shared setter helper. The
 * constructor derives the legend corner and the auxiliary chart choice from the concrete type.
 * Validate repairs loaded values that are no longer acceptable, and DeepCopy clones a
 * configuration through a serializer round trip.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using JetBrains.Annotations;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base.ApplicationState;
using LorbeLix.Measurements.Base.FileReaders;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using Splat;

namespace LorbeLix.Measurements.Base;

public abstract class Configuration : ConfigurationBase
{
    private bool showFrequencyCounterInSubchart;
    private CornerPosition legendPosition;


    [Browsable(false), PresentationParameter]
    public bool ShowFrequencyCounterInSubchart
    {
        get => showFrequencyCounterInSubchart;
        set => NotifyPropertyChanged(ref showFrequencyCounterInSubchart, value);
    }


    [Browsable(false)]
    public bool IsXAxisLogarithmic { get; set; }


    [Browsable(false)]
    public bool IsYAxisLogarithmic { get; set; }


    [Browsable(false)]
    public CornerPosition LegendPosition
    {
        get => legendPosition;
        set => NotifyPropertyChanged(ref legendPosition, value);
    }


    /// <summary>
    /// Created per instance with NaN bounds. The property is init-only, so the object itself is
    /// replaced only at creation or deserialization, while its bounds stay editable.
    /// </summary>
    [Browsable(false)]
    public AxesLimits AxesLimits { get; init; } = new();


    /// <summary>
    /// Computed once at construction and reused for every new configuration.
    /// </summary>
    private static readonly Lazy<string> _defaultAutosaveDirectory = new(() => Locator.Current.GetService<SiDirectory>().DefaultAutosaveDirectory);

    /// <summary>
    /// The Lazy resolves the SiDirectory service through Splat when the first configuration is
    /// built, and every later configuration gets the same default.
    /// </summary>
    private string autosaveDirectory = _defaultAutosaveDirectory.Value;
    private int displayIndex = -1;
    private bool isOpen;
    private bool autosaveMainData;

    /// <summary>
    /// Virtual so that a derived type can supply other options. The base returns a fresh default on
    /// each read, with Counter as the auxiliary chart.
    /// </summary>
    [Browsable(false), JsonIgnore]
    public virtual ConfigurationOptions Options => new();

    /// <summary>
    /// Both derived settings read the runtime type. GetType() must resolve to a row of
    /// ChartFeatureMatrix or the constructor throws. Options is a virtual call made before the
    /// derived constructor body runs, so an override must not rely on state that body sets.
    /// </summary>
    protected Configuration()
    {
        UpdateInterval = new(125, 1, 1000) { Unit = UnitType.Seconds, ExpectedUnitFactor = UnitFactor.Milli };
        // The duration value is in picoseconds, so 1_000_000_000_000 ps is one second.
        StartForDuration = new(1_000_000_000_000, 1, long.MaxValue) { Unit = UnitType.Seconds, ExpectedUnitFactor = UnitFactor.Pico };
        LegendPosition = ChartFeatureMatrix.GetLegendDefaultPosition(GetType());
        ShowFrequencyCounterInSubchart = Options.DefaultAuxiliaryChart == AuxiliaryChartType.FrequencyCounter;
    }


    public override string Id { get; set; } = MeasurementHelper.CreateUniqueMeasurementId();


    [DisplayName("Update interval"), Category("Display")]
    [Display(Order = 900)]
    [Browsable(false)]
    public NumericParameter<int> UpdateInterval { get; set; }


    private RunMode runMode;
    
    [DisplayName("Mode"), Category("Capture settings")]
    [Display(Order=200)]
    public RunMode RunMode
    {
        get => runMode;
        set => NotifyPropertyChanged(ref runMode, value);
    }


    [DisplayName("Duration"), Category("Capture settings")]
    public NumericParameter<long> StartForDuration
    {
        get => startForDuration;
        set => NotifyPropertyChanged(ref startForDuration, value);
    }
    private NumericParameter<long> startForDuration;


    /// <summary>
    /// Read-only text shown under the same Duration label, holding the infinity sign (U+221E).
    /// </summary>
    [DisplayName("Duration"), Category("Capture settings")]
    public string InfiniteStartForDuration => "\u221e";


    [ReadOnlyWhileMeasurementRunning, DisplayName("Autosave data"), Category("Capture settings"),
        Description("Save the measurement data periodically (every 60 seconds) and at the end of each measurement.")]
    public bool AutosaveMainData
    {
        get => autosaveMainData;
        set => NotifyPropertyChanged(ref autosaveMainData, value);
    }


    [ReadOnlyWhileMeasurementRunning, DisplayName("Autosave directory"), Category("Capture settings"),
        Description("The directory in which to store the data. " +
                    "A new file will be created for each manual or repeating measurement.")]
    public string AutosaveDirectory
    {
        get => autosaveDirectory;
        set => NotifyPropertyChanged(ref autosaveDirectory, value);
    }


    [Browsable(false)]
    public bool IsOpen
    {
        get => isOpen;
        set => NotifyPropertyChanged(ref isOpen, value);
    }


    [Browsable(false)]
    public int DisplayIndex
    {
        get => displayIndex;
        set => NotifyPropertyChanged(ref displayIndex, value);
    }


    /// <summary>
    /// An Id containing a hyphen is swapped for a fresh unique id. A legend position outside the
    /// enum's defined values, such as a number read from an edited file, is reset to the type's
    /// default and reported once per session.
    /// </summary>
    protected override void Validate()
    {
        if (Id.Contains('-'))
        {
            Id = MeasurementHelper.CreateUniqueMeasurementId();
        }

        if (!Enum.IsDefined(LegendPosition))
        {
            LegendPosition = ChartFeatureMatrix.GetLegendDefaultPosition(GetType());

            MessagingInteractions.ShowASubtleNotification(
                $"Parameter 'Legend position' of the measurement '{Name}' had an invalid value. Replaced with the default.",
                NotificationSeverity.Warning, lingerTimeInMilliseconds: null, showOncePerSession: true);
        }
    }


    /// <summary>
    /// Only what the serializer writes is copied, so JsonIgnore members are not carried over. The
    /// copy gets a new unique Id, so the copy and its source do not share one, and it starts
    /// closed.
    /// </summary>
    public Configuration DeepCopy(ConfigurationSerializer serializer)
    {
        var copy = serializer.Deserialize<Configuration>(serializer.Serialize(this), out _);
        copy.Id = MeasurementHelper.CreateUniqueMeasurementId();
        copy.IsOpen = false;
        
        return copy;
    }
}
