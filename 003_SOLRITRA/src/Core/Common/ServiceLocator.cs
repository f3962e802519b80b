/*
 * Keeps a registry that maps either a generic type T or any key object to either a ready object or
 * a recipe made of a type plus constructor arguments, all held in one ConcurrentDictionary.
 * Register and RegisterKey add or replace entries, and Resolve and ResolveKey look an entry up and
 * either cast the stored object to T or build a fresh instance with Activator.CreateInstance. Type
 * entries and key entries share the same dictionary, so a key equal to typeof(T) reaches the same
 * entry as T. Errors from casting or construction are swallowed and give default(T). Default hands
 * out one lazily built shared locator, and each new ServiceLocator gets its own empty dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
namespace SOLRITRA.Core.Common
{
    public class ServiceLocator
    {
        #region Public Singleton instance

        /// <summary>
        /// Lazy in its default thread-safe mode runs the factory once, so concurrent first callers
        /// all receive the same locator.
        /// </summary>
        public static ServiceLocator Default { [MethodImpl(MethodImplOptions.NoInlining)] get { return defaultInstance.Value; } }
        #endregion

        #region Public methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Register<T>(Type type, bool overwrite = true)
        {
            // Stores a recipe rather than an object, so each Resolve builds a new instance. With
            // overwrite false an existing entry for T is left in place. Arguments stays null here,
            // which makes CreateInstance use the parameterless constructor.
            services.AddOrUpdate(typeof(T),
              k => new ClassCreator { Type = type },
              (k, value) => (overwrite) ? new ClassCreator { Type = type } : value);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Register<T>(Type type, object[] createArguments, bool overwrite = true)
        {
            // The array is stored by reference, so later changes to createArguments affect every
            // later Resolve that uses the stored arguments.
            services.AddOrUpdate(typeof(T),
              k => new ClassCreator { Type = type, Arguments = createArguments },
              (k, value) => (overwrite) ? new ClassCreator { Type = type, Arguments = createArguments } : value);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Register<T>(object obj, bool overwrite = true)
        {
            // Stores obj itself, so every Resolve for T returns this same instance.
            services.AddOrUpdate(typeof(T),
              k => obj,
              (k, value) => (overwrite) ? obj : value);

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unregister<T>()
        {
            object service;
            // A missing entry only makes TryRemove return false, so unregistering twice is
            // harmless.
            services.TryRemove(typeof(T), out service);
        }

        #endregion

        #region If using key Methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterKey(object key, Type type, bool overwrite = true)
        {
            // Keys are matched by their Equals and GetHashCode. A null key makes
            // ConcurrentDictionary throw, unlike ResolveKey and HasKey, which check for null
            // first.
            services.AddOrUpdate(key,
                k => new ClassCreator { Type = type },
              (k, value) => (overwrite) ? new ClassCreator { Type = type } : value);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterKey(object key, Type type, object[] createArguments, bool overwrite = true)
        {
            services.AddOrUpdate(key,
                k => new ClassCreator { Type = type, Arguments = createArguments },
                (k, value) => (overwrite) ? new ClassCreator { Type = type, Arguments = createArguments } : value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterKey(object key, object obj, bool overwrite = true)
        {
            services.AddOrUpdate(key,
              k => obj,
              (k, value) => (overwrite) ? obj : value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnregisterKey(object key)
        {
            object service;
            services.TryRemove(key, out service);
        }
        #endregion


        #region resolver
        [MethodImpl(MethodImplOptions.NoInlining)]
        public T Resolve<T>()
        {
            object service;
            if (services.TryGetValue(typeof(T), out service))
            {
                try
                {
                    if (service is ClassCreator)
                    {
                        var creator = (ClassCreator)service;
                        // A missing matching constructor, a constructor that throws, or a result
                        // that is not a T all land in the catch below.
                        return (T)Activator.CreateInstance(creator.Type, creator.Arguments);
                    }
                    else
                    {
                        return (T)service;
                    }


                }
                catch (Exception)
                {

                }
            }

            // Reached when nothing is registered or creation failed. For a value type T this is
            // zero, so it cannot be told apart from a stored zero.
            return default(T);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public T Resolve<T>(object[] createArguments)
        {
            object service;
            if (services.TryGetValue(typeof(T), out service))
            {
                try
                {
                    if (service is ClassCreator)
                    {
                        var creator = (ClassCreator)service;
                        // The stored Arguments are ignored and replaced entirely by
                        // createArguments. For an entry holding a ready object the arguments are
                        // not used at all.
                        return (T)Activator.CreateInstance(creator.Type, createArguments);
                    }
                    else
                    {
                        return (T)service;
                    }
                }
                catch (Exception)
                {
                }
            }

            return default(T);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public T ResolveKey<T>(object key)
        {
            object service;
            // The null check comes first because TryGetValue throws on a null key.
            if (key != null && services.TryGetValue(key, out service))
            {
                try
                {
                    if (service is ClassCreator)
                    {
                        var creator = (ClassCreator)service;
                        return (T)Activator.CreateInstance(creator.Type, creator.Arguments);
                    }
                    else
                    {
                        return (T)service;
                    }

                }
                catch (Exception)
                {

                }
            }

            return default(T);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public T ResolveKey<T>(object key, object[] createArguments)
        {
            object service;
            if (key != null && services.TryGetValue(key, out service))
            {
                try
                {
                    if (service is ClassCreator)
                    {
                        var creator = (ClassCreator)service;
                        return (T)Activator.CreateInstance(creator.Type, createArguments);
                    }
                    else
                    {
                        return (T)service;
                    }

                }
                catch (Exception)
                {

                }
            }

            return default(T);
        }
        #endregion

        #region has 
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Has<T>()
        {
            // Reports only that an entry exists, not that resolving it will succeed.
            return services.ContainsKey(typeof(T));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasKey(object key)
        {
            if (key != null)
            {
                if (services.ContainsKey(key))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion


        #region Private work vars
        /// <summary>
        /// Values are either boxed ClassCreator recipes or objects registered as they are, and the
        /// resolve methods tell the two apart with an is check.
        /// </summary>
        private readonly ConcurrentDictionary<object, object> services;
        private static readonly Lazy<ServiceLocator> defaultInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ServiceLocator()
        {
            services = new ConcurrentDictionary<object, object>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ServiceLocator()
        {
            defaultInstance = new Lazy<ServiceLocator>(() => new ServiceLocator());
        }

        /// <summary>
        /// Boxed as a value type when stored, so each lookup reads an unboxed copy of the recipe's
        /// Type and Arguments.
        /// </summary>
        private struct ClassCreator
        {
            public Type Type { get; set; }
            public object[] Arguments { get; set; }
        }
        #endregion
    }
}
