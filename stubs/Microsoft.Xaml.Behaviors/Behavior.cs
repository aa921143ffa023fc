// Stand-in for Microsoft.Xaml.Behaviors (stubs/Microsoft.Xaml.Behaviors), written from the program's
// calls: a behavior is attached to one element of type T, and tells its subclass when it is attached
// and when it is about to be detached.
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public abstract class Behavior<T> : DependencyObject, IAttachedObject where T : DependencyObject
{
    /// <summary>The element this behavior is attached to; null while it is not attached.</summary>
    protected T AssociatedObject { get; private set; } = null!;

    /// <summary>Attaches the behavior to the element and calls OnAttached.</summary>
    /// <exception cref="InvalidOperationException">The behavior is already attached to another element.</exception>
    /// <exception cref="ArgumentException">The element is not a <typeparamref name="T"/>.</exception>
    public void Attach(DependencyObject dependencyObject)
    {
        if (ReferenceEquals(dependencyObject, AssociatedObject))
            return;
        if (AssociatedObject is not null)
            throw new InvalidOperationException("The behavior is already attached to another element.");
        if (dependencyObject is not T element)
            throw new ArgumentException($"The behavior can only be attached to a {typeof(T).Name}.", nameof(dependencyObject));

        AssociatedObject = element;
        OnAttached();
    }

    /// <summary>Calls OnDetaching and releases the element; does nothing when not attached.</summary>
    public void Detach()
    {
        if (AssociatedObject is null)
            return;

        OnDetaching();
        AssociatedObject = null!;
    }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }
}
