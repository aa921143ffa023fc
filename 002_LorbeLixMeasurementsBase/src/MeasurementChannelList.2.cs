using System.Collections;
using System.Text.Json.Serialization;
using DynamicData;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Primitives;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;

namespace LorbeLix.Measurements.Base;

/// <inheritdoc cref="Configuration.Channels"/>
public class MeasurementChannelList : NotifierPropertyChanged, INotifyDataErrorInfo, IProcessorHead, IDisposable
{
  private readonly CompositeDisposable            _disposables = new();
  /// <summary>
  /// Order matters: index positions decide which entries are required and what labels they carry.
  /// </summary>
  private readonly SourceList<MeasurementChannel> _channels    = new();

  /// <inheritdoc cref="Configuration.Channels"/>
  [JsonIgnore]
  public IObservableList<MeasurementChannel> Channels => _channels;

  /// <inheritdoc cref="Configuration.Channels"/>
  public IReadOnlyList<MeasurementChannel> ChannelsList
  {
    get => _channels.Items;
    // EditDiff keeps existing entries and applies only the differences, so deserialized items
    // replace the list contents.
    init => _channels.EditDiff(value);
  }

  [JsonIgnore]
  public long Stamp { get; } = Stamper.GetStamp();

  /// <summary>
  /// Gets whether the option to hide the peak at t=0 applies to the current channel assignment.
  /// </summary>
  [JsonIgnore]
  public bool IsHidePeakAtT0Applicable
  {
    get => _isHidePeakAtT0Applicable;
    private set => NotifyPropertyChanged(ref _isHidePeakAtT0Applicable, value);
  }
  bool _isHidePeakAtT0Applicable;

  /// <summary>
  /// Gets or sets whether the peak at t=0 is hidden.
  /// </summary>
  public bool HidePeakAtT0
  {
    get => _hidePeakAtT0;
    set => NotifyPropertyChanged(ref _hidePeakAtT0, value);
  }
  bool _hidePeakAtT0;

  #region IProcessorHead

  /// <inheritdoc cref="IProcessorHead.Name"/>
  [JsonIgnore]
  public string Name => !string.IsNullOrEmpty(ExplicitName) ? ExplicitName : ImplicitName;

  [JsonIgnore]
  public string ImplicitName
  {
    get => _implicitName;
    set => NotifyPropertiesChanged(ref _implicitName, value, nameof(Name));
  }
  string _implicitName = string.Empty;

  /// <inheritdoc cref="IProcessorHead.ExplicitName"/>
  public string ExplicitName
  {
    get => _explicitName;
    set => NotifyPropertiesChanged(ref _explicitName, value, nameof(Name));
  }
  string _explicitName = string.Empty;

  #endregion
  /// <summary>
  /// Gets the minimum number of required channel inputs.
  /// </summary>
  [JsonIgnore]
  public int MinimumRequiredChannels => _channels.Items.Count(ch => ch.IsRequired);

  [JsonIgnore]
  public ConfigurationChannelOptions ChannelOptions
  {
    // Reading before the single assignment fails, so the owner must set the options before adding
    // or removing channels.
    get => field.NotNull(nameof(field));
    set
    {
      // If you clear the field, you enable this code path again, what may not be your intention.
      // Therefore, if someone has already set the value, this should be considered a programming
      // error and the code should throw an exception, for example by referencing TestIt here.
      if(field != null)
      {
        Checker.ShouldNotBeHere("ChannelOptions can only be set once.");
        return;
      }

      this.NotifyPropertyChanged(ref field, value);

      if(value.CanHidePeakAtT0)
      {
        // The subscription is attached only when the options allow hiding, so
        // IsHidePeakAtT0Applicable stays false otherwise and is recomputed on every list or
        // property change.
        _channels.Connect()
                 .AutoRefresh(ch => ch.Channel)
                 .AutoRefresh(ch => ch.ChannelEdge)
                 .AutoRefresh(ch => ch.ChannelHeadIndex)
                 .Subscribe(_ => IsHidePeakAtT0Applicable = GetIsHidePeakAtT0Applicable())
                 .DisposeWith(_disposables);
      }
    }
  }

