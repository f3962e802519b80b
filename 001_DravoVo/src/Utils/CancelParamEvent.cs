namespace DravoVo.Utils
{
    /// <summary>
    /// Shared by event args whose handlers can stop further processing.
    /// </summary>
    public interface ICancel
    {
        bool Cancel { get; set; }
    }

    /// <summary>
    /// Adds Cancel to the parameter and the Handled flag of the base class.
    /// </summary>
    public class CancelParamEventArgs<T> : ParamEventArgs<T>, ICancel
    {
        public CancelParamEventArgs(T param) : base(param) { }

        /// <summary>
        /// Gets or sets a value indicating whether 
        /// the event handler has completely handled 
        /// the event data and does not want any other 
        /// event handlers to handle it.
        /// </summary>
        public bool Cancel { get; set; } = false;
    }

    public delegate void CancelParamEventHandler<T>(object sender, CancelParamEventArgs<T> e);
}
