using System;
using System.Collections.Concurrent;

namespace DravoVo.Utils
{
    /// <summary>
    /// Simple implementation of the service locator pattern: an object that encapsulates 
    /// the processes used to get services. This object can be used when the client's dependency on specific 
    /// implementations is unknown, which would result in an unnecessarily complex architecture for merely 
    /// obtaining an implementation given an interface. By using this service locator pattern, clients can 
    /// request desired services from the locator without knowledge of concrete implementations.
    /// </summary>
    public class ServiceLocator
    {
        #region Data Members

        /// <summary>
        /// Dictionary that contains instances of all the services managed by the ServiceLocator class.  The keys can be types or custom
        /// objects.
        /// </summary>
        private readonly ConcurrentDictionary<object, object> services;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the ServiceLocator class.
        /// </summary>
        public ServiceLocator()
        {
            // One dictionary holds both ready instances and ClassCreator entries, and it is safe
            // for concurrent registration and lookup from several threads.
            services = new ConcurrentDictionary<object, object>();
        }

        #region Public Methods

        /// <summary>
        /// Gets the instance of the default ServiceLocator singleton.
        /// </summary>
        public static ServiceLocator Default => defaultInstance.Value;

        /// <summary>
        /// Registers the type of the service against the specified type.
        /// </summary>
        /// <typeparam name="T">The type to register the service as.</typeparam>
        /// <param name="type">The type of the service to register.</param>
        /// <param name="overwrite">Set to true to overwrite existing registrations.</param>
        public void Register<T>(Type type, bool overwrite = true) =>
            services.AddOrUpdate(typeof(T),
                                 k => { return new ClassCreator { Type = type }; },
                                 (k, value) =>
                                 {
                                     // AddOrUpdate may run this delegate more than once under
                                     // contention, so it must have no side effects. With overwrite
                                     // false the existing entry is kept unchanged, whether it is
                                     // an instance or a type registration.
                                     return overwrite ? new ClassCreator { Type = type } : value;
                                 });

        /// <summary>
        /// Registers the type of the service against the specified type and pre-created constructor parameters.
        /// </summary>
        /// <typeparam name="T">The type to register the service as.</typeparam>
        /// <param name="type">The type of the service to register.</param>
        /// <param name="createArguments">The arguments required by the constructor of the given type.</param>
        /// <param name="overwrite">Set to true to overwrite existing registrations.</param>
        public void Register<T>(Type type, object[] createArguments, bool overwrite = true) =>
            services.AddOrUpdate(typeof(T),
                                 k => { return new ClassCreator { Type = type, Arguments = createArguments }; },
                                 (k, value) =>
                                 {
                                     // The argument array is stored by reference, so changing its
                                     // contents after registration changes what later resolves
                                     // pass to the constructor.
                                     return overwrite ? new ClassCreator { Type = type, Arguments = createArguments } : value;
                                 });

        /// <summary>
        /// Registers the instance of the service against the specified type.
        /// </summary>
        /// <typeparam name="T">The type to register the service as.</typeparam>
        /// <param name="obj">The instance of the service object.</param>
        /// <param name="overwrite">Set to true to overwrite existing registrations.</param>
        public void Register<T>(object obj, bool overwrite = true) =>
            services.AddOrUpdate(typeof(T),
                                 k => obj,
                                 (k, value) => overwrite ? obj : value);

        /// <summary>
        /// Unregisters the service for the specified type.
        /// </summary>
        /// <typeparam name="T">The type to unregister.</typeparam>
        public void Unregister<T>() =>
            services.TryRemove(typeof(T), out object _);

        /// <summary>
        /// Registers the type of the service against the specified key.
        /// </summary>
        /// <param name="key">The key to register the service against.</param>
        /// <param name="type">The type of the service to register.</param>
        /// <param name="overwrite">Set to true to overwrite existing registrations.</param>
        public void RegisterKey(object key, Type type, bool overwrite = true) =>
            services.AddOrUpdate(key,
                                 k => { return new ClassCreator { Type = type }; },
                                 (k, value) =>
                                 {
                                     // A key registration replaces anything stored under an equal
                                     // key, including a registration made through Register<T> when
                                     // the key is that Type.
                                     return overwrite ? new ClassCreator { Type = type } : value;
                                 });

        /// <summary>
        /// Registers the type of the service against the specified key.
        /// </summary>
        /// <param name="key">The key to register the service against.</param>
        /// <param name="type">The type of the service to register.</param>
        /// <param name="createArguments">The arguments required by the constructor of the given type.</param>
        /// <param name="overwrite">Set to true to overwrite existing registrations.</param>
        public void RegisterKey(object key, Type type, object[] createArguments, bool overwrite = true) =>
            services.AddOrUpdate(key,
                                 k => { return new ClassCreator { Type = type, Arguments = createArguments }; },
                                 (k, value) =>
                                 {
                                     // Keys are compared with Equals and GetHashCode, so a mutable
                                     // custom key must not change after registration or it can no
                                     // longer be found.
                                     return overwrite ? new ClassCreator { Type = type, Arguments = createArguments } : value;
                                 });

        /// <summary>
        /// Registers the instance of the service against the specified key.
        /// </summary>
        /// <param name="key">The key to register the service against.</param>
        /// <param name="obj">The instance of the service object.</param>
        /// <param name="overwrite">Set to true to overwrite existing registrations.</param>
        public void RegisterKey(object key, object obj, bool overwrite = true) =>
            services.AddOrUpdate(key,
                                 k => obj,
                                 (k, value) => overwrite ? obj : value);

