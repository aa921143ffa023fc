namespace LorbeLix.Device;

using System.Collections.ObjectModel;
using Foundation;
using Instruments;
using Measurements.Base.Channels;
using ReactiveUI;

/// <summary>
/// The view model for a time tagger details.
/// </summary>
public abstract class TTDetailsViewModel : ReactiveObject, IDeviceDetailsViewModel
{
    private readonly MetaTimeTagger _metaTimeTagger;

    /// <summary>
    /// The index of the device in the list of synchronized devices.
    /// </summary>
    protected int SynchronizedDeviceIndex;

    private string _serialNumber;

    private ObservableCollection<InputDetails> _topRowInputs;

    private ObservableCollection<InputDetails> _bottomRowInputs;

    /// <summary>
    /// A list containing all input channels.
    /// </summary>
    protected ObservableCollection<InputDetails> _inputs;

    /// <summary>
    /// Initializes a new instance of the <see cref="TTDetailsViewModel"/> class.
    /// </summary>
    /// <exception cref="TorvitecExceptionWrongState">When <see cref="MetaTimeTagger"/>.<see cref="MetaTimeTagger.Virtual"/> is true.</exception>
    public TTDetailsViewModel()
    {
        // Both constructors reject simulated devices before reading any device data.
        if (InstrumentsContext.MetaTimeTagger.Virtual)
        {
            // Simulated device handling happens elsewhere.
            throw Checker.NewWrongPlaceException();
        }
        _metaTimeTagger = InstrumentsContext.MetaTimeTagger;

        // Only the primary device takes its serial number here; a synchronized device leaves it
        // null.
        SerialNumber = _metaTimeTagger.SerialNumber;
        LedViewModel = new();
        // Runs last because Model and ChannelNumberOffset must be usable, and the offset reads
        // SynchronizedDeviceIndex set just above.
        Initialize();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TTDetailsViewModel"/> class.
    /// </summary>
    /// <param name="synchronizedDeviceIndex">The index of a slave device in the device chain.</param>
    /// <exception cref="TorvitecExceptionWrongState">When <see cref="MetaTimeTagger"/>.<see cref="MetaTimeTagger.Virtual"/> is true.</exception>
    public TTDetailsViewModel(int synchronizedDeviceIndex)
    {
        if (InstrumentsContext.MetaTimeTagger.Virtual)
        {
            // Simulated device handling happens elsewhere.
            throw Checker.NewWrongPlaceException();
        }
        _metaTimeTagger = InstrumentsContext.MetaTimeTagger;
        LedViewModel = new();
        SynchronizedDeviceIndex = synchronizedDeviceIndex;
        Initialize();
    }

    private void Initialize()
    {
        BuildInputLists();
    }

    private void BuildInputLists()
    {
        // Model is abstract and read from the base constructor, so overrides must not depend on
        // fields their own constructor sets.
        var (topChannelSpecifications, bottomChannelSpecifications)
            = HardwareSpecification.GetTopBottomChannels(Model);

        TopRowInputs = [];
        foreach (var channelSpecification in topChannelSpecifications)
        {
            // Channel identifiers are shifted per chained device, e.g. channel 3 on index 2
            // becomes 203.
            TopRowInputs.Add(new(ChannelNumberOffset + channelSpecification));
        }

        BottomRowInputs = [];
        foreach (var channelSpecification in bottomChannelSpecifications)
        {
            BottomRowInputs.Add(new(ChannelNumberOffset + channelSpecification));
        }

        // A separate list built from the two rows, ordered top first; it is not refreshed if
        // either row property is replaced later.
        _inputs = [.. TopRowInputs, .. BottomRowInputs];
    }

    /// <summary>
    /// Gets the <see cref="Model"/> of the time tagger.
    /// </summary>
    public abstract Model Model { get; }

    /// <summary>
    /// Gets an Integer value that represents the numerical offset for the channel identifier
    /// based on the synchronized device index.
    /// Example: "0-based index": 0 =&gt; 0, 1 =&gt; 100,2 =&gt; 200, etc.
    /// </summary>
    public int ChannelNumberOffset => 100 * SynchronizedDeviceIndex;

    /// <summary>
    /// Gets or sets the serial number of the time tagger.
    /// </summary>
    public string SerialNumber
    {
        get => _serialNumber;
        set => this.RaiseAndSetIfChanged(ref _serialNumber, value);
    }

    /// <summary>
    /// Gets the LED view model.
    /// </summary>
    public LedViewModel LedViewModel { get; }

    /// <summary>
    /// Gets or sets the top row inputs.
    /// </summary>
    public ObservableCollection<InputDetails> TopRowInputs
    {
        get => _topRowInputs;
        set => this.RaiseAndSetIfChanged(ref _topRowInputs, value);
    }

    /// <summary>
    /// Gets or sets the bottom row inputs.
    /// </summary>
    public ObservableCollection<InputDetails> BottomRowInputs
    {
        get => _bottomRowInputs;
        set => this.RaiseAndSetIfChanged(ref _bottomRowInputs, value);
    }
}
