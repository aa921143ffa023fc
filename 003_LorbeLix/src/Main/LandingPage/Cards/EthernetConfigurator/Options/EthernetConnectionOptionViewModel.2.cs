/*
 * Ethernet-specific option contract: each subclass builds link details on demand and publishes its
 * current link configuration as an observable.
 */
using LorbeLix.Instruments.Flavors;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;

public abstract class EthernetConnectionOptionViewModel: ConnectionOptionViewModel {
    public abstract EthernetLinkInfo CreateEthernetLinkInfo();
    public abstract IObservable<EthernetLinkConfiguration?> Configuration { get; }
}
