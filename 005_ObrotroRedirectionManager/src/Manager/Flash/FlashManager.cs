/*
 * Carries Flash redirection settings between a COM caller and a driver, as small XML messages sent
 * with TransmitData and received in ProcessData. FlashSettings wraps a COM.FlashSettingsData value
 * behind COM properties. ProcessData either sets the isActive flag from a driver status message or
 * fills the shared SettingsData object from a settings reply. RetrieveSettings sends a request and
 * waits on SettingsData's monitor until ProcessData or a pipe loss pulses it. isActive gates
 * storing and retrieving, and pipe loss or Stop clears it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Xml;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.Flash
{
    /// <summary>
    /// Each property reads or writes one field of the wrapped _data, so Get returns the current
    /// values and Set replaces all of them at once.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("df3e2f2d-6863-4dcb-a174-3c0b2090c420")]
    public class FlashSettings : COM.IFlashSettings
    {
        public COM.FlashFeatureState FeatureState
        {
            get { return _data.FeatureState; }
            set { _data.FeatureState = value; }
        }

        public string DownloadURL
        {
            get { return _data.DownloadURL; }
            set { _data.DownloadURL = value; }
        }

        public string LearnMoreURL 
        {
            get { return _data.LearnMoreURL; }
            set { _data.LearnMoreURL = value; }
        }

        public bool FeatureStateReadOnly
        {
            get { return _data.FeatureStateReadOnly; }
            set { _data.FeatureStateReadOnly = value; }
        }

        /// <summary>
        /// These defaults are Prompt, an empty DownloadURL and the resource learn-more address. In
        /// the manager's shared instance, ProcessData overwrites them when a reply arrives.
        /// </summary>
        public FlashSettings()
        {
            CdfLogger.TraceEntryExitLog("FlashSettings::FlashSettings : Entry");

            this._data.FeatureState = COM.FlashFeatureState.Prompt;
            this._data.DownloadURL = "";
            this._data.LearnMoreURL = Obrotro.RedirectionManager.Properties.Resources.FlashLearnMoreURL;

            CdfLogger.TraceEntryExitLog("FlashSettings::FlashSettings : Exit");
        }

        public COM.FlashSettingsData Get()
        {
            return _data;
        }

        public void Set(COM.FlashSettingsData data)
        {
            this._data = data;
        }

        private COM.FlashSettingsData _data;
    };

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("6f27ea93-40eb-4ac4-9332-fa6c2e46a680")]
    public sealed class FlashManager : RedirectionManagerBase, COM.IFlashManager
    {
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public FlashManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "CTXFLS2", parent, true)
        {
            CdfLogger.TraceEntryExitLog("FlashManager::FlashManager : Entry and Exit");
        }

        #region Overrides of base class

        /// <summary>
        /// Dispatches on the name of the first node read, which must be the root element. An XML
        /// declaration or any other leading node falls to the default branch and is logged as
        /// unknown.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("FlashManager::ProcessData : Entry");

            MemoryStream stream = new MemoryStream(data);
            XmlReader reader;
            String attribString;

            reader = XmlReader.Create(stream);
            if (reader.Read())
            {
                CdfLogger.TraceMessage("FlashManager::ProcessData : processing tag {0} ", reader.Name);
                switch (reader.Name)
                {
                    case "FlashDriverStatus":
                        if (reader.Read())
                        {
                            // For <FlashDriverStatus>Ready</FlashDriverStatus> the second Read
                            // lands on the text node and isActive becomes true. Any other text
                            // sets it false, and the change event fires either way.
                            isActive = reader.Value == "Ready";
                            OnStatusActiveChanged();
                        }
                        break;
                    case "FlashRetrieveSettings":
                        // This is the lock RetrieveSettings gives up inside Monitor.Wait. Holding
                        // it here keeps the waiter from reading until every field is filled.
                        Monitor.Enter(SettingsData);
                        try
                        {
                            // ReadToFollowing searches forward only, so the reply must list
                            // FeatureState, DownloadURL and LearnMoreURL in that order. If one is
                            // missing, the reader reaches the end and the later ones are not read
                            // either.
                            if (reader.ReadToFollowing("FeatureState"))
                            {
                                // ReadOnly is compared case-insensitively with "true"; when the
                                // attribute is absent, the earlier read-only value stays.
                                attribString = reader.GetAttribute("ReadOnly");
                                if (attribString != null)
                                {
                                    SettingsData.FeatureStateReadOnly = (attribString.ToLower() == "true");
                                }

                                // Text that is not an enum name throws here; the lock is still
                                // released below, without waking the waiter.
                                SettingsData.FeatureState = (COM.FlashFeatureState)Enum.Parse(typeof(COM.FlashFeatureState), reader.ReadString());
                            }
                        
                            if (reader.ReadToFollowing("DownloadURL"))
                            {
                                SettingsData.DownloadURL = reader.ReadString();
                            }

                            if (reader.ReadToFollowing("LearnMoreURL"))
                            {
                                SettingsData.LearnMoreURL = reader.ReadString();
                            }

                            // Wakes the thread blocked in RetrieveSettings, which resumes only
                            // after the Exit below releases the lock.
                            Monitor.Pulse(SettingsData);
                        }
                        finally
                        {
                            Monitor.Exit(SettingsData);
                        }

                        break;
                    default:
                        CdfLogger.TraceError("FlashManager::ProcessData : unknown tag {0}", Encoding.UTF8.GetString(data));
                        break;
                }
            }

            stream.Close();

            CdfLogger.TraceEntryExitLog("FlashManager::ProcessData : Exit");
        }
        #endregion

        /// <summary>
        /// Sends only FeatureState, and only when active and not read-only. The result is isActive
        /// alone, so an active manager with read-only settings returns true without sending. The
        /// cast throws InvalidCastException for an IFlashSettings that is not a FlashSettings.
        /// </summary>
        public bool StoreSettings(COM.IFlashSettings settings)
        {
            CdfLogger.TraceEntryExitLog("FlashManager::StoreSettings : Entry");
            FlashSettings local = (FlashSettings)settings;

            if (isActive)
            {
                if (!local.FeatureStateReadOnly)
                {
                    // construct XML that is going to be sent to the Driver

                    StringBuilder sb = new StringBuilder("<FlashStoreSettings>");

                    sb.Append("<FeatureState>");
                    sb.Append(local.FeatureState.ToString());
                    sb.Append("</FeatureState>");

                    sb.Append("</FlashStoreSettings>");

                    TransmitData(Encoding.UTF8.GetBytes(sb.ToString()));
                }
                else
                {
                    CdfLogger.TraceMessage("FlashManager::StoreSettings : read-only state");
                }
            }
            else
            {
                CdfLogger.TraceMessage("FlashManager::StoreSettings : Flash manager is not active");
            }

            CdfLogger.TraceEntryExitLog("FlashManager::StoreSettings : Exit ({0})", isActive);
            return isActive;
        }

        /// <summary>
        /// The lock is taken before transmitting, so a reply cannot be processed and pulsed before
        /// this thread waits. On success the caller gets the manager's own SettingsData instance,
        /// not a copy; otherwise it gets fresh defaults.
        /// </summary>
        public COM.IFlashSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("FlashManager::RetrieveSettings : Entry");

            COM.IFlashSettings settings = new FlashSettings();

            int retrieveAttemptsRemaining = 2;

            if (isActive)
            {
                Monitor.Enter(SettingsData);

                TransmitData(Encoding.UTF8.GetBytes("<FlashRetrieveSettings></FlashRetrieveSettings>"));

                do
                {
                    // Wait releases the lock while blocked. A timeout calls
                    // PipeStateChange(false), which re-enters the monitor this thread holds; two
                    // 5000 ms timeouts end the loop after about 10 seconds.
                    if (!Monitor.Wait(SettingsData, 5000))
                    {
                        PipeStateChange(false);
                        retrieveAttemptsRemaining--;
                    }
                    else
                    {
                        break;
                    }
                } while (retrieveAttemptsRemaining > 0);

                // Checked again because a timeout or a pipe loss may have cleared isActive during
                // the wait.
                if (isActive)
                {
                    settings = SettingsData;
                }

                Monitor.Exit(SettingsData);
            }

            CdfLogger.TraceEntryExitLog("FlashManager::RetrieveSettings : Exit");
            return settings;
        }

        #region Overrides of base class

        /// <summary>
        /// Acts only on an active-to-inactive change; ProcessData sets the active state from driver
        /// status. The pulse lets a waiting RetrieveSettings return at once, seeing isActive false.
        /// </summary>
        protected override void PipeStateChange(bool newActiveState)
        {
            CdfLogger.TraceEntryExitLog("FlashManager::PipeStateChange : Entry (new state {0})", newActiveState);

            if (this.isActive && !newActiveState)
            {
                CdfLogger.TraceMessage("FlashManager::PipeStateChange : We seem to have lost the pipe");

                this.isActive = false;
                this.OnStatusActiveChanged();

                Monitor.Enter(SettingsData);

                // wakeup anyone, who may have been waiting
                Monitor.Pulse(SettingsData);

                Monitor.Exit(SettingsData);
            }

            CdfLogger.TraceEntryExitLog("FlashManager::PipeStateChange : Exit");
        }

        /// <summary>
        /// Afterwards StoreSettings sends nothing and RetrieveSettings returns defaults, until a
        /// driver status message sets isActive again.
        /// </summary>
        public override void Stop()
        {
            CdfLogger.TraceEntryExitLog("FlashManager::Stop : Entry");
            this.isActive = false;

            this.OnStatusActiveChanged();
            this.OnStopped();

            base.Stop();
            CdfLogger.TraceEntryExitLog("FlashManager::Stop : Exit");
        }

        #endregion

        /// <summary>
        /// Both the monitor shared by RetrieveSettings, ProcessData and PipeStateChange and the
        /// object RetrieveSettings hands out; readonly keeps the lock object from being replaced.
        /// </summary>
        private readonly FlashSettings SettingsData = new FlashSettings();
    };
}
