/*
 * Parses a fixed text table into one flag string per measurement and answers chart questions from
 * it: whether a feature exists for a measurement or configuration type, whether it starts switched
 * on, and which corner the legend starts in. Each lookup first maps the given type to a row key
 * through TypeToKey, then indexes the row's characters by the ChartFeature value. A debug-only
 * self-check compares the table against the enum and against the measurement types found at run
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base;

// WARNING:
// Keep consistent with ChartFeature, the strings here are not checked at compile time.
public static class ChartFeatureMatrix
{
    /// <summary>
    /// Each line is trimmed, which also drops a trailing \r, then split at its first space into a
    /// name and its columns, and the spaces are removed from the columns. For example, "Counter . o
    /// . L . . x" becomes key "CounterMeasurement" with value ".o.L..x".
    /// </summary>
    private static readonly Dictionary<string, string> _featureStrings =
        _matrix.Split("\n")
            .Select((string line) => line.Trim().Split(' ', 2))
            .ToDictionary(pair => pair[0] + "Measurement", pair => pair[1].Replace(" ", ""));


    /// <summary>
    /// Only '.' means unavailable, so 'o', 'x' or a legend letter all count as available. An
    /// unlisted type throws from the dictionary indexer.
    /// </summary>
    [Pure]
    public static bool IsFeatureAvailable(Type measurementOrConfigurationType, ChartFeature feature)
        => _featureStrings[TypeToKey(measurementOrConfigurationType)][(int)feature] != '.';


    [Pure]
    public static bool IsFeatureOnByDefault(Type measurementOrConfigurationType, ChartFeature feature)
        => _featureStrings[TypeToKey(measurementOrConfigurationType)][(int)feature] == 'x';


    /// <summary>
    /// A '.' in the legend column falls back to top right, so Countrate and TimeDifferences get
    /// TopRight. Any letter outside this set, such as 'o', throws.
    /// </summary>
    [Pure]
    public static CornerPosition GetLegendDefaultPosition(Type measurementOrConfigurationType)
        => _featureStrings[TypeToKey(measurementOrConfigurationType)][(int)ChartFeature.LegendDefaultPosition] switch
        {
            '.' or 'R' => CornerPosition.TopRight,
            'r' => CornerPosition.BottomRight,
            'l' => CornerPosition.BottomLeft,
            'L' => CornerPosition.TopLeft,
            _ => throw Checker.NewWrongPlaceException()
        };


    /// <summary>
    /// Configuration types are mapped to the type that declares them, and simulation measurements
    /// to their base type, so both share the row of the measurement they belong to.
    /// </summary>
    [Pure]
    private static string TypeToKey(Type type)
    {
        if (MeasurementHelper.IsConfigurationType(type))
        {
            type = type.DeclaringType.NotNull();
        }

        if (MeasurementHelper.IsSimulationMeasurement(type))
        {
            return type.BaseType.NotNull().Name;
        }

        return type.Name;
    }


    /// <summary>
    /// Calls are dropped outside DEBUG builds. Each lookup for a type whose name ends in
    /// Measurement throws if its row is missing, and the final check requires as many rows as there
    /// are non-simulation measurement types.
    /// </summary>
    [Conditional("DEBUG")]
    private static void FeatureStringTest()
    {
        int featureStringLength = Enum.GetValues<ChartFeature>().Length;

        foreach (var featureString in _featureStrings.Values)
        {
            Checker.MustBe(featureString.Length == featureStringLength
                && featureString.All(c => ".oxRrLl".Contains(c)));
        }

        int measurementTypeCount = 0;
        foreach (var type in AppDomain.CurrentDomain.GetAssemblies().Single(assembly => assembly.GetName().Name == "Measurements").GetTypes())
        {
            if (type.Name.EndsWith("Measurement"))
            {
                IsFeatureAvailable(type, ChartFeature.LogX);
                IsFeatureAvailable(type, ChartFeature.LogY);
                IsFeatureAvailable(type, ChartFeature.FixedRatio);
                IsFeatureOnByDefault(type, ChartFeature.LogX);
                IsFeatureOnByDefault(type, ChartFeature.LogY);
                IsFeatureOnByDefault(type, ChartFeature.FixedRatio);
                GetLegendDefaultPosition(type);
                IsFeatureAvailable(type, ChartFeature.ExportMainData);

                if (!MeasurementHelper.IsSimulationMeasurement(type))
                {
                    ++measurementTypeCount;
                }
            }
        }

        Checker.MustBe(_featureStrings.Count == measurementTypeCount);
    }


    private const string _matrix =
        """
            Correlation            .    o    .    R    x    x   x
            CountBetweenMarkers    .    o    .    R    x    x   x
            Counter                .    o    .    L    .    .   x
            Countrate              .    o    .    .    .    .   x
            FileWriter             .    .    .    R    .    .   .
            FrequencyCounter       .    o    .    L    .    .   x
            FrequencyStability     x    x    .    R    x    .   x
            Histogram              .    o    .    R    x    x   x
            Histogram2D            .    .    o    .    x    x   x
            HistogramLogBins       x    o    .    R    x    x   x
            PhaseNoise             .    .    .    R    x    x   x
            PulsePerSecondMonitor  .    .    .    R    .    .   x
            Scope                  .    .    .    R    x    x   x
            StartStop              .    o    .    R    x    x   x
            TimeDifferences        .    o    .    .    x    x   x
        """;
}
