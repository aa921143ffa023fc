/*
 * Holds an observable list of measurement channels and keeps the labels of optional channels
 * consecutive as they are added and removed, with every change checked against the one-time
 * ChannelOptions. Whether the enabled, assigned inputs are distinct is exposed as an observable
 * that recomputes when a channel's enabled flag or identity changes. Once ChannelOptions is set
 * and allows it, a subscription recomputes whether the zero-delay peak can be hidden whenever any
 * item's channel, edge or head changes. The single Fitting doubles as a one-item Fittings list for
 * serialization, and disposing ends the list and every subscription.
 */
using System.Collections.Immutable;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.Json.Serialization;
using DynamicData;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Measurements.Base.Fitting;

namespace LorbeLix.Measurements.Base;

public class MeasurementChannelList
    : NotifierPropertyChanged, IProcessorHead, IDisposable
{
    private bool _isHidePeakAtT0Applicable;

    /// <summary>
    /// Contains the Configuration Items based on the ChannelListSettings of the measurement
    /// </summary>
    [JsonIgnore]
    public IObservableList<MeasurementChannel> Channels => _channels;

    /// <summary>
    /// Helper property to allow copying <see cref="MeasurementChannel"/> data between instances.
    /// </summary>
    public IReadOnlyList<MeasurementChannel> ChannelsList
    {
        get => _channels.Items;
        // EditDiff makes the copied or deserialized items replace the current contents by
        // difference instead of being appended to them.
        init => _channels.EditDiff(value);
    }

    [JsonIgnore]
    public bool IsHidePeakAtT0Applicable
    {
        get => _isHidePeakAtT0Applicable;
        private set => NotifyPropertyChanged(ref _isHidePeakAtT0Applicable, value);
    }

    private bool _hidePeakAtT0;
    public bool HidePeakAtT0
    {
        get => _hidePeakAtT0;
        set => NotifyPropertyChanged(ref _hidePeakAtT0, value);
    }

    /// <summary>
    /// An empty or null ExplicitName falls back to ImplicitName, and both setters also raise a
    /// change for Name so bindings to it refresh.
    /// </summary>
    [JsonIgnore] public string Name => !String.IsNullOrEmpty(ExplicitName) ? ExplicitName : ImplicitName;

    [JsonIgnore]
    public Guid Id { get; } = Guid.NewGuid();

    [JsonIgnore]
    public string ImplicitName {
        get;
        set => NotifyPropertiesChanged(ref field, value, nameof(Name), nameof(ImplicitName));
    } = String.Empty;

    public string ExplicitName {
        get;
        set => NotifyPropertiesChanged(ref field, value, nameof(Name), nameof(ExplicitName));
    } = String.Empty;

    /// <summary>
    /// For setting a single <see cref="IFittingHandler"/> and for use by <see cref="ConfigurationChannelOptions"/>.
    /// </summary>
    /// <remarks>Use <see cref="Fittings"/> in OutputDefinitions, since it supports multiple <see cref="IFittingHandler"/>.</remarks>
    [JsonIgnore]
    public FittingConfiguration? Fitting {
        get;
        set => NotifyPropertyChanged(ref field, value);
    }

    /// <summary>
    /// For supporting multiple <see cref="IFittingHandler"/> in <see cref="OutputDefinitions"/>.
    /// </summary>
    /// <remarks>Use <see cref="Fitting"/> in <see cref="ConfigurationChannelOptions"/>, since it still supports only one <see cref="IFittingHandler"/>.</remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<FittingConfiguration>? Fittings {
        // The single Fitting is wrapped in a one-item list, or null so the WhenWritingNull rule
        // leaves it out; on init only the first entry is kept and any further ones are dropped.
        get => Fitting != null
            ? [Fitting]
            : null;
        init => Fitting = value?.FirstOrDefault();
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowFitRangeMarkers {
        get;
        set => NotifyPropertyChanged(ref field, value);
    }

    /// <summary>
    /// AddChannel and RemoveChannel treat the first MinimumRequiredChannels slots as the required
    /// ones.
    /// </summary>
    [JsonIgnore] public int MinimumRequiredChannels => _channels.Items.Count(ch => ch.IsRequired);

    /// <summary>
    /// Each read builds a new pipeline that emits true at once and then a fresh result after every
    /// list or item change.
    /// </summary>
    [JsonIgnore]
    public IObservable<bool> AreChannelsDistinct =>
        _channels.Connect()
            .AutoRefresh(ch => ch.IsEnabled)
            .AutoRefreshOnObservable(static ch => ch.ChannelIdentity)
            .QueryWhenChanged(query => AreDistinct(query))
            .StartWith(true);

    private IImmutableList<int?> _colorIndices = ImmutableArray<int?>.Empty;

    [JsonIgnore]
    public IImmutableList<int?> ColorIndices {
        get => _colorIndices;
        internal set => NotifyPropertyChanged(ref _colorIndices, value);
    }

    private readonly SourceList<MeasurementChannel> _channels = new();
    private readonly CompositeDisposable _disposables = [];

    [JsonIgnore]
    public ConfigurationChannelOptions ChannelOptions {
        get => field.NotNull();
        set {
            // A second assignment is rejected and returns without replacing the options or adding
            // another subscription.
            if (field != null)
            {
                Checker.ShouldNotBeHere("ChannelOptions can only be set once.");
                return;
            }

            NotifyPropertyChanged(ref field, value);

            // Without CanHidePeakAtT0 no subscription is made and IsHidePeakAtT0Applicable stays
            // false.
            if (value.CanHidePeakAtT0)
            {
                _channels.Connect()
                         .AutoRefresh(static ch => ch.Channel)
                         .AutoRefresh(static ch => ch.ChannelEdge)
                         .AutoRefresh(static ch => ch.ProcessorHead)
                         .Subscribe(_ => IsHidePeakAtT0Applicable = GetIsHidePeakAtT0Applicable())
                         .DisposeWith(_disposables);
            }
        }
    }

    public MeasurementChannelList() => Channels.DisposeWith(_disposables);
    public void Dispose() => _disposables.Dispose();

    public void AddChannel(IChannel channel)
    {
        if (!ChannelOptions.CanAddChannels)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        // MeasurementChannelList.ChannelOptions rule: All channels are consecutively enumerated with the same schema
        var channelLabelIndex = _channels.Count - MinimumRequiredChannels + 1;
        var measurementChannel = new MeasurementChannel(String.Format(ChannelOptions.ChannelLabelTemplate, channelLabelIndex), false)
                                 {
                                     Channel = channel,
                                 };

        _channels.Add(measurementChannel);
    }

    public void RemoveChannel(MeasurementChannel channel)
    {
        if (!ChannelOptions.CanAddChannels)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        if (channel.IsRequired)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        // A channel not in the list gives -1, which is below any count of required channels, so it
        // is rejected.
        var yAxisIndex = _channels.Items.IndexOf(channel);
        if (yAxisIndex < MinimumRequiredChannels)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        // MeasurementChannelList.ChannelOptions rule: All channels are consecutively enumerated with the same schema
        for (var index = _channels.Items.Count - 1; index > yAxisIndex; index--)
        {
            // push up one slot
            _channels.Items[index].ChannelLabel = _channels.Items[index - 1].ChannelLabel;
        }

        // The loop above gave each later channel its predecessor's label; with optional labels 1,
        // 2, 3, removing 2 relabels the third as 2, leaving 1 and 2.
        _channels.Remove(channel);
    }

    /// <remarks>
    /// Setting the <see cref="IChannelSource"/> of the <see cref="MeasurementChannel"/> to <c>null</c> re-enables those channel pickers.
    /// <seealso cref="Output.Channel"/>
    /// </remarks>
    public void RemoveReferencesToChannel(IChannelSource channel)
    {
        // The matches are copied to an array first because RemoveChannel changes the list during
        // the loop; required channels stay but lose their source.
        foreach (var measurementChannel in _channels.Items.Where(ch => ch.Channel == channel).ToArray())
        {
            if (measurementChannel.IsRequired)
            {
                measurementChannel.Channel = null; // Makes optional, needed for the use case with a single head processor.
            }
            else
            {
                RemoveChannel(measurementChannel);
            }
        }
    }

    /// <remarks>
    /// Setting the <see cref="IChannelSource"/> of the <see cref="MeasurementChannel"/> to <c>null</c> re-enables those channel pickers.
    /// <seealso cref="Output.Channel"/>
    /// </remarks>
    public void RemoveReferencesToHead(IProcessor processor, IProcessorHead head)
    {
        // Only entries that use both this processor and this exact head are affected, so other
        // heads of the same processor stay.
        foreach (var measurementChannel in _channels.Items.Where(ch => ch.Channel == processor && ch.ProcessorHead == head).ToArray())
        {
            if (measurementChannel.IsRequired)
            {
                measurementChannel.Channel = null; // Makes optional, needed for the use case with a single head processor.
            }
            else
            {
                RemoveChannel(measurementChannel);
            }
        }
    }

    private static bool AreDistinct(IEnumerable<MeasurementChannel> channels)
    {
        var channelIdentities = channels.Where(ch => ch.IsEnabled && ch.Channel != null)
                                        .Select(ch => ch.GetChannelIdentity())
                                        .ToList();

        // Any duplicate makes the distinct count smaller, e.g. two enabled channels with one
        // identity give 1 against 2 and so false; an empty set gives true.
        return channelIdentities.Distinct().Count() == channelIdentities.Count;
    }

    private bool GetIsHidePeakAtT0Applicable()
    {
        // Hiding the peak at zero delay is only considered for exactly two channels, both
        // assigned.
        if (Channels.Count != 2)
            return false;

        var leftChannel = Channels.Items[0];
        var rightChannel = Channels.Items[1];

        if (leftChannel.Channel == null || rightChannel.Channel == null)
            return false;

        // For a multi-headed source with the same Id on both sides, both must use the same
        // non-null head object; otherwise the same Id and edge are required.
        if (leftChannel.Channel.IsMultiHeaded && leftChannel.Channel.Id == rightChannel.Channel.Id)
            return leftChannel.ProcessorHead != null && ReferenceEquals(leftChannel.ProcessorHead, rightChannel.ProcessorHead);

        return leftChannel.Channel.Id == rightChannel.Channel.Id && leftChannel.ChannelEdge == rightChannel.ChannelEdge;
    }
}
