using System.Windows.Controls;
using System.Windows.Input;

namespace LorbeLix.Widgets.Charting;

/**
 * Prevent some undesirable behaviour of the annotation modifier when hovering the mouse over the axis.
 */
public class YAxisComboBox : ComboBox
{
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // A handled event no longer reaches ordinary handlers further up the tree.
        e.Handled = true;
        base.OnMouseMove(e);
    }
}
