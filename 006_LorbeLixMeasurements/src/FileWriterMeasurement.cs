/*
 * Streams raw time tags of the selected channels to a file and charts how many events have been
 * written over the capture time. The configuration holds a directory, a file name and a maximum
 * file size, none of which can change during a run. InstantiateBackendMeasurement turns these into
 * a timestamped path and one backend FileWriter. Each GetMeasurementData call appends one point to
 * two lists, which the State handler clears whenever the run is not Running.
 * CreateFileWriterStatus reports the written size together with the directory's root.
 */
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using FileWriterMonitor = LorbeLix.Measurements.Base.FileWriterMonitor;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using Splat;

namespace LorbeLix.Measurements;

public class FileWriterMeasurement : Measurement<FileWriterMeasurement.FileWriterConfiguration, FileWriter>
{
    public class FileWriterConfiguration : Configuration
    {
        /// <summary>
        /// Upper bound of MaxFileSize, 10 * 1024 = 10240 in the parameter's Ki byte units; Validate
        /// widens any older parameter up to this limit.
        /// </summary>
        private const ulong _maxFileSize = 10 * 1024;

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with
            { CanAddChannels = true };

        [DisplayName("File name")]
        [ReadOnlyWhileMeasurementRunning]
        public string FileName
        {
            get;
            set => NotifyPropertyChanged(ref field, value);
        }

        [DisplayName("Max file size")]
        [ReadOnlyWhileMeasurementRunning]
        public NumericParameter<ulong> MaxFileSize { get; set; }

        [DisplayName("Directory")]
        [ReadOnlyWhileMeasurementRunning]
        [Display(Order = 0)]
        public string Directory
        {
            get;
            set
            {
                // A path that is not fully qualified is dropped without raising a change, so the
                // previous directory stays in place.
                if (!CheckIsFullyQualified(value, "file writer directory"))
                    return;

                NotifyPropertyChanged(ref field, value);
            }
        }

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Time tag file writer";

        public FileWriterConfiguration()
        {
            FileName = _defaultFileName;
            // Defaults to 1024 with the Ki factor and accepts values from 1 to _maxFileSize.
            MaxFileSize = new NumericParameter<ulong>(1024, 1, _maxFileSize)
            {
                ExpectedUnitFactor = UnitFactor.Kilo,
                Unit = UnitType.DiskSpace,
            };

            // The default directory comes from the SiDirectory service registered with Splat's
            // locator.
            Directory = Locator.Current.GetService<SiDirectory>().DefaultFileWriterDirectory;
            ChannelGroupsList = [new MeasurementChannelList()];
            // Each update in which GetMeasurementData runs adds one point to the progress curve.
            UpdateInterval.Value = 1000;
        }

        protected override void Validate()
        {
            base.Validate();

            // If the unit type is wrong, we need to fix it
            if (MaxFileSize.Unit != UnitType.DiskSpace)
            {
                // A parameter with any other unit is converted: its value is divided by the
                // Gi-to-Ki multiplier, rounded up, clamped to 1..10000 and rebuilt as a Ki byte
                // parameter.
                var multiplier = new UnitConversionService(UnitFactor.Giga, UnitType.DiskSpace).GetBaseMultiplier(
                    UnitFactor.Kilo);
                var correctedValue = (ulong)Math.Ceiling(MaxFileSize.Value / multiplier);
                correctedValue = Math.Min(Math.Max(correctedValue, 1), 10000);

                MaxFileSize = new NumericParameter<ulong>(correctedValue, 1, 10000)
                {
                    ExpectedUnitFactor = UnitFactor.Kilo,
                    Unit = UnitType.DiskSpace
                };
            }

            // A parameter whose limit is below 10240, such as one just rebuilt with limit 10000,
            // is recreated with the full limit and keeps its value.
            if (MaxFileSize.MaxValue < _maxFileSize)
                MaxFileSize = new NumericParameter<ulong>(MaxFileSize.Value, 1, _maxFileSize)
                {
                    ExpectedUnitFactor = UnitFactor.Kilo,
                    Unit = UnitType.DiskSpace
                };
        }

        public override string ToString()
        {
            return $"Name: {Name}";
        }
    }

    private const string _defaultFileName = "TimeTags.ttbin";
    /// <summary>
    /// Progress points as capture seconds and total events. Both lists always grow together, which
    /// GetMeasurementData checks.
    /// </summary>
    private readonly List<double> _timeArray = [];
    private readonly List<long> _eventsWritten = [];

