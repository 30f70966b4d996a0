// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served here): a behavior attached to an element
// through Interaction.GetBehaviors, with OnAttached and OnDetaching called as it joins and leaves.
using System.Collections.ObjectModel;
using System.Windows;

namespace Microsoft.Xaml.Behaviors;

public abstract class Behavior : DependencyObject
{
    internal DependencyObject? Owner { get; private set; }

    /// <summary>
    /// The library throws when a behavior that is already attached is attached again or the
    /// element's type doesn't fit; this stub just replaces the owner.
    /// </summary>
    internal void Attach(DependencyObject owner)
    {
        Owner = owner;
        OnAttached();
    }

    internal void Detach()
    {
        OnDetaching();
        Owner = null;
    }

    protected virtual void OnAttached() { }
    protected virtual void OnDetaching() { }
}

public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected T AssociatedObject => (T)Owner!;
}

public sealed class BehaviorCollection : Collection<Behavior>
{
    private readonly DependencyObject _owner;

    internal BehaviorCollection(DependencyObject owner) => _owner = owner;

    protected override void InsertItem(int index, Behavior item)
    {
        base.InsertItem(index, item);
        item.Attach(_owner);
    }

    protected override void RemoveItem(int index)
    {
        var item = this[index];
        base.RemoveItem(index);
        item.Detach();
    }
}

public static class Interaction
{
    private static readonly DependencyProperty BehaviorsProperty =
        DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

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
