/*
 * Base for Ethernet options: each streams its current link configuration and builds link details
 * on demand.
 */
using LorbeLix.Instruments.Flavors;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;

public abstract class EthernetConnectionOptionViewModel : ConnectionOptionViewModel
{
    public abstract EthernetLinkInfo CreateEthernetLinkInfo();
    public abstract IObservable<EthernetLinkConfiguration?> Configuration { get; }
}
