/*
 * Connects a session's web camera pipe to native code that keeps the camera settings. The caller
 * registers two callbacks, a getter and a setter, either as managed delegates or as native
 * function pointers that are wrapped into delegates. StoreSettings and RetrieveSettings then
 * forward to them with the session id held by the base class. Registration must come before either
 * call, since both invoke the stored delegate directly.
 */
using System;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.Manager.WC
{
    /// <summary>
    /// Class returned for WC pipe connections to Web Camera clients.
    /// </summary>
    [ComVisible(true), Guid("34EFCA90-D9A2-468E-A2A1-E86C4AFFD3B6"), ClassInterface(ClassInterfaceType.None)]
    public sealed class WCManager : RedirectionManagerBase, IWCManager
    {
        /// <summary>
        /// These are the signatures the native getter and setter must match. The pointer overload
        /// of RegisterCallback marshals function pointers to these types.
        /// </summary>
        public delegate IWCSettings Delegate_for_RetrieveSettings(int sessionUniqueId);
        public delegate bool Delegate_for_StoreSettings(int sessionUniqueId, IWCSettings settings);
        public Delegate_for_StoreSettings storeSettings;
        public Delegate_for_RetrieveSettings retrieveSettings;

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public WCManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "CTXWC", parent, false)
        {
            CdfLogger.TraceEntryExitLog(@"WCManager::WCManager : Entry and Exit");
        }

        public void RegisterCallback(SettingsCallbackFunction code, System.IntPtr ptrNativeFunction)
        {
            System.Type delegateType = null;

            switch (code)
            {
                case SettingsCallbackFunction.Get:
                    delegateType = typeof(Delegate_for_RetrieveSettings);
                    break;
                case SettingsCallbackFunction.Set:
                    delegateType = typeof(Delegate_for_StoreSettings);
                    break;
            }

            // The delegate type chosen above decides the signature used to call the native
            // function. The result then goes through the delegate overload, so both registration
            // paths store callbacks the same way.
            RegisterCallback(code, System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, delegateType));
        }

        public void RegisterCallback(SettingsCallbackFunction code, System.Delegate method)
        {
            // Codes other than Get and Set are ignored. A delegate of the wrong type for its code
            // fails the cast with InvalidCastException.
            switch (code)
            {
                case SettingsCallbackFunction.Get:
                    retrieveSettings = (Delegate_for_RetrieveSettings)method;
                    break;
                case SettingsCallbackFunction.Set:
                    storeSettings = (Delegate_for_StoreSettings)method;
                    break;
                default:
                    break;
            }
        }

        public bool StoreSettings(IWCSettings settings)
        {
            return storeSettings(SessionId, settings);
        }

        public IWCSettings RetrieveSettings()
        {
            return retrieveSettings(SessionId);
        }

        protected override void ProcessData(byte[] data)
        {
        }

        protected override void PipeStateChange(bool newActiveState)
        {
        }
    }
}
