/*
 * Gap filled for 003 (called there, declared nowhere): an on/off switch. IsOn binds both ways and
 * the toggle shows it. A press raises SwitchedOn or SwitchedOff while IsOn still holds the state
 * from before it; a switch with no handler for that event flips IsOn itself, one with a handler
 * leaves IsOn to what the handler changes (the device's state, set by the view model).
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
        var switched = IsOn ? SwitchedOff : SwitchedOn;
        if (switched is null) IsOn = !IsOn;
        else switched(this, new RoutedEventArgs());
    }
}
