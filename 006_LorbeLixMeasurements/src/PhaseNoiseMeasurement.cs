/*
 * Runs a single-channel phase-noise measurement on the time tagger and turns its results into one
 * chart series and an exported two-column table. InstantiateBackendMeasurement must run first,
 * because it builds the one backend PhaseNoise object that GetMeasurementData and the export both
 * read. Each data request takes one data object and plots its frequency offsets against its phase
 * noise. The export reads the same two arrays back from the stored data object and writes them
 * under the axis titles.
 */
using static LorbeLix.Foundation.CheckerExtensions;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using ElriVik.TimeTagger;
using System.Text.Json.Serialization;


namespace LorbeLix.Measurements;


public class PhaseNoiseMeasurement : Measurement<PhaseNoiseMeasurement.PhaseNoiseConfiguration, PhaseNoise> {
    public const string XTitle = "Frequency offset (Hz)";
    public const string YTitle = "Phase noise (dBc/Hz)";

    protected override void InstantiateBackendMeasurement() {
        // The backend takes exactly one input channel, so a group holding zero or several channels
        // stops here.
        Checker.MustBe(Configuration.SingleChannelGroup.Channels.Items.Count == 1);
        var channel = Configuration.SingleChannelGroup.Channels.Items[0].BackendChannelNumber;
        var pn = new PhaseNoise(SyncedTimeTagger, channel, Configuration.SamplesPerOctave.Value);
        BackendMeasurements = [pn];
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData() {
        if (BackendMeasurements[0] == null) {
            Checker.ShouldNotBeHere(new FriendlyException("GetDataFrameInternal, BackendMeasurement == null."));
            return null!;
        }
        // Offsets and phase noise are read from the same data object, so each plotted point pairs
        // values of one result.
        var data = BackendMeasurements[0].getDataObject();
        var offset = data.getOffset();
        var pn = data.getPhaseNoise();
        var line = new[] {
            new XyDataSeries<double, double>(offset, pn) { SeriesName = "Phase Noise" },
        } as IDataSeries[];
        return [new MeasurementData { BackendData = data, GroupId = Configuration.SingleChannelGroup.Id, DataSeries = line } ];
    }

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList) {
        var data = dataList[0].BackendData;
        // BackendData is read through dynamic to call the same two getters, giving two columns
        // with offset first and phase noise second.
        Exporter.ExportBackendData(writer, (double[][])[((dynamic)data).getOffset(), ((dynamic)data).getPhaseNoise()], [XTitle, YTitle]);
    }

    public class PhaseNoiseConfiguration : Configuration {
        [DisplayName("Samples per octave")]
        [Display(Order = 100)]
        [Description("The number of phase noise samples per octave (default: 32). For optimal FFT performance, this should be set to a power of two.")]
        public required NumericParameter<int> SamplesPerOctave { get; set; }

        [JsonIgnore]
        public override ConfigurationOptions Options {
            get {
                var options = base.Options;
                options = options with
                {
                    ShowReferenceClockUi = true,
                    DefaultAuxiliaryChart = AuxiliaryChartType.SpectrumAnalyzer,
                    IsAutosaveDataAvailable = true,
                    IsAutosaveTimeTagsAvailable = true,
                };
                return options;
            }
        }

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Phase Noise";

        public PhaseNoiseConfiguration() {
            // The default is 32 samples, and the allowed range is 0 to 536870911, the largest
            // value below 2^29.
            SamplesPerOctave = new NumericParameter<int>(32, 0, (1 << 29) - 1);
            // One group with a single channel satisfies the count check in
            // InstantiateBackendMeasurement, and offsets are drawn on a logarithmic x axis.
            var channels = new List<MeasurementChannel> { new("Channel", true) };
            ChannelGroupsList = [new MeasurementChannelList { ChannelsList = channels }];
            IsXAxisLogarithmic = true;
            IsYAxisLogarithmic = false;
        }

        public override string ToString() {
            return $"Name: {Name}";
        }
    }
}