        /// <summary>
        /// Unregisters the service for the specified key.
        /// </summary>
        /// <param name="key">The key to unregister.</param>
        public void UnregisterKey(object key) =>
            services.TryRemove(key, out object _);

        /// <summary>
        /// Resolves the service for the specified type.
        /// </summary>
        /// <typeparam name="T">The type to resolve the service for.</typeparam>
        /// <returns>The resolved service.</returns>
        public T Resolve<T>()
        {
            // Resolve checks only for an exact match on typeof(T). A service registered as a
            // derived or implementing type is not found through a base type or interface.
            if (services.TryGetValue(typeof(T), out object resolved))
            {
                try
                {
                    // A registration made with a type is stored as a ClassCreator and built here;
                    // anything else is treated as a ready instance. Because of this test, a
                    // ClassCreator can never be returned as a service itself.
                    if (resolved is ClassCreator cc)
                    {
                        // A new instance is created on every call; only instances registered
                        // directly are shared. If the type has no constructor matching the stored
                        // arguments, or that constructor throws, the exception is swallowed below
                        // and default is returned.
                        return (T)Activator.CreateInstance(cc.Type, cc.Arguments);
                    }
                    // If the stored instance is not a T, the cast throws and is caught below, so a
                    // type mismatch looks the same to the caller as a missing registration.
                    return (T)resolved;
                }
                catch (Exception)
                {
                }
            }
            // For a reference type this is null; for a value type T it is the zero value, which
            // cannot be told apart from a real registered zero.
            return default;
        }

        /// <summary>
        /// Resolves the service for the specified type.
        /// </summary>
        /// <typeparam name="T">The type to resolve the service for.</typeparam>
        /// <param name="createArguments">The arguments required by the constructor of the given type.</param>
        /// <returns>The resolved service.</returns>
        public T Resolve<T>(object[] createArguments)
        {
            if (services.TryGetValue(typeof(T), out object resolved))
            {
                try
                {
                    if (resolved is ClassCreator cc)
                    {
                        // The arguments passed here replace the ones stored at registration, even
                        // when the registration stored its own arguments. Passing null selects the
                        // parameterless constructor.
                        return (T)Activator.CreateInstance(cc.Type, createArguments);
                    }
                    return (T)resolved;
                }
                catch(Exception)
                {
                }
            }
            return default;
        }

        /// <summary>
        /// Resolves the service for the specified key.
        /// </summary>
        /// <typeparam name="T">The type to resolve the service for.</typeparam>
        /// <param name="key">The key to resolve the service for.</param>
        /// <returns>The resolved service.</returns>
        public T ResolveKey<T>(object key)
        {
            // A null key is rejected before the lookup, because ConcurrentDictionary throws
            // ArgumentNullException for a null key. The Register and Unregister key methods do no
            // such check and will throw on null.
            if (key != null && services.TryGetValue(key, out object resolved))
            {
                try
                {
                    if (resolved is ClassCreator cc)
                    {
                        // Type keys and custom keys share one dictionary, so ResolveKey with
                        // typeof(Foo) as the key finds what Register<Foo> stored, and the reverse.
                        return (T)Activator.CreateInstance(cc.Type, cc.Arguments);
                    }
                    return (T)resolved;
                }
                catch (Exception)
                {
                }
            }
            return default;
        }

        /// <summary>
        /// Resolves the service for the specified key.
        /// </summary>
        /// <typeparam name="T">The type to resolve the service for.</typeparam>
        /// <param name="key">The key to resolve the service for.</param>
        /// <param name="createArguments">The arguments required by the constructor of the given type.</param>
        /// <returns>The resolved service.</returns>
        public T ResolveKey<T>(object key, object[] createArguments)
        {
            if (key != null && services.TryGetValue(key, out object resolved))
            {
                try
                {
                    if (resolved is ClassCreator cc)
                    {
                        // As in Resolve, the arguments given by the caller take the place of any
                        // stored at registration.
                        return (T)Activator.CreateInstance(cc.Type, createArguments);
                    }
                    return (T)resolved;
                }
                catch(Exception)
                {
                }
            }
            return default;
        }

        #endregion

        /// <summary>
        /// Determines whether this instance can resolve the specified type.
        /// </summary>
        /// <typeparam name="T">The type to check the registration state of.</typeparam>
        /// <returns><c>true</c> if this instance has registered the type; otherwise, <c>false</c>.</returns>
        public bool Has<T>() => services.ContainsKey(typeof(T));

        /// <summary>
        /// Determines whether this instance can resolve the specified key.
        /// </summary>
        /// <param name="key">The key to check the registration state of.</param>
        /// <returns><c>true</c> if this instance has registered the key; otherwise, <c>false</c>.</returns>
        public bool HasKey(object key) => key == null ? false : services.ContainsKey(key);

        #endregion

        #region Class ClassCreator 

        /// <summary>
        /// Wrapper to hold class information for deferred resolution.
        /// </summary>
        private struct ClassCreator
        {
            /// <summary>
            /// Type is not validated at registration. An abstract type, an interface or null fails
            /// only when it is resolved, and that failure is hidden as a default result.
            /// </summary>
            public Type Type { get; set; }
            /// <summary>
            /// Null means the parameterless constructor will be used when the service is resolved
            /// without arguments.
            /// </summary>
            public object[] Arguments { get; set; }
        }

        #endregion

        #region Singleton Instantiation

        /// <summary>
        /// Instance of this singleton.
        /// </summary>
        private static readonly Lazy<ServiceLocator> defaultInstance = new Lazy<ServiceLocator>(() => new ServiceLocator());

        #endregion
    }
}
