/*
 * Wraps one USB device record for COM clients. Each property reads or writes the matching field of
 * a single private data value, so the object and its data always agree. Get hands that value out
 * and Set replaces it whole, which lets other code exchange the full record at once rather than
 * field by field. The static FromString turns a status name into the connection status
 * enumeration.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Usb
{
    /// <summary>
    /// Represents data for a USB device.
    /// </summary>
    [Guid("48d3af09-bb6f-455b-b1cb-e5459b194aa4"), ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class UsbDevice : IUsbDevice
    {
        /// <summary>
        /// Backing record for every property below. Set swaps it out whole, so values assigned
        /// earlier through the properties are replaced.
        /// </summary>
        private UsbDeviceData _data;

        public string DeviceId { get { return _data.DeviceId; } set { _data.DeviceId = value; } }
        public string DisplayName { get { return _data.DisplayName; } set { _data.DisplayName = value; } }
        public UsbDeviceConnectionStatus ConnectionStatus { get { return _data.ConnectionStatus; } set { _data.ConnectionStatus = value; } }
        public bool Attach { get { return _data.Attach; } set { _data.Attach = value; } }
        public bool GenericDevice { get { return _data.GenericDevice; } set { _data.GenericDevice = value; } }
        public bool OptiVCEnabled { get { return _data.OptiVCEnabled; } set { _data.OptiVCEnabled = value; } }
        public bool DenyRule { get { return _data.DenyRule; } set { _data.DenyRule = value; } }
        public bool GUsbMode { get { return _data.GUsbMode; } set { _data.GUsbMode = value; } }
        public string VID { get { return _data.VID; } set { _data.VID = value; } }
        public string PID { get { return _data.PID; } set { _data.PID = value; } }
        public string Release { get { return _data.Release; } set { _data.Release = value; } }

        /// <summary>
        /// Starts with every flag false and the status Unknown. DeviceId, DisplayName, VID, PID and
        /// Release are not assigned here.
        /// </summary>
        public UsbDevice()
        {
            CdfLogger.TraceEntryExitLog("UsbDevice::UsbDevice : Entry");
            _data.Attach = false;
            _data.ConnectionStatus = UsbDeviceConnectionStatus.Unknown;
            _data.GenericDevice = false;
            _data.OptiVCEnabled = false;
            _data.DenyRule = false;
            _data.GUsbMode = false;
            CdfLogger.TraceEntryExitLog("UsbDevice::UsbDevice : Exit");
        }

        public UsbDeviceData Get()
        {
            return _data;
        }

        public void Set(UsbDeviceData data)
        {
            _data = data;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. "Local" gives Local, but "local", null or any
        /// other text falls through to Unknown rather than throwing, unlike the insertion-action
        /// parser in UsbSettings.
        /// </summary>
        public static UsbDeviceConnectionStatus FromString(string value)
        {
            switch (value)
            {
                case "Local":
                    return UsbDeviceConnectionStatus.Local;
                case "Busy":
                    return UsbDeviceConnectionStatus.Busy;
                case "ThisSession":
                    return UsbDeviceConnectionStatus.ThisSession;
                case "OtherSession":
                    return UsbDeviceConnectionStatus.OtherSession;
                default:
                    return UsbDeviceConnectionStatus.Unknown;
            }
        }
    }
}
