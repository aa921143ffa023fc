// Stand-in for Syncfusion's busy indicator (stubs/Syncfusion), written from the program's calls.
// It shows its content like any content control and draws no animation of its own.
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Controls.Notification;

public enum AnimationTypes
{
    Gear,
}

public class SfBusyIndicator : ContentControl
{
    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
        nameof(IsBusy), typeof(bool), typeof(SfBusyIndicator), new PropertyMetadata(false));

    public static readonly DependencyProperty AnimationTypeProperty = DependencyProperty.Register(
        nameof(AnimationType), typeof(AnimationTypes), typeof(SfBusyIndicator), new PropertyMetadata(AnimationTypes.Gear));

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    public AnimationTypes AnimationType
    {
        get => (AnimationTypes)GetValue(AnimationTypeProperty);
        set => SetValue(AnimationTypeProperty, value);
    }
}
