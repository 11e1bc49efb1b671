/*
 * Declares the COM contracts between native clients and the managed redirection managers.
 * IController takes an IInteropCallback and a parent window handle in Initialize. It then adds,
 * looks up and removes managers keyed by a session id and a ManagerCategory, and each IManager it
 * returns reports whether it is active and accepts native event handlers. Each feature manager
 * pairs StoreSettings and RetrieveSettings with a settings object whose Get and Set exchange a
 * plain struct. Dual interfaces can be called through the vtable or through IDispatch, while
 * IInteropCallback is IUnknown-only.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [GuidAttribute("ef7bc983-566f-4a8e-9e3a-32db95f46fa6")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IFlashManager
    {
        bool StoreSettings(IFlashSettings settings);
        IFlashSettings RetrieveSettings();
    }

    [ComVisible(true)]
    [GuidAttribute("f8f466df-86f0-44d5-9da9-01db6851cfa2")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IFlashSettings
    {
        FlashSettingsData Get();
        void Set(FlashSettingsData data);
    }

    [ComVisible(true)]
    [GuidAttribute("96DC19B3-3648-4F18-A00D-F8466917C1BE")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDisplayManager
    {
        bool StoreSettings(IDisplaySettings settings);
        IDisplaySettings RetrieveSettings();
        /// <summary>
        /// The code selects which callback is meant, and the IntPtr is a native function pointer
        /// supplied by the client.
        /// </summary>
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
    }

    [ComVisible(true)]
    [GuidAttribute("35F2085B-9D2D-408D-B891-CD714F1AFCBC")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDisplaySettings
    {
        DisplaySettingsData Get();
        void Set(DisplaySettingsData data);
    }

    [ComVisible(true)]
    [GuidAttribute("415B66A2-711E-40C5-9EA9-DF84118E2886")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAccessManager
    {
        bool StoreSettings(IAccessSettings settings);
        IAccessSettings RetrieveSettings();
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
    }

    [ComVisible(true)]
    [GuidAttribute("90CB0C51-C016-4848-AC11-AC913852B365")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAccessSettings
    {
        /// <summary>
        /// Carries a plain int value and a separate enabled flag rather than a struct, unlike the
        /// other settings interfaces.
        /// </summary>
        int GetAbsoluteValue();
        void SetAbsoluteValue(int value);
        void SetEnabled(bool value);
    }

    [ComVisible(true)]
    [GuidAttribute("E7A89A08-2D62-43EF-BFE0-14C75EE39775")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IWCManager
    {
        bool StoreSettings(IWCSettings settings);
        IWCSettings RetrieveSettings();
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
    }

    [ComVisible(true)]
    [GuidAttribute("CDF4644D-2094-45E6-A26A-593449470DEA")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IInputManager
    {
        bool StoreSettings(IInputSettings settings);
        IInputSettings RetrieveSettings();
    }

    [ComVisible(true)]
    [GuidAttribute("F8DDC330-956A-483A-9577-B5987A0D6A2F")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IInputSettings
    {
        RelativeMouseSettings Get();
        void Set(RelativeMouseSettings data);
    }

    [ComVisible(true)]
    [GuidAttribute("EB438CDB-3CE7-4100-A686-8B6918929F80")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILocalIMEManager
    {
        bool StoreSettings(ILocalIMESettings settings);
        ILocalIMESettings RetrieveSettings();
    }

    [ComVisible(true)]
    [GuidAttribute("093A6E8E-0916-492E-AE86-E3B1E6FEE185")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILocalIMESettings
    {
        LocalIMESettingsData Get();
        void Set(LocalIMESettingsData data);
    }

    [ComVisible(true)]
    [GuidAttribute("695D73BE-E06D-4037-8283-74DA4F200023")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUsbManager
    {
        bool StoreSettings(IUsbSettings settings);
        IUsbSettings RetrieveSettings();

        /// <summary>
        /// In UsbManager this blocks until the peer answers, returns the device array sorted by
        /// name and then id, and returns null while the manager is inactive.
        /// </summary>
        IUsbDevice[] ListDevices();
        /// <summary>
        /// In UsbManager this returns the stored array from the last insertion event or
        /// SetInsertList, or null once SendInsertList has consumed it.
        /// </summary>
        IUsbDevice[] GetInsertList();
        void SetInsertList(IUsbDevice[] devices);

        void AttachDevice(IUsbDevice device);
        void ReleaseDevice(IUsbDevice device);
        bool AreDevicesAttached();
        /// <summary>
        /// A gUsb value of true requests generic redirection and false requests optimized
        /// redirection, as UsbManager's trace text shows.
        /// </summary>
        void SetRedirectionMode(IUsbDevice device, bool gUsb);
        /// <summary>
        /// UsbManager calls Initialize on the notifier with the session id, itself and this
        /// pointer, and routes later insertion events to it.
        /// </summary>
        void RegisterUSBInsertNotification(IUsbInsertNotification iuin, IntPtr ptrAppReceiverInstance);
        /// <summary>
        /// In UsbManager this sends an attach or release entry per listed device, based on its
        /// Attach flag, and then empties the list.
        /// </summary>
        void SendInsertList();
    }

    [ComVisible(true)]
    [GuidAttribute("be06b02a-6651-479a-9ce6-eabb61ba9699")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUsbSettings
    {
        UsbSettingsData Get();
        void Set(UsbSettingsData data);
    }

    [ComVisible(true)]
    [GuidAttribute("fc099ded-e1e7-4fd6-8d58-0243877017e2")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUsbDevice
    {
        UsbDeviceData Get();
        void Set(UsbDeviceData data);
    }

    [ComVisible(true)]
    [GuidAttribute("b7c3461e-d982-4f7b-9d81-67d0b800a120")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IController
    {
        void Initialize(IInteropCallback callbacks, IntPtr hWndParent);
        /// <summary>
        /// Managers are keyed by the pair of session id and category, so one session can hold one
        /// manager of each category.
        /// </summary>
        void AddManager(int sessionUniqueId, ManagerCategory type);
        void RemoveManager(int sessionUniqueId, ManagerCategory type);
        void RemoveAll();
        IManager GetManager(int sessionUniqueId, ManagerCategory type);
    }

    [ComVisible(true)]
    [GuidAttribute("4359b265-f969-428d-afe0-c6b8dff3356b")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IManager
    {
        bool IsActive();
        /// <summary>
        /// The handler code and the native function pointer are paired in the same way as in the
        /// managers' RegisterCallback.
        /// </summary>
        void RegisterEventHandler(ManagerEventHandler code, IntPtr ptrNativeFunction);
    }

    [ComVisible(true)]
    [GuidAttribute("8a15e2fc-b1bd-4aab-8f8e-9cb339ae6852")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInteropCallback
    {
        void RegisterCallback(InteropCallbackFunction code, IntPtr ptrNativeFunction);
    }

    #region dependent interfaces

    [ComVisible(true)]
    [GuidAttribute("7708861B-B2D7-49B3-B118-1A296FD297F0")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUsbInsertNotification : IDisposable
    {
        void Initialize(Int32 sessionID, IUsbManager usbManager, IntPtr ptrAppReceiverInstance);
        /// <summary>
        /// UsbManager calls this on a non-empty insertion event in place of answering with
        /// SendInsertList itself.
        /// </summary>
        bool ShowInsertNotification();
    }
    #endregion
}
