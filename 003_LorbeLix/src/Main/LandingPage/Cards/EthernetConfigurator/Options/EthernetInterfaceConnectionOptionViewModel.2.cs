/*
 * Option for one detected network interface, selected directly by its command. Update replaces the
 * interface info, which refreshes the speed, the MTU flag and the published configuration. The
 * name shown stays as it was at construction. CreateEthernetLinkInfo pairs the interface's
 * address, MAC and MTU with a tagger IP suggested from the same subnet.
 */
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;

public sealed class EthernetInterfaceConnectionOptionViewModel: EthernetConnectionOptionViewModel
{
    private NetworkInterfaceInfo _interface;
    private readonly ObservableAsPropertyHelper<double> _speedGbs;
    private readonly ObservableAsPropertyHelper<bool> _subOptimalMtu;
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
        SelectCommand = ReactiveCommand.Create(() => IsSelected = true);
        // Passing deferSubscription false and initial values taken from info makes SpeedGbs and
        // SubOptimalMtu valid as soon as construction finishes.
        this.WhenAnyValue(x => x.Interface)
            .Select(i => i.SpeedGbs).ToProperty(this, x => x.SpeedGbs, out _speedGbs,
                deferSubscription: false, initialValue: info.SpeedGbs);

        // An MTU below 9000, such as the usual 1500, flags the interface as sub-optimal; an MTU of
        // 9000 or more clears the flag.
        this.WhenAnyValue(x => x.Interface)
            .Select(i => i.Mtu < 9000).ToProperty(this, x => x.SubOptimalMtu, out _subOptimalMtu,
                    deferSubscription: false, initialValue: info.Mtu < 9000);

        // This configuration always carries a null tagger address and emits again whenever the
        // interface's connection name changes.
        Configuration = this.WhenAnyValue(x => x.Interface.ConnectionName)
            .Select(iface => new EthernetLinkConfiguration(iface, null));
    }


    public void Update(NetworkInterfaceInfo info)
    {
        Interface = info;
    }

    public override EthernetLinkInfo CreateEthernetLinkInfo()
    {
        return new EthernetLinkInfo(NetworkService.SuggestIpAddressFromSameSubnet(Interface.IpAddress,
                Interface.SubnetMask), Interface.IpAddress, Interface.MacAddress, Interface.Mtu);
    }
}
