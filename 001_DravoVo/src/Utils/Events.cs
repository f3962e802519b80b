/*
 * Routed event arguments that carry one typed value, readable as T or, through IParameter, as
 * object, with one constructor for each RoutedEventArgs base overload.
 */
using System;
using System.Windows;

namespace DravoVo.Utils
{
    public class ParamRoutedEventArgs<T> : RoutedEventArgs, IParameter
    {
        private readonly T _param;

        public ParamRoutedEventArgs(T param)
        {
            _param = param;
        }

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

        /// <summary>
        /// Callers holding only IParameter read the same value here; a value-type T is boxed on
        /// each read.
        /// </summary>
        object IParameter.Parameter => _param;
    }
}
