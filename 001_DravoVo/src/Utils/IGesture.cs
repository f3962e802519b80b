/*
 * Contract for a gesture recognizer that reports results through GestureCompleted, hands out or
 * clears its data, and signals disposal.
 */
namespace DravoVo.Utils
{
    using System;

    public interface IGesture
    {
        event ParamEventHandler<object> GestureCompleted;
        event EventHandler Disposed;

        bool IsDisposed { get; }

        void Dispose();

        void ClearData();

        object GetData();
    }
}
