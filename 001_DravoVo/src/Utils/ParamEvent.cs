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

    public delegate void ParamEventHandler<T>(object sender, ParamEventArgs<T> e);
    public delegate void ParamRoutedEventHandler<T>(object sender, ParamRoutedEventArgs<T> e);
}
