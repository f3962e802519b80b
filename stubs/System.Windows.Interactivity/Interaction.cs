// Stand-in for System.Windows.Interactivity (not served): what 001_DravoVo uses of it. Interaction.Behaviors holds
// the behaviors that XAML attaches to an element; a behavior or trigger action is attached to one element at a time.
// The attached objects are Freezables held in the element's own property, so bindings inside them (ElementName,
// DataContext) resolve against that element.
using System.Collections.Specialized;
using System.Windows.Media.Animation;

namespace System.Windows.Interactivity
{
    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        /// <summary>The element's behaviors; XAML adds to this collection, which attaches each one.</summary>
        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (!(obj.GetValue(BehaviorsProperty) is BehaviorCollection behaviors))
            {
                behaviors = new BehaviorCollection(obj);
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }

    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private readonly DependencyObject host;

        internal BehaviorCollection(DependencyObject host)
        {
            this.host = host;
            ((INotifyCollectionChanged)this).CollectionChanged += OnChanged;
        }

        protected override Freezable CreateInstanceCore() => new BehaviorCollection(host);

        private void OnChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (Behavior behavior in e.OldItems)
                    behavior.Detach();
            if (e.NewItems != null)
                foreach (Behavior behavior in e.NewItems)
                    behavior.Attach(host);
        }
    }

    /// <summary>The part that behaviors and trigger actions share: the element they are attached to.</summary>
    public abstract class AttachableObject : Animatable
    {
        protected DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject obj)
        {
            if (ReferenceEquals(obj, AssociatedObject))
                return;
            if (AssociatedObject != null)
                throw new InvalidOperationException($"{GetType().Name} is already attached to another element.");
            AssociatedObject = obj;
            OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObject == null)
                return;
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    public abstract class Behavior : AttachableObject
    {
    }

    /// <summary>A behavior for elements of type T.</summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    public abstract class TriggerAction : AttachableObject
    {
        /// <summary>Runs the action; parameter is what the trigger passes on, such as its event's arguments.</summary>
        protected abstract void Invoke(object parameter);
    }

    /// <summary>A trigger action for elements of type T.</summary>
    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }
}
