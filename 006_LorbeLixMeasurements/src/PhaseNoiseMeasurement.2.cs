/*
 * Sets up a single-channel phase noise measurement and turns its offset-frequency and phase-noise
 * arrays into one chart series and a two-column export. The configuration fixes one channel and
 * the samples-per-octave setting. InstantiateBackendMeasurement builds exactly one backend object,
 * and GetMeasurementData and ExportMainData read it at index 0.
 */
namespace LorbeLix.Measurements;

using Base;
using Foundation;
using Primitives;
using SciChart.Charting.Model.DataSeries;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

public class PhaseNoiseMeasurement : Measurement<PhaseNoiseMeasurement.PhaseNoiseConfiguration, TimeTagger.PhaseNoise>
{
    public class PhaseNoiseConfiguration : Configuration
    {
        [DisplayName("Samples per octave"), Display(Order = 100)]
        [Description("The number of phase noise samples per octave (default: 32). "
            + "For optimal FFT performance, this should be set to a power of two.")]
        public NumericParameter<int> SamplesPerOctave { get; set; }

        [JsonIgnore]
        public override ConfigurationOptions Options
        {
            get
            {
                var options = base.Options;
                options.ShowReferenceClockUi = true;
                options.DefaultAuxiliaryChart = AuxiliaryChartType.LogLogY;
                options.IsAutosaveAvailable = true;
                return options;
            }
        }

        public PhaseNoiseConfiguration()
        {
            Name = "Phase Noise";
            // The allowed range is 0 to 536,870,911, with a default of 32.
            SamplesPerOctave = new NumericParameter<int>(32, 0, 536_870_911);
            ChannelGroupsList = [new MeasurementChannelList{
                ChannelsList = [ new MeasurementChannel("Channel", true) ],
            }];
            // Offsets spread over octaves, so the x axis is logarithmic, while the y axis stays
            // linear to match the dBc/Hz title.
            IsXAxisLogarithmic = true;
            IsYAxisLogarithmic = false;
        }

        public override string ToString()
        {
            return $"Name: {Name}";
        }
    }

    public const string XTitle = "Frequency offset (Hz)";
    public const string YTitle = "Phase noise (dBc/Hz)";

    // Helper Methods
    protected override void InstantiateBackendMeasurement()
    {
        // The backend takes one signal channel, so any other channel count fails this check before
        // construction.
        Checker.MustBe(Configuration.SingleChannelGroup.Channels.Items.Count == 1, "Configuration.SingleChannelGroup.Channels.Items.Count == 1");
        var signalUiIdx = Configuration.SingleChannelGroup.Channels.Items[0].BackendChannelNumber;

        BackendMeasurements = [
            new TimeTagger.PhaseNoise(
                SyncedTimeTagger,
                signalUiIdx,
                Configuration.SamplesPerOctave.Value)
        ];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        // A missing backend is reported, and null is returned instead of data.
        if (BackendMeasurements[0] is null)
        {
            Checker.ShouldNotBeHere(new FriendlyException("GetDataFrameInternal, BackendMeasurement == null."));
            return null!;
        }

        // The whole backend data object is stored in BackendData, and ExportMainData reads it back
        // from there.
        var backendData = BackendMeasurements[0].getDataObject();
        var frequency = backendData.getOffset();
        var phaseNoise = backendData.getPhaseNoise();

        var seriesArray = new IDataSeries[1];
        seriesArray[0] = new XyDataSeries<double, double>(frequency, phaseNoise) { SeriesName = "Phase Noise" };

        return [
            new() {
                BackendData = backendData,
                DataSeries = seriesArray,
            },
        ];
    }

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        // Using dynamic lets the export call getOffset and getPhaseNoise without naming the
        // concrete type. The columns are offset, then phase noise, under XTitle and YTitle.
        dynamic backendData = dataList[0].BackendData;
        Exporter.ExportBackendData(writer, [(double[])backendData.getOffset(), (double[])backendData.getPhaseNoise()], [XTitle, YTitle]);
    }
}
