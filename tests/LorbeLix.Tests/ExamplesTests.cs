using System.Globalization;
using System.Text.RegularExpressions;
using Examples;
using OxyPlot;
using OxyPlot.Series;

namespace LorbeLix.Tests;

// The examples of 008_Examples run on the stand-in device. Its test signal: a rising edge every
// 1 250 000 ps (800 kHz) at +100 ps * input, within +-40 ps of jitter, falling half a period later;
// so input 1 leads input 2 by 100 ps.

public class ChartExamplesTests
{
    private static List<DataPoint> Points(IChartExample example)
    {
        example.PerformMeasurement();
        return ((LineSeries)example.GetPlotModel().Series[0]).Points;
    }

    [Fact]
    public void CounterTraceShowsTheTestSignalRateOnEachChannelOnceSwitchedOn()
    {
        var example = new CounterTimeTraceExample();
        example.PerformMeasurement();
        var series = example.GetPlotModel().Series.Cast<LineSeries>().ToList();

        // 800 tags per 1 ms bin are 0.8 MHz; channel 2 is switched on half a second after channel 1.
        // The first bin may still hold the moment channel 1 was switched on, so it can count fewer.
        Assert.Equal(2, series.Count);
        Assert.InRange(series[0].Points[0].Y, 0.0, 0.8 + 0.002);
        Assert.All(series[0].Points.Skip(1), p => Assert.Equal(0.8, p.Y, 0.002));
        Assert.Equal(0.0, series[1].Points[0].Y);
        Assert.Equal(0.8, series[1].Points[^1].Y, 0.002);
        Assert.Equal(0.999, series[0].Points[^1].X, 1e-9);
    }

    [Fact]
    public void CorrelationPeaksSitAtTheDelayBetweenTheInputsAndOnePeriodAway()
    {
        // 1 ns bins: the -0.1 ns delay falls into the bin [-1, 0) ns, centred at -0.5 ns.
        var peaks = Points(new CorrelationExample()).OrderByDescending(p => p.Y).Take(3).Select(p => p.X).Order();

        Assert.Equal([-1250.5, -0.5, 1249.5], peaks);
    }

    [Fact]
    public void HighResCorrelationCentresOnTheHundredPicosecondDelay()
    {
        var points = Points(new HighResCorrelationExample());

        // The example divides ps by 1000, so -100 ps shows as -0.1.
        var mean = points.Sum(p => p.X * p.Y) / points.Sum(p => p.Y);
        Assert.Equal(-0.1, mean, 0.005);
        Assert.All(points.Where(p => p.Y > 0), p => Assert.InRange(p.X, -0.19, -0.01));
    }

    [Fact]
    public void ScopeTraceStepsAtEveryEdgeOfChannelOneAfterTheTrigger()
    {
        var points = Points(new ScopeExample());

        // Triggered on channel 2 (+200 ps) while channel 1 (+100 ps) is high: it falls 0.625 us - 100 ps
        // later and then changes every half period; a 10 us window holds 16 edges after the start level.
        Assert.Equal(34, points.Count);
        Assert.Equal(1.0, points[1].Y);
        for (var edge = 1; edge < 17; edge++)
        {
            Assert.Equal(edge * 0.625 - 0.0001, points[2 * edge + 1].X, 0.0001);
            Assert.Equal(edge % 2 == 0 ? 1.0 : 0.0, points[2 * edge + 1].Y);
        }
    }

    [Fact]
    public void Histogram2DPeakSitsAtTheDelaysTheExampleSets()
    {
        var example = new Histogram2DExample();
        example.PerformMeasurement();
        var map = (HeatMapSeries)example.GetPlotModel().Series[0];

        // Inputs 2 and 3 are delayed so that they follow input 1 by 200 and 150 ps, to within the
        // 10 ps bins of the correlations that found their peaks.
        Assert.Equal((0.0, 399.0, 0.0, 299.0), (map.X0, map.X1, map.Y0, map.Y1));
        double sum = 0, t1 = 0, t2 = 0;
        for (var a = 0; a < map.Data.GetLength(0); a++)
            for (var b = 0; b < map.Data.GetLength(1); b++)
            {
                sum += map.Data[a, b];
                t1 += a * map.Data[a, b];
                t2 += b * map.Data[a, b];
            }
        Assert.Equal(200, t1 / sum, 10.0);
        Assert.Equal(150, t2 / sum, 10.0);
    }
}

