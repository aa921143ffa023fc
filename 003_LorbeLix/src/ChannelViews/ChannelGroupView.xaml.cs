/*
 * Code-behind for the channel group view; its only logic is a handler that swallows mouse-wheel
 * events on a combo box.
 */
using ReactiveUI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorbeLix.ChannelViews;

public partial class ChannelGroupView : ReactiveUserControl<ChannelGroupViewModel>
{
    public ChannelGroupView()
    {
        InitializeComponent();
    }

    private void OnAddChannelComboBoxPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marking the preview wheel event handled stops scrolling over the combo box from changing
        // its selection.
        e.Handled = true;
    }
}
