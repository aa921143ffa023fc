/*
 * Holds the editable selection for one measurement input (source, edge, enabled flag and processor
 * head) and derives everything else from it on demand. The derived values are backend numbers,
 * names, identity and head references. The Channel setter keeps ProcessorHead consistent by
 * dropping a head that the new source does not own. A head index saved with the measurement waits
 * in _restoredHeadIndex until a real, non-placeholder source is assigned, and is then turned into
 * a head object. The observable properties use ReactiveUI WhenAnyValue over these notifying
 * properties, so they emit the current state on subscription and again after each change.
 */
using System.Reactive.Linq;
using System.Text.Json.Serialization;
using DynamicData;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements.Base;

public class MeasurementChannel : NotifierPropertyChanged
{
    /// <summary>
    ///     Whether the channel is required.
    /// </summary>
    public bool IsRequired { get; init; }

    /// <summary>
    ///     Whether the channel can be freely un-wired by the user.
    ///     True for output device ports (except those with MustBeKept).
    ///     False for measurement device ports and default ports marked with MustBeKept.
    /// </summary>
    public bool CanBeUnused { get; init; }


    /// <summary>
    /// A disabled channel reports TT.CHANNEL_UNUSED and no physical numbers, while IsValid still
    /// emits true for it.
    /// </summary>
    private bool _isEnabled;

    /// <summary>
    ///     Whether the channel is enabled.
    /// </summary>
    public bool IsEnabled
    {
        get { return _isEnabled; }
        set { NotifyPropertyChanged(ref _isEnabled, value); }
    }


    private ChannelEdge _channelEdge;

    /// <summary>
    ///     Used for Measurements with multiple selectable <see cref="Channel" />s
    ///     to specify an <see cref="ChannelEdge" />.
    ///     Some <see cref="Channel" />s (like <see cref="PhysicalChannel" />) support this.
    /// </summary>
    public ChannelEdge ChannelEdge
    {
        get { return _channelEdge; }
        set { NotifyPropertyChanged(ref _channelEdge, value); }
    }

    /// <summary>
    /// Only meaningful when Channel is a processor with a multi-headed configuration; every other
    /// source leads to a head index of -1.
    /// </summary>
    private IProcessorHead? _processorHead;

    /// <summary>
    ///     Processor head of <see cref="Channel" />.
    /// </summary>
    [JsonIgnore]
    public IProcessorHead? ProcessorHead
    {
        get { return _processorHead; }
        set { NotifyPropertyChanged(ref _processorHead, value); }
    }

    /// <summary>
    /// Head index read during deserialization that is not yet resolved; while it is set,
    /// ChannelHeadIndex returns it instead of looking up ProcessorHead.
    /// </summary>
    private int? _restoredHeadIndex;

    /// <summary>
    ///     Index of currently selected processor head.
    ///     Processors may have multiple heads. The currently selected head is stored with the measurement.
    /// </summary>
    public int ChannelHeadIndex
    {
        // Example: with no pending index and ProcessorHead at position 1 of the processor's heads,
        // this returns 1; with no head selected it returns -1.
        get { return _restoredHeadIndex ?? GetCurrentHeadIndex(); }
        init
        {
            _restoredHeadIndex = value;
            // Resolves at once if Channel was already assigned; otherwise the Channel setter
            // resolves the index later.
            TryResolveRestoredHeadIndex();
        }
    }

    private IChannelSource? _channel;

    /// <summary>
    ///     Channel or processor to be used.
    /// </summary>
    public IChannelSource? Channel
    {
        get { return _channel; }
        set
        {
            // Returning early keeps a valid ProcessorHead and avoids a repeated notification when
            // the same source is assigned again.
            if (Equals(_channel, value))
            {
                return;
            }

            // A head is kept only if the new source is a multi-headed processor that lists it;
            // switching to a physical channel therefore clears the head.
            if (!ContainsProcessorHead(value, ProcessorHead))
            {
                ProcessorHead = null;
            }

            // The head is cleared before the channel changes, so observers that react to Channel
            // already see a consistent ProcessorHead.
            NotifyPropertyChanged(ref _channel, value);
            // Runs after the assignment because resolving needs the new Channel's head list.
            TryResolveRestoredHeadIndex();
        }
    }

