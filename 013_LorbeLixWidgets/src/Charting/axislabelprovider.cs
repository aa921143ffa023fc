/*
 * Formats SciChart numeric axis and cursor labels, either in three-decimal exponent form with
 * invariant culture or through ToMetricString, as chosen once at construction. Only double and int
 * values are formatted this way; any other value uses its own ToString.
 */
using System;
using System.Globalization;
using LorbeLix.Foundation;
using SciChart.Charting.Visuals.Axes.LabelProviders;

namespace LorbeLix.Widgets.Charting
{
    public class AxisLabelProvider : NumericLabelProvider
    {
        private readonly AxisLabelNotation _notation;

        public AxisLabelProvider(AxisLabelNotation notation)
            => _notation = notation;

        /// <summary>
        /// The parameterless constructor defaults to metric notation.
        /// </summary>
        public AxisLabelProvider()
            => _notation = AxisLabelNotation.Metric;

        public override string FormatLabel(IComparable dataValue)
            => GetFormattedString(dataValue);

        public override string FormatCursorLabel(IComparable dataValue)
            => GetFormattedString(dataValue);

        /// <summary>
        /// "E3" keeps three decimals in the mantissa: 12345.0 becomes "1.235E+004". A notation
        /// other than these two cases, or a value that is neither double nor int (a long, for
        /// example), falls through to plain ToString, which uses the current culture.
        /// </summary>
        private string GetFormattedString(IComparable dataValue)
        {
            if (dataValue is double dataValueAsDouble)
            {
                switch (_notation)
                {
                    case AxisLabelNotation.Scientific:
                        return dataValueAsDouble.ToString("E3", CultureInfo.InvariantCulture);
                    case AxisLabelNotation.Metric:
                        return dataValueAsDouble.ToMetricString();
                }
            }
            else if (dataValue is int dataValueAsInt)
            {
                switch (_notation)
                {
                    case AxisLabelNotation.Scientific:
                        return dataValueAsInt.ToString("E3", CultureInfo.InvariantCulture);
                    case AxisLabelNotation.Metric:
                        return dataValueAsInt.ToMetricString();
                }
            }

            return dataValue.ToString();
        }
    }
}
