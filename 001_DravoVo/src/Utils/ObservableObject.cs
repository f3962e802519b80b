/*
 * Implements INotifyPropertyChanged with a hand-written event whose add and remove accessors
 * update one shared delegate field through compare-and-swap loops instead of a lock.
 * OnPropertyChanged reads that field once and invokes every subscribed handler; the compiler fills
 * in the calling member's name when none is passed.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Threading;

namespace DravoVo.Utils
{
    /// <summary>
    /// Provides a base implementation for properties and events for an object
    /// that supports properties.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing delegate for PropertyChanged; the accessors replace it as a whole and never
        /// mutate it in place.
        /// </summary>
        private PropertyChangedEventHandler propertyChanged;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Taking a local copy means a concurrent remove that empties the field cannot turn the
            // checked value null before it is invoked.
            var handler = this.propertyChanged;
            if( handler != null )
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raised when a property on the object has a new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                PropertyChangedEventHandler handlerIn;
                PropertyChangedEventHandler currentHandler = this.propertyChanged;

                // Combines onto a snapshot, then CompareExchange installs the result only if the
                // field still equals that snapshot; otherwise it retries with the newer value it
                // returned.
                do
                {
                    handlerIn = currentHandler;
                    PropertyChangedEventHandler handlerNew = (PropertyChangedEventHandler)Delegate.Combine(handlerIn, value);
                    currentHandler = Interlocked.CompareExchange(ref this.propertyChanged, handlerNew, handlerIn);
                }
                while (currentHandler != handlerIn);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                PropertyChangedEventHandler handlerOut;
                PropertyChangedEventHandler currentHandler = this.propertyChanged;

                do
                {
                    handlerOut = currentHandler;
                    // When the last handler is removed this yields null, so the field becomes null
                    // again.
                    PropertyChangedEventHandler handlerNew = (PropertyChangedEventHandler)Delegate.Remove(handlerOut, value);
                    currentHandler = Interlocked.CompareExchange(ref this.propertyChanged, handlerNew, handlerOut);
                }
                while (currentHandler != handlerOut);
            }
        }
    }

}
