/*
 * Streams time tags from selected channels into a file through a FileWriter backend and charts the
 * events written against capture time. The configuration holds file name, directory and a maximum
 * file size kept in Mega units, which Validate forces back into that unit and range.
 * InstantiateBackendMeasurement adds a timestamp to the file name, creates the directory and
 * converts the size limit to bytes before building the single backend. Each GetMeasurementData
 * call appends one point to two history lists, and a PropertyChanged handler empties them whenever
 * the state leaves Running. GetTotalSize serves DriveSpaceHelper's fill-time estimate.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;
using Splat;
using Microsoft.Extensions.Logging;

namespace LorbeLix.Measurements;

public class FileWriterMeasurement : Measurement<FileWriterMeasurement.FileWriterConfiguration, FileWriter>
{
    public class FileWriterConfiguration : Configuration
    {
        /// <summary>
        /// Upper limit for MaxFileSize, in the Mega unit the parameter uses.
        /// </summary>
        private const ulong _maxFileSize = 10240;

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
        {
            get { return base.ChannelOptions with { CanAddChannels = true }; }
        }

        private string _fileName;
        [DisplayName("File name")]
        [ReadOnlyWhileMeasurementRunning]
        public string FileName
        {
            get { return _fileName; }
            set { NotifyPropertyChanged(ref _fileName, value); }
        }

        [DisplayName("Max file size")]
        [ReadOnlyWhileMeasurementRunning]
        public NumericParameter<ulong> MaxFileSize { get; set; }

        private string _directory;
        [DisplayName("Directory")]
        [ReadOnlyWhileMeasurementRunning]
        [Display(Order = 0)]
        public string Directory
        {
            get { return _directory; }
            set { NotifyPropertyChanged(ref _directory, value); }
        }

        public FileWriterConfiguration()
        {
            Name = "Time tag file writer";
            FileName = _defaultFileName;
            // Default 1024 within the allowed range 1 to 10240.
            MaxFileSize = new(1024, 1, _maxFileSize) { ExpectedUnitFactor = UnitFactor.None, Unit = UnitType.Mega };
            Directory = Locator.Current.GetService<SiDirectory>().DefaultFileWriterDirectory;
            ChannelGroupsList = [new MeasurementChannelList()];

            // Sets the default update interval value to 1000 for this measurement.
            UpdateInterval.Value = 1000;
        }

        /// <summary>
        /// Brings a MaxFileSize loaded in another unit back to Mega and restores the upper limit if
        /// a smaller one was loaded.
        /// </summary>
        protected override void Validate()
        {
            base.Validate();

            const ulong unitMax = 10_000;
            if (MaxFileSize.Unit != UnitType.Mega)
            {
                var convertToMega = new UnitConversionService(Primitives.UnitFactor.Mega, UnitType.Mega).GetBaseMultiplier(Primitives.UnitFactor.None);
                // Rounds up and clamps to the range 1 to 10,000, so a converted value of 0 becomes
                // 1 and 20,000 becomes 10,000.
                var valueInMega = (ulong)Math.Ceiling(MaxFileSize.Value / convertToMega);
                valueInMega = Math.Min(Math.Max(valueInMega, 1), unitMax);
                MaxFileSize = new(valueInMega, 1, unitMax) { ExpectedUnitFactor = UnitFactor.None, Unit = UnitType.Mega };
            }
            // Widens a lower stored maximum to 10240 and keeps the current value.
            if (MaxFileSize.MaxValue < _maxFileSize)
            {
                MaxFileSize = new(MaxFileSize.Value, 1, _maxFileSize) { ExpectedUnitFactor = UnitFactor.None, Unit = UnitType.Mega };
            }
        }

        public override string ToString()
        {
            return "Name: " + Name;
        }
    }

    public ulong CurrentFileSize { get; private set; }

    private const string _defaultFileName = "TimeTags.ttbin";
    private readonly List<double> _timeArray = new();
    private readonly List<long> _eventsWritten = new();

    public FileWriterMeasurement()
    {
        // A new run starts from an empty chart because the history is cleared as soon as State
        // changes to anything other than Running.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "State" && State != MeasurementState.Running)
            {
                _timeArray.Clear();
                _eventsWritten.Clear();
            }
        };
    }

    /// <summary>
    /// Reads index 0 directly, so it needs InstantiateBackendMeasurement to have run first.
    /// </summary>
    public ulong GetTotalSize()
    {
        return BackendMeasurements[0].getTotalSize();
    }

    protected override void InstantiateBackendMeasurement()
    {
        var backendChannels = Configuration.SingleChannelGroup.Channels.Items.Select(ch => ch.BackendChannelNumber).ToArray();
        // A blank or whitespace file name falls back to the default.
        var tempFileName = string.IsNullOrWhiteSpace(Configuration.FileName) ? _defaultFileName : Configuration.FileName;
        // The timestamp goes between the base name and the extension, so each run writes to a new
        // file with the same extension.
        tempFileName = Path.GetFileNameWithoutExtension(tempFileName) + $"_{DateTime.Now:yyy-MM-dd_HHmmss}" + Path.GetExtension(tempFileName);
        var fullFileName = Path.Combine(Configuration.Directory, tempFileName);
        // Has no effect if the directory already exists; it makes sure the directory is there
        // before the backend opens the file.
        Directory.CreateDirectory(Configuration.Directory);
        var multiplier = new UnitConversionService(Configuration.MaxFileSize.ExpectedUnitFactor, Configuration.MaxFileSize.Unit).GetBaseMultiplier(Configuration.MaxFileSize.ExpectedUnitFactor);
        // The configured size times the unit multiplier gives the byte limit passed to
        // setMaxFileSize.
        var baseFileSize = (ulong)multiplier * (ulong)Configuration.MaxFileSize; // in bytes
        BackendMeasurements = [new FileWriter(SyncedTimeTagger, fullFileName, backendChannels)];
        BackendMeasurements[0].setMaxFileSize(baseFileSize);
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        // Both histories must stay equal in length because they become the x and y arrays of one
        // series.
        Checker.MustBe(_timeArray.Count == _eventsWritten.Count);
        double timeData;
        long fileSizeData;

        // The first poll of a run adds a (0, 0) point so the plotted line starts at the origin.
        if (_timeArray.Count == 0)
        {
            _timeArray.Add(0);
            _eventsWritten.Add(0);
        }

        // The backend duration is divided by 1e12 before plotting; for example, 5e12 becomes 5.
        timeData = BackendMeasurements[0].getCaptureDuration() / 1e12;
        // Despite its name, fileSizeData holds the total number of events written, not a byte
        // count.
        fileSizeData = (long)BackendMeasurements[0].getTotalEvents();

        List<IDataSeries> dataSeries;
        Checker.ShouldBe(Configuration.RunMode is RunMode.Infinite or RunMode.Once);

        _timeArray.Add(timeData);
        _eventsWritten.Add(fileSizeData);
        CurrentFileSize = BackendMeasurements[0].getTotalSize();
        // Copies the whole history on each poll, so the series always shows every point since the
        // run started.
        dataSeries = [new XyDataSeries<double, long>(_timeArray.ToArray(), _eventsWritten.ToArray())];
        return
        [
            new MeasurementData
            {
                // BackendData holds only the latest event count, not the history.
                BackendData = fileSizeData,
                DataSeries = dataSeries,
            }
        ];
    }

    protected override object? GetMonitorDataObjects() => null;
}
