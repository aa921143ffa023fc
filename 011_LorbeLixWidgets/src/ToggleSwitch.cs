/*
 * Gap filled for 003 (called there, declared nowhere): an on/off switch. IsOn follows the toggle and
 * binds both ways; SwitchedOn and SwitchedOff are raised when the user turns it on or off.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace LorbeLix.Widgets;

public class ToggleSwitch : ToggleButton
{
    public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(
        nameof(IsOn),
        typeof(bool),
        typeof(ToggleSwitch),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((ToggleSwitch)d).IsChecked = (bool)e.NewValue));

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public event RoutedEventHandler? SwitchedOn;

    public event RoutedEventHandler? SwitchedOff;

    protected override void OnToggle()
    {
        base.OnToggle();
        IsOn = IsChecked == true;
        (IsOn ? SwitchedOn : SwitchedOff)?.Invoke(this, new RoutedEventArgs());
    }
}
