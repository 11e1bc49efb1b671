/*
 * Keeps one manager for each pair of session id and category on behalf of the native client.
 * AddManager creates it, GetManager returns it, and RemoveManager or RemoveAll stop and dispose
 * it. Initialize must run before AddManager, since its callbacks and window are handed to every
 * manager made later. Every read and write of the table happens under a lock on the table itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Flash;
using Obrotro.RedirectionManager.Manager.LocalIME;
using Obrotro.RedirectionManager.Manager.Security;
using Obrotro.RedirectionManager.Manager.Usb;
using Obrotro.RedirectionManager.Manager.WC;

namespace Obrotro.RedirectionManager
{
    /// <summary>
    /// The class the native client creates first: it hands over its callbacks and window, then
    /// adds, gets and removes one manager per session and category.
    /// </summary>
    [ComVisible(true)]
    [Guid("b413868a-deaf-4a6a-9649-7123925c358f")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Controller : IController
    {
        /// <summary>
        /// Keyed by the tuple of session id and category, so one session can hold a manager of each
        /// category and two sessions can each hold the same category.
        /// </summary>
        readonly Dictionary<(int, ManagerCategory), RedirectionManagerBase> managers =
            new Dictionary<(int, ManagerCategory), RedirectionManagerBase>();
        InteropCallback callbacks;
        Win32WindowHandle parent;

        public void Initialize(IInteropCallback callbacks, IntPtr hWndParent)
        {
            // The cast fails with InvalidCastException unless the object passed is an
            // InteropCallback.
            this.callbacks = (InteropCallback)callbacks;
            parent = new Win32WindowHandle(hWndParent);
        }

        /// <summary>
        /// A category without a manager here (Display, Input) adds nothing, and neither does one
        /// the session already has.
        /// </summary>
        public void AddManager(int sessionUniqueId, ManagerCategory type)
        {
            CdfLogger.TraceEntryExitLog("Controller::AddManager : Entry ({0}, {1})", sessionUniqueId, type);
            lock (managers)
            {
                // A duplicate add is ignored rather than replacing the manager, so the existing
                // one keeps its channel and handlers.
                if (managers.ContainsKey((sessionUniqueId, type)))
                    return;
                // Construction runs inside the lock, so whatever a manager's constructor does
                // holds up other calls on this controller until it returns.
                RedirectionManagerBase manager = Create(sessionUniqueId, type);
                if (manager != null)
                    managers.Add((sessionUniqueId, type), manager);
                else
                    CdfLogger.TraceError("Controller::AddManager : no manager for {0}", type);
            }
        }

        RedirectionManagerBase Create(int sessionUniqueId, ManagerCategory type)
        {
            // Each category maps to one manager type, and every type gets the same session id,
            // callbacks and parent; e.g. (7, USB) yields a UsbManager for session 7.
            switch (type)
            {
                case ManagerCategory.USB:
                    return new UsbManager(sessionUniqueId, callbacks, parent);
                case ManagerCategory.Flash:
                    return new FlashManager(sessionUniqueId, callbacks, parent);
                case ManagerCategory.FileAccess:
                    return new FileAccessManager(sessionUniqueId, callbacks, parent);
                case ManagerCategory.AudioAccess:
                    return new AudioAccessManager(sessionUniqueId, callbacks, parent);
                case ManagerCategory.TWAINAccess:
                    return new TWAINAccessManager(sessionUniqueId, callbacks, parent);
                case ManagerCategory.WC:
                    return new WCManager(sessionUniqueId, callbacks, parent);
                case ManagerCategory.LocalIME:
                    return new LocalIMEManager(sessionUniqueId, callbacks, parent);
                default:
                    // Any category without a case returns null, which AddManager traces as an
                    // error instead of storing.
                    return null;
            }
        }

        public IManager GetManager(int sessionUniqueId, ManagerCategory type)
        {
            lock (managers)
            {
                RedirectionManagerBase manager;
                // Returns null when the pair was never added or has already been removed.
                return managers.TryGetValue((sessionUniqueId, type), out manager) ? manager : null;
            }
        }

        public void RemoveManager(int sessionUniqueId, ManagerCategory type)
        {
            RedirectionManagerBase manager;
            lock (managers)
            {
                if (!managers.TryGetValue((sessionUniqueId, type), out manager))
                    return;
                // Taken out of the table before it is stopped, so GetManager no longer returns it
                // while it shuts down.
                managers.Remove((sessionUniqueId, type));
            }
            // Called outside the lock, so shutting a manager down does not block other sessions'
            // calls on the controller.
            StopAndDispose(manager);
        }

        public void RemoveAll()
        {
            List<RedirectionManagerBase> removed;
            lock (managers)
            {
                // The values are copied before clearing because the table's own collection is
                // empty once cleared; the copies are then shut down one by one outside the lock.
                removed = new List<RedirectionManagerBase>(managers.Values);
                managers.Clear();
            }
            removed.ForEach(StopAndDispose);
        }

        static void StopAndDispose(RedirectionManagerBase manager)
        {
            // Stop comes before Dispose. In the base class both close the channel, and the second
            // close does nothing because the first one swaps the pipe field to null.
            manager.Stop();
            manager.Dispose();
        }
    }
}
