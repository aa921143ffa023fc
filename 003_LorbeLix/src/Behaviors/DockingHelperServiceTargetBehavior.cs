/*
 * Hands the DockingManager to the shared DockingHelperService instance once, after the manager
 * raises its first Loaded event.
 */
namespace LorbeLix.Behaviors;

using System.Windows;
using Microsoft.Xaml.Behaviors;
using Syncfusion.Windows.Tools.Controls;
using Utilities;

/// <summary>
/// Behavior to initialize the <see cref="DockingHelperService"/> once the <see cref="DockingManager"/> is loaded.
/// </summary>
public class DockingHelperServiceTargetBehavior : Behavior<DockingManager>
{
    /// <exclude/>
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.Loaded += OnLoaded;
    }

    /// <exclude/>
    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.Loaded -= OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes before awaiting, so a later Loaded from the same manager does not call Init
        // a second time.
        AssociatedObject.Loaded -= OnLoaded;
        await DockingHelperService.Instance.Init(AssociatedObject);
    }
}
