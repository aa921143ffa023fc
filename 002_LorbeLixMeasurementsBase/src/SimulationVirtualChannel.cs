/*
 * Base for channels that stand for simulated signals. Each one is virtual, and setting
 * SimulationChannelType also names its source view model after that type's description.
 */
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Measurements.Base.ChannelScopes;

namespace LorbeLix.Measurements.Base;

public abstract class SimulationVirtualChannel : NonPhysicalChannel
{
    private readonly SimulationChannelType _simulationChannelType;
    private readonly ChannelSourceViewModel _sourceViewModel;

    public SimulationChannelType SimulationChannelType
    {
        get => _simulationChannelType;
        // The view model is built only here, so SourceViewModel stays null until a subclass sets
        // SimulationChannelType in an initializer.
        protected init
        {
            _simulationChannelType = value;
            _sourceViewModel = VirtualChannelSourceViewModel.Named($"{_simulationChannelType.GetDescription()} setup");
        }
    }

    public SimulationVirtualChannel()
    {
        ChannelType = ChannelType.Virtual;
    }
    
    public override ChannelSourceViewModel SourceViewModel => _sourceViewModel;
}
