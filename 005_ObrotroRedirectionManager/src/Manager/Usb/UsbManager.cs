/*
 * Runs USB redirection for one session by exchanging small XML messages with a peer: TransmitData
 * sends them, and ProcessData receives and dispatches them by the name of their first node.
 * ListDevices and RetrieveSettings send their request while holding a lock object and then
 * Monitor.Wait on it. ProcessData fills DeviceListData or SettingsData under the same lock and
 * pulses it, which wakes the waiting caller. isActive is set from USBDriverStatus messages and
 * gates most outgoing requests. PipeStateChange and Stop clear isActive and pulse both locks, so
 * blocked callers return with empty results. Insertion events fill InsertDeviceListData, which
 * clients read, replace with SetInsertList and answer with SendInsertList.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Generic;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Properties;

namespace Obrotro.RedirectionManager.Manager.Usb
{
    [ComVisible(true)]
    [Guid("A8BEF34F-F1B4-41a0-9A04-F4BF9F2FD1DE")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class UsbManager : RedirectionManagerBase, IUsbManager
    {
        /// <summary>
        /// Holds the latest list parsed from a USBDeviceList reply; each reply replaces it whole
        /// under DeviceListLock, and ListDevices hands out and sorts this same array.
        /// </summary>
        private UsbDevice[] DeviceListData;
        /// <summary>
        /// Holds devices from the last insertion event or from SetInsertList; no lock guards it,
        /// and SendInsertList sets it to null after sending.
        /// </summary>
        private UsbDevice[] InsertDeviceListData;
        /// <summary>
        /// Serves both as the monitor for the settings round trip and as the object
        /// RetrieveSettings returns. Being readonly keeps the lock target fixed, so later replies
        /// mutate the instance callers already hold.
        /// </summary>
        private readonly UsbSettings SettingsData = new UsbSettings();
        /// <summary>
        /// Monitor object used only for the ListDevices and USBDeviceList handshake, so device-list
        /// traffic does not contend with settings traffic.
        /// </summary>
        private readonly object DeviceListLock = new object();
        /// <summary>
        /// Optional client notifier; while set, non-empty insertion events are shown through it
        /// instead of being answered at once with SendInsertList.
        /// </summary>
        private IUsbInsertNotification insertNotification = null;

        /// <summary>
        /// Passes the session id, callbacks, a fixed name string and the parent window to the base.
        /// Both device lists stay null until a reply or an insertion event arrives. The LinkDemand
        /// requires the immediate caller to hold unmanaged-code permission.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
        public UsbManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "CTXGUSB", parent, true)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::UsbManager : Entry and Exit");
        }

        /// <summary>
        /// Handles one inbound message. Only the first node's name picks the handler, and the rest
        /// is read forward-only from the same reader. An empty buffer, where the first Read fails,
        /// does nothing beyond closing the stream.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ProcessData : Entry");

            MemoryStream ms = new MemoryStream(data);
            XmlReader xr = XmlReader.Create(ms);
            if (xr.Read())
            {
                CdfLogger.TraceMessage("UsbManager::ProcessData : processing tag {0}", xr.Name);

                switch (xr.Name)
                {
                    case "USBDriverStatus":
                        // The second Read moves to the text node; for example,
                        // <USBDriverStatus>Ready</USBDriverStatus> makes the manager active, and
                        // any other text, including "ready", makes it inactive.
                        if (xr.Read())
                        {
                            isActive = (xr.Value == "Ready");
                            // The status change is raised on every status message, even when the
                            // value did not change.
                            OnStatusActiveChanged();
                        }
                        break;

                    case "USBInsertionAction":          // device insertion event notification
                        // While inactive, insertion events are dropped and any earlier insert list
                        // is left untouched.
                        if (isActive)
                        {
                            xr.MoveToAttribute("SessionStart");

                            Queue<UsbDevice> deviceInsertQueue = new Queue<UsbDevice>();
                            // Each Item yields a device only if it has a DeviceName followed later
                            // by a DeviceID. Because ReadToFollowing only moves forward, the
                            // reverse order or a missing tag skips the Item silently, and
                            // ReadEndElement steps past the Item so the loop can find the next
                            // sibling.
                            if (xr.ReadToFollowing("Item"))
                            {
                                do
                                {
                                    XmlReader subtree = xr.ReadSubtree();
                                    if (subtree.ReadToFollowing("DeviceName"))
                                    {
                                        string displayName = subtree.ReadString();

                                        if (subtree.ReadToFollowing("DeviceID"))
                                        {
                                            string id = subtree.ReadString();
                                            UsbDevice device = new UsbDevice();
                                            device.DisplayName = displayName;
                                            device.DeviceId = id;
                                            deviceInsertQueue.Enqueue(device);
                                        }
                                    }
                                    xr.ReadEndElement();
                                }
                                while (xr.ReadToFollowing("Item"));
                            }

                            // Copies the queue into the array in arrival order; an event with no
                            // valid Items leaves an empty array, not null, which replaces the
                            // previous list.
                            InsertDeviceListData = new UsbDevice[deviceInsertQueue.Count];
                            for (int i = 0; i < InsertDeviceListData.Length; i++)
                            {
                                InsertDeviceListData[i] = deviceInsertQueue.Dequeue();
                            }

                            // Only a non-empty event goes on. The code waits for the session's UI
                            // first, then lets a registered notifier prompt the user, or else
                            // sends the list back at once using the Attach flags the new devices
                            // carry.
                            if (InsertDeviceListData.Length > 0)
                            {
                                Callbacks.WaitForUIShowup(this.SessionId);
                                if (usbInsertNotification != null)
                                {
                                    usbInsertNotification.ShowInsertNotification();            // call IUsbInsertNotification to notification device insertion event
                                }
                                else
                                {
                                    SendInsertList();                                          // list insertion devices
                                }
                            }
                        }
                        break;

                    case "USBDeviceList":
                        // Parsing runs under DeviceListLock, so it cannot start until a
                        // ListDevices caller has released the lock inside Monitor.Wait.
                        Monitor.Enter(DeviceListLock);
                        try
                        {
                            Queue<UsbDevice> deviceQueue = new Queue<UsbDevice>();
                            if (xr.ReadToFollowing("Item"))
                            {
                                do
                                {
                                    XmlReader subtree = xr.ReadSubtree();
                                    // Each Item needs all nine tags in this exact order:
                                    // DeviceName, DeviceID, Connection, DeviceType, OptiEnabled,
                                    // RedirectionMode, DenyRule, VID and PID, then Release. One
                                    // missing or out-of-order tag drops the whole Item.
                                    if (subtree.ReadToFollowing("DeviceName"))
                                    {
                                        string displayName = subtree.ReadString();

                                        if (subtree.ReadToFollowing("DeviceID"))
                                        {
                                            string id = subtree.ReadString();
                                            if (subtree.ReadToFollowing("Connection"))
                                            {
                                                string connectionStatus = subtree.ReadString();
                                                if (subtree.ReadToFollowing("DeviceType"))
                                                {
                                                    string deviceType = subtree.ReadString();
                                                    if (subtree.ReadToFollowing("OptiEnabled"))
                                                    {
                                                        string optiEnabled = subtree.ReadString();
                                                        if (subtree.ReadToFollowing("RedirectionMode"))
                                                        {
                                                            string redirectionMode = subtree.ReadString();
                                                            if (subtree.ReadToFollowing("DenyRule"))
                                                            {
                                                                string denyRule = subtree.ReadString();
                                                                if (subtree.ReadToFollowing("VID"))
                                                                {
                                                                    string VID = subtree.ReadString();
                                                                    if (subtree.ReadToFollowing("PID"))
                                                                    {
                                                                        string PID = subtree.ReadString();
                                                                        if (subtree.ReadToFollowing("Release"))
                                                                        {
                                                                            string release = subtree.ReadString();

                                                                            UsbDevice device = new UsbDevice();
                                                                            device.DisplayName = displayName;
                                                                            device.DeviceId = id;
                                                                            // Flags compare case-sensitively: DeviceType
                                                                            // "generic" sets GenericDevice, while "Generic" or
                                                                            // "true" for that tag leaves it false; the other
                                                                            // flags accept only the exact text "true".
                                                                            device.ConnectionStatus = UsbDevice.FromString(connectionStatus);
                                                                            device.GenericDevice = (deviceType == "generic");
                                                                            device.OptiVCEnabled = (optiEnabled == "true");
                                                                            device.GUsbMode = (redirectionMode == "true");
                                                                            device.DenyRule = (denyRule == "true");
                                                                            device.VID = VID;
                                                                            device.PID = PID;
                                                                            device.Release = release;
                                                                            deviceQueue.Enqueue(device);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    xr.ReadEndElement();
                                }
                                while (xr.ReadToFollowing("Item"));
                            }
                            // The list is replaced and pulsed even when it has zero Items, so a
                            // waiting ListDevices caller wakes with an empty array rather than
                            // waiting on.
                            DeviceListData = new UsbDevice[deviceQueue.Count];
                            for (int i = 0; i < DeviceListData.Length; i++)
                            {
                                DeviceListData[i] = deviceQueue.Dequeue();
                            }
                            Monitor.Pulse(DeviceListLock);
                        }
                        finally
                        {
                            Monitor.Exit(DeviceListLock);
                        }
                        break;

                    case "USBRetrieveSettings":
                        // The tags are optional. A missing NewDevices or ExistingDevices keeps its
                        // previous value, and a missing ReadOnly attribute keeps the previous
                        // read-only flag, because SettingsData is one long-lived object.
                        Monitor.Enter(SettingsData);
                        try
                        {
                            // NewDevices property
                            if (xr.ReadToFollowing("NewDevices"))
                            {
                                // The attribute must be read before ReadString, which moves the
                                // reader off the element; "TRUE" counts as true because of
                                // ToLower.
                                string attribute = xr.GetAttribute("ReadOnly");
                                if (attribute != null)
                                {
                                    SettingsData.NewDevicesReadOnly = (attribute.ToLower() == "true");
                                }
                                SettingsData.NewDevices = UsbSettings.FromString(xr.ReadString());
                            }

                            // ExistingDevices property
                            if (xr.ReadToFollowing("ExistingDevices"))
                            {
                                string attribute = xr.GetAttribute("ReadOnly");
                                if (attribute != null)
                                {
                                    SettingsData.ExistingDevicesReadOnly = (attribute.ToLower() == "true");
                                }
                                SettingsData.ExistingDevices = UsbSettings.FromString(xr.ReadString());
                            }

                            // Wakes a RetrieveSettings caller blocked in Monitor.Wait on this same
                            // object.
                            Monitor.Pulse(SettingsData);
                        }
                        finally
                        {
                            Monitor.Exit(SettingsData);
                        }
                        break;

                    // A failure reply for an attach asks the user whether to retry. The ErrorCode
                    // text is only read past, and DeviceID must follow ErrorCode in the message to
                    // be found.
                    case "USBDeviceAttach":
                        if (xr.ReadToFollowing("DeviceName"))
                        {
                            string deviceName = xr.ReadString();
                            if (xr.ReadToFollowing("ErrorCode"))
                            {
                                xr.ReadString();
                                DialogResult result = ShowDialog(Parent, (string.Format(Resources.UsbAttachFailure, deviceName)), (string.Format(CultureInfo.CurrentUICulture, Resources.UsbErrorCaption)), MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                                if (result == DialogResult.Yes)
                                {
                                    if (xr.ReadToFollowing("DeviceID"))
                                    {
                                        string deviceId = xr.ReadString();
                                        // Resends the attach with Force set to 1; Escape turns XML
                                        // special characters in the id into entities so the id
                                        // cannot break the message structure.
                                        TransmitData(Encoding.UTF8.GetBytes("<USBDeviceAttach>" +
                                                                            "<DeviceID>" + SecurityElement.Escape(deviceId) + "</DeviceID>" +
                                                                            "<Force>" + "1" + "</Force>" +
                                                                            "</USBDeviceAttach>"));
                                    }
                                    else
                                    {
                                        CdfLogger.TraceError("XMLError: Unable to read the DeviceID tag.");
                                    }

                                }
                            }
                        }
                        break;

                    // A release failure only shows an OK popup with the device name and error
                    // code; nothing is sent back.
                    case "USBDeviceRelease":
                        if (xr.ReadToFollowing("DeviceName"))
                        {
                            string deviceName = xr.ReadString();
                            if (xr.ReadToFollowing("ErrorCode"))
                            {
                                string errorCode = xr.ReadString();
                                ShowPopup(Parent,
                                          (String.Format(CultureInfo.CurrentUICulture, Resources.UsbReleaseFailure, deviceName, errorCode)),
                                          (String.Format(CultureInfo.CurrentUICulture, Resources.UsbErrorCaption)),
                                          MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                        }
                        break;

                    default:
                        // Logs the whole raw message decoded as UTF-8, not just the tag name, to
                        // aid tracing.
                        CdfLogger.TraceError("UsbManager::ProcessData : unknown tag {0}", Encoding.UTF8.GetString(data));
                        break;
                }
            }
            // Only the stream is closed here; the XmlReader is left for collection.
            ms.Close();
            CdfLogger.TraceEntryExitLog("UsbManager::ProcessData : Exit");
        }

        /// <summary>
        /// The cast means only a UsbSettings instance is accepted, and any other IUsbSettings
        /// implementation throws InvalidCastException. The return value reports whether the manager
        /// is active, not whether the peer applied anything.
        /// </summary>
        public bool StoreSettings(IUsbSettings settings)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::StoreSettings : Entry");

            UsbSettings s = (UsbSettings)settings;
            if (isActive)
            {
                // Only writable parts are sent. For example, NewDevicesReadOnly true and
                // ExistingDevicesReadOnly false produces just
                // <USBStoreSettings><ExistingDevices>…</ExistingDevices></USBStoreSettings>; if
                // both are read-only nothing is sent, yet true is still returned.
                if ((s.ExistingDevicesReadOnly == false) || (s.NewDevicesReadOnly == false))
                {
                    StringBuilder sb = new StringBuilder("<USBStoreSettings>");

                    if (s.NewDevicesReadOnly == false)
                    {
                        sb.Append("<NewDevices>");
                        sb.Append(UsbSettings.ToString(s.NewDevices));
                        sb.Append("</NewDevices>");
                    }

                    if (s.ExistingDevicesReadOnly == false)
                    {
                        sb.Append("<ExistingDevices>");
                        sb.Append(UsbSettings.ToString(s.ExistingDevices));
                        sb.Append("</ExistingDevices>");
                    }

                    sb.Append("</USBStoreSettings>");
                    TransmitData(Encoding.UTF8.GetBytes(sb.ToString()));
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::StoreSettings : USB manager is not active");
            }

            CdfLogger.TraceEntryExitLog("UsbManager::StoreSettings : Exit");
            return isActive;
        }

        public IUsbSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::RetrieveSettings : Entry");

            // An inactive manager returns this fresh default object rather than null.
            IUsbSettings s = new UsbSettings();
            if (isActive)
            {
                // The lock is taken before sending so that ProcessData, which needs the same lock,
                // cannot handle the reply and pulse before this thread is waiting. Monitor.Wait
                // releases the lock while blocked and has no timeout.
                Monitor.Enter(SettingsData);
                TransmitData(Encoding.UTF8.GetBytes("<USBRetrieveSettings></USBRetrieveSettings>"));
                Monitor.Wait(SettingsData);

                // Checked again because PipeStateChange and Stop clear isActive and then pulse,
                // which wakes this thread without a reply.
                if (isActive)
                {
                    // Returns the shared SettingsData instance itself, so later
                    // USBRetrieveSettings replies change the object the caller holds.
                    s = SettingsData;
                    Monitor.Exit(SettingsData);
                }
                else
                {
                    Monitor.Exit(SettingsData);
                    CdfLogger.TraceMessage("UsbManager::RetrieveSettings : USB manager is not active");
                }
            }

            CdfLogger.TraceEntryExitLog("UsbManager::RetrieveSettings : Exit");
            return s;
        }

        public IUsbDevice[] ListDevices()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ListDevices : Entry");

            UsbDevice[] devices = null;
            if (isActive)
            {
                // Uses the same send-while-locked, then wait, handshake as RetrieveSettings, but
                // on DeviceListLock; it returns null rather than an empty array when inactive.
                Monitor.Enter(DeviceListLock);
                TransmitData(Encoding.UTF8.GetBytes("<USBDeviceList></USBDeviceList>"));
                Monitor.Wait(DeviceListLock);

                if (isActive)
                {
                    devices = DeviceListData;
                    Monitor.Exit(DeviceListLock);

                    // Sorts the shared DeviceListData array in place after releasing the lock, by
                    // DisplayName and then DeviceId using culture-aware CompareTo. For example,
                    // two "Keyboard" entries with ids "B" and "A" end up ordered A, B.
                    Array.Sort<UsbDevice>(devices, delegate(UsbDevice first, UsbDevice second)
                    {
                        int i = first.DisplayName.CompareTo(second.DisplayName);
                        if (i == 0)         // 0 is returned if both strings being compared are equal.
                        {
                            i = first.DeviceId.CompareTo(second.DeviceId);
                        }
                        return i;
                    });
                }
                else
                {
                    Monitor.Exit(DeviceListLock);
                    CdfLogger.TraceMessage("UsbManager::ListDevices : USB manager became inactive");
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::ListDevices : USB manager is not active");
            }

            CdfLogger.TraceEntryExitLog("UsbManager::ListDevices : Exit ({0} devices)", (devices == null) ? 0 : devices.Length);
            return devices;
        }

        public IUsbDevice[] GetInsertList()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::GetInsertList : Entry");
            UsbDevice[] devices = null;
            if (isActive)
            {
                // Returns the stored array itself, so changes a caller makes to its elements are
                // seen by SendInsertList.
                devices = InsertDeviceListData;
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::GetInsertList : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::GetInsertList : Exit ({0} devices)", (devices == null) ? 0 : devices.Length);
            return devices;
        }

        public void SetInsertList(IUsbDevice[] devices)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SetInsertList : Entry ({0} devices)", devices.Length);
            if (isActive)
            {
                int index = 0;
                // Copies references into a new array. The foreach casts each element to UsbDevice,
                // so an element of another IUsbDevice implementation throws InvalidCastException;
                // while inactive the existing list is kept.
                InsertDeviceListData = new UsbDevice[devices.Length];
                foreach (UsbDevice device in devices)
                {
                    InsertDeviceListData[index] = device;
                    index++;
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::SetInsertList : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::SetInsertList : Exit");
        }

        public void AttachDevice(IUsbDevice device)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::AttachDevice : Entry (D{0})", ((UsbDevice)device).DeviceId);
            if (isActive)
            {
                // Sends a request without waiting; any failure reply comes back through the
                // USBDeviceAttach case of ProcessData.
                TransmitData(Encoding.UTF8.GetBytes("<USBDeviceAttach>" + "<DeviceID>" + SecurityElement.Escape(((UsbDevice)device).DeviceId) + "</DeviceID>" + "</USBDeviceAttach>"));
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::AttachDevice : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::AttachDevice : Exit");
        }

        public void ReleaseDevice(IUsbDevice device)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ReleaseDevice : Entry (D{0})", ((UsbDevice)device).DeviceId);
            if (isActive)
            {
                // Also sends without waiting; a failure reply is shown by the USBDeviceRelease
                // case of ProcessData.
                TransmitData(Encoding.UTF8.GetBytes("<USBDeviceRelease>" + "<DeviceID>" + SecurityElement.Escape(((UsbDevice)device).DeviceId) + "</DeviceID>" + "</USBDeviceRelease>"));
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::ReleaseDevice : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::ReleaseDevice : Exit");
        }

        public bool AreDevicesAttached()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::AreDevicesAttached : Entry");
            bool attached = false;
            if (isActive)
            {
                // Makes a full, blocking ListDevices round trip, so this returns only after the
                // peer answers or the manager goes inactive.
                UsbDevice[] devices = (UsbDevice[])ListDevices();
                if (devices != null)
                {
                    foreach (UsbDevice d in devices)
                    {
                        // True as soon as one device reports ThisSession; a null list, an empty
                        // list or an inactive manager gives false.
                        if (d.ConnectionStatus == UsbDeviceConnectionStatus.ThisSession)
                        {
                            attached = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::AreDevicesAttached : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::AreDevicesAttached : Exit ({0})", attached);
            return attached;
        }

        public void SetRedirectionMode(IUsbDevice device, bool gUsb)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SetRedirectionMode : Entry (D{0} as {1})", ((UsbDevice)device).DeviceId, gUsb ? "Generic" : "Optimized");
            if (isActive)
            {
                // For example, gUsb true sends
                // <USBSetRedirectionMode><DeviceID>…</DeviceID><Generic>true</Generic></USBSetRedirectionMode>.
                TransmitData(Encoding.UTF8.GetBytes("<USBSetRedirectionMode>" + "<DeviceID>" + SecurityElement.Escape(((UsbDevice)device).DeviceId) + "</DeviceID>" + "<Generic>" + (gUsb ? "true" : "false") + "</Generic>" + "</USBSetRedirectionMode>"));
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::SetRedirectionMode : USB manager is not active");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::SetRedirectionMode : Exit");
        }

        public void SendInsertList()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SendInsertList : Entry");

            // There is no isActive check here, and a null or empty list still sends an empty
            // <USBInsertionAction></USBInsertionAction>.
            StringBuilder sb = new StringBuilder("<USBInsertionAction>");

            if (InsertDeviceListData != null)
            {
                if (InsertDeviceListData.Length > 0)
                {
                    for (int i = 0; i < InsertDeviceListData.Length; i++)
                    {
                        UsbDevice device = InsertDeviceListData[i];

                        // For example, a list with device a set to attach and device b set to
                        // release builds
                        // <USBInsertionAction><USBDeviceAttach><DeviceID>a</DeviceID></USBDeviceAttach><USBDeviceRelease><DeviceID>b</DeviceID></USBDeviceRelease></USBInsertionAction>.
                        if (device.Attach)
                        {
                            sb.Append("<USBDeviceAttach>");
                        }
                        else
                        {
                            sb.Append("<USBDeviceRelease>");
                        }
                        sb.Append("<DeviceID>");
                        sb.Append(SecurityElement.Escape(device.DeviceId));
                        sb.Append("</DeviceID>");

                        if (device.Attach)
                        {
                            sb.Append("</USBDeviceAttach>");
                        }
                        else
                        {
                            sb.Append("</USBDeviceRelease>");
                        }

                        InsertDeviceListData[i] = null;
                    }
                    // The list is dropped only when it had entries, so afterwards GetInsertList
                    // returns null; an empty array is left in place.
                    InsertDeviceListData = null;
                }
            }

            sb.Append("</USBInsertionAction>");
            byte[] buffer = Encoding.UTF8.GetBytes(sb.ToString());
            TransmitData(buffer);

            CdfLogger.TraceEntryExitLog("UsbManager::SendInsertList : Exit");
        }

        protected override void PipeStateChange(bool newActiveState)
        {
            // Acts only on a change from active to inactive. A pipe becoming active does nothing
            // here, since only a USBDriverStatus message sets isActive to true.
            if (isActive && (newActiveState == false))
            {
                // Signal the apps that we are no longer responding
                isActive = false;
                OnStatusActiveChanged();

                // Need to signal the threads back to their callers so they can error out and exit..
                Monitor.Enter(DeviceListLock);
                // Pulse wakes one waiter per lock, which matches the single request that each
                // handshake allows while the lock is held.
                Monitor.Pulse(DeviceListLock);
                Monitor.Exit(DeviceListLock);

                Monitor.Enter(SettingsData);
                Monitor.Pulse(SettingsData);
                Monitor.Exit(SettingsData);
            }
        }

        /// <summary>
        /// Marks the manager inactive before the base stops, and pulses the locks as
        /// PipeStateChange does, so a thread already waiting returns without data.
        /// </summary>
        public override void Stop()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Stop : Entry");
            isActive = false;
            OnStatusActiveChanged();
            // The lock statements act as the Enter, Pulse and Exit pairs in PipeStateChange, but
            // unlike that method Stop raises the status change even when already inactive.
            lock (DeviceListLock) Monitor.Pulse(DeviceListLock);
            lock (SettingsData) Monitor.Pulse(SettingsData);
            // Stopped is raised before the base class stops.
            OnStopped();
            base.Stop();
            CdfLogger.TraceEntryExitLog("UsbManager::Stop : Exit");
        }

        public void RegisterUSBInsertNotification(IUsbInsertNotification notification, IntPtr ptrAppReceiverInstance)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::RegisterUSBInsertNotification : Entry");
            // Replaces any earlier notifier. Null means later insertion events fall back to
            // SendInsertList, while a non-null notifier is initialized with the session id, this
            // manager and the receiver pointer.
            this.insertNotification = notification;
            if (this.insertNotification != null)
            {
                this.insertNotification.Initialize(this.SessionId, this, ptrAppReceiverInstance);
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::RegisterUSBInsertNotification : Invalid IUsbInsertNotification");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::RegisterUSBInsertNotification : Exit");
        }

        /// <summary>
        /// Read by ProcessData to choose between showing the notifier and answering the insertion
        /// event directly.
        /// </summary>
        public IUsbInsertNotification usbInsertNotification
        {
            get
            {
                return this.insertNotification;
            }
        }

        /// <summary>
        /// The disposing flag is only logged; the notifier is disposed and cleared either way, so a
        /// second call finds null and does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose(bool) : Entry ({0})", disposing);

            if (this.insertNotification != null)
            {
                this.insertNotification.Dispose();
                this.insertNotification = null;
            }

            CdfLogger.TraceEntryExitLog("UsbManager::Dispose(bool) : Exit");
        }

        /// <summary>
        /// The notifier is disposed before base.Dispose runs, while the manager is still intact for
        /// any calls it makes back.
        /// </summary>
        public override void Dispose()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose : Entry");
            Dispose(true);
            GC.SuppressFinalize(this);
            base.Dispose();
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose : Exit");
        }
    }
}
