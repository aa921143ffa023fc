/*
 * Turns numeric axis values into tick and cursor labels in one notation fixed at construction,
 * metric by default. Both label methods share GetFormattedString, so ticks and the cursor read
 * alike. Doubles and ints get either scientific or metric text. Any other value type, or any other
 * notation, falls back to ToString.
 */
using System.Globalization;
using SciChart.Charting.Visuals.Axes.LabelProviders;
using LorbeLix.Foundation;

namespace LorbeLix.Widgets.Charting;

public class AxisLabelProvider : NumericLabelProvider {
    private readonly AxisLabelNotation _notation;

    public AxisLabelProvider(AxisLabelNotation notation) {
        _notation = notation;
    }

    public AxisLabelProvider() {
        _notation = AxisLabelNotation.Metric;
    }

    public override string? FormatLabel(IComparable dataValue) {
        return GetFormattedString(dataValue);
    }

    public override string FormatCursorLabel(IComparable dataValue) {
        return GetFormattedString(dataValue);
    }


    private string? GetFormattedString(IComparable dataValue) {
        switch (dataValue) {
            // Scientific uses three decimals in invariant culture, so 1500 becomes 1.500E+003
            // whatever the locale.
            case double value:
                return _notation switch {
                    AxisLabelNotation.Scientific => value.ToString("E3", CultureInfo.InvariantCulture),
                    AxisLabelNotation.Metric => value.ToMetricString(),
                    _ => dataValue.ToString()
                };
            case int value:
                return _notation switch {
                    AxisLabelNotation.Scientific => value.ToString("E3", CultureInfo.InvariantCulture),
                    AxisLabelNotation.Metric => value.ToMetricString(),
                    _ => dataValue.ToString()
                };
            default:
                return dataValue.ToString();
        }
    }
}
