using System.Linq;
using System.Text.Json.Serialization;
using DynamicData;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Defines a channel that is used by a measurement configuration.
/// </summary>
public class MeasurementChannel : NotifierPropertyChanged
{
  /// <summary>
  /// <b>Not for production use!</b> Indicates whether the channel is required by the measurement.
  /// This is set by the measurement during <see cref="Configuration.SetMeasurementChannels"/> and persisted here
  /// for debug output.
  /// </summary>
  public bool IsRequired { get; init; }

  /// <summary>
  /// <b>Not for production use!</b> Indicates whether it is allowed to have the channel unused. This is set by the
  /// measurement during <see cref="Configuration.SetMeasurementChannels"/> and persisted here for debug output.
  /// </summary>
  public bool CanBeUnused { get; init; }

  /// <summary>
  /// <b>Not for production use!</b> Indicates whether the channel will be wired to the measurement.
  /// This is set by the user and persisted here for debug output.
  /// </summary>
  /// <seealso cref="BackendChannelNumber"/>
  public bool _isEnabled;

  /// <inheritdoc cref="_isEnabled"/>
  [JsonIgnore]
  public bool IsEnabled
  {
    get => _isEnabled;
    set => NotifyPropertyChanged(ref _isEnabled, value);
  }

  /// <summary>
  /// <b>Not for production use!</b> Channel edge.
  /// This is set by the user and persisted here for debug output.
  /// </summary>
  ChannelEdge _channelEdge;

  /// <inheritdoc cref="_channelEdge"/>
  public ChannelEdge ChannelEdge
  {
    get => _channelEdge;
    set => NotifyPropertyChanged(ref _channelEdge, value);
  }

  /// <summary>
  /// The head index if the channel is connected to a multi-headed processor. <b>Not for production use!</b>
  /// This is set by the user and persisted here for debug output.
  /// </summary>
  int _channelHeadIndex = -1;

  /// <inheritdoc cref="_channelHeadIndex"/>
  public int ChannelHeadIndex
  {
    get => _channelHeadIndex;
    set => NotifyPropertyChanged(ref _channelHeadIndex, value);
  }

  /// <summary>
  /// The channel that is connected to this input. <b>Not for production use!</b> This is set by the user.
  /// </summary>
  /// <remarks>
  /// MeasurementChannel holds a reference to the channel, but it's important not to serialize the channels here.
  /// Circular references inside IChannel would cause the serializer to crash (assuming the newly-introduced
  /// ReferenceHandler.Preserve is not used). Instead, the channel is serialized inside <see cref="MeasurementChannelList"/>
  /// and the channel from that level is used to populate this field.
  /// </remarks>
  [JsonIgnore]
  public IChannelSource? Channel
  {
    get => _channel;
    set => NotifyPropertyChanged(ref _channel, value);
  }

  /// <inheritdoc cref="Channel"/>
  IChannelSource? _channel;

  /// <summary>
  /// Channel label. <b>Not for production use!</b> This is set by the channel collection.
  /// </summary>
  public string? ChannelLabel
  {
    get => _channelLabel;
    set => NotifyPropertyChanged(ref _channelLabel, value);
  }

  /// <inheritdoc cref="ChannelLabel"/>
  string? _channelLabel;

  /// <summary>
  /// Channel number passed to the Torvitec API.
  /// </summary>
  [JsonIgnore]
  public int BackendChannelNumber => GetBackendChannelNumber();

  /// <summary>
  /// <b>Not for production use!</b> default constructor required by System.Text.Json.
  /// </summary>
  [JsonConstructor]
  public MeasurementChannel()
  {
  }

  /// <summary>
  /// Initializes a new instance of <see cref="MeasurementChannel"/>.
  /// </summary>
  /// <param name="label">The label to use.</param>
  /// <param name="isRequired">Indicates whether a channel assignment is required to create a measurement.</param>
  public MeasurementChannel(string label, bool isRequired)
  {
    _channelLabel = label;
    IsRequired = isRequired;
    IsEnabled = true;
  }

  /// <summary>
  /// Generates a string to be used for debugging purposes.
  /// </summary>
  public string ToDebugString()
  {
    // A physical channel shows only its backend number, so a falling edge appears as the inverted
    // number rather than with a sign.
    if(Channel is PhysicalChannel)
      return $"({BackendChannelNumber})";
    if(Channel is IProcessor)
      return $"(head={_channelHeadIndex}, id={Channel.Id})";
    return Channel?.GetType().Name ?? "(null)";
  }

