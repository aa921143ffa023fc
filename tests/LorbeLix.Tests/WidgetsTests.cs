/*
 * Checks the chart helpers of the widgets library. These cover axis label formatting by notation
 * and culture, tick placement on a scope axis and a logarithmic axis, a log record's change notice
 * and text form, and what two chart populators build from measurements on the virtual device.
 * Tests whose output depends on the culture pin it to the invariant culture and restore it in
 * finally. ChartPopulatorWidgetsTests makes populators without running their constructors, writes
 * the measurement into a named private field on the type or its bases, and calls their private
 * series-building methods through reflection.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using CounterData = ElriVik.TimeTagger.CounterData;
using Microsoft.Extensions.Logging;
using SciChart.Charting.Model;
using SciChart.Charting.Model.DataSeries;
using SciChart.Data.Model;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using LorbeLix.Widgets;
using LorbeLix.Widgets.Charting;

namespace LorbeLix.Tests;

/// <summary>
/// Needs no device or measurement: each test builds a helper and checks its output directly.
/// </summary>
public class WidgetsTests
{
    [Fact]
    public void TheAxisLabelProviderWritesScientificLabelsWithThreeDecimals()
    {
        var provider = new AxisLabelProvider(AxisLabelNotation.Scientific);

        // 12346 is written as 1.235 with a signed three-digit exponent. The cursor label, given an
        // integer, is formatted the same way.
        Assert.Equal("1.235E+004", provider.FormatLabel(12346.0));
        Assert.Equal("1.235E+004", provider.FormatCursorLabel(12346));
        // Negative values and negative exponents follow the same pattern, as in -2.500E-003 for
        // -0.0025.
        Assert.Equal("-2.500E-003", provider.FormatLabel(-0.0025));
    }

    [Fact]
    public void TheAxisLabelProviderWritesMetricLabelsByDefault()
    {
        var culture = CultureInfo.CurrentUICulture;
        // This test pins CurrentUICulture and puts it back in finally, so other tests see the
        // culture they started with.
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        try
        {
            var provider = new AxisLabelProvider();

            // 1234.5 becomes 1.2345 with the prefix k, and 2,000,000 becomes 2 with M: the value
            // is scaled by a power of a thousand, and the prefix follows a space.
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
        // Here CurrentCulture, not the UI culture, is the one pinned.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // None writes the double as it is, and with Scientific notation a long is still
            // written unchanged.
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

        // Between 2.3 and 5.8 the whole numbers are 3, 4 and 5. The ends of a range count when
        // they are whole, as -1 and 1 show, and a range holding no whole number gets no tick.
        Assert.Equal([3.0, 4.0, 5.0], provider.GetMajorTicks(new DoubleRange(2.3, 5.8), delta));
        Assert.Equal([-1.0, 0.0, 1.0], provider.GetMajorTicks(new DoubleRange(-1, 1), delta));
        Assert.Empty(provider.GetMajorTicks(new DoubleRange(2.2, 2.8), delta));
        // A range as wide as 0 to 300 also gets no major tick from this provider.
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

        // Majors fall on 1, 10, 100 and 1000, rounded to nine places to absorb floating error.
        // Minors are 2 to 9 times each of the three lower decades, 8 × 3 = 24 ticks, running from
        // 2 up to 900.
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

        // With no decade inside 2 to 5, the whole numbers 2, 3, 4 and 5 become majors, and no
        // minors are drawn.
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

        // No whole number lies between 2.1 and 2.4, so linear ticks are used: at least two, all
        // within the range, spaced evenly to nine decimals.
        Assert.True(majors.Count >= 2);
        Assert.All(majors, t => Assert.InRange(t, 2.1 - 1e-9, 2.4 + 1e-9));
        var steps = majors.Zip(majors.Skip(1), (a, b) => b - a).ToArray();
        Assert.All(steps, step => Assert.Equal(steps[0], step, 9));
        Assert.Empty(provider.GetMinorTicks(range, delta));
    }

    [Fact]
    public void ALogRecordReportsItsLevelIconWhenSuppressedAndCopiesAsTabbedText()
    {
        // A fixed timestamp keeps the expected text stable under the current culture.
        var timestamp = new DateTime(2025, 1, 2, 3, 4, 5);
        var record = new LogRecord { Timestamp = timestamp, LogLevel = LogLevel.Warning, Message = "Input 3 overflows" };
        var changed = new List<string?>();
        ((INotifyPropertyChanged)record).PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // LogLevelExtended pairs the level with the Suppressed flag.
        Assert.Equal((LogLevel.Warning, false), record.LogLevelExtended);

        record.Suppressed = true;

        // Setting Suppressed raises a change for LogLevelExtended alone, not for Suppressed
        // itself.
        Assert.Equal([nameof(LogRecord.LogLevelExtended)], changed);
        Assert.Equal((LogLevel.Warning, true), record.LogLevelExtended);
        // ToString joins the level, the message and the timestamp, with a space and a tab after
        // each but the last.
        Assert.Equal($"Warning \tInput 3 overflows \t{timestamp.ToString(CultureInfo.CurrentCulture)}", record.ToString());
    }
}

/// <summary>
/// Chart populators fed what a measurement on the virtual device measured. A populator's
/// constructor takes chart controls (WPF), so it is made uninitialized, given only the measurement
/// it reads, and its series-building method is called by reflection.
/// </summary>
[Collection(nameof(MeasurementsTests))]
public class ChartPopulatorWidgetsTests
{
    // The virtual device and the services a measurement's configuration needs.
    static ChartPopulatorWidgetsTests() => RuntimeHelpers.RunClassConstructor(typeof(MeasurementsTests).TypeHandle);

    private static object Populator(string name, string field, IMeasurement measurement)
    {
        // The type is looked up by name in the widgets assembly, throwing if it is absent, and
        // created without running a constructor, so no chart control is needed.
        var type = typeof(ScopeTickProvider).Assembly.GetType($"LorbeLix.Widgets.Charting.{name}", true)!;
        var populator = RuntimeHelpers.GetUninitializedObject(type);
        // Walks the type and each base type, because the named field may be declared on a base
        // class.
        for (var t = type; t is not null; t = t.BaseType)
            t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)?.SetValue(populator, measurement);
        return populator;
    }

    private static object Invoke(object populator, string method, object[] arguments, params Type[] typeArguments)
    {
        // Only non-public instance methods are searched; when type arguments are given, the method
        // is closed over them, as ConvertMatrixToDataSeries needs int.
        var info = populator.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!;
        return (typeArguments.Length == 0 ? info : info.MakeGenericMethod(typeArguments)).Invoke(populator, arguments)!;
    }

    [Fact]
    public void ACounterPopulatorDrawsEachChannelsCountsOverTheBinTimesInSeconds()
    {
        var combiner = MeasurementFactory.Create<CombinerProcessor>();
        combiner.Configuration.SingleChannelGroup.AddChannel(MeasurementsTests.Input(1));
        combiner.Configuration.SingleChannelGroup.AddChannel(MeasurementsTests.Input(2));
        var counter = MeasurementFactory.Create<CounterMeasurement>();
        counter.Configuration.SingleChannelGroup.AddChannel(MeasurementsTests.Input(3));
        counter.Configuration.SingleChannelGroup.AddChannel(combiner);
        counter.Configuration.BinWidth.Value = 1_000_000_000;
        counter.Configuration.NCounts.Value = 10;
        // The combined channel is started for the counter's configuration id before the counter is
        // measured.
        combiner.StartChannel(counter.Configuration.Id);
        var backendData = (CounterData)Assert.Single(MeasurementsTests.Measure(counter, 10_000_000_000)).BackendData;
        var populator = Populator("CounterChartPopulator", "_counterMeasurement", counter);

        // What UpdateMainChart hands on to the chart, without the chart.
        var timeStamps = Array.ConvertAll(backendData.getIndex(), x => x * 1e-12);
        var series = ((IEnumerable<IDataSeries>)Invoke(populator, "ConvertMatrixToDataSeries", [timeStamps, backendData.getData()], typeof(int))).ToList();

        // One series per channel, named after the channel, in the order the channels were added.
        Assert.Equal(["3", combiner.ToString()], series.Select(line => line.SeriesName));
        Assert.All(series, line => Assert.Equal(Enumerable.Range(0, 10).Select(bin => bin * 1e-3), line.XValues.Cast<double>(), (a, b) => Math.Abs(a - b) < 1e-12));
        // Each bin of input 3 holds about 800 counts, and the combined channel about 1600, twice
        // as many.
        Assert.All(series[0].YValues.Cast<int>(), count => Assert.InRange(count, 799, 801));
        Assert.All(series[1].YValues.Cast<int>(), count => Assert.InRange(count, 1599, 1601));
        counter.Dispose();
        combiner.Dispose();
    }

    [Fact]
    public void AHistogramPopulatorDrawsTheHistogramAsOneLineInItsGroupsColor()
    {
        var histogram = MeasurementFactory.Create<HistogramMeasurement>();
        // The histogram's group already holds two channel slots, so inputs 1 and 2 are set into
        // them rather than added.
        histogram.Configuration.SingleChannelGroup.Channels.Items[0].Channel = MeasurementsTests.Input(1);
        histogram.Configuration.SingleChannelGroup.Channels.Items[1].Channel = MeasurementsTests.Input(2);
        histogram.Configuration.BinWidth.Value = 20;
        histogram.Configuration.NCounts.Value = 15;
        var data = MeasurementsTests.Measure(histogram, 1_000_000_000);
        var populator = Populator("HistogramChartPopulator", "_measurement", histogram);

        // Each line is a ChartUtilities.ChartDataSeries, read by reflection: naming ChartUtilities here can
        // start PresentationCore (its palette colours), whose start-up needs Windows' own libraries.
        var line = Assert.Single((IEnumerable<object>)Invoke(populator, "GetLinesAndFittedCurves", [data]));
        // Reads one property of the line by name through reflection.
        object Get(string property) => line.GetType().GetProperty(property)!.GetValue(line)!;
        // The line holds the measurement's single data series itself, the same instance and not a
        // copy.
        Assert.Same(Assert.Single(Assert.Single(data).DataSeries), Get("Data"));
        // Role Normal, the group's Id and colour index 0 tie the line to its channel group.
        Assert.Equal(("Normal", histogram.Configuration.SingleChannelGroup.Id, 0), (Get("Role").ToString(), (Guid)Get("Id"), (int)Get("ColorIndex")));
        histogram.Dispose();
    }
}
