using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Common
{
    /// <summary>
    /// A message bus keyed by name: owners register delegates under a message name, and a
    /// notification runs every delegate registered under that name with the notification's
    /// arguments (missing trailing arguments are passed as their type's default).
    /// </summary>
    public class Messenger : IDisposable
    {
        private class Registration
        {
            public object Owner;
            public string Name;
            public Delegate Action;
            public SynchronizationContext Context;
        }

        private readonly List<Registration> registrations = new List<Registration>();

        public static Messenger Default { get; } = new Messenger();

        public void RegisterAction(object owner, string name, Delegate action)
        {
            Register(name, SynchronizationContext.Current, owner, action);
        }

        public void RegisterAction(string name, Delegate action)
        {
            RegisterAction(null, name, action);
        }

        public void Register(object owner, Delegate action, string name)
        {
            RegisterAction(owner, name, action);
        }

        /// <summary>
        /// Registers an action that SendWithInvoke runs through the given context.
        /// </summary>
        public void Register(string name, SynchronizationContext context, object owner, Delegate action)
        {
            lock (registrations)
                registrations.Add(new Registration { Owner = owner, Name = name, Action = action, Context = context });
        }

        public void UnregisterAction(object owner)
        {
            lock (registrations)
                registrations.RemoveAll(r => r.Owner == owner);
        }

        public void UnregisterAction(object owner, string name)
        {
            lock (registrations)
                registrations.RemoveAll(r => r.Owner == owner && r.Name == name);
        }

        public void Notify(string name, params object[] args)
        {
            foreach (var registration in Find(name))
                Invoke(registration.Action, args);
        }

        /// <summary>
        /// Runs the actions registered under the name and completes when the tasks they return complete.
        /// </summary>
        public Task NotifyAsync(string name, params object[] args)
        {
            return Task.WhenAll(Find(name).Select(r => Invoke(r.Action, args) as Task).Where(t => t != null));
        }

        public void Send<T>(T value, string name)
        {
            Notify(name, value);
        }

        /// <summary>
        /// Like Send, but each action runs synchronously on the context it was registered from.
        /// </summary>
        public void SendWithInvoke<T>(T value, string name)
        {
            foreach (var registration in Find(name))
            {
                if (registration.Context == null || registration.Context == SynchronizationContext.Current)
                    Invoke(registration.Action, new object[] { value });
                else
                    registration.Context.Send(_ => Invoke(registration.Action, new object[] { value }), null);
            }
        }

        /// <summary>
        /// Drops every registration, so later notifications reach no one.
        /// </summary>
        public void Dispose()
        {
            lock (registrations)
                registrations.Clear();
        }

        private Registration[] Find(string name)
        {
            lock (registrations)
                return registrations.Where(r => r.Name == name).ToArray();
        }

        private static object Invoke(Delegate action, object[] args)
        {
            var parameters = action.GetType().GetMethod("Invoke").GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType;
                values[i] = args != null && i < args.Length ? args[i]
                    : type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            try
            {
                return action.DynamicInvoke(values);
            }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
