/*
 * Represents one detected network interface as a selectable connection. Update swaps in fresh
 * details when the interface is detected again. Speed, the MTU warning and the Configuration
 * stream all follow the current interface. Link details use the interface's address, MAC and MTU,
 * plus a suggested instrument address from the same subnet.
 */
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;

public sealed class EthernetInterfaceConnectionOptionViewModel : EthernetConnectionOptionViewModel
{
    private NetworkInterfaceInfo _interface;
    private readonly ObservableAsPropertyHelper<double> _speedGbs;
    private readonly ObservableAsPropertyHelper<bool> _subOptimalMtu;

    /// <summary>
    /// Taken once from the first interface and never changed by Update.
    /// </summary>
    public string InterfaceName { get; }

    public NetworkInterfaceInfo Interface
    {
        get => _interface;
        private set => this.RaiseAndSetIfChanged(ref _interface, value);
    }

    public double SpeedGbs => _speedGbs.Value;

    public bool SubOptimalMtu => _subOptimalMtu.Value;

    public override IObservable<EthernetLinkConfiguration?> Configuration { get; }

    public EthernetInterfaceConnectionOptionViewModel(NetworkInterfaceInfo info)
    {
        InterfaceName = info.Name;

        Interface = info;
        Label = info.Name;
        SelectCommand = ReactiveCommand.Create(() => { IsSelected = true; });
        this.WhenAnyValue(x => x.Interface).Select(i => i.SpeedGbs)
            .ToProperty(this, x => x.SpeedGbs, out _speedGbs, info.SpeedGbs);
        // Any MTU below 9000 counts as suboptimal: 1500 gives true and 9000 gives false.
        this.WhenAnyValue(x => x.Interface).Select(i => i.Mtu < EthernetConnectorViewModel.OptimalMtuThreshold)
            .ToProperty(this, x => x.SubOptimalMtu, out _subOptimalMtu, initialValue: info.Mtu < EthernetConnectorViewModel.OptimalMtuThreshold);

        // No instrument address is set here; one is derived only when link details are built.
        Configuration = this.WhenAnyValue(x => x.Interface.ConnectionName)
            .Select(iface => new EthernetLinkConfiguration(iface, null));
    }

    public void Update(NetworkInterfaceInfo info)
    {
        Interface = info;
    }

    public override EthernetLinkInfo CreateEthernetLinkInfo()
    {
        return new EthernetLinkInfo(NetworkService.SuggestIpAddressFromSameSubnet(Interface.IpAddress, Interface.SubnetMask),
            Interface.IpAddress, Interface.MacAddress, Interface.Mtu);
    }
}
