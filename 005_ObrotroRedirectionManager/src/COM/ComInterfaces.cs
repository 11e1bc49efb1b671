/*
 * Defines the types that COM callers use to exchange redirection settings and device data with
 * managed code. There is a dual interface for webcam settings, enums that name callbacks, manager
 * categories and states, and sequentially laid-out structs passed by value. Each type is marked
 * COM-visible and carries a fixed GUID, which is how COM identifies it to callers.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    /// <summary>
    /// Being dual, the interface can be called through its vtable or late-bound through IDispatch.
    /// Get and Set move a whole WCSettingsData struct in one call rather than field by field.
    /// </summary>
    [GuidAttribute("EA67A298-25C1-4F2C-91D9-2F8CFBE09485")]
    [ComVisibleAttribute(true)]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface IWCSettings
    {
        WCSettingsData Get();
        void Set(WCSettingsData data);
    };

    [GuidAttribute("782b14ce-d70b-4aa3-bb69-be823b83ed36")]
    [ComVisibleAttribute(true)]
    public enum InteropCallbackFunction
    {
        /// <summary>
        /// Enum members here have no explicit values, so they are numbered from zero in declaration
        /// order. Inserting or reordering members changes the numbers that COM callers send and
        /// receive.
        /// </summary>
        GetGlobalChannelNumber,
        CreateChannelComms,
        WaitForUIShowup,
        StartOrEndSeamlessModalMode,
        GetSessionMainWindow,

    };

    [GuidAttribute("B6B7A9D1-30D9-430C-AE5A-FC9634620772")]
    [ComVisibleAttribute(true)]
    public enum LocalIMEMode
    {
        Off,
        Buffered,
        Seamless,
    };

    /// <summary>
    /// Pack = 1 removes padding between fields, so any native declaration of this struct must use
    /// the same packing and field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [GuidAttribute("569A66FC-3BD5-48F5-9B01-188D796B7229")]
    [ComVisibleAttribute(true)]
    public struct LocalIMESettingsData
    {
        public LocalIMEMode IMEMode;
        [MarshalAs(UnmanagedType.BStr)]
        public String LearnMoreURL;
        public IMEPageShownMode IMEPageShownMode;
    };

    [GuidAttribute("362e1b72-7d89-4ba7-9002-899026f4eb7c")]
    [ComVisibleAttribute(true)]
    public enum ManagerCategory
    {
        /// <summary>
        /// Numbering runs from USB = 0 to LocalIME = 8.
        /// </summary>
        USB,
        Flash,
        Display,
        FileAccess,
        AudioAccess,
        TWAINAccess,
        WC,
        Input,
        LocalIME
    };

    [GuidAttribute("58321056-f662-4f07-8b79-a1d3f899a576")]
    [ComVisibleAttribute(true)]
    public enum ManagerEventHandler
    {
        /// <summary>
        /// OnStatusChanged is 0 and OnStopped is 1.
        /// </summary>
        OnStatusChanged,
        OnStopped
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [GuidAttribute("0EAA54EC-0052-46B9-BCEE-8F70C1CE9A06")]
    [ComVisibleAttribute(true)]
    public struct RelativeMouseSettings
    {
        /// <summary>
        /// UnmanagedType.Bool marshals each flag as a 4-byte Win32 BOOL, so this struct spans 12
        /// bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public Boolean RelativeMouseSupportedByHost;
        [MarshalAs(UnmanagedType.Bool)]
        public Boolean RelativeMouseSuppportedByFeature;
        [MarshalAs(UnmanagedType.Bool)]
        public Boolean RelativeMouseEnabledByUser;
    };

    [GuidAttribute("282756C7-7342-43BE-A109-05B9B3771143")]
    [ComVisibleAttribute(true)]
    public enum SettingsCallbackFunction
    {
        Get,
        Set
    };

    [GuidAttribute("96717021-9fc9-45a0-8f49-1370520c4b07")]
    [ComVisibleAttribute(true)]
    public enum UsbDeviceConnectionStatus
    {
        /// <summary>
        /// Unknown is 0, so a zero-filled UsbDeviceData reads as Unknown.
        /// </summary>
        Unknown,
        Local,
        Busy,
        ThisSession,
        OtherSession
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [GuidAttribute("d242c42b-3154-4f7d-bd5e-2af3e9c117df")]
    [ComVisibleAttribute(true)]
    public struct UsbDeviceData
    {
        /// <summary>
        /// BStr strings are passed as length-prefixed COM BSTRs.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public String DeviceId;

        [MarshalAs(UnmanagedType.BStr)]
        public String DisplayName;

        public UsbDeviceConnectionStatus ConnectionStatus;
        
        [MarshalAs(UnmanagedType.Bool)]
        public bool Attach;

        [MarshalAs(UnmanagedType.Bool)]
        public bool GenericDevice;

        [MarshalAs(UnmanagedType.Bool)]
        public bool OptiVCEnabled;

        [MarshalAs(UnmanagedType.Bool)]
        public bool DenyRule;

        [MarshalAs(UnmanagedType.Bool)]
        public bool GUsbMode;

        [MarshalAs(UnmanagedType.BStr)]
        public String VID;

        [MarshalAs(UnmanagedType.BStr)]
        public String PID;

        [MarshalAs(UnmanagedType.BStr)]
        public String Release;
    };

    [GuidAttribute("652a4ede-6bf5-470f-9311-ec2f4ed6552d")]
    [ComVisibleAttribute(true)]
    public enum UsbInsertionAction
    {
        /// <summary>
        /// Ignore is 0, so zeroed settings mean Ignore.
        /// </summary>
        Ignore,
        Always,
        Ask
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [GuidAttribute("d9057076-f1e4-4330-b06b-ecf73831489f")]
    [ComVisibleAttribute(true)]
    public struct UsbSettingsData
    {
        /// <summary>
        /// Two 4-byte enum fields and two 4-byte BOOL fields give a 16-byte struct.
        /// </summary>
        public UsbInsertionAction ExistingDevices;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean ExistingDevicesReadOnly;

        public UsbInsertionAction NewDevices;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean NewDevicesReadOnly;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [GuidAttribute("CE6FC689-A980-49F3-86CD-D7D8D999B88E")]
    [ComVisibleAttribute(true)]
    public struct WCSettingsData
    {
        /// <summary>
        /// These strings have no MarshalAs attribute, unlike the other string fields here, so they
        /// take the runtime's default string marshaling.
        /// </summary>
        public String DefWebCamName;
        public String ServerName;
    };

}