    private string? _channelLabel;
    /// <summary>
    ///     Human-readable label shown in UI.
    /// </summary>
    public string? ChannelLabel
    {
        get { return _channelLabel; }
        set { NotifyPropertyChanged(ref _channelLabel, value); }
    }

    /// <summary>
    ///     The backend channel number from actual <see cref="Channel" /> or processor head.
    /// </summary>
    [JsonIgnore]
    public int BackendChannelNumber => GetBackendChannelNumber();

    [JsonConstructor]
    public MeasurementChannel()
    {
    }

    /// <summary>
    ///     Initializes a new <see cref="MeasurementChannel" /> with a human-readable
    ///     <paramref name="label" /> and a flag indicating whether this channel is required.
    /// </summary>
    public MeasurementChannel(string label, bool isRequired)
    {
        _channelLabel = label;
        IsRequired = isRequired;
        IsEnabled = true;
    }

    public string ToDebugString()
    {
        // Physical channels show their edge-adjusted backend number, processors show the head
        // index and id, and anything else shows its type name or "(null)".
        if (Channel is PhysicalChannel)
        {
            return $"({BackendChannelNumber})";
        }

        if (Channel is IProcessor)
        {
            return $"(head={GetCurrentHeadIndex()}, id={Channel.Id})";
        }

        return Channel?.GetType().Name ?? "(null)";
    }

    public string GetDescription()
    {
        // Begins with the backend number, which is TT.CHANNEL_UNUSED for a missing or disabled
        // channel; a non-blank display name is appended in angle brackets.
        var parts = BackendChannelNumber.ToString();

        var displayName = Channel?.DisplayName;
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            parts = $"{parts} <{displayName}>";
        }

