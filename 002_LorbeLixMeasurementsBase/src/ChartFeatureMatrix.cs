/*
 * Maps each measurement type to a row of one-character chart feature flags parsed from a text
 * table, and answers feature and legend queries from it. Each table line is trimmed, which also
 * drops a carriage return, and split at the first space into name and flags. The flags are
 * stripped of spaces into a seven-character string keyed by the name plus "Measurement". TypeToKey
 * first maps configuration and simulation types to the row they share.
 */
using System.Diagnostics;
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Provides the chart features supported by each measurement type.
/// </summary>
public static class ChartFeatureMatrix
{
    /// <summary>
    /// Each column starting from column 1 has 7 characters:
    /// - x: supported by default
    /// - o: supported
    /// - .: unsupported
    /// - L: legend default left
    /// - R: legend default right
    /// - l: data legend default left (entries+scales)
    /// - r: data legend default right (entries+scales)
    /// </summary>
    private const string _matrix =
        """
            Correlation            .    o    .    R    x    x   x
            CountBetweenMarkers    .    o    .    R    x    x   x
            Counter                .    o    .    L    .    .   x
            Countrate              .    o    .    .    .    .   x
            FileWriter             .    .    .    R    .    .   .
            FrequencyCounter       .    o    .    L    .    .   x
            FrequencyStability     x    x    .    R    x    .   x
            HeraldedG2             .    o    .    R    x    x   x
            Histogram              .    o    .    R    x    x   x
            Histogram2D            .    .    o    .    x    x   x
            HistogramLogBins       x    o    .    R    x    x   x
            PhaseNoise             .    .    .    R    x    x   x
            PulsePerSecondMonitor  .    .    .    R    .    .   x
            Scope                  .    .    .    R    x    x   x
            StartStop              .    o    .    R    x    x   x
            TimeDifferences        .    o    .    .    x    x   x
        """;

    /// <summary>
    /// Dictionary with strings of length 7, indexed by the <see cref="ChartFeature"/> of the matrix above.
    /// </summary>
    private static readonly Dictionary<string, string> _featureStrings =
        _matrix.Split("\n").Select(line => line.Trim().Split(' ', 2)).ToDictionary(pair => pair[0] + "Measurement",
            pair => pair[1].Replace(" ", ""));

    /// <summary>
    /// Indicates whether or not the specified <see cref="ChartFeature"/> is available for the given measurement or configuration
    /// type.
    /// </summary>
    public static bool IsFeatureAvailable(Type measurementOrConfigurationType, ChartFeature feature)
    {
        // The key lookup throws KeyNotFoundException for a type without a row. The feature's enum
        // value is the column index, so the ChartFeature order must match the table columns. Both
        // 'x' and 'o' count as available.
        var featureString = _featureStrings[TypeToKey(measurementOrConfigurationType)];
        return featureString[(int)feature] != '.';
    }

    /// <summary>
    /// Indicates whether or not the specified <see cref="ChartFeature"/> is turned on by default for the given measurement or
    /// configuration type.
    /// </summary>
    public static bool IsFeatureOnByDefault(Type measurementOrConfigurationType, ChartFeature feature)
    {
        var featureString = _featureStrings[TypeToKey(measurementOrConfigurationType)];
        // Only 'x' means on by default, so an available 'o' feature starts off.
        return featureString[(int)feature] == 'x';
    }

    /// <summary>
    /// Indicates the default legend position for the given measurement or configuration type.
    /// </summary>
    public static CornerPosition GetLegendDefaultPosition(Type measurementOrConfigurationType)
    {
        // Column 3 is the legend column. Example: Counter has the flags ".o.L..x", so index 3 is
        // 'L' and the result is TopLeft. Countrate has '.' there and falls back to TopRight.
        var featureString = _featureStrings[TypeToKey(measurementOrConfigurationType)];
        // The legend column
        return featureString[3] switch
        {
            '.' or 'R' => CornerPosition.TopRight,
            'L' => CornerPosition.TopLeft,
            'r' => CornerPosition.BottomRight,
            'l' => CornerPosition.BottomLeft,
            _ => throw Checker.NewWrongPlaceException()
        };
    }

    /// <summary>
    /// Convert the (nested for configurations) type to the feature-string key.
    /// </summary>
    private static string TypeToKey(Type type)
    {
        // Configuration types are nested in their measurement, so the declaring type supplies the
        // row.
        if (MeasurementHelper.IsConfigurationType(type))
        {
            type = type.DeclaringType.NotNull();
        }

        // A simulation measurement uses the name of its base type, so it shares the row of the
        // measurement it derives from.
        return MeasurementHelper.IsSimulationMeasurement(type) ? type.BaseType.NotNull().Name : type.Name;
    }

    /// <summary>
    /// The Conditional attribute removes every call to this method from builds without the DEBUG
    /// symbol.
    /// </summary>
    [Conditional("DEBUG")]
    private static void FeatureStringTest()
    {
        // Each flag string must have exactly one character per ChartFeature value and use only the
        // documented flag letters.
        var featureStringLength = Enum.GetValues<ChartFeature>().Length;

        foreach (var featureString in _featureStrings.Values)
        {
            Checker.MustBe(featureString.Length == featureStringLength && featureString.All(c => ".oxRrLl".Contains(c)));
        }

        var measurementTypeCount = 0;
        // Single throws unless exactly one loaded assembly is named Measurements.
        foreach (var type in AppDomain
                            .CurrentDomain.GetAssemblies()
                            .Single(assembly => assembly.GetName().Name == "Measurements")
                            .GetTypes())
        {
            // Running every lookup for each measurement type makes a missing row or an unknown
            // legend letter throw here.
            if (type.Name.EndsWith("Measurement"))
            {
                // The methods should not throw exceptions
                _ = IsFeatureAvailable(type, ChartFeature.LogX);
                _ = IsFeatureAvailable(type, ChartFeature.LogY);
                _ = IsFeatureAvailable(type, ChartFeature.FixedRatio);
                _ = IsFeatureOnByDefault(type, ChartFeature.LogX);
                _ = IsFeatureOnByDefault(type, ChartFeature.LogY);
                _ = IsFeatureOnByDefault(type, ChartFeature.FixedRatio);
                _ = GetLegendDefaultPosition(type);
                _ = IsFeatureAvailable(type, ChartFeature.ExportMainData);
                // Simulation measurements reuse their base row, so only the others are counted.
                if (!MeasurementHelper.IsSimulationMeasurement(type))
                {
                    measurementTypeCount++;
                }
            }
        }

        // Equal counts, together with every type finding its row, mean the table has no row
        // without a measurement type.
        Checker.MustBe(_featureStrings.Count == measurementTypeCount);
    }
}