    public FileWriterMeasurement()
    {
        // Clearing on every state other than Running means a restarted run draws its curve from
        // the origin again.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(State))
                return;

            // Reset progress list if the measurement restarts
            if (State != Primitives.MeasurementState.Running)
            {
                _timeArray.Clear();
                _eventsWritten.Clear();
            }
        };
    }

    protected override FileWriterMonitor.FileWriterStatus CreateFileWriterStatus()
    {
        // The size is reported as 0 before the backend exists, and the ulong total is cast to long
        // for the status.
        ulong totalSize = BackendMeasurements.Count > 0 ? BackendMeasurements[0].getTotalSize() : 0;
        var fullDirectory = _fileSystem.Path.GetFullPath(Configuration.Directory);
        // The directory is resolved to a full path first, so a relative setting still yields a
        // root.
        var pathRoot = _fileSystem.Path.GetPathRoot(fullDirectory).NotNull();
        return new FileWriterMonitor.FileWriterStatus(Configuration.Name, pathRoot, (long)totalSize);
    }

    protected override void InstantiateBackendMeasurement()
    {
        var testsignalInt =
            (from ch in Configuration.SingleChannelGroup.Channels.Items
             select ch.BackendChannelNumber).ToArray();

        // Prepare directory and file name (account for file rollover)
        var fileNameWithoutExtension = string.IsNullOrWhiteSpace(Configuration.FileName)
            ? _defaultFileName
            : Configuration.FileName;

        // The start time is inserted between stem and extension, so TimeTags.ttbin becomes
        // TimeTags_, then the timestamp, then .ttbin. Each start therefore gets its own file.
        fileNameWithoutExtension = _fileSystem.Path.GetFileNameWithoutExtension(fileNameWithoutExtension)
            + "_" + DateTime.Now.ToString("yyy-MM-dd_HHmmss")
            + _fileSystem.Path.GetExtension(fileNameWithoutExtension);

        var fileName = _fileSystem.Path.Combine(Configuration.Directory, fileNameWithoutExtension);
        // The directory is created before the backend FileWriter opens its file there.
        _fileSystem.Directory.CreateDirectory(Configuration.Directory);

        // Convert max file size into the appropriate unit
        var maxFileSizeKibibytes = (ulong)new UnitConversionService(Configuration.MaxFileSize.ExpectedUnitFactor, 
                Configuration.MaxFileSize.Unit)
            .GetBaseMultiplier(Configuration.MaxFileSize.ExpectedUnitFactor) * (ulong)Configuration.MaxFileSize;

        // The size limit is set on the writer straight after construction; it is the parameter
        // value scaled by the multiplier for its own unit factor.
        BackendMeasurements = [new FileWriter(SyncedTimeTagger, fileName, testsignalInt)];
        BackendMeasurements[0].setMaxFileSize(maxFileSizeKibibytes);
    }

    protected override IReadOnlyList<MeasurementData> GetMeasurementData()
    {
        // Both lists must stay the same length, since they become the x and y arrays of one
        // series.
        Checker.MustBe(_timeArray.Count == _eventsWritten.Count);

        // Start the progress curve at the origin
        if (_timeArray.Count == 0)
        {
            _timeArray.Add(0.0);
            _eventsWritten.Add(0);
        }

        // getCaptureDuration is in picoseconds, so dividing by 1e12 gives seconds on the time
        // axis; for example, 2.5e12 becomes 2.5.
        var time = BackendMeasurements[0].getCaptureDuration() / 1e12;
        var events = (long)BackendMeasurements[0].getTotalEvents();

        List<IDataSeries> dataSeries;

        // Only infinite and single runs are expected, and the point is appended in either case.
        Checker.ShouldBe(Configuration.RunMode is RunMode.Infinite or RunMode.Once,
            "Configuration.RunMode is RunMode.Infinite or RunMode.Once");
        _timeArray.Add(time);
        _eventsWritten.Add(events);
        dataSeries =
        [
            new XyDataSeries<double, long>(_timeArray.ToArray(), _eventsWritten.ToArray())
        ];

        return
        [
            new MeasurementData
            {
                // The latest total event count is the backend data, and the series is rebuilt from
                // copies of the full lists on every call.
                BackendData = events,
                GroupId = Configuration.SingleChannelGroup.Id,
                DataSeries = dataSeries
            }
        ];
    }

    protected override object? GetMonitorDataObjects()
    {
        return null;
    }

    protected override void ExportMainData(InvariantStreamWriter writer, IReadOnlyList<MeasurementData> dataList)
    {
        // Export always fails with NotSupportedException; the written time-tag file is this
        // measurement's result.
        throw new NotSupportedException("The time tag file writer has no data to export.");
    }
}