        return parts;
    }

    /// <summary>
    ///     Returns the <see cref="IChannelSource.DisplayName" /> of the selected <see cref="Channel" />.
    /// </summary>
    public string? GetChannelName()
    {
        if (Channel == null)
        {
            return null;
        }

        // Multi-headed processors are named as "DisplayName (HeadName)". Falling physical inputs
        // get a leading minus, and everything else uses the source's ToString.
        var head = GetHeadName();

        if (!string.IsNullOrWhiteSpace(head))
        {
            return $"{Channel.DisplayName} ({head})";
        }

        var result = Channel.ChannelType switch
        {
            ChannelType.Physical when ChannelEdge == ChannelEdge.Falling => $"-{Channel}",
            _ => Channel.ToString()
        };
        return result;
    }

    /// <summary>
    ///     Returns an abbreviated <see cref="IChannelSource.DisplayName" /> of the
    ///     selected <see cref="Channel" />. The channel name is only accurate for
    ///     <see cref="PhysicalChannel" />s.
    /// </summary>
    public string? GetAbbreviatedChannelName()
    {
        if (Channel == null)
        {
            return null;
        }

        // A physical source with edge None falls to the last arm. That arm yields the first
        // character of the display name, or '?' when the name is empty.
        var result = Channel.ChannelType switch
        {
            ChannelType.Physical when ChannelEdge == ChannelEdge.Rising => $"{Channel:S}",
            ChannelType.Physical when ChannelEdge == ChannelEdge.Falling => $"-{Channel:S}",
            _ => $"{Channel.DisplayName?.FirstOrDefault('?')}"
        };
        return result;
    }

    /// <summary>
    ///     Returns the <see cref="ChannelRef" /> matching the currently
    ///     selected <see cref="Channel" /> and <see cref="ChannelEdge" />.
    ///     The <see cref="ChannelRef.Edge" /> is only meant to be set for
    ///     <see cref="PhysicalChannel" />s.
    /// </summary>
    public ChannelRef GetChannelRef()
    {
        // Requires a non-null Channel; only Falling sets the inverted flag, so Rising and None
        // both produce a non-inverted reference.
        return new ChannelRef(Channel!.Id, ChannelEdge == ChannelEdge.Falling);
    }

    /// <summary>
    ///     Returns a triple uniquely identifying the data-feeding nodes backing this channel.
    ///     Processors with user-configurable edges return <see cref="ChannelEdge.None" /> because the edge
    ///     only selects a node to bind itself and does not affect the captured data.
    /// </summary>
    public (string channelId, ChannelEdge edge, int headIndex) GetChannelIdentity()
    {
        // With no channel this gives ("", None, -1). The edge counts only for physical sources and
        // the head index only for multi-headed ones, so a single-headed processor yields (id,
        // None, -1).
        return (
            Channel?.Id ?? "",
            Channel?.ChannelType == ChannelType.Physical ? ChannelEdge : ChannelEdge.None,
            Channel?.IsMultiHeaded == true ? ChannelHeadIndex : -1
        );
    }

    /// <summary>
    ///     Notifies when <see cref="GetChannelIdentity" /> changes.
    /// </summary>
    [JsonIgnore]
    public IObservable<(string channelId, ChannelEdge edge, int headIndex)> ChannelIdentity =>
        this.WhenAnyValue(
                x => x.Channel,
                x => x.ChannelEdge,
                x => x.ProcessorHead,
                (_, _, _) => GetChannelIdentity());

    public string? GetHeadName()
    {
        // Null tells callers that the source has no heads. "??" marks a multi-headed processor
        // with no head selected.
        if (Channel is not IProcessor { Configuration: MultiHeadedProcessorConfiguration })
        {
            return null;
        }

        if (ProcessorHead is null)
        {
            Checker.ShouldNotBeHere();
            return "??";
        }

        return ProcessorHead.Name;
    }

    /// <summary>
    ///     Returns all edge-adjusted physical input numbers reachable from this channel.
    /// </summary>
    public IEnumerable<int> GetPhysicalBackendChannelNumbers()
    {
        // A missing or disabled channel contributes no inputs, and this applies at every level of
        // the recursion below.
        if (Channel == null || !IsEnabled)
        {
            return [];
        }

        // A multi-headed processor uses only the inputs of its selected head, and none when no
        // head is selected. Other processors use all their inputs. Each input is expanded through
        // its own GetPhysicalBackendChannelNumbers, and Distinct removes inputs shared by several
        // paths. Non-processors use their own number.
        var channelNumbers = Channel is IProcessor { Configuration: var configuration }
            ? (configuration switch
            {
                MultiHeadedProcessorConfiguration multiHeaded when ProcessorHead is not null => multiHeaded
                    .GetHeadInputChannels(ProcessorHead),
                MultiHeadedProcessorConfiguration => [],
                _ => configuration.AllChannels.Items
            })
            .SelectMany(ch => ch.GetPhysicalBackendChannelNumbers())
            .Distinct()
            : GetBackendChannelNumbers();
        return channelNumbers;
    }

    private IEnumerable<int> GetBackendChannelNumbers()
    {
        // Only plain channels reach this path; processors are expanded by the caller instead.
        Checker.MustBe(Channel is IChannel);
        var channelNumber = GetBackendChannelNumber();
        // Filtering TT.CHANNEL_UNUSED keeps the unused marker out of the resulting list.
        return channelNumber != TT.CHANNEL_UNUSED ? [channelNumber] : [];
    }

    private int GetBackendChannelNumber()
    {
        if (Channel == null || !IsEnabled)
        {
            return TT.CHANNEL_UNUSED;
        }

        // The processor maps the head index to its output number; -1 is passed when it has no
        // multi-headed configuration or no head is selected.
        if (Channel is IProcessor processor)
        {
            return processor.GetActualChannelNumber(GetCurrentHeadIndex());
        }

        switch (ChannelEdge)
        {
            case ChannelEdge.Rising:
                return Channel.ChannelNumber;
            // Only physical channels have a separate inverted number for the falling edge.
            case ChannelEdge.Falling when Channel is PhysicalChannel physicalChannel:
                return physicalChannel.InvertedChannelNumber;
            // A falling edge on a non-physical source is flagged and then treated as rising.
            case ChannelEdge.Falling:
                Checker.ShouldNotBeHere();
                return Channel.ChannelNumber;
            default:
                // Edge None is flagged and the channel is treated as unused.
                Checker.ShouldNotBeHere();
                return TT.CHANNEL_UNUSED;
        }
    }

    /// <summary>
    ///     Emits whether this measurement channel is valid for use with the current backend and setup.
    /// </summary>
    [JsonIgnore]
    public IObservable<bool> IsValid =>
        this.WhenAnyValue(
                x => x.IsEnabled,
                x => x.Channel,
                x => x.ProcessorHead,
                (isEnabled, channel, head) => (isEnabled, channel, head))
            .Select(x => x.isEnabled
                ? x.channel switch
                {
                    null => Observable.Return(false),
                    IProcessor processor => Observable.CombineLatest(
                        processor.Configuration.WhenAnyValue(c => c.IsConfigurationComplete),
                        IsHeadValid(processor, x.head),
                        (complete, headValid) => complete && headValid),
                    _ => Observable.Return(true)
                }
                : Observable.Return(true))
            .Switch()
            .DistinctUntilChanged();

    /// <summary>
    ///     Emits whether this measurement channel uses the currently existing head of a multi-headed processor.
    ///     Non-multi-headed channels always use the zero index constant head index.
    /// </summary>
    private static IObservable<bool> IsHeadValid(IProcessor processor, IProcessorHead? head) =>
        processor.Configuration is not MultiHeadedProcessorConfiguration multiHeadedProcessorConfiguration
            ? Observable.Return(true)
            : multiHeadedProcessorConfiguration.WhenAnyValue(c => c.ProcessorHeads)
                .Select(heads => head is not null && heads.Contains(head));

    /// <summary>
    ///     Converts to a <see cref="Head" />.
    /// </summary>
    public Head? ToHead()
    {
        switch (Channel)
        {
            case null:
                return null;

            // A multi-headed processor needs a resolvable head; with none selected, or a head
            // missing from the list, the index is -1 and no Head is produced.
            case IProcessor when Channel.IsMultiHeaded:
                {
                    var headIndex = GetCurrentHeadIndex();
                    if (headIndex < 0)
                    {
                        return null;
                    }

                    return new Head(Channel.Id, headIndex);
                }

            default:
                // Physical channels and single-headed processors always refer to head 0.
                return new Head(Channel.Id, 0);
        }
    }

    /// <summary>
    ///     Completes the saved head reference as soon as this channel's processor is restored.
    /// </summary>
    private void TryResolveRestoredHeadIndex()
    {
        // Leaving the pending index in place while there is no channel or only a placeholder lets
        // a later Channel assignment resolve it.
        if (_restoredHeadIndex is not { } index || Channel is null or PlaceholderChannel)
        {
            return;
        }

        // Cleared before ProcessorHead is set, so observers reacting to the head change read
        // ChannelHeadIndex from the resolved head. Resolution therefore happens only once.
        _restoredHeadIndex = null;
        // Out-of-range indexes resolve to no head. For example, saved index 2 with two heads gives
        // null, as does any index when the source is not multi-headed.
        ProcessorHead = Channel is IProcessor { Configuration: MultiHeadedProcessorConfiguration configuration } &&
                        index >= 0 &&
                        index < configuration.ProcessorHeads.Count
            ? configuration.ProcessorHeads[index]
            : null;
    }

    /// <summary>
    ///     Retrieves the index of the current processor head of <see cref="Channel" />.
    /// </summary>
    /// <returns>index of the current head or -1 if <see cref="Channel" /> is not a multi-headed <see cref="IProcessor" /> or no head is selected.</returns>
    private int GetCurrentHeadIndex()
    {
        // IndexOf yields -1 when the selected head is no longer in the processor's list.
        return Channel is IProcessor { Configuration: MultiHeadedProcessorConfiguration configuration } &&
               ProcessorHead is not null
            ? configuration.ProcessorHeads.IndexOf(ProcessorHead)
            : -1;
    }

    /// <summary>
    ///     Finds the selected head on the processor's current <see cref="MultiHeadedProcessorConfiguration.ProcessorHeads" />.
    /// </summary>
    private static bool ContainsProcessorHead(IChannelSource? channel, IProcessorHead? processorHead)
    {
        // Gives false for non-processors and for processors without a multi-headed configuration,
        // so the Channel setter clears the head in both cases.
        return channel is IProcessor
        {
            Configuration: MultiHeadedProcessorConfiguration configuration
        } &&
               configuration.ProcessorHeads.Contains(processorHead);
    }
}
