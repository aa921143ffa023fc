/*
 * Turns every configured channel group into one coincidence group of the backend, all sharing one
 * time window. The configuration keeps ProcessorHeads in step with its channel groups, so head
 * index i is group i. GetActualChannelNumber then maps that index to the i-th channel the backend
 * reports for its coincidence groups.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Text.Json.Serialization;
using DynamicData;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;
using ElriVik.TimeTagger;
using static LorbeLix.Foundation.CheckerExtensions;


namespace LorbeLix.Measurements;

public sealed class CoincidencesProcessor : Processor<CoincidencesProcessor.CoincidencesConfiguration, Coincidences> {

    protected override Coincidences CreateBackendChannel(MetaTimeTagger metaTimeTagger)
        => new(
            metaTimeTagger.Device,
            GetCoincidenceGroups(),
            Configuration.Window.Value);

    public override int GetActualChannelNumber(int headIndex) {
        // Entry order follows the group order from GetCoincidenceGroups. For example, with two
        // groups, index 1 gets the backend channel made for the second group, and any other index
        // outside 0 to 1 yields CHANNEL_UNUSED.
        var entry = BackendProcessor.NotNull().getChannels();
        if (headIndex < 0 || headIndex >= entry.Length) {
            Checker.ShouldNotBeHere();
            return TT.CHANNEL_UNUSED;
        }

        return entry[headIndex];
    }

    private int[][] GetCoincidenceGroups() {
        var heads = Configuration.ChannelGroups.Items;
        var groups = new int[heads.Count][];
        for (var i = 0; i < heads.Count; i++) {
            // Each group keeps its channels' backend numbers in list order.
            groups[i] = heads[i].Channels.Items.Select(ch => ch.BackendChannelNumber).ToArray();
        }

        return groups;
    }

    public class CoincidencesConfiguration : MultiHeadedProcessorConfiguration {
        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions => base.ChannelOptions with {
            CanAddChannelGroups = true,
            CanAddChannels = true,
            RequireDistinctChannels = true
        };

        [DisplayName("Window")]
        [Display(Order = 100)]
        public required NumericParameter<long> Window { get; set; }

        [Browsable(false)]
        [JsonIgnore]
        public override string DisplayTypeName => "Coincidences";

        public CoincidencesConfiguration() {
            // The window must be at least 1 and is entered as a time value.
            Window = new NumericParameter<long>(1000, 1, long.MaxValue) {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Nano,
            };
            // The configuration starts with one empty group; users can add groups and channels,
            // and channels must be distinct.
            ChannelGroupsList = [new MeasurementChannelList()];

            // Every change to the group list rebuilds ProcessorHeads from the current groups, and
            // the subscription ends when Cleanup is disposed.
            ChannelGroups.Connect()
                .Subscribe(_ => ProcessorHeads = ChannelGroups.Items.ToArray())
                .DisposeWith(Cleanup);
        }

        public override System.Collections.Generic.IEnumerable<MeasurementChannel> GetHeadInputChannels(IProcessorHead head) {
            // Only heads that are groups of this configuration have input channels; anything else
            // hits the checker and gets an empty list.
            if (head is not MeasurementChannelList channelList || !ChannelGroups.Items.Contains(channelList)) {
                Checker.ShouldNotBeHere();
                return [];
            }

            return channelList.Channels.Items;
        }
    }
}
