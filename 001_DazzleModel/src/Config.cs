/*
 * Reads the client's settings from the registry each time one is asked for, looking in HKLM before
 * HKCU, and turns each raw value into a flag, text or enum with a fixed default when the value is
 * missing or unreadable. Policies are read from HKLM alone. Folder paths are built under the
 * user's roaming and local application-data folders. The Workspace Control reconnect mode is
 * gathered once from the per-site Properties keys under HKCU and cached until
 * RefreshWorkspaceControlReconnectMode runs again.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Dazzle
{
    public enum ICALaunchMethod
    {
        InProc,
        File
    }

    /// <summary>
    /// When the primary store's sessions are reconnected; written to the store's properties as a
    /// number.
    /// </summary>
    [Flags]
    public enum WhenToReconnectEnum
    {
        /// <summary>
        /// Flags from several sites are ORed together, so site values 1 and 2 give 3, meaning both.
        /// </summary>
        Never = 0,
        OnLogonDisconnectedAndActive = 0x1,
        OnResumeDisconnectedAndActive = 0x2
    }

    /// <summary>
    /// The client's settings. Each is read from Software\Obrotro\Dazzle under its own name, in
    /// HKLM first and then in HKCU, and has a plain default. The directories lie under the user's
    /// application-data folders.
    /// </summary>
    public static class Config
    {
        const string DazzleKey = @"Software\Obrotro\Dazzle";
        const string SitesKey = DazzleKey + @"\Sites";

        /// <summary>
        /// Returns the first non-null value of name, looking in HKLM before HKCU, so a machine
        /// value hides the user's; null when neither hive has the key or the value.
        /// </summary>
        static object Value(string name)
        {
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (RegistryKey key = hive.OpenSubKey(DazzleKey))
                {
                    object value = key?.GetValue(name);
                    if (value != null)
                        return value;
                }
            }
            return null;
        }

        /// <summary>
        /// A DWORD counts as true when non-zero; any other value is parsed as text with
        /// bool.TryParse, so "True" or "false" work in any case, while the string "1", "yes" or a
        /// missing value give defaultValue.
        /// </summary>
        static bool Flag(object value, bool defaultValue)
        {
            bool result;
            if (value is int)
                return (int)value != 0;
            return value != null && bool.TryParse(value.ToString(), out result) ? result : defaultValue;
        }

        static bool Flag(string name, bool defaultValue)
        {
            return Flag(Value(name), defaultValue);
        }

        /// <summary>
        /// A value of another registry type, such as a DWORD, gives defaultValue; since Value stops
        /// at the first hive that has the name, an HKLM DWORD also hides an HKCU string.
        /// </summary>
        static string Text(string name, string defaultValue)
        {
            return Value(name) as string ?? defaultValue;
        }

        /// <summary>
        /// A policy allows unless an administrator's HKLM value turns it off.
        /// </summary>
        static bool Policy(string name)
        {
            // HKCU is not consulted, so a user cannot change a policy; a missing key or value
            // gives true.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DazzleKey))
                return Flag(key?.GetValue(name), true);
        }

        static string AppData(params string[] parts)
        {
            // Path.Combine(parts) joins the segments first, so AppData("Obrotro", "Dazzle",
            // "Store") gives the roaming folder followed by Obrotro\Dazzle\Store.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.Combine(parts));
        }

        static string LocalAppData(params string[] parts)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.Combine(parts));
        }

        public static bool EnableFactoryReset => Policy("EnableFactoryReset");
        public static bool AllowAllMachineReset => Policy("AllowAllMachineReset");

        public static bool AllowPassword => Flag("AllowPassword", true);
        public static bool AlwaysUseStubs => Flag("AlwaysUseStubs", false);
        public static bool AutoTrace => Flag("AutoTrace", false);
        /// <summary>
        /// Unlike the other flags, which read the registry on every access, this one is read once
        /// when the class is first initialised and can then be overwritten in memory.
        /// </summary>
        public static bool ConfigMgrSupportEnabled { get; set; } = Flag("ConfigMgrSupportEnabled", false);
        public static bool DisableInteractiveLogon => Flag("DisableInteractiveLogon", false);
        public static bool DisableStubCreation => Flag("DisableStubCreation", false);
        public static bool EnableFTA => Flag("EnableFTA", true);
        public static bool EnabledDefaultFTAs => Flag("EnabledDefaultFTAs", false);
        public static bool FallbackToExplictOnSSONFailure => Flag("FallbackToExplictOnSSONFailure", false);
        public static bool FastConnectAPISupportEnabled => Flag("FastConnectAPISupportEnabled", false);
        public static bool IsRxWeb => Flag("IsRxWeb", false);
        public static bool LogCalls => Flag("LogCalls", false);
        public static bool PreLaunchIsEnabled => Flag("PreLaunchIsEnabled", false);
        public static bool RegisteredWithReceiver => Flag("RegisteredWithReceiver", false);
        public static bool SearchAllFolderOnDesktop => Flag("SearchAllFolderOnDesktop", false);
        public static bool SelfServiceMode => Flag("SelfServiceMode", false);
        public static bool SupportUnsubscribedICALaunch => Flag("SupportUnsubscribedICALaunch", false);
        public static bool SupportWorkspaceControl => Flag("SupportWorkspaceControl", true);

        public static ICALaunchMethod ICALaunchMethod
        {
            get
            {
                ICALaunchMethod method;
                // The text is matched against the member names ignoring case; an absent,
                // non-string or unmatched value gives File.
                return Enum.TryParse(Text("ICALaunchMethod", null), true, out method) ? method : ICALaunchMethod.File;
            }
        }

        /// <summary>
        /// Milliseconds to wait for a short server call, such as fetching config.xml.
        /// </summary>
        public static int ServerTimeoutShort => Value("ServerTimeoutShort") as int? ?? 10000;

        /// <summary>
        /// The program that opens an ICA file: the native ICA client.
        /// </summary>
        public static string ICAClientPath => Text("ICAClientPath", @"%ProgramFiles%\Obrotro\ICA Client\wfica32.exe");

        /// <summary>
        /// The registry value is named RadePnaDll, not after the property, and the %ProgramFiles%
        /// in the default is returned as written.
        /// </summary>
        public static string ObrotroRadePnaDll => Text("RadePnaDll", @"%ProgramFiles%\Obrotro\Streaming Client\RadePNA.dll");

        public static string DefaultTracingConfiguration => "All";

        /// <summary>
        /// Only InstallDir has a registry override; the other directories below are fixed.
        /// </summary>
        public static string AnthemInstallDirectory => Text("InstallDir", LocalAppData("Obrotro", "SelfService"));
        public static string AnthemStoreDirectory => AppData("Obrotro", "Dazzle", "Store");
        public static string CommonStubDirectory => AppData("Obrotro", "Dazzle", "Stubs");
        public static string BatchFileDir => AppData("Obrotro", "Dazzle", "BatchFiles");
        public static string AnthemLocalStoreDirectory => LocalAppData("Obrotro", "Dazzle", "LocalStore");
        public static string CacheDirectory => LocalAppData("Obrotro", "Dazzle", "Cache");
        public static string RawCacheDir => LocalAppData("Obrotro", "Dazzle", "RawCache");
        public static string ImageCacheDir => LocalAppData("Obrotro", "Dazzle", "ImageCache");
        public static string TempDirectory => LocalAppData("Obrotro", "Dazzle", "Temp");
        public static string AnthemTraceDirectory => LocalAppData("Obrotro", "Tracing");

        /// <summary>
        /// Null until the first refresh; after that the cached mode is used until
        /// RefreshWorkspaceControlReconnectMode is called again.
        /// </summary>
        static WhenToReconnectEnum? reconnectMode;

        /// <summary>
        /// Reads again the reconnect mode that the primary store wrote to its properties.
        /// </summary>
        public static void RefreshWorkspaceControlReconnectMode()
        {
            // Starting from Never means that no sites, or none with a readable value, leave the
            // mode at Never.
            var mode = WhenToReconnectEnum.Never;
            using (RegistryKey sites = Registry.CurrentUser.OpenSubKey(SitesKey))
            {
                foreach (string site in sites?.GetSubKeyNames() ?? new string[0])
                {
                    using (RegistryKey properties = sites.OpenSubKey(site + @"\Properties"))
                    {
                        int value;
                        // The value is expected as a string holding an integer, so a DWORD or
                        // non-numeric text is skipped; each parsed value is ORed into mode, so
                        // every site under Sites contributes.
                        if (int.TryParse(properties?.GetValue("WSCReconnectMode") as string, out value))
                            mode |= (WhenToReconnectEnum)value;
                    }
                }
            }
            reconnectMode = mode;
        }

        /// <summary>
        /// Active sessions are reconnected too when the primary store asks to reconnect
        /// disconnected and active sessions; a registry value overrides it.
        /// </summary>
        public static bool WorkspaceControlReconnectAll
        {
            get
            {
                // The first read loads the mode lazily; the WorkspaceControlReconnectAll registry
                // flag decides when present, and otherwise any mode other than Never gives true.
                if (reconnectMode == null)
                    RefreshWorkspaceControlReconnectMode();
                return Flag("WorkspaceControlReconnectAll", reconnectMode != WhenToReconnectEnum.Never);
            }
        }

        /// <summary>
        /// True for a store that the installer configured: HKLM holds a site of that name and
        /// configuration URL.
        /// </summary>
        public static bool IsStoreAdminConfiguredAtInstall(string friendlyName, Uri configURL)
        {
            using (RegistryKey sites = Registry.LocalMachine.OpenSubKey(SitesKey))
            {
                foreach (string site in sites?.GetSubKeyNames() ?? new string[0])
                {
                    using (RegistryKey key = sites.OpenSubKey(site))
                    {
                        // The site's name and its configUrl must both match exactly and
                        // case-sensitively, with the URL compared in its Uri.ToString form; a null
                        // configURL never matches.
                        if (key != null && (key.GetValue("name") as string) == friendlyName
                            && configURL != null && (key.GetValue("configUrl") as string) == configURL.ToString())
                            return true;
                    }
                }
            }
            return false;
        }
    }
}
