/*
 * Holds the USB insertion policy for COM clients: what to do with devices already present and with
 * newly plugged devices, each with a flag marking it read-only. The properties forward to one
 * private data value that Get exposes and Set replaces whole. The static ToString and FromString
 * convert the policy enumeration to and from the names "Always", "Ask" and "Ignore". Both throw on
 * anything else, so they round-trip exactly these three values.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Usb
{
    /// <summary>
    /// Class to expose UsbSettings as a COM interface.
    /// </summary>
    [ComVisible(true), Guid("22ffb406-4de5-4877-9fb8-5c6621d7a778"), ClassInterface(ClassInterfaceType.None)]
    public class UsbSettings : IUsbSettings
    {
        private UsbSettingsData _data;

        public UsbInsertionAction ExistingDevices { get { return _data.ExistingDevices; } set { _data.ExistingDevices = value; } }
        public bool ExistingDevicesReadOnly { get { return _data.ExistingDevicesReadOnly; } set { _data.ExistingDevicesReadOnly = value; } }
        public UsbInsertionAction NewDevices { get { return _data.NewDevices; } set { _data.NewDevices = value; } }
        public bool NewDevicesReadOnly { get { return _data.NewDevicesReadOnly; } set { _data.NewDevicesReadOnly = value; } }

        /// <summary>
        /// Both actions default to Ask. The read-only flags keep whatever the new data object
        /// starts with.
        /// </summary>
        public UsbSettings()
        {
            CdfLogger.TraceEntryExitLog("UsbSettings::UsbSettings : Entry");
            _data = new UsbSettingsData();
            _data.NewDevices = UsbInsertionAction.Ask;
            _data.ExistingDevices = UsbInsertionAction.Ask;
            CdfLogger.TraceEntryExitLog("UsbSettings::UsbSettings : Exit");
        }

        public UsbSettingsData Get()
        {
            return _data;
        }

        public void Set(UsbSettingsData data)
        {
            _data = data;
        }

        /// <summary>
        /// A value outside the three named members, such as an integer cast to the enum, raises
        /// InvalidDataException instead of yielding a name.
        /// </summary>
        public static string ToString(UsbInsertionAction action)
        {
            switch (action)
            {
                case UsbInsertionAction.Always:
                    return "Always";
                case UsbInsertionAction.Ask:
                    return "Ask";
                case UsbInsertionAction.Ignore:
                    return "Ignore";
                default:
                    throw new System.IO.InvalidDataException("Unrecognised UsbInsertAction passed in.");
            }
        }

        /// <summary>
        /// Case-sensitive, so "ask" or null reaches the default branch and throws. The offending
        /// text is quoted in the message, which shows empty quotes for null.
        /// </summary>
        public static UsbInsertionAction FromString(string value)
        {
            switch (value)
            {
                case "Always":
                    return UsbInsertionAction.Always;
                case "Ask":
                    return UsbInsertionAction.Ask;
                case "Ignore":
                    return UsbInsertionAction.Ignore;
                default:
                    throw new System.IO.InvalidDataException("Unrecognised UsbInsertAction string \"" + value + "\" passed in.");
            }
        }
    }
}
