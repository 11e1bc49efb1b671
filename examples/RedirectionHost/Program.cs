// Does the native client's part for the redirection managers, and no more: it registers its
// functions as callbacks (connecting each channel's pipe to a stand-in session driver), then has
// the controller make the managers for one session and uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Obrotro.RedirectionManager;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Security;
using Obrotro.RedirectionManager.Manager.Usb;
using Obrotro.RedirectionManager.Manager.WC;
using SessionDrivers;

static class Program
{
    /// <summary>
    /// The one session ID used for every manager the controller makes and for every lookup of one.
    /// </summary>
    const int Session = 1;

    // Held for the whole run, as native code would hold its function pointers.
    static readonly List<Delegate> nativeFunctions = new List<Delegate>();

    /// <summary>
    /// Returns a native pointer for the delegate and also keeps the delegate in nativeFunctions.
    /// Without that reference, the garbage collector could collect the delegate while native code
    /// still calls through the pointer.
    /// </summary>
    static IntPtr Native(Delegate function)
    {
        nativeFunctions.Add(function);
        return Marshal.GetFunctionPointerForDelegate(function);
    }

    static int Main()
    {
        var usb = new UsbDriver { NewDevices = "Always", ExistingDevices = "Ask", ExistingDevicesReadOnly = true };
        usb.Devices.Add(new SessionUsbDevice { Name = "Scanner", Id = "USB-04A9-1909-1", VID = "04A9", PID = "1909", Release = "0100" });
        usb.Devices.Add(new SessionUsbDevice { Name = "Headset", Id = "USB-046D-0A44-1", VID = "046D", PID = "0A44", Release = "0112", Generic = true, Connection = "OtherSession" });
        var flash = new FlashDriver { FeatureState = "On", DownloadURL = "https://downloads.example/flash" };
        var ime = new LocalImeDriver { Mode = "Buffered", LearnMoreURL = "https://help.example/ime" };
        // The keys must equal the channel names passed to the CreateChannelComms callback exactly,
        // including the trailing space in the IME key.
        var drivers = new Dictionary<string, SessionDriver> { ["CTXGUSB"] = usb, ["CTXFLS2"] = flash, ["CTXIME "] = ime };

        var callbacks = new InteropCallback();
        // For an unknown channel the callback returns false and no driver is connected. For a
        // known channel it hands the pipe to that channel's driver and returns true.
        callbacks.RegisterCallback(InteropCallbackFunction.CreateChannelComms, Native(new InteropCallback.CreateChannelCommsFunction(
            (session, channel, pipe) =>
            {
                if (!drivers.TryGetValue(channel, out SessionDriver driver))
                    return false;
                driver.Connect(pipe);
                return true;
            })));
        // The UI callbacks do nothing, as this host has no UI to wait for or make modal.
        callbacks.RegisterCallback(InteropCallbackFunction.WaitForUIShowup, Native(new InteropCallback.WaitForUIShowupFunction(session => { })));
        callbacks.RegisterCallback(InteropCallbackFunction.StartOrEndSeamlessModalMode,
            Native(new InteropCallback.StartOrEndSeamlessModalModeFunction((session, start) => { })));

        IController controller = new Controller();
        controller.Initialize(callbacks, IntPtr.Zero);
        // Adds one manager for every ManagerCategory value in this session, including the access
        // and WC managers used further down.
        foreach (ManagerCategory category in Enum.GetValues(typeof(ManagerCategory)))
            controller.AddManager(Session, category);

        var usbManager = (IUsbManager)controller.GetManager(Session, ManagerCategory.USB);
        var flashManager = (IFlashManager)controller.GetManager(Session, ManagerCategory.Flash);
        var imeManager = (ILocalIMEManager)controller.GetManager(Session, ManagerCategory.LocalIME);
        // Polls IsActive on all three managers for up to 10000 ms. If any is still inactive, the
        // run ends with exit code 1 before any device or setting is touched.
        if (!SpinWait.SpinUntil(() => ((IManager)usbManager).IsActive() && ((IManager)flashManager).IsActive() && ((IManager)imeManager).IsActive(), 10000))
        {
            Console.WriteLine("The session drivers did not report ready.");
            return 1;
        }

        PrintDevices(usbManager);
        // First throws if no listed device has the display name Scanner; the USB driver set up
        // above lists one.
        IUsbDevice scanner = usbManager.ListDevices().First(d => d.Get().DisplayName == "Scanner");
        usbManager.AttachDevice(scanner);
        // Waits up to 5000 ms for AreDevicesAttached before printing the device list again.
        SpinWait.SpinUntil(() => usbManager.AreDevicesAttached(), 5000);
        Console.WriteLine("Attached Scanner");
        PrintDevices(usbManager);

        // Reads the settings, changes new devices to Ignore, stores them, then reads them again,
        // so the second line printed shows the value that came back through the manager.
        var usbSettings = (UsbSettings)usbManager.RetrieveSettings();
        Console.WriteLine($"USB settings: new devices {usbSettings.NewDevices}, existing devices {usbSettings.ExistingDevices} (read-only {usbSettings.ExistingDevicesReadOnly})");
        usbSettings.NewDevices = UsbInsertionAction.Ignore;
        usbManager.StoreSettings(usbSettings);
        usbSettings = (UsbSettings)usbManager.RetrieveSettings();
        Console.WriteLine($"USB settings stored and read back: new devices {usbSettings.NewDevices}");

        FlashSettingsData flashData = flashManager.RetrieveSettings().Get();
        Console.WriteLine($"Flash settings: {flashData.FeatureState}, download {flashData.DownloadURL}");
        // Flash and local IME each get a fresh settings object rather than the one retrieved; only
        // FeatureState is set before it is stored.
        var flashSettings = new Obrotro.RedirectionManager.Manager.Flash.FlashSettings { FeatureState = FlashFeatureState.Off };
        flashManager.StoreSettings(flashSettings);
        Console.WriteLine($"Flash settings stored and read back: {flashManager.RetrieveSettings().Get().FeatureState}");

        LocalIMESettingsData imeData = imeManager.RetrieveSettings().Get();
        Console.WriteLine($"Local IME settings: {imeData.IMEMode}, page shown {imeData.IMEPageShownMode}");
        var imeSettings = new Obrotro.RedirectionManager.Manager.LocalIME.LocalIMESettings { FeatureState = LocalIMEMode.Seamless };
        imeManager.StoreSettings(imeSettings);
        Console.WriteLine($"Local IME settings stored and read back: {imeManager.RetrieveSettings().Get().IMEMode}");

        // The host keeps the access and webcam settings itself and hands them over through callbacks.
        var access = new Dictionary<int, int>();
        foreach (var category in new[] { ManagerCategory.FileAccess, ManagerCategory.AudioAccess, ManagerCategory.TWAINAccess })
        {
            var manager = (IAccessManager)controller.GetManager(Session, category);
            // key is declared inside the loop body, so each manager's callbacks capture their own
            // copy and read and write only their own entry in access.
            int key = (int)category;
            // Every access category starts at 0x1 | 0x4, which is 5, before its callbacks are
            // registered.
            access[key] = 0x1 | 0x4;
            // The get callback builds a new AccessSettings from the stored int on every call. The
            // set callback keeps GetAbsoluteValue of whatever it is given and always reports
            // success.
            RegisterAccessCallbacks(manager, session => new AccessSettings(access[key]), (session, settings) =>
            {
                access[key] = settings.GetAbsoluteValue();
                return true;
            });
            var settingsNow = (AccessSettings)manager.RetrieveSettings();
            Console.WriteLine($"{category} settings: {settingsNow.securitySetting}, remember {settingsNow.Remember}");
        }

        // Both WC callbacks capture webcam. A store replaces it, and each later retrieve wraps the
        // current value in a new WCSettings.
        var webcam = new WCSettingsData { DefWebCamName = "Integrated Camera", ServerName = "session-host" };
        var wcManager = (IWCManager)controller.GetManager(Session, ManagerCategory.WC);
        wcManager.RegisterCallback(SettingsCallbackFunction.Get, Native(new WCManager.Delegate_for_RetrieveSettings(session =>
        {
            var settings = new WCSettings();
            settings.Set(webcam);
            return settings;
        })));
        wcManager.RegisterCallback(SettingsCallbackFunction.Set, Native(new WCManager.Delegate_for_StoreSettings((session, settings) =>
        {
            webcam = settings.Get();
            return true;
        })));
        Console.WriteLine($"WC settings: camera {wcManager.RetrieveSettings().Get().DefWebCamName}");

        // Removes every manager the controller holds before the run exits with 0.
        controller.RemoveAll();
        Console.WriteLine("Removed all managers");
        return 0;
    }

