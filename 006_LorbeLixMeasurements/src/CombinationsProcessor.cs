/*
 * Configures and builds a time-tagger combinations backend with one head per user-defined channel
 * mask, optionally followed by one sum head per input channel. The configuration wires reactive
 * subscriptions at construction and again after deserialization. These subscriptions rename masks
 * when masks or channels change, resize the sum-head list when the flag or channel count changes,
 * and rebuild ProcessorHeads as masks followed by sums. When the backend is created, the processor
 * records backend channel numbers in that same order (masks, then sum levels), so a head index
 * maps directly onto the recorded list.
 */
namespace LorbeLix.Measurements;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reactive;
using System.Reactive.Disposables;
using DynamicData;
using DynamicData.Binding;
using JetBrains.Annotations;
using Primitives;
using ReactiveUI;
using Base;
using LorbeLix.Instruments;
using ElriVik.TimeTagger;
using CombTimeTagger = ElriVik.TimeTagger.Combinations;
using System.Text.Json.Serialization;
using Foundation;
using System.Reactive.Linq;

public class CombinationsProcessor : Processor<CombinationsProcessor.CombinationsConfiguration, CombTimeTagger>
{
    /// <summary>
    /// Backend channel numbers indexed by head index, rebuilt on every backend creation: mask
    /// channels first, then sum channels.
    /// </summary>
    List<int> _headsAtStart = [];
    protected override CombTimeTagger CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        var channelNumbers = Configuration.SingleChannelGroup.Channels.Items.Select(x => x.BackendChannelNumber).ToArray();
        var tagger = new CombTimeTagger(metaTimeTagger.Device, channelNumbers, Configuration.Window.Value);
        _headsAtStart = [];
        foreach (var m in Configuration.ChannelMasks)
        {
            _headsAtStart.Add(tagger.getChannelByMask(m.Mask));
        }

        // Sum channels are requested for levels 1 up to the number of inputs, whether or not
        // IsSumChannelsIncluded is set. With three inputs and two masks the list gets
        // getSumChannel(1), (2) and (3) at indices 2, 3 and 4.
        for (var i = 0; i < channelNumbers.Length; i++)
        {
            _headsAtStart.Add(tagger.getSumChannel(i + 1));
        }

