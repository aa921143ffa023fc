namespace LorbeLix.Measurements.Base;

/// <summary>
/// Configuration class for config.
/// </summary>
public readonly record struct ConfigurationOptions
{
    public ConfigurationOptions() { }

    /// <summary>
    /// Indicates whether or not the device and RF config controls are visible. True for all but the log configuration.
    /// </summary>
    public bool ShowReferenceClockUi { get; init; } = false;

    /// <summary>
    /// The default auxiliary chart to be shown in the lower panel of the main window. Can be
    /// changed anytime by the user by showing or hiding the auxiliary chart
    /// (FrequencyCounterMeasurement chart).
    /// </summary>
    public AuxiliaryChartType DefaultAuxiliaryChart { get; init; } = AuxiliaryChartType.Counter;

    /// <summary>
    /// If set to true, the autosave 'data' configuration parameter will be available when
    /// editing measurement settings.
    /// </summary>
    public bool IsAutosaveDataAvailable { get; init; } = false;

    /// <summary>
    /// If set to true, the autosave 'time tags' configuration parameter will be available when
    /// editing measurement settings.
    /// </summary>
    public bool IsAutosaveTimeTagsAvailable { get; init; } = false;

    /// <summary>
    /// If set to true, the curve fitting <see cref="ChartFeature"/> is supported.
    /// </summary>
    public bool IsFittingAvailable { get; init; } = false;
};
