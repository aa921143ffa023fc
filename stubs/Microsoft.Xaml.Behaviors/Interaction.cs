// Stand-in for Microsoft.Xaml.Behaviors (stubs/Microsoft.Xaml.Behaviors), written from the program's
// XAML: <b:Interaction.Behaviors> lists the behaviors of an element, and each one is attached to that
// element when it is added to the list and detached when it is removed.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors;

/// <summary>What a behavior list attaches to its element.</summary>
public interface IAttachedObject
{
    void Attach(DependencyObject dependencyObject);
    void Detach();
}

public static class Interaction
{
    private static readonly DependencyProperty BehaviorsProperty =
        DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

    /// <summary>The element's behavior list, created on first read.</summary>
    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        if (obj.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
        {
            behaviors = new BehaviorCollection(obj);
            obj.SetValue(BehaviorsProperty, behaviors);
        }

        return behaviors;
    }
}

public sealed class BehaviorCollection : Collection<IAttachedObject>
{
    private readonly DependencyObject _associatedObject;

    internal BehaviorCollection(DependencyObject associatedObject) => _associatedObject = associatedObject;

    protected override void InsertItem(int index, IAttachedObject item)
    {
        base.InsertItem(index, item);
        item.Attach(_associatedObject);
    }

    protected override void SetItem(int index, IAttachedObject item)
    {
        this[index].Detach();
        base.SetItem(index, item);
        item.Attach(_associatedObject);
    }

    protected override void RemoveItem(int index)
    {
        this[index].Detach();
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (var item in this)
            item.Detach();
        base.ClearItems();
    }
}
