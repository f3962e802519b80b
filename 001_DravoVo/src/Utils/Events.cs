using System;
using System.Windows;

namespace DravoVo.Utils
{
    public class ParamEventArgs<T> : EventArgs, IParameter
    {
        private readonly T _param;

        public ParamEventArgs(T param)
        {
            _param = param;
        }

        public T Parameter => _param;

        /// <summary>
        /// Explicit implementation lets code that knows only IParameter read the value as object;
        /// value types are boxed on each read.
        /// </summary>
        object IParameter.Parameter => _param;
    }

    public class ParamRoutedEventArgs<T> : RoutedEventArgs, IParameter
    {
        private readonly T _param;

        public ParamRoutedEventArgs(T param)
        {
            _param = param;
        }

        /// <summary>
        /// Without a routed event the args cannot be raised through the element tree; source
        /// defaults to the raising element.
        /// </summary>
        public ParamRoutedEventArgs(T param, RoutedEvent routedEvent)
            : base(routedEvent)
        {
            _param = param;
        }

        public ParamRoutedEventArgs(T param, RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
            _param = param;
        }

        public T Parameter => _param;

        object IParameter.Parameter => _param;
    }

    public class CancelParamEventArgs<T> : ParamEventArgs<T>, ICancel
    {
        public CancelParamEventArgs(T param) : base(param)
        {
        }

        /// <summary>
        /// Starts false; a handler sets it to stop the pending action.
        /// </summary>
        public bool Cancel { get; set; }
    }
}
