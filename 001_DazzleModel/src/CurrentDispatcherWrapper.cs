using System;
using System.Threading;
using System.Windows.Threading;

namespace Dazzle.Model
{
    /// <summary>
    /// This is a small class designed to wrap the current dispatcher, so that the dispatcher 
    /// isn't cached and may change over time. Instantiating a Prism dispatcher service will cache the current dispatcher, which we don't want.
    /// </summary>
    public class CurrentDispatcherWrapper : IDispatcher
    {
        /// <summary>
        /// Created on first type access, so it captures that thread's dispatcher; touch it first
        /// from the UI thread.
        /// </summary>
        public static readonly IDispatcher Instance = new CurrentDispatcherWrapper();
        /// <summary>
        /// Private so the binding aren't created before the dispatcher can be made apartment state STA
        /// </summary>
        private CurrentDispatcherWrapper()
        {            
            // Dispatcher.CurrentDispatcher creates a dispatcher for the calling thread if it lacks
            // one.
            DispatcherObject = Dispatcher.CurrentDispatcher;                
        }

        #region IDispatcher Members
        
        public Thread Thread
        {
            get { return DispatcherObject.Thread; }
        }

        public Dispatcher DispatcherObject { get; private set; }

        public object Invoke(Delegate method)
        {
            // Synchronous; blocks the caller until the dispatcher thread has run the delegate.
            return DispatcherObject.Invoke(method);
        }

        public object Invoke(Delegate method, object arg)
        {
            return DispatcherObject.Invoke(method, arg);
        }

        public bool CheckAccess()
        {
            return DispatcherObject.CheckAccess();
        }

        #endregion
    }
}
