/*
 * Animates the items of an ItemsControl as they are added to or removed from the collection bound
 * to its ItemsSource. The behavior follows whichever INotifyCollectionChanged currently sits in
 * ItemsSource, and it subscribes again when ItemsSource changes or the control loads. Each change
 * event queues its animation work on the dispatcher. Added containers fade in and grow from zero
 * along the layout axis, with a 50 ms stagger per item. A removal animates a neighbouring
 * container's margin, starting with an extra gap the size of an average item and shrinking back to
 * its own margin.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Xaml.Behaviors;

namespace LorbeLix.Behaviors;

public class AnimateItemAddRemoveBehavior : Behavior<ItemsControl>
{
    /// <summary>
    /// The collection that currently has OnCollectionChanged attached, kept so the handler can be
    /// removed before switching sources or on detach.
    /// </summary>
    private INotifyCollectionChanged _collection;
    /// <summary>
    /// Watches the ItemsSource dependency property on the associated control, because ItemsSource
    /// raises no event of its own; it is unsubscribed in OnDetaching.
    /// </summary>
    private DependencyPropertyDescriptor _itemsSourcePropertyDescriptor;
    private readonly PowerEase _easingFunction;
    private readonly TimeSpan _duration;

    /// <summary>
    /// Selects the animated axis: Vertical scales height and works on top and bottom margins, and
    /// any other value works horizontally. Left unset, it is Horizontal, the enum's first value.
    /// </summary>
    public Orientation Orientation { get; init; }

    public AnimateItemAddRemoveBehavior()
    {
        _easingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut };
        _duration = TimeSpan.FromMilliseconds(400);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        _itemsSourcePropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ItemsControl));
        _itemsSourcePropertyDescriptor?.AddValueChanged(AssociatedObject, OnItemsSourceChanged);
        // Connecting on attach, on load and on every source change covers an ItemsSource set
        // before attach, during load or later.
        TryConnectToCollection();
        AssociatedObject.Loaded += OnAssociatedObjectLoaded;
    }

    protected override void OnDetaching()
    {
        _itemsSourcePropertyDescriptor?.RemoveValueChanged(AssociatedObject, OnItemsSourceChanged);

        if (_collection != null)
        {
            _collection.CollectionChanged -= OnCollectionChanged;
        }

        AssociatedObject.Loaded -= OnAssociatedObjectLoaded;
        base.OnDetaching();
    }

    private void OnItemsSourceChanged(object sender, EventArgs e)
    {
        TryConnectToCollection();
    }

    private void OnAssociatedObjectLoaded(object sender, RoutedEventArgs e)
    {
        TryConnectToCollection();
    }

    /// <summary>
    /// The previous collection is always detached first, so repeated calls never stack duplicate
    /// handlers. An ItemsSource that is not observable leaves the behavior unsubscribed.
    /// </summary>
    private void TryConnectToCollection()
    {
        if (_collection != null)
        {
            _collection.CollectionChanged -= OnCollectionChanged;
            _collection = null;
        }

        if (AssociatedObject.ItemsSource is INotifyCollectionChanged collection)
        {
            _collection = collection;
            _collection.CollectionChanged += OnCollectionChanged;
        }
    }

    private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e is { Action: NotifyCollectionChangedAction.Add, NewItems: not null })
        {
            // Queued rather than run inline, giving the control a chance to generate the new
            // containers; any container still missing when this runs is skipped.
            this.Dispatcher.BeginInvoke(() => { AnimateNewItems(e.NewStartingIndex, e.NewItems.Count); }, DispatcherPriority.Send);
            return;
        }

        if (e is { Action: NotifyCollectionChangedAction.Remove, OldItems: not null })
        {
            // Only OldStartingIndex is used, so a removal of several items animates a single gap.
            this.Dispatcher.BeginInvoke(() => { AnimateItemRemoval(e.OldStartingIndex); }, DispatcherPriority.Send);
        }
    }

    private void AnimateNewItems(int startIndex, int count)
    {
        for (var i = 0; i < count; i++)
        {
            var itemIndex = startIndex + i;
            // A missing container is skipped but still uses up its stagger slot, because i keeps
            // counting.
            if (AssociatedObject.ItemContainerGenerator.ContainerFromIndex(itemIndex) is not FrameworkElement container)
            {
                continue;
            }

            // Example: three items added at index 5 start at delays of 0, 50 and 100 ms.
            AnimateItemAppearance(container, i * 50);
        }
    }

    private void AnimateItemAppearance(FrameworkElement container, int delayMs)
    {
        // The item starts invisible, because the fade begins later than the scaling.
        container.Opacity = 0;
        container.RenderTransform = new ScaleTransform();
        // Scaling the LayoutTransform along the layout axis makes the item take up growing space,
        // so its neighbours slide apart. The RenderTransform on the cross axis only changes
        // drawing, centred by the origin set next.
        container.LayoutTransform = new ScaleTransform();
        container.RenderTransformOrigin = new Point(0.5, 0.5);

        var storyboard = new Storyboard();

        // With the 400 ms duration, the fade starts 120 ms after the item's delay and lasts 280
        // ms, so it ends together with the scale animations.
        var opacityAnimation = new DoubleAnimation { To = 1, Duration = _duration * 0.7, BeginTime = _duration * 0.3 + TimeSpan.FromMilliseconds(delayMs) };
        Storyboard.SetTarget(opacityAnimation, container);
        Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(UIElement.OpacityProperty));
        storyboard.Children.Add(opacityAnimation);

        string property1;
        string property2;
        if (Orientation == Orientation.Vertical)
        {
            property1 = "LayoutTransform.ScaleY";
            property2 = "RenderTransform.ScaleX";
        }
        else
        {
            property1 = "LayoutTransform.ScaleX";
            property2 = "RenderTransform.ScaleY";
        }

        // With no To value, each scale animates from 0 up to the property's base value, which is 1
        // for a fresh ScaleTransform.
        var scaleAnimation = new DoubleAnimation { From = 0, Duration = _duration, BeginTime = TimeSpan.FromMilliseconds(delayMs), EasingFunction = _easingFunction };
        Storyboard.SetTarget(scaleAnimation, container);
        Storyboard.SetTargetProperty(scaleAnimation, new PropertyPath(property1));
        storyboard.Children.Add(scaleAnimation);

        var transformAnimation = new DoubleAnimation { From = 0, Duration = _duration, BeginTime = TimeSpan.FromMilliseconds(delayMs), EasingFunction = _easingFunction };
        Storyboard.SetTarget(transformAnimation, container);
        Storyboard.SetTargetProperty(transformAnimation, new PropertyPath(property2));
        storyboard.Children.Add(transformAnimation);

        storyboard.Begin();
    }


    private void AnimateItemRemoval(int removedIndex)
    {
        // Only generated containers are collected. They serve to average item size along the axis,
        // and by now the removed item is no longer among them.
        var containers = AssociatedObject.ItemContainerGenerator.Items
            .Select(item => AssociatedObject.ItemContainerGenerator.ContainerFromItem(item))
            .OfType<FrameworkElement>().ToList();

        if (containers.Count == 0)
        {
            return;
        }

        // Example: remaining heights of 20, 30 and 40 in Vertical mode give averageSize 30.
        var averageSize = containers.Average(container => Orientation == Orientation.Horizontal ? container.ActualWidth : container.ActualHeight);

        FrameworkElement elementToAnimate;
        Thickness margin;
        Thickness from;

        // When the first item was removed, the container now at index 0 gets an extra leading
        // margin. Otherwise the item before the removed one gets an extra trailing margin. Either
        // way the margin fills the space that vanished and then shrinks.
        if (removedIndex == 0)
        {
            elementToAnimate = AssociatedObject.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement;
            if (elementToAnimate == null)
            {
                return;
            }

            margin = elementToAnimate.Margin;
            // Example: Horizontal with Left 4 and averageSize 30 animates Left from 34 to 4.
            from = Orientation == Orientation.Horizontal ? new Thickness(margin.Left + averageSize, margin.Top, margin.Right, margin.Bottom) : new Thickness(margin.Left, margin.Top + averageSize, margin.Right, margin.Bottom);
        }
        else
        {
            elementToAnimate = AssociatedObject.ItemContainerGenerator.ContainerFromIndex(removedIndex - 1) as FrameworkElement;
            if (elementToAnimate == null)
            {
                return;
            }

            margin = elementToAnimate.Margin;
            from = Orientation == Orientation.Horizontal ? new Thickness(margin.Left, margin.Top, margin.Right + averageSize, margin.Bottom) : new Thickness(margin.Left, margin.Top, margin.Right, margin.Bottom + averageSize);
        }

        // FillBehavior.Stop hands Margin back to its base value when the animation ends, and that
        // base value equals To.
        var storyboard = new ThicknessAnimation { From = from, To = margin, Duration = _duration, EasingFunction = _easingFunction, FillBehavior = FillBehavior.Stop, IsAdditive = false };
        elementToAnimate.BeginAnimation(FrameworkElement.MarginProperty, storyboard);
    }
}
