/*
 * Shows the trigger slider only while the pointer is over the control by switching its opacity on
 * MouseEnter and MouseLeave. At opacity 0 the slider still takes part in layout and hit testing.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace LorbeLix.Widgets.DeviceOverview;

public partial class InputDetailsUserControl : UserControl
{
    public InputDetailsUserControl()
    {
        InitializeComponent();
        MouseEnter += InputDetailsUserControl_MouseEnter;
        MouseLeave += InputDetailsUserControl_MouseLeave;
    }

    private void InputDetailsUserControl_MouseLeave(object sender, MouseEventArgs e)
    {
        _triggerSlider.Opacity = 0;
    }

    private void InputDetailsUserControl_MouseEnter(object sender, MouseEventArgs e)
    {
        _triggerSlider.Opacity = 1;
    }
}
