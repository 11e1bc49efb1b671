/*
 * Holds one session's web camera settings for COM clients as a single data value that Get returns
 * and Set replaces whole. The constructor fills the server and default camera names with fixed
 * text, which Get returns until Set is called.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.WC
{
    [ComVisible(true), Guid("829C4FE4-A7F1-4973-BAE1-4F0C5D54CC12"), ClassInterface(ClassInterfaceType.None)]
    public class WCSettings : IWCSettings
    {
        private WCSettingsData _data;

        public WCSettings()
        {
            CdfLogger.TraceEntryExitLog("WCSettings::WCSettings : Entry");
            _data.ServerName = "default servername during construction";
            _data.DefWebCamName = "default web cam during construction";
            CdfLogger.TraceEntryExitLog("WCSettings::WCSettings : Exit");
        }

        public WCSettingsData Get()
        {
            return _data;
        }

        public void Set(WCSettingsData data)
        {
            _data = data;
        }
    }
}
