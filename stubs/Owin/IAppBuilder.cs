// Stand-in for the Owin package (not served): the application builder contract that OWIN hosts
// hand to a Startup and that middleware registers itself on.
using System;
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Values shared between the host, the builder and the middleware.
        /// </summary>
        IDictionary<string, object> Properties { get; }

        /// <summary>
        /// Adds a middleware (a delegate, a type built with the next component and args, or an instance).
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);

        /// <summary>
        /// Builds the pipeline into a delegate of the given type.
        /// </summary>
        object Build(Type returnType);

        /// <summary>
        /// A new builder that shares Properties with this one.
        /// </summary>
        IAppBuilder New();
    }
}
