/*
 * Exercises the controller and its redirection managers against scripted session drivers, each
 * test building a Host that maps channel names to fake drivers and removes every manager on
 * dispose. Managers are added per session and category and then driven through their interfaces.
 * The checks cover their return values, the message names the drivers record in Received, and the
 * status strings the host logs. Replies come back over the pipe asynchronously, so most checks
 * that follow a request poll with Host.Eventually instead of asserting at once. Several tests cut
 * the pipe or silence the driver to show that a waiting call returns defaults instead of hanging.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Flash;
using Obrotro.RedirectionManager.Manager.LocalIME;
using Obrotro.RedirectionManager.Manager.Security;
using Obrotro.RedirectionManager.Manager.Usb;
using Obrotro.RedirectionManager.Manager.WC;
using SessionDrivers;
using Xunit;

public class ControllerTests
{
    [Fact]
    public void ControllerMakesOneManagerPerCategoryThatHasOne()
    {
        // Only the USB channel has a driver here, yet the other managers are still created and
        // asserted by type, so AddManager does not need a connected channel to build a manager.
        using (var host = new Host(("CTXGUSB", new UsbDriver())))
        {
            // Every enum value is added, including Display and Input; the loop completes and those
            // two categories later read back as null, so a category without a manager is skipped
            // rather than failing.
            foreach (ManagerCategory category in Enum.GetValues(typeof(ManagerCategory)))
                host.Controller.AddManager(Host.Session, category);
            var usb = host.Controller.GetManager(Host.Session, ManagerCategory.USB);
            // Adding USB a second time must keep the instance already stored, which the
            // Assert.Same below checks against the reference taken first.
            host.Controller.AddManager(Host.Session, ManagerCategory.USB);

            Assert.Same(usb, host.Controller.GetManager(Host.Session, ManagerCategory.USB));
            Assert.IsType<UsbManager>(usb);
            Assert.IsType<FlashManager>(host.Controller.GetManager(Host.Session, ManagerCategory.Flash));
            Assert.IsType<FileAccessManager>(host.Controller.GetManager(Host.Session, ManagerCategory.FileAccess));
            Assert.IsType<AudioAccessManager>(host.Controller.GetManager(Host.Session, ManagerCategory.AudioAccess));
            Assert.IsType<TWAINAccessManager>(host.Controller.GetManager(Host.Session, ManagerCategory.TWAINAccess));
            Assert.IsType<WCManager>(host.Controller.GetManager(Host.Session, ManagerCategory.WC));
            Assert.IsType<LocalIMEManager>(host.Controller.GetManager(Host.Session, ManagerCategory.LocalIME));
            Assert.Null(host.Controller.GetManager(Host.Session, ManagerCategory.Display));
            Assert.Null(host.Controller.GetManager(Host.Session, ManagerCategory.Input));
            // Managers are keyed by session as well as by category, so the same category under
            // session 8 finds nothing.
            Assert.Null(host.Controller.GetManager(Host.Session + 1, ManagerCategory.USB));

            // Removing a manager also deactivates it, so the reference still held in usb reports
            // inactive afterward.
            host.Controller.RemoveManager(Host.Session, ManagerCategory.USB);
            Assert.Null(host.Controller.GetManager(Host.Session, ManagerCategory.USB));
            Assert.False(usb.IsActive());
            // RemoveAll clears the remaining managers; Host.Dispose calls it again at the end of
            // the using block, so it must also accept an already empty controller.
            host.Controller.RemoveAll();
            Assert.Null(host.Controller.GetManager(Host.Session, ManagerCategory.Flash));
        }
    }

    [Fact]
    public void ManagerTurnsActiveOnReadyAndReportsStopToTheHost()
    {
        var driver = new FlashDriver();
        using (var host = new Host(("CTXFLS2", driver)))
        {
            var flash = host.Add<IManager>(ManagerCategory.Flash);
            // Removal must report the status turning false and then the stop, each carrying false;
            // Distinct lets a status string be raised more than once while still fixing the order
            // of first occurrences.
            host.Controller.RemoveManager(Host.Session, ManagerCategory.Flash);

            Assert.False(flash.IsActive());
            // The handlers were registered after the driver reported ready.
            Assert.Equal(new[] { "status Flash True", "status Flash False", "stopped Flash False" }, host.Events.Distinct());
        }

        // A driver reporting Busy never lets the manager turn active, so it is added without
        // waiting and the test only waits for the false status event.
        var busy = new UsbDriver { Status = "Busy" };
        using (var host = new Host(("CTXGUSB", busy)))
        {
            var usb = host.Add<IManager>(ManagerCategory.USB, waitActive: false);
            Host.Eventually(() => host.Events.Contains("status USB False"));
            Assert.False(usb.IsActive());
        }
    }
}

public class UsbManagerTests
{
    /// <summary>
    /// Builds a USB driver with fixed insertion settings and three devices added in a different
    /// order from the one the listing returns; between them they cover the generic, OptiVC,
    /// other-session and deny-rule flags and the VID/PID/release fields.
    /// </summary>
    static UsbDriver Driver()
    {
        var driver = new UsbDriver { NewDevices = "Always", ExistingDevices = "Ignore", ExistingDevicesReadOnly = true };
        driver.Devices.Add(new SessionUsbDevice { Name = "Scanner", Id = @"USB\VID_04A9&PID_1909\S2", VID = "04A9", PID = "1909", Release = "0100" });
        driver.Devices.Add(new SessionUsbDevice { Name = "Headset", Id = "H1", Generic = true, OptiEnabled = true, Connection = "OtherSession" });
        driver.Devices.Add(new SessionUsbDevice { Name = "Scanner", Id = "S1", DenyRule = true });
        return driver;
    }

    [Fact]
    public void ListsAttachesReleasesAndSwitchesDevices()
    {
        var driver = Driver();
        using (var host = new Host(("CTXGUSB", driver)))
        {
            var usb = host.Add<IUsbManager>(ManagerCategory.USB);
            // Get() turns each device proxy into the data object whose fields are asserted below.
            var devices = usb.ListDevices().Select(d => d.Get()).ToArray();
            Assert.Equal(new[] { "H1", "S1", @"USB\VID_04A9&PID_1909\S2" }, devices.Select(d => d.DeviceId));
            Assert.True(devices[0].GenericDevice && devices[0].OptiVCEnabled);
            Assert.Equal(UsbDeviceConnectionStatus.OtherSession, devices[0].ConnectionStatus);
            Assert.True(devices[1].DenyRule);
            Assert.Equal("1909", devices[2].PID);
            Assert.False(usb.AreDevicesAttached());

            // The proxy for the third device is handed back to the manager for attach, mode switch
            // and release; each change is checked by polling because the driver applies it
            // asynchronously.
            var scanner = usb.ListDevices()[2];
            usb.AttachDevice(scanner);
            Host.Eventually(usb.AreDevicesAttached);
            usb.SetRedirectionMode(scanner, true);
            // The mode is read from a fresh listing, so the check sees the driver's state after
            // the switch rather than the proxy taken before it.
            Host.Eventually(() => usb.ListDevices()[2].Get().GUsbMode);
            usb.ReleaseDevice(scanner);
            Host.Eventually(() => !usb.AreDevicesAttached());
        }
    }

    [Fact]
    public void SettingsAreReadAndOnlyTheWritablePartIsStored()
    {
        var driver = Driver();
        using (var host = new Host(("CTXGUSB", driver)))
        {
            var usb = host.Add<IUsbManager>(ManagerCategory.USB);
            var settings = (UsbSettings)usb.RetrieveSettings();
            Assert.Equal(UsbInsertionAction.Always, settings.NewDevices);
            Assert.Equal(UsbInsertionAction.Ignore, settings.ExistingDevices);
            Assert.True(settings.ExistingDevicesReadOnly);

            // Both actions are changed, but the driver marked ExistingDevices read-only, so only
            // NewDevices reaches it and ExistingDevices stays Ignore.
            settings.NewDevices = UsbInsertionAction.Ask;
            settings.ExistingDevices = UsbInsertionAction.Always;
            Assert.True(usb.StoreSettings(settings));
            Host.Eventually(() => driver.NewDevices == "Ask");
            Assert.Equal("Ignore", driver.ExistingDevices);

            // With NewDevices now read-only as well nothing is writable, so this store must send
            // no message; the ListDevices request goes over the same pipe after it, giving any
            // such message time to arrive before Assert.Single checks that USBStoreSettings was
            // received exactly once.
            settings.NewDevicesReadOnly = true;
            usb.StoreSettings(settings);
            usb.ListDevices();
            Assert.Single(driver.Received, "USBStoreSettings");
        }
    }

    /// <summary>
    /// Notification object that accepts every inserted device: it marks each one for attach, writes
    /// the list back and sends it, which is what turns the inserted camera into an attached device
    /// in the test below.
    /// </summary>
    sealed class AttachOnInsert : IUsbInsertNotification
    {
        IUsbManager manager;
        public bool Disposed;

        /// <summary>
        /// Only the manager is kept, because ShowInsertNotification reads and writes the insert
        /// list through it; the session id and receiver pointer go unused here.
        /// </summary>
        public void Initialize(int sessionID, IUsbManager usbManager, IntPtr ptrAppReceiverInstance)
        {
            manager = usbManager;
        }

        public bool ShowInsertNotification()
        {
            IUsbDevice[] inserted = manager.GetInsertList();
            foreach (UsbDevice device in inserted)
                device.Attach = true;
            manager.SetInsertList(inserted);
            manager.SendInsertList();
            return true;
        }

        /// <summary>
        /// The flag lets the test confirm that removing the USB manager disposes the notification
        /// object registered on it.
        /// </summary>
        public void Dispose()
        {
            Disposed = true;
        }
    }

    [Fact]
    public void InsertedDevicesGoToTheNotificationObjectOrBackAsTheInsertList()
    {
        var driver = Driver();
        using (var host = new Host(("CTXGUSB", driver)))
        {
            var usb = host.Add<IUsbManager>(ManagerCategory.USB);
            // With no notification object registered, an insertion makes the manager call the
            // host's WaitForUIShowup function for the session, recorded as "ui 7", and send
            // USBInsertionAction, while no insert list is kept and nothing gets attached.
            driver.Insert(new SessionUsbDevice { Name = "Stick", Id = "K1" });
            Host.Eventually(() => driver.Received.Contains("USBInsertionAction"));
            Assert.Contains($"ui {Host.Session}", host.Events);
            Assert.Null(usb.GetInsertList());
            Assert.False(usb.AreDevicesAttached());

            var notification = new AttachOnInsert();
            // Once a notification object is registered, the next insertion goes to it instead, and
            // its SetInsertList and SendInsertList reply attaches the camera to this session.
            usb.RegisterUSBInsertNotification(notification, IntPtr.Zero);
            driver.Insert(new SessionUsbDevice { Name = "Camera", Id = "C1" });
            Host.Eventually(usb.AreDevicesAttached);
            Assert.Equal(UsbDeviceConnectionStatus.ThisSession, usb.ListDevices().Single(d => d.Get().DeviceId == "C1").Get().ConnectionStatus);

            host.Controller.RemoveManager(Host.Session, ManagerCategory.USB);
            Assert.True(notification.Disposed);
        }
    }

    [Fact]
    public void AnInactiveManagerAnswersDefaultsAndSendsNothing()
    {
        // Drivers stuck in Starting keep both managers inactive; every call must then answer with
        // a default or false and send nothing, which the empty Received list confirms.
        var driver = new UsbDriver { Status = "Starting" };
        using (var host = new Host(("CTXGUSB", driver), ("CTXFLS2", new FlashDriver { Status = "Starting" })))
        {
            var usb = host.Add<IUsbManager>(ManagerCategory.USB, waitActive: false);
            Host.Eventually(() => host.Events.Contains("status USB False"));
            var device = new UsbDevice { DeviceId = "S1" };

            Assert.Null(usb.ListDevices());
            // An inactive USB manager answers with a settings object whose NewDevices is Ask, and
            // refuses to store.
            Assert.Equal(UsbInsertionAction.Ask, usb.RetrieveSettings().Get().NewDevices);
            Assert.False(usb.StoreSettings(new UsbSettings()));
            Assert.False(usb.AreDevicesAttached());
            Assert.Null(usb.GetInsertList());
            usb.AttachDevice(device);
            usb.ReleaseDevice(device);
            usb.SetRedirectionMode(device, true);
            // An inactive manager does not keep a list set on it, so GetInsertList still returns
            // null.
            usb.SetInsertList(new IUsbDevice[] { device });
            Assert.Null(usb.GetInsertList());
            Assert.Empty(driver.Received);

            // Flash and Local IME, also inactive, fall back to Prompt with an https learn-more
            // link and to Off, and both refuse StoreSettings.
            var flash = host.Add<IFlashManager>(ManagerCategory.Flash, waitActive: false);
            var ime = host.Add<ILocalIMEManager>(ManagerCategory.LocalIME, waitActive: false);
            Assert.Equal(FlashFeatureState.Prompt, flash.RetrieveSettings().Get().FeatureState);
            Assert.StartsWith("https://", flash.RetrieveSettings().Get().LearnMoreURL);
            Assert.False(flash.StoreSettings(new FlashSettings()));
            Assert.Equal(LocalIMEMode.Off, ime.RetrieveSettings().Get().IMEMode);
            Assert.False(ime.StoreSettings(new LocalIMESettings()));
        }
    }

    /// <summary>
    /// Driver that drops the pipe on the first message it receives instead of answering it.
    /// </summary>
    sealed class DroppingUsbDriver : UsbDriver
    {
        protected override void Answer(XElement message) => Disconnect();
    }

    /// <summary>
    /// Driver that reads messages but never answers, so a request waits until something else ends
    /// it.
    /// </summary>
    sealed class SilentUsbDriver : UsbDriver
    {
        protected override void Answer(XElement message)
        {
        }
    }

    [Fact]
    public async Task ADroppedPipeWakesAWaitingCallWithoutData()
    {
        using (var host = new Host(("CTXGUSB", new DroppingUsbDriver())))
        {
            var usb = host.Add<IUsbManager>(ManagerCategory.USB);
            // The call runs on its own task so that a hang shows up as the ten-second delay
            // winning WhenAny instead of blocking the test run.
            var listing = Task.Run(() => usb.ListDevices());
            Assert.Same(listing, await Task.WhenAny(listing, Task.Delay(10000)));
            // A dropped pipe makes the waiting ListDevices return null and the manager report
            // itself inactive.
            Assert.Null(await listing);
            Assert.Contains("status USB False", host.Events);
        }
        using (var host = new Host(("CTXGUSB", new DroppingUsbDriver())))
        {
            var usb = host.Add<IUsbManager>(ManagerCategory.USB);
            var retrieving = Task.Run(() => usb.RetrieveSettings());
            Assert.Same(retrieving, await Task.WhenAny(retrieving, Task.Delay(10000)));
            // After the drop, RetrieveSettings still returns a UsbSettings object rather than
            // null, and the manager is left inactive.
            Assert.IsType<UsbSettings>(await retrieving);
            Assert.False(((IManager)usb).IsActive());
        }
        var silent = new SilentUsbDriver();
        using (var host = new Host(("CTXGUSB", silent)))
        {
            var usb = host.Add<IUsbManager>(ManagerCategory.USB);
            var listing = Task.Run(() => usb.ListDevices());
            // Waiting until the request has reached the silent driver means the call is already
            // blocked when the manager is removed; the removal must then wake it with null.
            Host.Eventually(() => silent.Received.Contains("USBDeviceList"));
            host.Controller.RemoveManager(Host.Session, ManagerCategory.USB);
            Assert.Same(listing, await Task.WhenAny(listing, Task.Delay(10000)));
            Assert.Null(await listing);
        }
    }

    [Fact]
    public void AnUnknownMessageIsIgnored()
    {
        var driver = Driver();
        using (var host = new Host(("CTXGUSB", driver)))
        {
            var usb = host.Add<IUsbManager>(ManagerCategory.USB);
            // An element the manager does not recognize must neither stop it nor disturb the next
            // request, which still lists all three devices.
            driver.Send("<USBSomethingNew><Item/></USBSomethingNew>");
            Assert.Equal(3, usb.ListDevices().Length);
            Assert.True(((IManager)usb).IsActive());
        }
    }
}

public class SettingsManagerTests
{
    [Fact]
    public void FlashAndLocalImeSettingsAreRetrievedAndStored()
    {
        // The drivers hold settings as strings; the managers map them onto FlashFeatureState,
        // LocalIMEMode and IMEPageShownMode values.
        var flashDriver = new FlashDriver { FeatureState = "On", DownloadURL = "https://downloads.example/flash", LearnMoreURL = "https://help.example/flash" };
        var imeDriver = new LocalImeDriver { Mode = "Buffered", LearnMoreURL = "https://help.example/ime", PageShown = "No" };
        // The IME channel name includes a trailing space, and the host finds drivers by exact
        // dictionary key, so the name must match what the manager asks for character for
        // character.
        using (var host = new Host(("CTXFLS2", flashDriver), ("CTXIME ", imeDriver)))
        {
            var flash = host.Add<IFlashManager>(ManagerCategory.Flash);
            FlashSettingsData flashData = flash.RetrieveSettings().Get();
            Assert.Equal(FlashFeatureState.On, flashData.FeatureState);
            Assert.Equal("https://downloads.example/flash", flashData.DownloadURL);
            Assert.Equal("https://help.example/flash", flashData.LearnMoreURL);
            // A successful store is followed by a read that must return the stored state.
            Assert.True(flash.StoreSettings(new FlashSettings { FeatureState = FlashFeatureState.Off }));
            Assert.Equal(FlashFeatureState.Off, flash.RetrieveSettings().Get().FeatureState);

            var ime = host.Add<ILocalIMEManager>(ManagerCategory.LocalIME);
            LocalIMESettingsData imeData = ime.RetrieveSettings().Get();
            Assert.Equal(LocalIMEMode.Buffered, imeData.IMEMode);
            Assert.Equal(IMEPageShownMode.No, imeData.IMEPageShownMode);
            Assert.Equal("https://help.example/ime", imeData.LearnMoreURL);
            // LocalIMESettings carries the mode in its FeatureState property, and it comes back as
            // IMEMode.
            Assert.True(ime.StoreSettings(new LocalIMESettings { FeatureState = LocalIMEMode.Seamless }));
            Assert.Equal(LocalIMEMode.Seamless, ime.RetrieveSettings().Get().IMEMode);
        }
    }

    [Fact]
    public void AReadOnlyFlashStateIsNotSent()
    {
        // The driver marks the feature state read-only, so StoreSettings still reports success yet
        // sends no FlashStoreSettings message; the extra RetrieveSettings round trip lets any such
        // message arrive before the check.
        var driver = new FlashDriver { FeatureState = "On", FeatureStateReadOnly = true };
        using (var host = new Host(("CTXFLS2", driver)))
        {
            var flash = host.Add<IFlashManager>(ManagerCategory.Flash);
            var settings = (FlashSettings)flash.RetrieveSettings();
            Assert.True(settings.FeatureStateReadOnly);
            settings.FeatureState = FlashFeatureState.Off;
            Assert.True(flash.StoreSettings(settings));
            flash.RetrieveSettings();
            Assert.DoesNotContain("FlashStoreSettings", driver.Received);
            Assert.Equal("On", driver.FeatureState);
        }
    }

    sealed class DroppingFlashDriver : FlashDriver
    {
        protected override void Answer(XElement message) => Disconnect();
    }

    [Fact]
    public void ADroppedPipeEndsTheFlashWaitWithDefaults()
    {
        using (var host = new Host(("CTXFLS2", new DroppingFlashDriver())))
        {
            var flash = host.Add<IFlashManager>(ManagerCategory.Flash);
            // Both retrievals must end once the pipe drops, each returning Prompt and an https
            // learn-more link as defaults, all in under four seconds rather than waiting for a
            // timeout.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(FlashFeatureState.Prompt, flash.RetrieveSettings().Get().FeatureState);
            Assert.StartsWith("https://", flash.RetrieveSettings().Get().LearnMoreURL);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));
        }
    }

    [Fact]
    public async Task ASettingsReplyThatCannotBeReadLeavesTheLockFree()
    {
        // Values the managers cannot parse make them trace "message not handled"; a split that
        // yields three or more pieces means at least two such traces. Disconnecting then ends both
        // waiting retrievals, and they must finish with defaults, showing that the failed parse
        // left nothing held.
        var flashDriver = new FlashDriver { FeatureState = "Maybe" };
        var imeDriver = new LocalImeDriver { Mode = "Sometimes" };
        using (var trace = new TraceCapture())
        using (var host = new Host(("CTXFLS2", flashDriver), ("CTXIME ", imeDriver)))
        {
            var flash = host.Add<IFlashManager>(ManagerCategory.Flash);
            var ime = host.Add<ILocalIMEManager>(ManagerCategory.LocalIME);
            var flashRetrieving = Task.Run(() => flash.RetrieveSettings());
            var imeRetrieving = Task.Run(() => ime.RetrieveSettings());
            Host.Eventually(() => trace.Text.Split(new[] { "message not handled" }, StringSplitOptions.None).Length >= 3);
            flashDriver.Disconnect();
            imeDriver.Disconnect();
            Assert.Same(flashRetrieving, await Task.WhenAny(flashRetrieving, Task.Delay(10000)));
            Assert.Equal(FlashFeatureState.Prompt, (await flashRetrieving).Get().FeatureState);
            Assert.Same(imeRetrieving, await Task.WhenAny(imeRetrieving, Task.Delay(10000)));
            Assert.Equal(LocalIMEMode.Off, (await imeRetrieving).Get().IMEMode);
        }
    }
}

public class AccessManagerTests
{
    /// <summary>
    /// Access and webcam managers get their settings only from host functions registered as native
    /// pointers for Get and Set, and each manager passes its session number to them.
    /// </summary>
    [Fact]
    public void AccessAndWebcamSettingsGoThroughTheHostsFunctions()
    {
        using (var host = new Host())
        {
            int stored = 0, askedFor = 0;
            var file = host.Add<IAccessManager>(ManagerCategory.FileAccess, waitActive: false);
            // The test expects 0x16 to read back as Read_Write with Remember set and AllowPersist
            // cleared.
            file.RegisterCallback(SettingsCallbackFunction.Get, host.Native(new FileAccessManager.Delegate_for_RetrieveSettings(session =>
            {
                askedFor = session;
                return new AccessSettings(0x16);
            })));
            file.RegisterCallback(SettingsCallbackFunction.Set, host.Native(new FileAccessManager.Delegate_for_StoreSettings((session, settings) =>
            {
                stored = settings.GetAbsoluteValue();
                return true;
            })));
            var read = (AccessSettings)file.RetrieveSettings();
            Assert.Equal(AccessSettings.SecurityLevel.Read_Write, read.securitySetting);
            Assert.True(read.Remember);
            Assert.False(read.AllowPersist);
            Assert.Equal(Host.Session, askedFor);
            // StoreSettings hands the packed value to the Set function unchanged, so it sees 0x2.
            Assert.True(file.StoreSettings(new AccessSettings(0x2)));
            Assert.Equal(0x2, stored);

            var audio = host.Add<IAccessManager>(ManagerCategory.AudioAccess, waitActive: false);
            audio.RegisterCallback(SettingsCallbackFunction.Get, host.Native(new AudioAccessManager.Delegate_for_RetrieveSettings(session => new AccessSettings(1))));
            Assert.Equal(1, audio.RetrieveSettings().GetAbsoluteValue());
            var twain = host.Add<IAccessManager>(ManagerCategory.TWAINAccess, waitActive: false);
            twain.RegisterCallback(SettingsCallbackFunction.Get, host.Native(new TWAINAccessManager.Delegate_for_RetrieveSettings(session => new AccessSettings(3))));
            Assert.Equal(3, twain.RetrieveSettings().GetAbsoluteValue());

            // The webcam variable is captured by both callbacks, so the Set callback's assignment
            // is what the final assertion reads.
            var webcam = new WCSettingsData { DefWebCamName = "Front", ServerName = "host-1" };
            var wc = host.Add<IWCManager>(ManagerCategory.WC, waitActive: false);
            wc.RegisterCallback(SettingsCallbackFunction.Get, host.Native(new WCManager.Delegate_for_RetrieveSettings(session =>
            {
                var settings = new WCSettings();
                settings.Set(webcam);
                return settings;
            })));
            wc.RegisterCallback(SettingsCallbackFunction.Set, host.Native(new WCManager.Delegate_for_StoreSettings((session, settings) =>
            {
                webcam = settings.Get();
                return true;
            })));
            Assert.Equal("Front", wc.RetrieveSettings().Get().DefWebCamName);
            var changed = new WCSettings();
            changed.Set(new WCSettingsData { DefWebCamName = "Rear", ServerName = "host-1" });
            Assert.True(wc.StoreSettings(changed));
            Assert.Equal("Rear", webcam.DefWebCamName);
        }
    }

    [Fact]
    public void AccessSettingsPackAndUnpackEveryBit()
    {
        // With 0x2, 0x4, 0x8 and 0x10 all set, the test expects Remember on, Enabled and
        // AllowPersist off and the Read_Write level, while GetAbsoluteValue gives back only
        // 0x4|0x2, which is 6.
        var all = new AccessSettings(0x4 | 0x8 | 0x10 | 0x2);
        Assert.True(all.Remember);
        Assert.False(all.Enabled);
        Assert.False(all.AllowPersist);
        Assert.Equal(AccessSettings.SecurityLevel.Read_Write, all.securitySetting);
        Assert.Equal(0x4 | 0x2, all.GetAbsoluteValue());

        // With no bits set, Enabled and AllowPersist come out true, Remember false and the level
        // Prompt, and the value packs back to 0.
        var none = new AccessSettings(0);
        Assert.False(none.Remember);
        Assert.True(none.Enabled);
        Assert.True(none.AllowPersist);
        Assert.Equal(AccessSettings.SecurityLevel.Prompt, none.securitySetting);
        Assert.Equal(0, none.GetAbsoluteValue());

        // Level values 1 and 3 give Read and None, and the parameterless constructor packs to 3.
        Assert.Equal(AccessSettings.SecurityLevel.Read, new AccessSettings(1).securitySetting);
        Assert.Equal(AccessSettings.SecurityLevel.None, new AccessSettings(3).securitySetting);
        Assert.Equal(3, new AccessSettings().GetAbsoluteValue());
        none.SetEnabled(false);
        Assert.False(none.Enabled);
    }
}
