/*
 * Factory contract whose Create call returns an EthernetConnectorViewModel for the landing page
 * cards.
 */
using LorbeLix.Main.LandingPage.Cards.EthernetConfigurator;

namespace LorbeLix.Main.LandingPage.Cards;

public interface IEthernetConnectorViewModelFactory
{
    EthernetConnectorViewModel Create();
}
