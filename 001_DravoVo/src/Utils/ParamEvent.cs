namespace DravoVo.Utils
{
    using System;

    /// <summary>
    /// Gives untyped access to the parameter of any ParamEventArgs&lt;T&gt;.
    /// </summary>
    public interface IParameter
    {
        object Parameter { get; }
    }

    /// <summary>
    /// Carries one read-only parameter plus a Handled flag that handlers can set.
    /// </summary>
    public class ParamEventArgs<T> : EventArgs, IParameter
    {
        /// <summary>
        /// Maintain the returned param value and Handled flag.
        /// </summary>
        /// <param name="param">The returned parameter.</param>
        public ParamEventArgs(T param) => Parameter = param;

        /// <summary>
        /// Gets a value indicating whether 
        /// the event handler has completely handled 
        /// the event data and does not want any other 
        /// event handlers to handle it.
        /// </summary>
        public bool Handled { get; set; } = false;

        /// <summary>
        /// Gets the returned parameter.
        /// </summary>
        public T Parameter { get; }
        /// <summary>
        /// An explicit implementation, so typed callers see T and IParameter callers see object.
        /// </summary>
        object IParameter.Parameter => Parameter;
    }

    /// <summary>
    /// Event args that pass their handler to a routing strategy instead of calling it directly.
    /// </summary>
    public class ParamRoutedEventArgs<T> : ParamEventArgs<T>
    {
        private readonly Action<Delegate, ParamRoutedEventArgs<T>, object> eventInvoker;
        private readonly ParamEventHandler<T> directHandler;

        /// <summary>
        /// Maintain the returned param value and Handled flag.
        /// Support for a routed event.
        /// </summary>
        /// <param name="routingStrategy">The event invoker.</param>
        /// <param name="handler">The handler delegate.</param>
        /// <param name="param">The returned parameter.</param>
        public ParamRoutedEventArgs(
            Action<Delegate, ParamRoutedEventArgs<T>, object> routingStrategy,
            Delegate handler,
            T param) : base(param)
        {
            // Both delegates are checked up front, so DispatchToHandlers never receives nulls from
            // this constructor.
            if (routingStrategy == null)
            {
                throw new ArgumentNullException("routingStrategy");
            }
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }
            // Only ParamEventHandler<T> is accepted; any other delegate type, even one with a
            // compatible signature, throws ArgumentException.
            ParamEventHandler<T> typedHandler = handler as ParamEventHandler<T>;
            if (typedHandler == null)
            {
                throw new ArgumentException("The method signature is not supported by this class.", "handler");
            }
            directHandler = typedHandler;
            eventInvoker = routingStrategy;
        }

        /// <summary>
        /// The routing strategy receives the typed handler, these args and the sender, and decides
        /// whether and how to call the handler.
        /// </summary>
        internal void DispatchToHandlers(object sender)
        {
            if (eventInvoker != null)
            {
                eventInvoker(directHandler, this, sender);
            }
            else if (directHandler != null)
            {
                // call the strongly-typed handler directly
                directHandler(sender, this);
            }
        }
    }

    public delegate void ParamEventHandler<T>(object sender, ParamEventArgs<T> e);
    public delegate void ParamRoutedEventHandler<T>(object sender, ParamRoutedEventArgs<T> e);
}
