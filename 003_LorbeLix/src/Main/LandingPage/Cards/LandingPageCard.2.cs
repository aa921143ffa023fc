/*
 * Defines a content control for landing-page cards with a bindable command, a template for its
 * footer area, and an attached property that lets footer elements declare a button position. All
 * three are WPF dependency properties, so styles, bindings or XAML can set them, and the control's
 * template decides how they are shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorbeLix.Main.LandingPage.Cards;

public class LandingPageCard : ContentControl
{
    #region CommandProperty

    /// <summary>
    /// Defaults to null, so a card with no bound command carries no command.
    /// </summary>
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(LandingPageCard), new PropertyMetadata(null));

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    #endregion

    #region FooterTemplateProperty

    public static readonly DependencyProperty FooterTemplateProperty =
        DependencyProperty.Register(nameof(FooterTemplate), typeof(DataTemplate), typeof(LandingPageCard), new PropertyMetadata(null));

    public DataTemplate FooterTemplate
    {
        get => (DataTemplate)GetValue(FooterTemplateProperty);
        set => SetValue(FooterTemplateProperty, value);
    }

    #endregion

    #region FooterButtonPositionAttachedProperty

    /// <summary>
    /// Registered as attached so any element, not only the card, can carry it; an element that
    /// never sets it reports CardButtonPosition.Middle.
    /// </summary>
    public static readonly DependencyProperty FooterButtonPositionProperty =
        DependencyProperty.RegisterAttached("FooterButtonPosition", typeof(CardButtonPosition), typeof(LandingPageCard), new PropertyMetadata(CardButtonPosition.Middle));

    public static void SetFooterButtonPosition(DependencyObject element, CardButtonPosition value) => element.SetValue(FooterButtonPositionProperty, value);
    public static CardButtonPosition GetFooterButtonPosition(DependencyObject element) => (CardButtonPosition)element.GetValue(FooterButtonPositionProperty);

    #endregion
}
