/*
 * Detects whether this process is running inside a session that was started for a published
 * application or desktop, and if so refuses to launch or connect to that same published item
 * again. The constructor finds this process's session ID, then reads PublishedName from that
 * session's Connection key under HKLM. If the normal open finds no key, it reads the 64-bit
 * registry view directly. A non-empty name marks the client as passthrough. The two check methods
 * then compare resources and app names against that name, and they allow everything when the
 * client is not passthrough.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Dazzle.DB;
using Microsoft.Win32;

namespace Dazzle.Model
{
    public class PassthroughClientHelper : IPassthroughClientHelper
    {
        /// <summary>
        /// Set once, in the constructor. It stays null when the lookup throws before assignment or
        /// the key is missing from both views.
        /// </summary>
        private string _publishedName;
        public string PublishedAppName { get { return _publishedName; } }
        /// <summary>
        /// Computed on every read. Both null and empty mean the client is not passthrough; the
        /// 64-bit fallback returns an empty string when the value is absent.
        /// </summary>
        public bool IsPassthroughClient { get { return !string.IsNullOrEmpty(_publishedName); } }

        public PassthroughClientHelper()
        {
            initPassthroughStatus();
        }

        private void initPassthroughStatus()
        {
            try
            {
                Tracer.PassthroughClient.Trace("Checking if client is running in an ICA session.");
                uint thisProcessId = Native.GetCurrentProcessId();
                uint sessionId = 0;
                // The session ID selects which per-session key is read, so each session sees its
                // own published name.
                Native.ProcessIdToSessionId(thisProcessId, out sessionId);
                // Example: session 3 gives Software\Obrotro\Ica\Session\3\Connection under HKLM.
                string regHivePath = string.Format("Software\\Obrotro\\Ica\\Session\\{0}\\Connection", sessionId);
                // A process using the redirected 32-bit registry view may not see a key stored
                // only in the 64-bit view. That is why a null key leads to the explicit 64-bit
                // read below.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regHivePath))
                {
                    if (key != null)
                    {
                        // The cast throws if the value exists but is not a string. The catch below
                        // then logs the error, and _publishedName stays null.
                        _publishedName = (string)key.GetValue("PublishedName");
                    }
                    else
                    {
                        // Returns null if the key cannot be opened, and otherwise the buffer's
                        // text, which is empty when the value is missing.
                        _publishedName = RegistryWOW6432.GetRegKey64(RegHive.HKEY_LOCAL_MACHINE, regHivePath, "PublishedName");
                    }
                    if (_publishedName != null && _publishedName.Length > 0)
                    {
                        Tracer.PassthroughClient.Trace("Currently running in a passthrough session.  Name is: {0}",
                                                       _publishedName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so a failed lookup does not make the
                // constructor throw.
                Tracer.PassthroughClient.Error(ex, "Failed to check if running in passthrough session.");
            }
        }

        public bool IsConnectionToResourceAllowed(IResource resource)
        {
            if (!IsPassthroughClient)
            {
                return true;
            }
            // RID is either the application name or icon id, and the published app name always has
            // the desktop or application id appended first.
            if (resource.RID != null && resource.RID.EndsWith(_publishedName))
            {
                Tracer.PassthroughClient.Trace(
                    "Resource: {0} corresponds to the published desktop that is currently running, and is not allowed.",
                    resource.FriendlyName);
                // For example, with a published name of "Desk", a resource whose RID is "42Desk"
                // is refused while one with "Desk42" is allowed. A null RID is always allowed.
                return false;
            }
            return true;
        }

        public bool IsAppLaunchAllowed(string appName)
        {
            if (!IsPassthroughClient)
            {
                return true;
            }
            // Unlike the resource check, this requires an exact, case-sensitive match of the whole
            // name.
            if (string.Equals(appName, _publishedName))
            {
                Tracer.PassthroughClient.Trace(
                    "App: {0} corresponds to the published desktop that is currently running, and is not allowed.",
                    appName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Native Interop code for P/Invoke of System Calls
        /// </summary>
        private static class Native
        {
            [DllImport("kernel32.dll", SetLastError = false)]
            public static extern uint GetCurrentProcessId();

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool ProcessIdToSessionId
                (uint dwProcessId, out uint pSessionId);
        };

        /// <summary>
        /// hive values
        /// </summary>
        public static class RegHive
        {
            /// <summary>
            /// Predefined root-key handles, passed as hKey to RegOpenKeyEx.
            /// </summary>
            public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
            public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        };

        /// <summary>
        /// Reads string values from the 64-bit or 32-bit registry view.
        /// </summary>
        public static class RegistryWOW6432
        {
            [DllImport("Advapi32.dll")]
            static extern uint RegOpenKeyEx(
            UIntPtr hKey,
            string lpSubKey,
            uint ulOptions,
            int samDesired,
            out int phkResult);

            [DllImport("Advapi32.dll")]
            static extern uint RegCloseKey(int hKey);
            [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
            public static extern int RegQueryValueEx(int hKey, string lpValueName,
                int lpReserved, ref uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

            /// <summary>
            /// GetRegKey64 and GetRegKey32 differ only in the WOW64 flag, which makes RegOpenKeyEx
            /// open the 64-bit or the 32-bit registry view regardless of this process's bitness.
            /// </summary>
            public static string GetRegKey64(UIntPtr inHive, String inKeyName, String inPropertyName)
            {
                //64bit registry key  
                return GetRegKey(inHive, inKeyName, RegSAM.WOW64_64Key, inPropertyName);
            }
            public static string GetRegKey32(UIntPtr inHive, String inKeyName, String inPropertyName)
            {
                //32bit registry key  
                return GetRegKey(inHive, inKeyName, RegSAM.WOW64_32Key, inPropertyName);
            }
            public static string GetRegKey(UIntPtr inHive, string inKeyName, RegSAM in32or64key, string inPropertyName)
            {
                int hkey = 0;
                try
                {
                    // Requests query access combined with the chosen view flag. Any non-zero
                    // result means the key could not be opened, and null is returned before
                    // anything is read.
                    uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int)RegSAM.QueryValue | (int)in32or64key, out hkey);

                    if (0 != lResult)
                    {
                        return null;
                    }
                    uint lpType = 0;
                    // lpcbData is a size in bytes. Under Unicode marshalling, 1024 bytes holds
                    // about 512 characters including the terminator, although the builder's
                    // capacity is 1024.
                    uint lpcbData = 1024;
                    StringBuilder valueBuffer = new StringBuilder(1024);
                    // If the value is missing, the buffer is left untouched, so the method returns
                    // an empty string rather than null.
                    RegQueryValueEx(hkey, inPropertyName, 0, ref lpType, valueBuffer, ref lpcbData);

                    return valueBuffer.ToString();
                }
                finally
                {
                    // hkey stays 0 when the open fails, so only a key that was actually opened is
                    // closed, including when the query throws.
                    if (0 != hkey)
                        RegCloseKey(hkey);
                }
            }
        }

        /// <summary>
        /// Access-mask and WOW64 view flags for RegOpenKeyEx. Only QueryValue and the two view
        /// flags are used here.
        /// </summary>
        public enum RegSAM
        {
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }
    }
}
