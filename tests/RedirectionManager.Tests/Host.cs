/*
 * Stands in for the native client in the manager tests. It gives the controller a set of interop
 * callbacks whose channel-creation function looks up a scripted driver by exact channel name and
 * queues its connection. The UI and modal callbacks and each manager's events are recorded as
 * strings. Add creates a manager and runs the queued connections, so a driver only sees its pipe
 * after its manager exists; disposal removes every manager.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Obrotro.RedirectionManager;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using SessionDrivers;
using Xunit;

/// <summary>
/// The native client's part: its functions registered as pointers, each channel connected to the
/// session driver given for it, and the controller.
/// </summary>
sealed class Host : IDisposable
{
    public const int Session = 7;
    public readonly IController Controller = new Controller();
    readonly Dictionary<string, SessionDriver> drivers = new Dictionary<string, SessionDriver>();
    /// <summary>
    /// Delegates handed out as function pointers are kept here so the garbage collector cannot
    /// reclaim them while the controller may still call through the pointers.
    /// </summary>
    readonly List<Delegate> nativeFunctions = new List<Delegate>();
    readonly List<string> events = new List<string>();
    /// <summary>
    /// Connections wait here instead of running inside the callback; Add runs them either before or
    /// after registering handlers, depending on waitActive.
    /// </summary>
    readonly List<Action> pendingConnections = new List<Action>();

    public Host(params (string channel, SessionDriver driver)[] channels)
    {
        foreach (var (channel, driver) in channels)
            drivers[channel] = driver;
        var callbacks = new InteropCallback();
        callbacks.RegisterCallback(InteropCallbackFunction.CreateChannelComms, Native(new InteropCallback.CreateChannelCommsFunction(
            (session, channel, pipe) =>
            {
                if (!drivers.TryGetValue(channel, out SessionDriver driver))
                    return false;
                pendingConnections.Add(() => driver.Connect(pipe));
                return true;
            })));
        callbacks.RegisterCallback(InteropCallbackFunction.WaitForUIShowup,
            Native(new InteropCallback.WaitForUIShowupFunction(session => Record($"ui {session}"))));
        callbacks.RegisterCallback(InteropCallbackFunction.StartOrEndSeamlessModalMode,
            Native(new InteropCallback.StartOrEndSeamlessModalModeFunction((session, start) => Record($"modal {start}"))));
        Controller.Initialize(callbacks, IntPtr.Zero);
    }

    public IList<string> Events
    {
        // A copy is returned under the lock, so a test can enumerate it while events keep being
        // recorded.
        get { lock (events) return events.ToArray(); }
    }

    void Record(string text)
    {
        lock (events)
            events.Add(text);
    }

    public IntPtr Native(Delegate function)
    {
        nativeFunctions.Add(function);
        return Marshal.GetFunctionPointerForDelegate(function);
    }

    /// <summary>
    /// Adds the manager and registers the host's event handlers on it: for a ready driver once its
    /// channel is connected and the manager is active, otherwise before the channel connects.
    /// </summary>
    public T Add<T>(ManagerCategory category, bool waitActive = true)
    {
        Controller.AddManager(Session, category);
        IManager manager = Controller.GetManager(Session, category);
        if (waitActive)
        {
            Connect();
            Assert.True(SpinWait.SpinUntil(manager.IsActive, 10000), $"{category} did not turn active");
        }
        manager.RegisterEventHandler(ManagerEventHandler.OnStatusChanged,
            Native(new RedirectionManagerBase.ManagerEventFunction((session, active) => Record($"status {category} {active}"))));
        manager.RegisterEventHandler(ManagerEventHandler.OnStopped,
            Native(new RedirectionManagerBase.ManagerEventFunction((session, active) => Record($"stopped {category} {active}"))));
        // Runs any connection still pending; with waitActive false this is the first connection,
        // made after the handlers are in place.
        Connect();
        return (T)manager;
    }

    void Connect()
    {
        pendingConnections.ForEach(connect => connect());
        pendingConnections.Clear();
    }

    public static void Eventually(Func<bool> condition)
    {
        // Polls for up to ten seconds before failing the test.
        Assert.True(SpinWait.SpinUntil(condition, 10000));
    }

    public void Dispose()
    {
        Controller.RemoveAll();
    }
}