  /// <summary>
  /// Gets a string representing this channel for the UI.
  /// </summary>
  public string GetDescription()
  {
    var result = $"{BackendChannelNumber}";

    // GetDescription is designed for the channel assignment, where there is just one head.
    // GetHeadName() cannot be used here.
    // But for the general description in a measurement, for example for the jitter measurement and it's multiple
    // head indices this should be used.
    var headName = Channel?.DisplayName;
    if(!string.IsNullOrWhiteSpace(headName))
    {
      result += $" <{headName}>";
    }

    return result;
  }

  /// <summary>
  /// Returns the abbreviated channel name to be used in measurement display labels. The channel name is preceded with a
  /// minus sign if the channel is of falling edge type.
  /// </summary>
  public string? GetAbbreviatedChannelName()
  {
    if(Channel == null) return null;
    // The default arm covers non-physical sources and any edge other than rising or falling,
    // showing just the first character of the display name, or '?' when it is empty.
    return (Channel.ChannelType, this.ChannelEdge) switch
    {
      (ChannelType.Physical, ChannelEdge.Rising)  => $"{Channel:S}",
      (ChannelType.Physical, ChannelEdge.Falling) => $"-{Channel:S}",
      _ => $"{Channel.DisplayName?.FirstOrDefault('?')}"
    };
  }

  // For channel sequence with multiple channels e.g. Count Rates
  public ChannelRef GetChannelRef()
  {
    // Requires an assigned channel; the falling flag carries the edge separately, so the id stays
    // the same for both edges.
    return new ChannelRef(this.Channel!.Id, this.ChannelEdge == ChannelEdge.Falling);
  }

  /// <summary>
  /// Returns the head name if available.
  /// </summary>
  public string? GetHeadName()
  {
    // check if the channel is a multi-headed processor
    if(Channel is not IProcessor { Configuration: MultiHeadedProcessorConfiguration processorConfig }) return null;

    // Takes a snapshot of the heads at call time, so the index check below uses the current head
    // count.
    using var headsList = processorConfig.GetProcessorHeadsObservable().AsObservableList();
    var heads = headsList.Items.ToList();
    // The index stays -1 until a head is chosen, so an unselected or stale head lands here and
    // yields the "??" placeholder.
    if(_channelHeadIndex < 0 || _channelHeadIndex >= heads.Count)
    {
      Checker.ShouldNotBeHere();
      return "??";
    }

    return heads[_channelHeadIndex].Name;
  }

  int GetBackendChannelNumber()
  {
    // A disabled or unassigned input maps to the backend's unused marker, so the measurement
    // ignores it instead of failing.
    if(Channel == null || !IsEnabled) return TT.CHANNEL_UNUSED;
    // Processors resolve the number per head, so the edge setting plays no part for them.
    if(Channel is IProcessor processor) return processor.GetActualChannelNumber(_channelHeadIndex);
    switch(this.ChannelEdge)
    {
      case ChannelEdge.Rising:
        return Channel.ChannelNumber;
      // Only physical channels have an inverted number; a falling edge on any other source falls
      // back to the rising number.
      case ChannelEdge.Falling when Channel is PhysicalChannel physicalChannel:
        return physicalChannel.InvertedChannelNumber;
      case ChannelEdge.Falling:
        Checker.ShouldNotBeHere();
        return Channel.ChannelNumber;
      default:
        Checker.ShouldNotBeHere();
        return TT.CHANNEL_UNUSED;
    }
  }

  /// <summary>
  /// Gets whether the channel is valid. The channel is valid unless it is a multi-headed
  /// processor which has not selected a head.
  /// </summary>
  [JsonIgnore]
  public IObservable<bool> IsValid =>
    this.WhenAnyValue(
        x => x.IsEnabled,
        x => x.Channel,
        x => x.ChannelHeadIndex,
        (isEnabled, channel, headIndex) => !isEnabled || channel != null && (!channel.IsMultiHeaded || headIndex != -1));

  /// <summary>
  /// Converts the channel number to a singleton graph to define the head object.
  /// </summary>
  /// <returns>A singleton <see cref="Head"/> object. If no channel is assigned, the returned
  /// <see cref="Head"/> will be null.</returns>
  public Head? ToHead() => Channel switch
  {
    IProcessor when Channel.IsMultiHeaded => new Head(Channel.Id, _channelHeadIndex),
    { } => new Head(Channel.Id, 0),
    _          => null
  };
}
