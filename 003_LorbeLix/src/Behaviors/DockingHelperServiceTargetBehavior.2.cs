/*
 * Hands the attached DockingManager to the shared DockingHelperService instance once the control
 * has loaded, so the service starts from a loaded manager.
 */
using System.Windows;
using Microsoft.Xaml.Behaviors;
using Syncfusion.Windows.Tools.Controls;
using LorbeLix.Utilities;

namespace LorbeLix.Behaviors;

public class DockingHelperServiceTargetBehavior : Behavior<DockingManager>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.Loaded += OnLoaded;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.Loaded -= OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first means later Loaded events, such as after re-entering the visual
        // tree, do not run Init again.
        AssociatedObject.Loaded -= OnLoaded;
        await DockingHelperService.Instance.Init(AssociatedObject);
    }
}
