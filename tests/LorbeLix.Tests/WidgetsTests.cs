using System.ComponentModel;
using System.Globalization;
using Microsoft.Extensions.Logging;
using SciChart.Charting.Model;
using SciChart.Data.Model;
using LorbeLix.Primitives;
using LorbeLix.Widgets;
using LorbeLix.Widgets.Charting;

namespace LorbeLix.Tests;

public class WidgetsTests
{
    [Fact]
    public void TheAxisLabelProviderWritesScientificLabelsWithThreeDecimals()
    {
        var provider = new AxisLabelProvider(AxisLabelNotation.Scientific);

        Assert.Equal("1.235E+004", provider.FormatLabel(12346.0));
        Assert.Equal("1.235E+004", provider.FormatCursorLabel(12346));
        Assert.Equal("-2.500E-003", provider.FormatLabel(-0.0025));
    }

    [Fact]
    public void TheAxisLabelProviderWritesMetricLabelsByDefault()
    {
        var culture = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        try
        {
            var provider = new AxisLabelProvider();

            Assert.Equal("1.2345 k", provider.FormatLabel(1234.5));
            Assert.Equal("2 M", provider.FormatCursorLabel(2_000_000));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public void TheAxisLabelProviderWritesOtherValuesAndNotationsAsTheyAre()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("1234.5", new AxisLabelProvider(AxisLabelNotation.None).FormatLabel(1234.5));
            Assert.Equal("12345", new AxisLabelProvider(AxisLabelNotation.Scientific).FormatLabel(12345L));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TheScopeTickProviderPutsAMajorTickOnEveryWholeNumberInTheRange()
    {
        var provider = new ScopeTickProvider();
        var delta = new DoubleAxisDelta(0.1, 1);

        Assert.Equal([3.0, 4.0, 5.0], provider.GetMajorTicks(new DoubleRange(2.3, 5.8), delta));
        Assert.Equal([-1.0, 0.0, 1.0], provider.GetMajorTicks(new DoubleRange(-1, 1), delta));
        Assert.Empty(provider.GetMajorTicks(new DoubleRange(2.2, 2.8), delta));
        Assert.Empty(provider.GetMajorTicks(new DoubleRange(0, 300), delta));
    }

    [Fact]
    public void TheLogarithmicTickProviderUsesDecadesWhenTheRangeHoldsTwoOrMore()
    {
        var provider = new LogarithmicNumericTickProviderEx();
        var range = new DoubleRange(1, 1000);
        var delta = new DoubleAxisDelta(1, 10);

        var majors = provider.GetMajorTicks(range, delta);
        var minors = provider.GetMinorTicks(range, delta);

        Assert.Equal([1.0, 10.0, 100.0, 1000.0], majors.Select(t => Math.Round(t, 9)));
        Assert.Equal(24, minors.Count);
        Assert.Contains(minors, t => Math.Abs(t - 20) < 1e-9);
        Assert.All(minors, t => Assert.InRange(t, 2, 900 + 1e-9));
    }

    [Fact]
    public void TheLogarithmicTickProviderMergesTicksWhenNoDecadeIsVisible()
    {
        var provider = new LogarithmicNumericTickProviderEx();
        var range = new DoubleRange(2, 5);
        var delta = new DoubleAxisDelta(1, 10);

        Assert.Equal([2.0, 3.0, 4.0, 5.0], provider.GetMajorTicks(range, delta).Select(t => Math.Round(t, 9)));
        Assert.Empty(provider.GetMinorTicks(range, delta));
    }

    [Fact]
    public void TheLogarithmicTickProviderFallsBackToLinearTicksInANarrowRange()
    {
        var provider = new LogarithmicNumericTickProviderEx();
        var range = new DoubleRange(2.1, 2.4);
        var delta = new DoubleAxisDelta(1, 10);

        var majors = provider.GetMajorTicks(range, delta);

        Assert.True(majors.Count >= 2);
        Assert.All(majors, t => Assert.InRange(t, 2.1 - 1e-9, 2.4 + 1e-9));
        var steps = majors.Zip(majors.Skip(1), (a, b) => b - a).ToArray();
        Assert.All(steps, step => Assert.Equal(steps[0], step, 9));
        Assert.Empty(provider.GetMinorTicks(range, delta));
    }

    [Fact]
    public void ALogRecordReportsItsLevelIconWhenSuppressedAndCopiesAsTabbedText()
    {
        var timestamp = new DateTime(2025, 1, 2, 3, 4, 5);
        var record = new LogRecord { Timestamp = timestamp, LogLevel = LogLevel.Warning, Message = "Input 3 overflows" };
        var changed = new List<string?>();
        ((INotifyPropertyChanged)record).PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.Equal((LogLevel.Warning, false), record.LogLevelExtended);

        record.Suppressed = true;

        Assert.Equal([nameof(LogRecord.LogLevelExtended)], changed);
        Assert.Equal((LogLevel.Warning, true), record.LogLevelExtended);
        Assert.Equal($"Warning \tInput 3 overflows \t{timestamp.ToString(CultureInfo.CurrentCulture)}", record.ToString());
    }
}
