/*
 * Holds three access managers, for TWAIN, files and audio, that handle no channel data:
 * ProcessData and PipeStateChange are empty. StoreSettings and RetrieveSettings forward to
 * callbacks registered by code, with the manager's SessionId as the first argument. A callback may
 * be a managed delegate or a native function pointer; a pointer is wrapped in the matching nested
 * delegate type and then stored through the Delegate overload. AccessSettings carries one access
 * decision and converts it to and from a packed integer of flag bits and a two-bit level.
 */
using System;

using System.Runtime.InteropServices;
using System.Security.Permissions;
using Obrotro.RedirectionManager.Manager.Common;

namespace Obrotro.RedirectionManager.Manager.Security
{
    /// <summary>
    /// All settings work goes through the registered callbacks; incoming data and pipe changes are
    /// ignored.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("12CC580F-FB82-495B-85C8-EB2EB28476BA")]
    public sealed class TWAINAccessManager : RedirectionManagerBase, Obrotro.RedirectionManager.COM.IAccessManager
    {
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public TWAINAccessManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "", parent, false)
        {
            CdfLogger.TraceEntryExitLog("TWAINAccessManager::TWAINAccessManager : Entry and Exit");
        }

        /// <summary>
        /// Wraps a native function pointer in the delegate type matching the code. For a code other
        /// than Get or Set, delegateType stays null and GetDelegateForFunctionPointer throws.
        /// </summary>
        public void RegisterCallback(COM.SettingsCallbackFunction code, IntPtr ptrNativeFunction)
        {
            Type delegateType = null;

            switch (code)
            {
                case COM.SettingsCallbackFunction.Get:
                    delegateType = typeof(Delegate_for_RetrieveSettings);
                    break;
                case COM.SettingsCallbackFunction.Set:
                    delegateType = typeof(Delegate_for_StoreSettings);
                    break;
            }

            // The wrapped delegate is then stored by the Delegate overload, whose cast always
            // matches because the type was chosen from the same code.
            RegisterCallback(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, delegateType));
        }

        /// <summary>
        /// Stores the delegate for Get or Set and replaces any earlier one; other codes are
        /// ignored. The cast throws InvalidCastException unless the delegate is exactly the nested
        /// type for the code, even if another delegate type has the same signature.
        /// </summary>
        public void RegisterCallback(COM.SettingsCallbackFunction code, Delegate method)
        {
            switch (code)
            {
                case COM.SettingsCallbackFunction.Get:
                    this.retrieveSettings = (Delegate_for_RetrieveSettings)method;
                    break;
                case COM.SettingsCallbackFunction.Set:
                    this.storeSettings = (Delegate_for_StoreSettings)method;
                    break;
            }
        }

        /// <summary>
        /// Throws NullReferenceException when no Set callback has been registered; otherwise it
        /// returns the callback's result unchanged.
        /// </summary>
        public bool StoreSettings(COM.IAccessSettings settings)
        {
            return (storeSettings(this.SessionId, settings));
        }

        /// <summary>
        /// Needs a registered Get callback in the same way, and the settings come straight from
        /// that callback.
        /// </summary>
        public COM.IAccessSettings RetrieveSettings()
        {
            return (retrieveSettings(this.SessionId));
        }

        /// <summary>
        /// Public, so these can also be assigned directly, bypassing RegisterCallback.
        /// </summary>
        public Delegate_for_StoreSettings storeSettings;
        public Delegate_for_RetrieveSettings retrieveSettings;
  
        /// <summary>
        /// When a native pointer is wrapped, these signatures decide how the session id and
        /// settings are marshalled to the native function.
        /// </summary>
        public delegate bool Delegate_for_StoreSettings(int sessionUniqueId, Obrotro.RedirectionManager.COM.IAccessSettings settings);
        public delegate Obrotro.RedirectionManager.COM.IAccessSettings Delegate_for_RetrieveSettings(int sessionUniqueId);


        #region Overrides of base class

        /// <summary>
        /// Empty, so any data the base class delivers is dropped.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
        }

        protected override void PipeStateChange(bool newActiveState)
        {
        }
        #endregion
    }

    /// <summary>
    /// Same shape as TWAINAccessManager, but with its own delegate fields, so registering on one
    /// manager does not affect another.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("658E5786-169F-4A12-942D-216C5F4A27C4")]
    public sealed class FileAccessManager : RedirectionManagerBase, Obrotro.RedirectionManager.COM.IAccessManager
    {
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public FileAccessManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "CTXFLACCSS", parent, false)
        {
            CdfLogger.TraceEntryExitLog("FileAccessManager::FileAccessManager : Entry and Exit");
        }

        /// <summary>
        /// A code other than Get or Set leaves delegateType null, and the marshalling call throws.
        /// </summary>
        public void RegisterCallback(COM.SettingsCallbackFunction code, IntPtr ptrNativeFunction)
        {
            Type delegateType = null;

            switch (code)
            {
                case COM.SettingsCallbackFunction.Get:
                    delegateType = typeof(Delegate_for_RetrieveSettings);
                    break;
                case COM.SettingsCallbackFunction.Set:
                    delegateType = typeof(Delegate_for_StoreSettings);
                    break;
            }

            RegisterCallback(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, delegateType));
        }

        public void RegisterCallback(COM.SettingsCallbackFunction code, Delegate method)
        {
            switch (code)
            {
                case COM.SettingsCallbackFunction.Get:
                    this.retrieveSettings = (Delegate_for_RetrieveSettings)method;
                    break;
                case COM.SettingsCallbackFunction.Set:
                    this.storeSettings = (Delegate_for_StoreSettings)method;
                    break;
            }
        }

        /// <summary>
        /// As with the TWAIN manager, this throws NullReferenceException before a Set callback is
        /// registered.
        /// </summary>
        public bool StoreSettings(COM.IAccessSettings settings)
        {
            return (storeSettings(this.SessionId, settings));
        }

        public COM.IAccessSettings RetrieveSettings()
        {
            return (retrieveSettings(this.SessionId));
        }

        public Delegate_for_StoreSettings storeSettings;
        public Delegate_for_RetrieveSettings retrieveSettings;

        public delegate bool Delegate_for_StoreSettings(int sessionUniqueId, Obrotro.RedirectionManager.COM.IAccessSettings settings);
        public delegate Obrotro.RedirectionManager.COM.IAccessSettings Delegate_for_RetrieveSettings(int sessionUniqueId);


        #region Overrides of base class

        protected override void ProcessData(byte[] data)
        {
        }

        protected override void PipeStateChange(bool newActiveState)
        {
        }
        #endregion
    }

    /// <summary>
    /// Packed layout: bits 0-1 hold the level, 0x4 is Remember, 0x8 means disabled and 0x10 means
    /// remembering is disabled.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("1AAB6B53-7918-406B-B1F5-27B4CCC4B6D8")]
    public class AccessSettings : COM.IAccessSettings
    {
        /// <summary>
        /// The member values equal the two-bit codes. GetAbsoluteValue can therefore OR in the cast
        /// level directly, and SetAbsoluteValue's switch maps each code back.
        /// </summary>
        public enum SecurityLevel
        {
            Prompt = 0x00000000,
            Read = 0x00000001,
            Read_Write = 0x00000002,
            None = 0x00000003
        }

        private SecurityLevel _securitySetting;
        private bool _enabled;
        private bool _remember;
        private bool _allowPersist;

        public SecurityLevel securitySetting
        {
            get { return this._securitySetting; }
            set { this._securitySetting = value; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool Remember
        {
            get { return _remember; }
            set { _remember = value; }
        }

        public bool AllowPersist
        {
            get 
            {
                return _allowPersist;
            }
            set
            {
                _allowPersist = value;
            }
        }

        /// <summary>
        /// A default object is disabled, not remembered, not persistable and at level None, so its
        /// GetAbsoluteValue is 3.
        /// </summary>
        public AccessSettings()
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings : Entry");
            this.Enabled = false;
            this.Remember = false;
            this.securitySetting = SecurityLevel.None;
            this.AllowPersist = false;
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings : Exit");
        }

        /// <summary>
        /// Every field gets a value, because SetAbsoluteValue assigns each flag and its switch
        /// covers all four values of the low two bits.
        /// </summary>
        public AccessSettings(int value)
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings(int) : Entry ({0})", value);
            this.SetAbsoluteValue(value);
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings(int) : Exit");
        }

        /// <summary>
        /// Only remember and the level are written back; Enabled and AllowPersist are left out. For
        /// example Remember with Read_Write gives 0x4 | 0x2 = 6.
        /// </summary>
        public int GetAbsoluteValue()
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::GetAbsoluteValue : Entry");

            uint result = 0;

            if (Remember)
            {
                result |= REMEMBER;
            }

            // No mask is applied, but a named level is 0 to 3 and only touches bits 0-1. A round
            // trip drops 0x8 and 0x10: SetAbsoluteValue(0x1D) followed by GetAbsoluteValue gives
            // 0x5.
            result |= (uint)this.securitySetting; 
            
            CdfLogger.TraceEntryExitLog("AccessSettings::GetAbsoluteValue : Exit ({0})", result);
            return (int)result;
        }

        /// <summary>
        /// The disabled and disable-remembering bits are inverted: a clear bit means enabled or
        /// persistable. For example 0x15 sets Remember, Enabled, AllowPersist false and level Read.
        /// </summary>
        public void SetAbsoluteValue(int value)
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::SetAbsoluteValue : Entry ({0})", value);
            // Bits above 0x10 are ignored, and a negative value is read the same way through its
            // low bits.
            this.Remember = ((value & REMEMBER) != 0);
            this.Enabled = ((value & DISABLED) == 0);
            this.AllowPersist = ((value & DISABLE_REMEMBERING) == 0);

            // The two low bits give exactly four cases, so the level is always reassigned; for
            // example 6 & 0x3 = 2 selects Read_Write.
            switch (value & 0x3)
            {
                case 0:
                    this.securitySetting = SecurityLevel.Prompt;
                    break;
                case 1:
                    this.securitySetting = SecurityLevel.Read;
                    break;
                case 2:
                    this.securitySetting = SecurityLevel.Read_Write;
                    break;
                case 3:
                    this.securitySetting = SecurityLevel.None;
                    break;
            }

            CdfLogger.TraceEntryExitLog("AccessSettings::SetAbsoluteValue : Exit");
        }

        /// <summary>
        /// Same effect as assigning Enabled, and GetAbsoluteValue never carries the enabled state.
        /// </summary>
        public void SetEnabled(bool value)
        {
            this.Enabled = value;
        }


        /// <summary>
        /// REMEMBER is the only flag GetAbsoluteValue writes back. DISABLED and DISABLE_REMEMBERING
        /// are only read, with inverted meaning.
        /// </summary>
        const uint REMEMBER = 0x00000004;
        const uint DISABLED = 0x00000008;
        const uint DISABLE_REMEMBERING = 0x00000010;
    }

    /// <summary>
    /// Behaves like FileAccessManager apart from the string passed to the base constructor, and
    /// keeps its own callback fields.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("B5DB8ED9-5CC9-4B51-A520-EEE3ED2AACA6")]
    public sealed class AudioAccessManager : RedirectionManagerBase, Obrotro.RedirectionManager.COM.IAccessManager
    {
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public AudioAccessManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "CTXADACCSS", parent, false)
        {
            CdfLogger.TraceEntryExitLog("AudioAccessManager::AudioAccessManager : Entry and Exit");
        }

        /// <summary>
        /// delegateType stays null for an unknown code, and the marshalling call then throws.
        /// </summary>
        public void RegisterCallback(COM.SettingsCallbackFunction code, IntPtr ptrNativeFunction)
        {
            Type delegateType = null;

            switch (code)
            {
                case COM.SettingsCallbackFunction.Get:
                    delegateType = typeof(Delegate_for_RetrieveSettings);
                    break;
                case COM.SettingsCallbackFunction.Set:
                    delegateType = typeof(Delegate_for_StoreSettings);
                    break;
            }

            RegisterCallback(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, delegateType));
        }

        public void RegisterCallback(COM.SettingsCallbackFunction code, Delegate method)
        {
            switch (code)
            {
                case COM.SettingsCallbackFunction.Get:
                    this.retrieveSettings = (Delegate_for_RetrieveSettings)method;
                    break;
                case COM.SettingsCallbackFunction.Set:
                    this.storeSettings = (Delegate_for_StoreSettings)method;
                    break;
            }
        }

        /// <summary>
        /// Throws NullReferenceException until a Set callback is registered.
        /// </summary>
        public bool StoreSettings(COM.IAccessSettings settings)
        {
            return (storeSettings(this.SessionId, settings));
        }

        public COM.IAccessSettings RetrieveSettings()
        {
            return (retrieveSettings(this.SessionId));
        }

        public Delegate_for_StoreSettings storeSettings;
        public Delegate_for_RetrieveSettings retrieveSettings;

        public delegate bool Delegate_for_StoreSettings(int sessionUniqueId, Obrotro.RedirectionManager.COM.IAccessSettings settings);
        public delegate Obrotro.RedirectionManager.COM.IAccessSettings Delegate_for_RetrieveSettings(int sessionUniqueId);

        #region Overrides of base class

        /// <summary>
        /// Empty, as in the other access managers: channel data and pipe changes are ignored.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
        }

        protected override void PipeStateChange(bool newActiveState)
        {
        }
        #endregion
    }
}
