/*
 * Sets up a multi-channel frequency counter on the synced time tagger and turns its results into
 * one chart line per input channel. InstantiateBackendMeasurement builds the backend from the
 * sampling interval, fitting window and point limit. GetMeasurementData later pulls a data object
 * and picks frequency, cycles per interval or phase according to the display mode. It then
 * converts each channel row into a series plotted against time in seconds. Export ignores the
 * display mode and writes every quantity from the same stored backend object, with time in raw
 * units.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public sealed class FrequencyCounterMeasurement : Measurement<FrequencyCounterMeasurement.FrequencyCounterConfiguration, FrequencyCounter>
{
    public const string XTitle = "Time";
    public const string YTitleFrequency = "Frequency (Hz)";
    public const string YTitlCyclesPerSamplingInterval = "Cycles per sampling interval";
    public const string YTitlePhase = "Phase";

    protected override void InstantiateBackendMeasurement()
    {
        // Channel numbers keep the group's order, and row i of every result matrix is labelled
        // with description i of MainChannelsAtStart, so this order decides which name each line
        // gets.
        var channelsArray =
            Configuration.SingleChannelGroup.Channels.Items
                .Select(ch => ch.BackendChannelNumber)
                .ToArray();
        BackendMeasurements =
        [
            new FrequencyCounter(
                SyncedTimeTagger,
                channelsArray,
                Configuration.SamplingInterval.Value,
                Configuration.FittingWindow.Value,
                Configuration.NValues.Value)
        ];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        var data = BackendMeasurements[0].getDataObject();
        // Backend timestamps are picoseconds; scaling by 1e-12 gives seconds for the X axis, e.g.
        // 2500000000000 becomes 2.5.
        var time = Array.ConvertAll(data.getTime(), x => x * 1e-12);
        double[,] values;
        // Display mode and reference frequency are read only here, never when the backend is
        // built, so they change the plotted quantity but not what is recorded.
        if (Configuration.DisplayMode == FrequencyCounterDisplayMode.Frequency)
            values = data.getFrequency();
        else if (Configuration.DisplayMode == FrequencyCounterDisplayMode.CyclesPerSamplingInterval)
            values = data.getFrequency(-1);
        else if (Configuration.DisplayMode == FrequencyCounterDisplayMode.Phase)
            values = data.getPhase(Configuration.ReferenceFrequency);
        else
        {
            Checker.ShouldNotBeHere();
            // If the check returns, the empty 0 by 0 matrix has no rows, so no series are
            // produced.
            values = new double[0, 0];
        }

        List<IDataSeries> dataSeries = ConvertMatrixToDataSeries(time, values);
        return 
        [
            new()
            {
                BackendData = data,
                GroupId = Configuration.SingleChannelGroup.Id,
                DataSeries = dataSeries,
            }
        ];
    }

    protected override object? GetMonitorDataObjects() => null;

    private List<IDataSeries> ConvertMatrixToDataSeries<T>(double[] timeStamps, T[,] data)
        where T : IComparable
    {
        var series = new List<IDataSeries>();
        if (timeStamps.Length == 0) // Empty data series will crash, preempt this
            return series;

        // One series per matrix row, i.e. per channel; every series uses the same timestamp array
        // as its X values.
        for (var i = 0; i < data.GetLength(0); i++)
        {
            var dataSeries = new XyDataSeries<double, T>(timeStamps, data.GetRow(i)!)
            {
                SeriesName = MainChannelsAtStart.GetChannelDescription(i),
            };
            series.Add(dataSeries);
        }

        return series;
    }

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        List<string> headers = ["Index", XTitle];
        var numberOfChannels = MainChannelsAtStart.Count;
        // Quantity is the outer loop and channel the inner one, so columns are grouped by
        // quantity. With two channels the header is Index, Time, then two columns each for period
        // count, phase, frequency and instantaneous frequency, 2 + 4 × 2 = 10 in all. The quantity
        // order matches the order in which the arrays are passed below, so both must change
        // together.
        foreach (var measurement in new[] { "Period count", YTitlePhase, "Frequency", "Frequency instantaneous" })
        for (var channel = 0; channel < numberOfChannels; channel++)
            headers.Add(measurement + ", channel " + MainChannelsAtStart.GetChannelDescription(channel));

        // The cast relies on GetMeasurementData storing the backend data object. Unlike the chart,
        // phase is exported with no reference frequency and time stays in picoseconds.
        var data = (FrequencyCounterData)dataList[0].BackendData!;
        ExportMainData(writer, headers,
            data.getIndex(), data.getTime(), data.getPeriodsCount(), data.getPhase(), data.getFrequency(),
            data.getFrequencyInstantaneous());
    }

    internal static void ExportMainData(InvariantStreamWriter writer, IList<string> headers, long[] index, long[] time,
        long[,] periodsCount, double[,] phase, double[,] frequency, double[,] frequencyInstantaneous)
    {
        // Long arrays are written as they are; the three double matrices are formatted with twelve
        // decimal places.
        Exporter.ExportTable(writer, headers,
            index, time, periodsCount,
            (phase, "F12"), (frequency, "F12"), (frequencyInstantaneous, "F12")
        );
    }

    public class FrequencyCounterConfiguration : Configuration
    {
        private FrequencyCounterDisplayMode _displayMode;
        private double _referenceFrequency;

        [JsonIgnore]
        public override ConfigurationOptions Options =>
            base.Options with
            {
                ShowReferenceClockUi = true,
                IsAutosaveTimeTagsAvailable = true,
            };

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions =>
            base.ChannelOptions with { CanAddChannels = true, RequireDistinctChannels = true };

        [DisplayName("Sampling interval")]
        [Description("The sampling interval in picoseconds")]
        public NumericParameter<long> SamplingInterval { get; set; }

        [DisplayName("Fitting window")]
        [Description("Time tags within this range around a sampling point are fitted for phase calculation")]
        public NumericParameter<long> FittingWindow { get; set; }

        [DisplayName("Max sampling points")]
        [Description("Maximum number of sampling points to store")]
        public NumericParameter<int> NValues { get; set; }

        [DisplayName("Display mode")]
        [PresentationParameter]
        [Category("Display")]
        public FrequencyCounterDisplayMode DisplayMode
        {
            get => _displayMode;
            set => NotifyPropertyChanged(ref _displayMode, value);
        }

        [DisplayName("Reference frequency")]
        [PresentationParameter]
        [Category("Display")]
        public double ReferenceFrequency
        {
            get => _referenceFrequency;
            set => NotifyPropertyChanged(ref _referenceFrequency, value);
        }

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Frequency counter trace";

        public FrequencyCounterConfiguration()
        {
            // The default of 10000000000 ps equals 10 ms; the fitting window below has the same
            // default and the same range of 1 to long.MaxValue.
            SamplingInterval = new(10000000000, 1, long.MaxValue)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico,
            };
            FittingWindow = new(10000000000, 1, long.MaxValue)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico,
            };
            NValues = new(1000, 1, int.MaxValue) { };
            ChannelGroupsList = [new MeasurementChannelList()];
        }

        public override string ToString()
        {
            // The n0 format inserts group separators, e.g. 1000 shows as 1,000 in an English
            // culture.
            return $"Name: {Name}, NCounts: {NValues.Value:n0}";
        }
    }
}
