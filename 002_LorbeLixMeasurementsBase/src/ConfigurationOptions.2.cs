/*
 * Immutable set of per-type options that Configuration reads to shape its UI and defaults.
 */
using System.Text.Json.Serialization.Metadata;
using JetBrains.Annotations;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base.ApplicationState;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base;

public readonly record struct ConfigurationOptions
{
    public bool ShowReferenceClockUi { get; init; }
    /// <summary>
    /// The initializer applies on new(), which Configuration.Options uses;
    /// default(ConfigurationOptions) leaves this at the enum's zero value.
    /// </summary>
    public AuxiliaryChartType DefaultAuxiliaryChart { get; init; } = AuxiliaryChartType.Counter;
    public bool IsAutosaveAvailable { get; init; }
}