        return tagger;
    }

    /// <summary>
    /// Only meaningful after CreateBackendChannel has filled _headsAtStart. An index at or beyond
    /// the mask count plus the channel count throws ArgumentOutOfRangeException.
    /// </summary>
    public override int GetActualChannelNumber(int headIndex) => _headsAtStart[headIndex];


    public class CombinationsConfiguration : MultiHeadedProcessorConfiguration
    {
        /// <summary>
        /// Holds every subscription made by CompleteInitialization, so the wiring can be torn down
        /// and redone as a unit.
        /// </summary>
        readonly CompositeDisposable _initializationDisposables = new();
        [Browsable(false)]
        public ObservableCollection<ChannelMask> ChannelMasks { get; [UsedImplicitly] set; } = [];

        /// <summary>
        /// SumHead entries numbered from 1, sized by the IsSumChannelsIncluded subscription below;
        /// never exposed directly, only through ProcessorHeads.
        /// </summary>
        readonly ObservableCollection<IProcessorHead> _sumChannels = [];

        public CombinationsConfiguration()
        {
            // Default window of 1000 with a lower bound of 1, so zero or negative windows are
            // outside the parameter's range.
            Window = new NumericParameter<long>(1000, 1, long.MaxValue)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico,
            };
            ChannelGroupsList = [new MeasurementChannelList()];

            // At construction ChannelMasks is still empty. After deserialization replaces it,
            // PostDeserialize runs this again so the subscriptions observe the new collection.
            CompleteInitialization();
        }

        [JsonIgnore] public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with { CanAddChannels = true, RequireDistinctChannels = true, };

        [DisplayName("Window")]
        [Display(Order = 100)]
        public NumericParameter<long> Window { get; set; }

        bool _isSumChannelsIncluded;
        [Browsable(false)]
        public bool IsSumChannelsIncluded
        {
            get => _isSumChannelsIncluded;
            set => NotifyPropertyChanged(ref _isSumChannelsIncluded, value);
        }

        [JsonIgnore] [Browsable(false)] public override string DisplayTypeName => "Combinations";

        /// <summary>
        /// Subscriptions are disposed before the masks they observe.
        /// </summary>
        public override void Dispose()
        {
            _initializationDisposables.Dispose();
            foreach (var channelMask in ChannelMasks){
                channelMask.Dispose();
            }
            base.Dispose();
        }

        private void CompleteInitialization()
        {
            // Clear disposes the previous subscriptions, so calling this twice does not leave
            // duplicate handlers running.
            _initializationDisposables.Clear();
            foreach (var ch in ChannelMasks)
            {
                // Each mask receives the channel list before any renaming subscription fires.
                ch.CompleteInitialization(SingleChannelGroup.Channels);
            }
            var changeSet = ChannelMasks.ToObservableChangeSet();
            // Emits for each mask's Mask value (including its initial value) and for count
            // changes. CombineLatest only fires once both sides have produced a value, and then on
            // every later change of either.
            changeSet.WhenPropertyChanged(channelMask => channelMask.Mask, notifyOnInitialValue: true)
                .CombineLatest(changeSet.CountChanged())
                .Subscribe(_ => { 
                    AssignUniqueNames();
                    TriggerAcquisitionAffected();
                })
                .DisposeWith(_initializationDisposables);
            
            // Channel or edge changes feed into implicit mask names, so names are recomputed here
            // without flagging the acquisition as affected.
            AllChannels.Connect().WhenAnyPropertyChanged(nameof(MeasurementChannel.Channel), nameof(MeasurementChannel.ChannelEdge))
                .Subscribe(_ => {
                    AssignUniqueNames();
                })
                .DisposeWith(_initializationDisposables);
            
            this.WhenAnyValue(cfg => cfg.IsSumChannelsIncluded)
                .CombineLatest(AllChannels.CountChanged, (sumIncluded, count) => 
                    {return (sumIncluded, count);})
                .Subscribe(x => 
                {
                    // With the flag on and 4 channels this yields SumHead(1) to SumHead(4).
                    // Dropping to 2 channels removes entries from the end, and turning the flag
                    // off removes all of them.
                    var shouldInclude = x.sumIncluded ? x.count : 0;
                    while(_sumChannels.Count > shouldInclude) _sumChannels.RemoveAt(shouldInclude); 
                    while(_sumChannels.Count < shouldInclude) _sumChannels.Add(new SumHead(_sumChannels.Count + 1));
                })
                .DisposeWith(_initializationDisposables);

            // StartWith makes ProcessorHeads get built once immediately, even before either
            // collection changes.
            Observable.Merge(
                    ChannelMasks.ObserveCollectionChanges(),
                    _sumChannels.ObserveCollectionChanges()
                )
                .Select(_ => Unit.Default)
                .StartWith([Unit.Default])
                .Subscribe(_ =>
                {
                    // Create combined head collection
                    var mask = ChannelMasks;
                    var sum = _sumChannels;
                    var index = 0;
                    // Masks first, then sums, matching the order of _headsAtStart so
                    // GetActualChannelNumber resolves the same index.
                    var combinedItems = new IProcessorHead[mask.Count + sum.Count];
                    
                    foreach (var item in mask)
                    {
                        combinedItems[index] = item;
                        index++;
                    }
                    foreach (var item in sum)
                    {
                        combinedItems[index] = item;
                        index++;
                    }
                
                    // A new read-only collection is assigned on each change rather than mutating
                    // the old one.
                    ProcessorHeads = new ReadOnlyCollection<IProcessorHead>(combinedItems);
                })
                .DisposeWith(_initializationDisposables);
        }

        /// <summary>
        /// Every head, whether mask or sum, takes all channels of the single group as its inputs.
        /// </summary>
        public override IEnumerable<MeasurementChannel> GetHeadInputChannels(IProcessorHead head) => 
            SingleChannelGroup.Channels.Items;

        protected override void PostDeserialize() => CompleteInitialization();

        /// <summary>
        /// Each mask's implicit name comes from GetImplicitMaskName; Namer makes the names unique
        /// across masks and writes them into ImplicitName.
        /// </summary>
        private void AssignUniqueNames()              
        {
            Namer.AssignUniqueNames(
                ChannelMasks, 
                mask => mask.GetImplicitMaskName(), 
                (mask, name) => mask.ImplicitName = name);
        }

    }
}
