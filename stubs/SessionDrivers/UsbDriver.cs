// Stand-in for the session's USB driver (see SessionDriver.cs).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SessionDrivers
{
    public class SessionUsbDevice
    {
        public string Name;
        public string Id;
        /// <summary>Local, Busy, ThisSession or OtherSession.</summary>
        public string Connection = "Local";
        public bool Generic;
        public bool OptiEnabled;
        /// <summary>True when the device is redirected in generic mode.</summary>
        public bool RedirectionMode;
        public bool DenyRule;
        public string VID = "";
        public string PID = "";
        public string Release = "";
    }

    public class UsbDriver : SessionDriver
    {
        public UsbDriver() : base("USBDriverStatus")
        {
        }

        public List<SessionUsbDevice> Devices { get; } = new List<SessionUsbDevice>();
        public string NewDevices = "Ask";
        public bool NewDevicesReadOnly;
        public string ExistingDevices = "Ask";
        public bool ExistingDevicesReadOnly;

        /// <summary>
        /// Devices plugged in at the client: they join the list and the manager is told.
        /// </summary>
        public void Insert(params SessionUsbDevice[] devices)
        {
            lock (Devices)
                Devices.AddRange(devices);
            Send(new XElement("USBInsertionAction", new XAttribute("SessionStart", "false"),
                devices.Select(d => new XElement("Item", new XElement("DeviceName", d.Name), new XElement("DeviceID", d.Id)))).ToString());
        }

        protected override void Answer(XElement message)
        {
            lock (Devices)
            {
                switch (message.Name.LocalName)
                {
                    case "USBDeviceList":
                        Send(new XElement("USBDeviceList", Devices.Select(d => new XElement("Item",
                            new XElement("DeviceName", d.Name),
                            new XElement("DeviceID", d.Id),
                            new XElement("Connection", d.Connection),
                            new XElement("DeviceType", d.Generic ? "generic" : "optimized"),
                            new XElement("OptiEnabled", d.OptiEnabled ? "true" : "false"),
                            new XElement("RedirectionMode", d.RedirectionMode ? "true" : "false"),
                            new XElement("DenyRule", d.DenyRule ? "true" : "false"),
                            new XElement("VID", d.VID),
                            new XElement("PID", d.PID),
                            new XElement("Release", d.Release)))).ToString());
                        break;
                    case "USBRetrieveSettings":
                        Send(new XElement("USBRetrieveSettings",
                            new XElement("NewDevices", new XAttribute("ReadOnly", NewDevicesReadOnly ? "true" : "false"), NewDevices),
                            new XElement("ExistingDevices", new XAttribute("ReadOnly", ExistingDevicesReadOnly ? "true" : "false"), ExistingDevices)).ToString());
                        break;
                    case "USBStoreSettings":
                        NewDevices = (string)message.Element("NewDevices") ?? NewDevices;
                        ExistingDevices = (string)message.Element("ExistingDevices") ?? ExistingDevices;
                        break;
                    case "USBDeviceAttach":
                        string failure = Attach(Find(message), (string)message.Element("Force") == "1");
                        if (failure != null)
                            Send(new XElement("USBDeviceAttach", new XElement("DeviceName", Find(message)?.Name ?? (string)message.Element("DeviceID")),
                                new XElement("ErrorCode", failure), message.Element("DeviceID")).ToString());
                        break;
                    case "USBDeviceRelease":
                        SessionUsbDevice device = Find(message);
                        if (device != null && device.Connection == "ThisSession")
                            device.Connection = "Local";
                        else
                            Send(new XElement("USBDeviceRelease", new XElement("DeviceName", device?.Name ?? (string)message.Element("DeviceID")),
                                new XElement("ErrorCode", "NotAttached")).ToString());
                        break;
                    case "USBSetRedirectionMode":
                        SessionUsbDevice target = Find(message);
                        if (target != null)
                            target.RedirectionMode = (string)message.Element("Generic") == "true";
                        break;
                    case "USBInsertionAction":
                        foreach (XElement choice in message.Elements("USBDeviceAttach"))
                            Attach(Find(choice), false);
                        break;
                }
            }
        }

        SessionUsbDevice Find(XElement message)
        {
            string id = (string)message.Element("DeviceID");
            return Devices.FirstOrDefault(d => d.Id == id);
        }

        /// <summary>
        /// Returns why the device can't be attached, or null once it is.
        /// </summary>
        static string Attach(SessionUsbDevice device, bool force)
        {
            if (device == null)
                return "UnknownDevice";
            if (device.DenyRule)
                return "DeniedByPolicy";
            if (!force && (device.Connection == "Busy" || device.Connection == "OtherSession"))
                return "InUse";
            device.Connection = "ThisSession";
            return null;
        }
    }
}
