/*
 * Builds a coincidence processor in which each channel group becomes one coincidence group,
 * detected within a window given in picoseconds. The groups also act as processor heads.
 * GetActualChannelNumber maps a head position to the channel number that the backend reports at
 * that position.
 */
namespace LorbeLix.Measurements.Processors;

using Base;
using DynamicData;
using Foundation;
using Instruments;
using ElriVik.TimeTagger;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

public sealed class CoincidencesProcessor
    : Processor<CoincidencesProcessor.CoincidencesConfiguration, Coincidences>
{
    public class CoincidencesConfiguration : MultiHeadedProcessorConfiguration
    {
        [DisplayName("Window"), Display(Order = 100)]
        public NumericParameter<long> Window { get; set; }

        public CoincidencesConfiguration()
        {
            Name = "Coincidences";

            Window = new NumericParameter<long>(1000, 1, long.MaxValue)
            {
                Unit = UnitType.Time,
                ExpectedUnitFactor = UnitFactor.Pico,
            };

            // Starts with one empty group, and the options below let users add groups and
            // channels.
            ChannelGroupsList = [new MeasurementChannelList()];
        }

        [JsonIgnore]
        public override ConfigurationChannelOptions ChannelOptions
        {
            get => base.ChannelOptions with
            {
                CanAddChannelGroups = true,
                CanAddChannels = true,
            };
        }

        public override IObservable<IChangeSet<IProcessorHead>>? GetProcessorHeadsObservable()
        {
            // Each group list doubles as a head, so the heads follow the order of the group list.
            return ChannelGroups.Connect().Cast(sublist => (IProcessorHead)sublist);
        }
    }

    protected override Coincidences CreateBackendChannel(MetaTimeTagger metaTimeTagger)
    {
        return new Coincidences(metaTimeTagger.Device, GetCoincidenceGroups(), Configuration.Window.Value);
    }

    public override int GetActualChannelNumber(int headIndex)
    {
        var allUiIndices = BackendProcessor.NotNull().getChannels();

        // An out-of-range head index is flagged and answered with the unused-channel constant
        // instead of throwing.
        if (!(headIndex >= 0 && headIndex < allUiIndices.Length))
        {
            Checker.ShouldNotBeHere();
            return TT.CHANNEL_UNUSED;
        }

        return allUiIndices[headIndex];
    }

    // Helper Methods
    private int[][] GetCoincidenceGroups()
    {
        var channelGroups = Configuration.ChannelGroups.Items;
        // Builds one int array per group, in group order. For example, groups with channels {1,2}
        // and {1,3} give [[1,2],[1,3]].
        var result = new int[channelGroups.Count][];

        for (int i = 0; i < channelGroups.Count; i++)
        {
            result[i] = [
                .. channelGroups[i]
                    .Channels.Items
                    .Select(ch => ch.BackendChannelNumber),
            ];
        }

        return result;
    }
}
