/*
 * Factory contract that produces the Ethernet connector view model for the landing-page cards.
 */
using LorbeLix.Main.LandingPage.Cards.EthernetConfigurator;
using LorbeLix.Utilities;

namespace LorbeLix.Main.LandingPage.Cards;

public interface IEthernetConnectorViewModelFactory
{
	EthernetConnectorViewModel Create();
}