    // Each manager gets a delegate of its own type: Mono hands back the very delegate behind a
    // pointer made from one.
    static void RegisterAccessCallbacks(IAccessManager manager, Func<int, IAccessSettings> get, Func<int, IAccessSettings, bool> set)
    {
        Delegate getter, setter;
        // Any manager that is neither a FileAccessManager nor an AudioAccessManager falls through
        // to the TWAIN delegate types.
        switch (manager)
        {
            case FileAccessManager _:
                getter = new FileAccessManager.Delegate_for_RetrieveSettings(get);
                setter = new FileAccessManager.Delegate_for_StoreSettings(set);
                break;
            case AudioAccessManager _:
                getter = new AudioAccessManager.Delegate_for_RetrieveSettings(get);
                setter = new AudioAccessManager.Delegate_for_StoreSettings(set);
                break;
            default:
                getter = new TWAINAccessManager.Delegate_for_RetrieveSettings(get);
                setter = new TWAINAccessManager.Delegate_for_StoreSettings(set);
                break;
        }
        // Both delegates go through Native, so they stay referenced after this method returns.
        manager.RegisterCallback(SettingsCallbackFunction.Get, Native(getter));
        manager.RegisterCallback(SettingsCallbackFunction.Set, Native(setter));
    }

    /// <summary>
    /// Prints one line per listed device: its display name, its device ID in brackets and its
    /// connection status, with ", generic" appended only for generic devices.
    /// </summary>
    static void PrintDevices(IUsbManager manager)
    {
        foreach (IUsbDevice device in manager.ListDevices())
        {
            UsbDeviceData data = device.Get();
            Console.WriteLine($"  {data.DisplayName} [{data.DeviceId}] {data.ConnectionStatus}{(data.GenericDevice ? ", generic" : "")}");
        }
    }
}
