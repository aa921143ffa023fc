/*
 * A WPF content control for one landing-page card, with a command, a footer template and an
 * attached footer-button position. Its read-only IsHovered flag is true while the mouse is over
 * the card or while a context menu placed on the card or inside it is open. Hover styling
 * therefore stays on while the pointer is over the menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorbeLix.Main.LandingPage.Cards;

public class LandingPageCard : ContentControl {
	/// <summary>
	/// Read-only from outside; only this class can set it, through the private key in
	/// UpdateIsHovered.
	/// </summary>
	private static readonly DependencyPropertyKey IsHoveredPropertyKey = DependencyProperty.RegisterReadOnly(nameof(IsHovered), typeof(bool), typeof(LandingPageCard), new PropertyMetadata(false));
	public static readonly DependencyProperty IsHoveredProperty = IsHoveredPropertyKey.DependencyProperty;

	static LandingPageCard() {
		// Registered once, for every ContextMenu, because a context menu opens in a popup outside
		// the card's visual tree, so its opened and closed events never reach the card itself.
		EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler(OnContextMenuOpenedOrClosed));
		EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.ClosedEvent, new RoutedEventHandler(OnContextMenuOpenedOrClosed));
	}

	public bool IsHovered => (bool)GetValue(IsHoveredProperty);

	private bool _isMenuOpen;

	private static void OnContextMenuOpenedOrClosed(object sender, RoutedEventArgs e) {
		var contextMenu = (ContextMenu)sender;

		DependencyObject placementTarget = contextMenu.PlacementTarget;
		// Walks up the visual tree from the placement target until it reaches a card. A menu
		// placed outside any card reaches null and is ignored.
		while (placementTarget is not null and not LandingPageCard) {
			placementTarget = VisualTreeHelper.GetParent(placementTarget);
		}

		if (placementTarget is LandingPageCard card) {
			// The same handler serves both events: Opened sets the flag and Closed clears it.
			card._isMenuOpen = e.RoutedEvent == ContextMenu.OpenedEvent;
			card.UpdateIsHovered();
		}
	}

	/// <inheritdoc />
	protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
		base.OnPropertyChanged(e);
		// Leaving the card while its menu is open keeps IsHovered true until the menu closes.
		if (e.Property == IsMouseOverProperty) {
			UpdateIsHovered();
		}
	}

	private void UpdateIsHovered() {
		SetValue(IsHoveredPropertyKey, IsMouseOver || _isMenuOpen);
	}

	public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(LandingPageCard), new PropertyMetadata(null));

	public ICommand Command {
		get => (ICommand)GetValue(CommandProperty);
		set => SetValue(CommandProperty, value);
	}

	public static readonly DependencyProperty FooterTemplateProperty = DependencyProperty.Register(nameof(FooterTemplate), typeof(DataTemplate), typeof(LandingPageCard), new PropertyMetadata(null));

	/// <summary>Gets or sets the data template of the footer displayed at the bottom of the card.</summary>
	public DataTemplate FooterTemplate {
		get => (DataTemplate)GetValue(FooterTemplateProperty);
		set => SetValue(FooterTemplateProperty, value);
	}

	/// <summary>The position of a footer button within the footer of the card.</summary>
	/// <remarks>This is meaningful when there exists a button within a <see cref="FooterTemplateProperty">footer</see>. By default,
	/// <see cref="CardButtonPosition.Middle"/> is used.</remarks>
	public static readonly DependencyProperty FooterButtonPositionProperty = DependencyProperty.RegisterAttached("FooterButtonPosition", typeof(CardButtonPosition), typeof(LandingPageCard), new PropertyMetadata(CardButtonPosition.Middle));

	/// <inheritdoc cref="FooterButtonPositionProperty"/>
	public static void SetFooterButtonPosition(DependencyObject element, CardButtonPosition value) {
		element.SetValue(FooterButtonPositionProperty, value);
	}

	/// <inheritdoc cref="FooterButtonPositionProperty"/>
	public static CardButtonPosition GetFooterButtonPosition(DependencyObject element) {
		return (CardButtonPosition)element.GetValue(FooterButtonPositionProperty);
	}
}
