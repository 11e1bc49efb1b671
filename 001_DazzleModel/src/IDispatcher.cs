/*
 * Declares access to a thread and its WPF Dispatcher, plus delegate invocation and a thread-access
 * check.
 */
using System;
using System.Threading;

namespace Dazzle.Model {
    public interface IDispatcher {
        Thread Thread { get; }
        System.Windows.Threading.Dispatcher DispatcherObject { get; }
        object Invoke(Delegate method);
        object Invoke(Delegate method, object arg);
        bool CheckAccess();
    }
} // end namespace
