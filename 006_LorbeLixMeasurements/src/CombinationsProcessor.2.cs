/*
 * Sets up a backend Combinations over the channels of one channel group with a coincidence window,
 * and keeps a list of the backend channel numbers of its heads. The configuration's heads are its
 * channel masks followed by sum heads. Reactive subscriptions renumber mask bits when a channel is
 * removed, rename masks when a mask, the mask count or a channel changes, and grow or shrink the
 * sum heads with the channel count. These subscriptions and the sum-head observable exist only
 * after CompleteInitialization, which runs in the constructor and again after deserialization.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reactive.Linq;
using System.Text.Json.Serialization;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements;

public class CombinationsProcessor : Processor<
    CombinationsProcessor.CombinationsConfiguration,
    Combinations>
{
    /// <summary>
    /// Backend channel per head index, rebuilt on every backend creation: mask channels in
    /// ChannelMasks order come first, then one sum channel per input channel.
    /// </summary>
    private List<int> _headsAtStart = [];

    protected override Combinations CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        int[] channelNumbers = Configuration.SingleChannelGroup.Channels.Items
            .Select(x => x.BackendChannelNumber)
            .ToArray();
        Combinations combinationsProcessor = new(metaTimeTagger.Device, channelNumbers, Configuration.Window.Value);

        _headsAtStart = [];
        for (int i = 0; i < Configuration.ChannelMasks.Count; i++) {
            uint otherMask = Configuration.ChannelMasks[i].Mask;
            // Each mask is resolved to its backend output channel here, so GetActualChannelNumber
            // needs no backend call later.
            _headsAtStart.Add(combinationsProcessor.getChannelByMask(otherMask));
        }
        for (int i = 0; i < channelNumbers.Length; i++)
            _headsAtStart.Add(combinationsProcessor.getSumChannel(i + 1));

        return combinationsProcessor;
    }

    public override int GetActualChannelNumber(int headIndex)
        => _headsAtStart[headIndex];

    public class CombinationsConfiguration : MultiHeadedProcessorConfiguration
    {
        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
            => base.ChannelOptions with { CanAddChannels = true };

        [DisplayName("Window")]
        [Display(Order = 100)]
        public NumericParameter<long> Window { get; set; }

        [Browsable(false)]
        public bool IsSumChannelsIncluded
        {
            get;
            set => NotifyPropertyChanged(ref field, value);
        }

        [Browsable(false)]
        public ObservableCollection<ChannelMask> ChannelMasks { get; set; } = [];

        private readonly ObservableCollection<IProcessorHead> _sumChannels = [];
        private IObservable<IChangeSet<IProcessorHead>> _sumChannelsObservable = null!;

        public CombinationsConfiguration()
        {
            Name = "Combinations";
            // Window defaults to 1000 in nanosecond units and must be at least 1.
            Window = new NumericParameter<long>(1000, 1, long.MaxValue)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Nano
            };
            ChannelGroupsList = [new MeasurementChannelList()];
            
            CompleteInitialization();
        }

        private void CompleteInitialization()
        {
            // Each channel mask gets a new stamp.
            foreach (ChannelMask mask in ChannelMasks)
                mask.Stamp = Stamper.GetStamp();

            // When a channel is removed, the bits of all masks above it are shifted down.
            AllChannels
                .Connect()
                .Subscribe(changeSet =>
                {
                    foreach (var change in changeSet.Flatten())
                        if (change.Reason == ListChangeReason.Remove)
                        {
                            // Bits below the removed index stay, the removed bit is dropped and
                            // higher bits move down by one. Removing channel 2 from mask 0b1101
                            // gives (0b1101 & 0b011) | (0b110 & ~0b011) = 0b101.
                            int formerIndex = change.CurrentIndex;
                            foreach (ChannelMask channelMask in ChannelMasks)
                            {
                                uint maskedWithFormerRemovalChannelMask = (1u << formerIndex) - 1;

                                uint mask = channelMask.Mask;
                                channelMask.Mask = (mask & maskedWithFormerRemovalChannelMask) | 
                                                        ((mask >> 1) & ~maskedWithFormerRemovalChannelMask);
                            }
                        }
                });

            IObservable<IChangeSet<ChannelMask>> channelMasksChangeSet =
                ChannelMasks.ToObservableChangeSet();

            // Changing a combination assigns a new name.
            channelMasksChangeSet
                .WhenPropertyChanged(channelMask => channelMask.Mask)
                .CombineLatest(channelMasksChangeSet.CountChanged())
                .Subscribe(_ =>
                {
                    // Runs once both streams have emitted, then on any later mask change or any
                    // mask added or removed, so names stay unique and the acquisition is told the
                    // setup changed.
                    AssignUniqueNames();
                    TriggerAcquisitionAffected();
                });

            // Changing a channel changes the `ImplicitMaskName` for all channel masks.
            AllChannels
                .Connect()
                .WhenAnyPropertyChanged(nameof(MeasurementChannel.Channel), nameof(MeasurementChannel.ChannelEdge))
                .Subscribe(_ => AssignUniqueNames());

            // Changing the `IsSumChannelsIncluded` or the number of channels creates or destroys the sum channels.
            this
                .WhenAnyValue(cfg => cfg.IsSumChannelsIncluded)
                .CombineLatest(AllChannels.CountChanged,
                    (sumIncluded, count) => (sumIncluded, count))
                .Subscribe(x =>
                {
                    // Removing at targetCount trims from the end: with four sum heads and two
                    // channels, heads 3 and 4 go while 1 and 2 stay. New heads take the next
                    // 1-based number.
                    int targetCount = x.sumIncluded ? x.count : 0;
                    while (_sumChannels.Count > targetCount)
                        _sumChannels.RemoveAt(targetCount);
                    while (_sumChannels.Count < targetCount)
                        _sumChannels.Add(new SumHead(_sumChannels.Count + 1));
                });
            
            // Must be set before GetProcessorHeadsObservable is called, since it is merged into
            // the head stream there.
            _sumChannelsObservable = _sumChannels
                .ToObservableChangeSet();
        }

        public override IObservable<IChangeSet<IProcessorHead>> GetProcessorHeadsObservable()
        {
            return ChannelMasks.ToObservableChangeSet()
                .Cast(mask => (IProcessorHead)mask)
                .MergeChangeSets(_sumChannelsObservable);
        }

        protected override void PostDeserialize()
        {
            // Re-runs the setup so the deserialized masks get fresh stamps and the reactive wiring
            // covers them.
            CompleteInitialization();
        }

        private void AssignUniqueNames()
            => Namer.AssignUniqueNames(ChannelMasks,
                mask => mask.GetImplicitMaskName(SingleChannelGroup.Channels.Items), (mask, name) => mask.ImplicitName = name);
    }
}
