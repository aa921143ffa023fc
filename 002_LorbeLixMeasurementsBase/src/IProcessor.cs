/*
 * Defines a processor as both a measurement-or-processor and a channel, with its own
 * configuration, dirt tracker and a mapping from head index to channel number.
 */
using LorbeLix.Graphs;

namespace LorbeLix.Measurements.Base;

// ReSharper disable once PossibleInterfaceMemberAmbiguity
public interface IProcessor: IMeasurementOrProcessor, IChannel
{
    ProcessorConfiguration Configuration { get; }
    int GetActualChannelNumber(int headIndex);
    DirtTracker DirtTracker { get; }
}
