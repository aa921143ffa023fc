/*
 * Holds one head's channel selection as a 32-bit mask that stays in sync with a list of selectable
 * channels. The public constructor, or CompleteInitialization after deserialization, wraps the
 * source channel list so that bit i of Mask sets the starting selection of channel i. After that,
 * every selection change rebuilds Mask from the list. Name uses ExplicitName when it is set and
 * ImplicitName otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using DynamicData;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.Channels;
using System.Text.Json.Serialization;
using System;

namespace LorbeLix.Measurements;

public class ChannelMask : NotifierPropertyChanged, IProcessorHead, IDisposable {
    [JsonIgnore]
    public string Name {
        get {
            if (!string.IsNullOrEmpty(ExplicitName)) {
                return ExplicitName;
            }
            return ImplicitName;
        }
    }

    [JsonIgnore]
    public string ImplicitName {
        get;
        set => NotifyPropertiesChanged(ref field, value, nameof(Name), nameof(ImplicitName));
    } = "";

    public string ExplicitName {
        get;
        set => NotifyPropertiesChanged(ref field, value, nameof(Name), nameof(ExplicitName));
    } = "";

    [JsonIgnore]
    public IObservableList<SelectableMeasurementChannel> Channels { get; private set; } = null!;

    /// <summary>
    /// All bits are set by default, so every channel starts selected.
    /// </summary>
    public uint Mask {
        get;
        set => NotifyPropertyChanged(ref field, value);
    } = 0xffffffff;

    private readonly CompositeDisposable _disposables = new();

    /// <summary>
    /// For deserialization: Setup your object in <see cref="CompleteInitialization"/>.
    /// </summary>
    [JsonConstructor]
    private ChannelMask() {}
    /// <summary>
    /// Setup this object, so it can be used.
    /// </summary>
    public ChannelMask(IObservableList<MeasurementChannel> channels) {
        CompleteInitialization(channels);
    }

    internal void CompleteInitialization(IObservableList<MeasurementChannel> channels) {
        // Mask is read before the list is wrapped, so a deserialized mask decides the starting
        // selection. For example, Mask 0b101 with three channels deselects only the second
        // channel.
        List<MeasurementChannel> deselectedChannels = [];
        for (int i = 0; i < channels.Items.Count; i++) {
            if ((Mask & (1 << i)) == 0) {
                deselectedChannels.Add(channels.Items[i]);
            }
        }
        Channels = channels.Connect()
            .Transform(ch => new SelectableMeasurementChannel(ch, !deselectedChannels.Contains(ch)))
            .AsObservableList()
            .DisposeWith(_disposables);
        // AutoRefresh re-emits when IsSelected changes, so each selection change rewrites Mask
        // from the list.
        Channels.Connect()
            .AutoRefresh(ch => ch.IsSelected)
            .Subscribe(_ => Mask = CreateBitmask())
            .DisposeWith(_disposables);
    }

    public void Dispose() {
        _disposables.Dispose();
    }

    public string GetImplicitMaskName() {
        // Names come in list order, which matches the bit order of Mask.
        return string.Join(", ", Channels.Items
            .Where(ch => ch.IsSelected)
            .Select(ch => ch.Channel.GetAbbreviatedChannelName())
            .Where(name => name != null));
    }

    private uint CreateBitmask() {
        uint mask = 0;
        for (int i = 0; i < Channels.Items.Count; i++) {
            if (Channels.Items[i].IsSelected) {
                mask |= 1u << i;
            }
        }

        return mask;
    }
}
