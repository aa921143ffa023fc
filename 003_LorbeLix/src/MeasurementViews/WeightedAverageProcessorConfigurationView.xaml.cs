/*
 * Moves keyboard focus into a row's weight box when Custom is picked from that row's preset menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ReactiveUI;
using LorbeLix.Widgets;

namespace LorbeLix.MeasurementViews;

public partial class WeightedAverageProcessorConfigurationView : ReactiveUserControl<WeightedAverageProcessorConfigurationViewModel>
{
	public WeightedAverageProcessorConfigurationView()
	{
		InitializeComponent();
	}

	private void OnCustomWeightClick(object sender, RoutedEventArgs e)
	{
		// Climbs from the menu item to its ContextMenu, then to the button it opens from, then to
		// that button's panel, which must hold exactly one UnitTextBox.
		UnitTextBox weightTextBox = ((Panel)((FrameworkElement)((ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)sender)).PlacementTarget).Parent).Children.OfType<UnitTextBox>().Single();
		base.Dispatcher.BeginInvoke((Action)delegate
		{
			weightTextBox.Focus();
			weightTextBox.SelectAll();
		}, DispatcherPriority.ContextIdle, Array.Empty<object>());
	}
}
