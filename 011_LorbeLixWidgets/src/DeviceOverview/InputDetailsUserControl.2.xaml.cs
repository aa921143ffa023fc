/*
 * Shows the trigger slider only while the mouse pointer is over this control, by setting its
 * Opacity to 1 on MouseEnter and to 0 on MouseLeave.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reactive.Subjects;
using Syncfusion.Windows.Shared;

namespace LorbeLix.Widgets.DeviceOverview;

/// <summary>
/// Interaction logic for InputDetailsUserControl.xaml
/// </summary>
public partial class InputDetailsUserControl : UserControl
{
    public InputDetailsUserControl()
    {
        InitializeComponent();
        this.MouseEnter += InputDetailsUserControl_MouseEnter;
        this.MouseLeave += InputDetailsUserControl_MouseLeave;
    }

    private void InputDetailsUserControl_MouseLeave(object sender, MouseEventArgs e)
    {
        // Opacity 0 hides the slider but keeps its layout space, so the control does not resize
        // while hovering.
        this._triggerSlider.Opacity = 0;
    }

    private void InputDetailsUserControl_MouseEnter(object sender, MouseEventArgs e)
    {
        this._triggerSlider.Opacity = 1;
    }
}
