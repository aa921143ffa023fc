/*
 * Supplies tooltip texts for the landing-page cards and a code-behind handler for this resource
 * dictionary. The handler shows a status text's full content as its tooltip only while the text is
 * larger than its enclosing Viewbox.
 */
using System.Windows;
using System.Windows.Controls;
using LorbeLix.Foundation;

namespace LorbeLix.Main.LandingPage.Cards;

public partial class CardViews : ResourceDictionary
{
    public const string HighResNotAvailableTooltipText =
        "The High Resolution mode is not available for this device.\r\n" +
        "To upgrade your license, please get in touch with sales@elrivik.com.";

    /// <summary>
    /// The "(50Ohm)" placeholder is replaced with "50 Ω" when the type is initialized, so this
    /// field is static readonly instead of const.
    /// </summary>
    public static readonly string TtxImpedanceHighSwitchTooltipText =
    ("By default, Time Tagger X input channels switch to (50Ohm) termination after Time Tagger Lab starts up.\r\n" +
    "Use this switch to override this behavior and force a high impedance termination for all channels.\r\n" +
    "This configuration is saved in the workspace for future sessions and you can revert back to (50Ohm)\r\n" +
    "for individual channels in the device Detailed View.").Replace("(50Ohm)", "50 Ω");

    public static readonly string TtxImpedanceLowSwitchTooltipText =
    ("By default, Time Tagger X input channels switch to (50Ohm) termination after Time Tagger Lab starts up.\r\n" +
    "Use this switch to override any saved high impedance configuration and enforce the default (50Ohm) termination for all channels.\r\n" +
    "This configuration is saved in the workspace for future sessions and you can change to high impedance termination for\r\n" +
    "individual channels in the device Detailed View.").Replace("(50Ohm)", "50 Ω");

    /// <summary>
    /// Runs on every resize of the text block, so the tooltip follows the current fit.
    /// </summary>
    private void statusTextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // An unexpected sender or a missing Viewbox parent leaves the tooltip untouched.
        if (sender is not TextBlock textBlock)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        var parent = textBlock.GetLogicalParent<Viewbox>();
        if (parent is null)
        {
            Checker.ShouldNotBeHere();
            return;
        }

        // Compares the text's own size with the Viewbox's size. For example, a text 180 wide in a
        // Viewbox 120 wide gets the tooltip.
        var textBlockNeedWrapping = parent.ActualWidth < textBlock.ActualWidth ||
                                    parent.ActualHeight < textBlock.ActualHeight;

        // Setting null removes the tooltip again once the text fits.
        textBlock.ToolTip = textBlockNeedWrapping ? textBlock.Text : null;
    }
}
