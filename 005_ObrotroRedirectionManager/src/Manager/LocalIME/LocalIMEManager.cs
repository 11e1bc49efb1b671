/*
 * Carries local IME settings between a COM caller and a driver, as small XML messages sent with
 * TransmitData and received in ProcessData. ProcessData sets the isActive flag from a driver
 * status message or fills the shared SettingsData object from a settings reply. RetrieveSettings
 * sends a request and waits on SettingsData's monitor until a reply or a pipe loss pulses it.
 * LocalIMESettings wraps a COM.LocalIMESettingsData value behind COM properties.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Xml;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.LocalIME
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("3733CC70-3471-48BF-82B6-0117F2312FA8")]
    public sealed class LocalIMEManager : RedirectionManagerBase, COM.ILocalIMEManager
    {
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public LocalIMEManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "CTXIME ", parent, true)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::LocalIMEManager : Entry and Exit");
        }

        /// <summary>
        /// Dispatches on the name of the first node read, which must be the root element.
        /// &lt;LocalIMEDriverStatus&gt;Ready&lt;/LocalIMEDriverStatus&gt; makes the manager active,
        /// and any other text makes it inactive.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::ProcessData : Entry");

            MemoryStream stream = new MemoryStream(data);
            XmlReader reader;

            reader = XmlReader.Create(stream);
            if (reader.Read())
            {
                CdfLogger.TraceMessage("LocalIMEManager::ProcessData : processing tag {0} ", reader.Name);
                switch (reader.Name)
                {
                    case "LocalIMEDriverStatus":
                        if (reader.Read())
                        {
                            isActive = reader.Value == "Ready";
                            OnStatusActiveChanged();
                        }
                        break;
                    case "LocalIMERetrieveSettings":
                        // RetrieveSettings released this lock inside Monitor.Wait. Taking it here
                        // means that thread cannot read SettingsData until all fields are filled
                        // and the pulse is given.
                        Monitor.Enter(SettingsData);
                        try
                        {
                            if (reader.ReadToFollowing("FeatureState"))
                            {
                                // Enum.Parse throws on text that is not a member name; the lock is
                                // still released below, without waking the waiter.
                                SettingsData.FeatureState = (COM.LocalIMEMode)Enum.Parse(typeof(COM.LocalIMEMode), reader.ReadString());
                            }
                        
                            // ReadToFollowing searches forward only, so FeatureState, LearnMoreURL
                            // and IsIMEPageShown must come in that order. A missing element leaves
                            // the reader at the end, and the rest are skipped.
                            if (reader.ReadToFollowing("LearnMoreURL"))
                            {
                                SettingsData.LearnMoreURL = reader.ReadString();
                            }

                            if (reader.ReadToFollowing("IsIMEPageShown"))
                            {
                                // The text must be an IMEPageShownMode member name, or Enum.Parse
                                // throws here as well.
                                SettingsData.IsIMEPageShown = (COM.IMEPageShownMode)Enum.Parse(typeof(COM.IMEPageShownMode), reader.ReadString());
                            }

                            Monitor.Pulse(SettingsData);
                        }
                        finally
                        {
                            Monitor.Exit(SettingsData);
                        }

                        break;
                    default:
                        CdfLogger.TraceError("LocalIMEManager::ProcessData : unknown tag {0}", Encoding.UTF8.GetString(data));
                        break;
                }
            }

            stream.Close();

            CdfLogger.TraceEntryExitLog("LocalIMEManager::ProcessData : Exit");
        }

        /// <summary>
        /// Sends only the IME mode, under an element named LocalIMEMode rather than the
        /// FeatureState name read from replies. There is no read-only check, and the result is
        /// simply isActive. The cast throws InvalidCastException for an ILocalIMESettings that is
        /// not a LocalIMESettings.
        /// </summary>
        public bool StoreSettings(COM.ILocalIMESettings settings)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::StoreSettings : Entry");
            LocalIMESettings local = (LocalIMESettings)settings;

            if (isActive)
            {
                // construct XML that is going to be sent to the Driver

                StringBuilder sb = new StringBuilder("<LocalIMEStoreSettings>");

                sb.Append("<LocalIMEMode>");
                sb.Append(local.FeatureState.ToString());
                sb.Append("</LocalIMEMode>");

                sb.Append("</LocalIMEStoreSettings>");

                TransmitData(Encoding.UTF8.GetBytes(sb.ToString()));
            }
            else
            {
                CdfLogger.TraceMessage("LocalIMEManager::StoreSettings : LocalIME manager is not active");
            }

            CdfLogger.TraceEntryExitLog("LocalIMEManager::StoreSettings : Exit ({0})", isActive);
            return isActive;
        }

        /// <summary>
        /// The lock is held from before the request is sent, so a reply pulse cannot come before
        /// this thread waits. On success the caller receives the manager's own SettingsData
        /// instance, not a copy; otherwise it receives new defaults.
        /// </summary>
        public COM.ILocalIMESettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::RetrieveSettings : Entry");

            COM.ILocalIMESettings settings = new LocalIMESettings();

            int retrieveAttemptsRemaining = 2;

            if (isActive)
            {
                Monitor.Enter(SettingsData);

                TransmitData(Encoding.UTF8.GetBytes("<LocalIMERetrieveSettings></LocalIMERetrieveSettings>"));

                do
                {
                    // Wait gives up the lock while blocked. Each timeout re-enters the held
                    // monitor through PipeStateChange(false) and logs the attempts left: 1, then
                    // 0. The call therefore blocks about 10 seconds at most.
                    if (!Monitor.Wait(SettingsData, 5000))
                    {
                        PipeStateChange(false);
                        retrieveAttemptsRemaining--;
                        CdfLogger.TraceError("LocalIMEManager::RetrieveSettings : Timeout while waiting for LocalIMESettings. Attempt = {0}", retrieveAttemptsRemaining);
                    }
                    else
                    {
                        break;
                    }
                } while (retrieveAttemptsRemaining > 0);

                // Checked again because a timeout, a pipe loss or Stop may have cleared isActive
                // during the wait.
                if (isActive)
                {
                    settings = SettingsData;
                }

                Monitor.Exit(SettingsData);
            }

            CdfLogger.TraceEntryExitLog("LocalIMEManager::RetrieveSettings : Exit");
            return settings;
        }

        /// <summary>
        /// Only an active-to-inactive change does anything. The pulse releases a waiting
        /// RetrieveSettings, which then finds isActive false and returns defaults.
        /// </summary>
        protected override void PipeStateChange(bool newActiveState)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::PipeStateChange : Entry (new state {0})", newActiveState);

            if (this.isActive && !newActiveState)
            {
                CdfLogger.TraceMessage("LocalIMEManager::PipeStateChange : We seem to have lost the pipe");

                this.isActive = false;
                this.OnStatusActiveChanged();

                Monitor.Enter(SettingsData);

                // wakeup anyone, who may have been waiting
                Monitor.Pulse(SettingsData);

                Monitor.Exit(SettingsData);
            }

            CdfLogger.TraceEntryExitLog("LocalIMEManager::PipeStateChange : Exit");
        }

        /// <summary>
        /// Afterwards StoreSettings sends nothing and RetrieveSettings returns defaults, until a
        /// driver status message sets isActive again.
        /// </summary>
        public override void Stop()
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::Stop : Entry");
            this.isActive = false;
           
            this.OnStatusActiveChanged();
            this.OnStopped();

            base.Stop();
            CdfLogger.TraceEntryExitLog("LocalIMEManager::Stop : Exit");
        }

        /// <summary>
        /// Both the monitor shared by RetrieveSettings, ProcessData and PipeStateChange and the
        /// object returned to callers after a successful retrieval.
        /// </summary>
        private readonly LocalIMESettings SettingsData = new LocalIMESettings();
    };

    /// <summary>
    /// FeatureState reads and writes the wrapped IMEMode, and the other properties map to fields of
    /// the same name; Get and Set exchange the whole value at once.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("73D9E69B-7EC0-4CEE-AA14-BC3E6737C2AC")]
    public class LocalIMESettings : COM.ILocalIMESettings
    {
        public COM.LocalIMEMode FeatureState
        {
            get { return _data.IMEMode; }
            set { _data.IMEMode = value; }
        }

        public string LearnMoreURL
        {
            get { return _data.LearnMoreURL; }
            set { _data.LearnMoreURL = value; }
        }

        public COM.IMEPageShownMode IsIMEPageShown
        {
            get { return _data.IMEPageShownMode; }
            set { _data.IMEPageShownMode = value; }
        }

        /// <summary>
        /// IsIMEPageShown is not assigned here.
        /// </summary>
        public LocalIMESettings()
        {
            CdfLogger.TraceEntryExitLog("LocalIMESettings::LocalIMESettings : Entry");

            this._data.IMEMode = COM.LocalIMEMode.Off;
            this._data.LearnMoreURL = "";

            CdfLogger.TraceEntryExitLog("LocalIMESettings::LocalIMESettings : Exit");
        }

        public COM.LocalIMESettingsData Get()
        {
            return _data;
        }

        public void Set(COM.LocalIMESettingsData data)
        {
            this._data = data;
        }

        private COM.LocalIMESettingsData _data;
    };
}