  /// <summary>
  /// Initializes a new instance of <see cref="MeasurementChannelList"/>.
  /// </summary>
  public MeasurementChannelList()
  {
    // The count drives the "at least one channel" error, so ErrorsChanged fires on each count
    // change to refresh bound validation.
    _channels.Connect()
             .CountChanged()
             .Subscribe(_ => this.ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(ExplicitName))));

    Channels.DisposeWith(_disposables);
  }

  /// <summary>
  /// Disposes all disposable resources associated with the instance. Use this method
  /// to clean up resources when the instance is no longer needed.
  /// </summary>
  public void Dispose() => _disposables.Dispose();

  /// <summary>
  /// Adds another channel input to the channel list. Not all measurements support adding or
  /// removing channels.
  /// </summary>
  /// <param name="channel">The channel to add.</param>
  public void AddChannel(IChannel? channel)
  {
    if(!ChannelOptions.CanAddChannels)
    {
      Checker.ShouldNotBeHere();
      return;
    }
    // Optional labels are numbered from 1 after the required ones, e.g. 2 required and 3 total
    // gives label number 2 for the new channel.
    var channelCount = Channels.Count - this.MinimumRequiredChannels + 1;
    var newChannel = new MeasurementChannel(string.Format(ChannelOptions.ChannelLabelTemplate, channelCount), false)
    {
      Channel = channel
    };
    _channels.Add(newChannel);
  }

  /// <summary>
  /// Removes a channel input to the channel list. All higher-numbered channels are re-assigned their input
  /// names. Not all measurements support adding or removing channels.
  /// </summary>
  /// <param name="channel">The channel to remove.</param>
  public void RemoveChannel(MeasurementChannel? channel)
  {
    if(!ChannelOptions.CanAddChannels)
    {
      Checker.ShouldNotBeHere();
      return;
    }

    // Some channels are mandatory and cannot be removed. Moreover, the input names of mandatory channels are
    // fixed at their indices. Therefore, if we try to remove a mandatory channel, something has gone
    // wrong.
    if(channel!.IsRequired)
    {
      Checker.ShouldNotBeHere();
      return;
    }

    // Find the channel index and make sure we found it. And removing a non-optional channel is not allowed.
    var channelIndex = _channels.Items.IndexOf(channel);
    // Required channels occupy the leading indices; an index of -1 for an unknown channel also
    // falls below this bound and is rejected.
    if(channelIndex < this.MinimumRequiredChannels)
    {
      Checker.ShouldNotBeHere();
      return;
    }

    // Because we have a list of distinct input names, we need to rename all channels with higher indices so that
    // the numbering is consistent.
    for(var i=_channels.Items.Count-1; i>channelIndex; i--)
    {
      _channels.Items[i].ChannelLabel = _channels.Items[i-1].ChannelLabel;
    }

    _channels.Remove(channel);
  }

  /// <summary>
  /// Nulls references to a removed channel.
  /// </summary>
  /// <param name="channel">The removed channel.</param>
  public void RemoveReferencesToChannel(IChannelSource? channel)
  {
    // The matches are copied first because RemoveChannel changes the list being enumerated.
    foreach(var ch in _channels.Items.Where(ch => ch.Channel == channel).ToArray())
    {
      // Required inputs keep their slot and label and are only cleared; optional ones are removed
      // and relabelled.
      if(ch.IsRequired) ch.Channel = null;
      else RemoveChannel(ch);
    }
  }

  /// <summary>
  /// Nulls references to a removed processor head.
  /// </summary>
  /// <param name="processor">The removed processor.</param>
  /// <param name="headIndex">The removed head index.</param>
  public void RemoveReferencesToHead(IProcessor processor, int headIndex)
  {
    foreach(var ch in _channels.Items.Where(ch => ch.Channel == processor && ch.ChannelHeadIndex == headIndex).ToArray())
    {
      if(ch.IsRequired) ch.Channel = null;
      else RemoveChannel(ch);
    }
  }

  bool GetIsHidePeakAtT0Applicable()
  {
    // Only for two channels the option applies
    if(Channels.Count != 2) return false;
    var chA = Channels.Items[0];
    var chB = Channels.Items[1];

    // if the channel is null, we don't know whether the channel is basically the same
    if(chA.Channel == null || chB.Channel == null) return false;

    // if both channels are the same channel, but some different head of that channel,
    // then it does not make sense to allow hiding of the t=0 peak.
    if(chA.Channel.IsMultiHeaded && chA.Channel.Id == chB.Channel.Id)
      return chA.ChannelHeadIndex != -1 && chA.ChannelHeadIndex == chB.ChannelHeadIndex;

    // hiding the t=0 peak is applicable
    return chA.Channel.Id == chB.Channel.Id && chA.ChannelEdge == chB.ChannelEdge;
  }

  #region INotifyDataErrorInfo

  public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

  /// <inheritdoc />
  [JsonIgnore]
  public bool HasErrors => Channels.Count == 0;

  /// <inheritdoc />
  public IEnumerable GetErrors(string? propertyName)
  {
    // The error is reported under ExplicitName so the name field shows it in the UI.
    if(propertyName == nameof(ExplicitName) && Channels.Count == 0)
      yield return "At least one channel is required";
  }

  #endregion
}
