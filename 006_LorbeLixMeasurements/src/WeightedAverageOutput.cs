/*
 * Describes one output head of a weighted average: a weight, a search window given as start and
 * end in picoseconds, and a display name that prefers an explicit name over an implicit one. A
 * reactive subscription set up in the constructor keeps IsSearchWindowValid true only while the
 * end exceeds the start.
 */
using System.Text.Json.Serialization;
using LorbeLix.Foundation;
using LorbeLix.Primitives;
using ReactiveUI;
using LorbeLix.Measurements.Base;
using WA = ElriVik.TimeTagger.WeightedAverage;

namespace LorbeLix.Measurements;

public class WeightedAverageOutput : NotifierPropertyChanged, IProcessorHead
{
    public NumericParameter<double> Weight { get; init; }

    string _implicitName = "";

    [JsonIgnore]
    public string Name
    {
        // A null or empty ExplicitName falls back to ImplicitName.
        get => string.IsNullOrEmpty(ExplicitName) ? ImplicitName : ExplicitName;
    }
    
    [JsonIgnore]
    public string ImplicitName
    {
        get => _implicitName;
        // Name is also notified because it is derived from both name fields.
        set => NotifyPropertiesChanged(ref _implicitName, value, nameof(Name), nameof(ImplicitName));
    }

    string _explicitName = "";
    public string ExplicitName
    {
        get => _explicitName;
        set => NotifyPropertiesChanged(ref _explicitName, value, nameof(Name), nameof(ExplicitName));
    }

    /// <summary>
    /// Init-only, so the window parameters are replaced only during construction or an object
    /// initializer; later edits go through their Value.
    /// </summary>
    public NumericParameter<long> SearchWindowStart { get => _searchWindowStart; init => NotifyPropertyChanged(ref _searchWindowStart, value); }
    public NumericParameter<long> SearchWindowEnd { get => _searchWindowEnd; init => NotifyPropertyChanged(ref _searchWindowEnd, value); }

    bool _isSearchWindowValid;
    [JsonIgnore]
    public bool IsSearchWindowValid { get => _isSearchWindowValid; private set => NotifyPropertyChanged(ref _isSearchWindowValid, value); }



    readonly NumericParameter<long> _searchWindowStart;

    readonly NumericParameter<long> _searchWindowEnd;
                                                      
    public WeightedAverageOutput()
    {
        Weight = new NumericParameter<double>(0, WA.WEIGHT_MIN, WA.WEIGHT_MAX);

        SearchWindowStart = new NumericParameter<long>(0, 0, WA.MAX_WINDOW)
        {
            Unit = UnitType.Time,
            ExpectedUnitFactor = UnitFactor.Pico,
        };
        // The defaults of start 0 and end 100 give a valid window; the end's lower bound of 1
        // keeps it above the start's minimum of 0.
        SearchWindowEnd = new NumericParameter<long>(100, 1, WA.MAX_WINDOW)
        {
            Unit = UnitType.Time,
            ExpectedUnitFactor = UnitFactor.Pico,
        };
        // Tracks the nested Value of both parameters and emits the current state at once. For
        // example, start 100 and end 100 gives false, because the comparison is strict.
        this.WhenAnyValue(
                o => o.SearchWindowStart.Value, 
                o => o.SearchWindowEnd.Value, 
                (start, end) => end > start
            )
            .Subscribe(isValid => IsSearchWindowValid = isValid);
    }
}
