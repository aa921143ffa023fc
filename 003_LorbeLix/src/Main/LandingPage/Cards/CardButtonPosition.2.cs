/*
 * Positions for a button on a landing-page card; Middle is the zero default value.
 */
namespace LorbeLix.Main.LandingPage.Cards;

public enum CardButtonPosition
{
	Middle = 0,
	Left = 1,
	Right = 2,
}
