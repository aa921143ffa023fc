/*
 * The three positions a landing page card button can take: middle, left or right.
 */
namespace LorbeLix.Main.LandingPage.Cards;

public enum CardButtonPosition
{
    Middle,
    Left,
    Right,
}