// These examples write to the console, captured here; the tests of this class run one at a time.
public class ConsoleExamplesTests
{
    private static string Output(Action run)
    {
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            run();
        }
        finally
        {
            Console.SetOut(original);
        }
        return output.ToString();
    }

    private static double[] Rates(string text) =>
        Regex.Matches(text, @"(\S+) counts/s").Select(m => double.Parse(m.Groups[1].Value, CultureInfo.CurrentCulture)).ToArray();

    [Fact]
    public void StartForReportsProgressAndCollectsThreeSecondsOfTheSignal()
    {
        var example = new StartForExample();
        var text = Output(example.PerformMeasurement);

        var progress = Regex.Matches(text, @"Acquisition Time: (\S+)s")
            .Select(m => double.Parse(m.Groups[1].Value, CultureInfo.CurrentCulture)).ToList();
        Assert.True(progress.Count >= 2);
        Assert.Equal(progress.Order(), progress);
        Assert.Equal(3.0, progress[^1]);
        // Three seconds of pairs at 800 kHz in the bin of the -0.1 ns delay.
        var peak = ((LineSeries)example.GetPlotModel().Series[0]).Points.MaxBy(p => p.Y);
        Assert.Equal(-0.5, peak.X);
        Assert.Equal(2_400_000, peak.Y, 1.0);
    }

    [Fact]
    public void VirtualChannelsCombineAndCoincideTheTwoInputs()
    {
        var example = new VirtualChannelsExample();
        var text = Output(example.PerformMeasurement);

        Assert.NotEqual(example.CombinedChannel, example.CoincidenceChannel);
        Assert.Contains($"assigned the channel number: {example.CombinedChannel}.", text);
        Assert.Contains($"assigned the channel number: {example.CoincidenceChannel}.", text);
        // The window is the measured delay between the inputs, 100 ps to within a 10 ps bin.
        Assert.InRange(long.Parse(Regex.Match(text, @"\+-(\d+)ps").Groups[1].Value), 90, 110);
        var rates = Rates(text);
        Assert.Equal(800_000, rates[0], 800.0);
        Assert.Equal(2 * rates[0], rates[1], 2.0);
        Assert.InRange(rates[2], 1, rates[0]);
    }

    [Fact]
    public void FilteringDropsTheFilteredChannelOnceItsTriggerIsOff()
    {
        var text = Output(new FilteringExample().PerformMeasurement);

        // The call makes channel 1 the trigger and channel 5 the filtered channel.
        var rates = Rates(text);
        Assert.Equal(4, rates.Length);
        Assert.Equal(800_000, rates[0], 800.0);
        Assert.Equal(800_000, rates[1], 800.0);
        Assert.Equal([0.0, 0.0], rates[2..]);
    }

    [Fact]
    public void RawDataShowsTheTagsOfBothInputsInTimeOrder()
    {
        var text = Output(new RawDataAccessExample().PerformMeasurement);

        // Half a second of two 800 kHz inputs, below the stream's limit of a million tags.
        Assert.InRange(long.Parse(Regex.Match(text, @"stored in buffer: (\d+)").Groups[1].Value), 790_000, 1_000_000);
        var tags = Regex.Matches(text, @"Time\[ps\]: (\d+); Signal received on channel: (\d+);")
            .Select(m => (T: long.Parse(m.Groups[1].Value), Ch: int.Parse(m.Groups[2].Value))).ToList();
        Assert.Equal(10, tags.Count);
        for (var i = 0; i < 10; i += 2)
        {
            Assert.Equal((1, 2), (tags[i].Ch, tags[i + 1].Ch));
            Assert.InRange(tags[i + 1].T - tags[i].T, 20, 180);
            if (i > 0) Assert.InRange(tags[i].T - tags[i - 2].T, 1_249_920, 1_250_080);
        }
    }
}
