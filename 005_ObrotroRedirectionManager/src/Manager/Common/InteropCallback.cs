/*
 * Turns native function pointers from the host into typed delegates, one per callback code passed
 * to RegisterCallback, and exposes wrappers the managers call. A wrapper whose function has not
 * been registered does nothing, and CreateChannelComms then returns false. Registering a code
 * again replaces its earlier delegate.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// The host's native functions, registered by code as function pointers and called by the
    /// managers as delegates.
    /// </summary>
    [ComVisible(true)]
    [Guid("e4fb958a-39a9-48f3-a994-d516ec7e5329")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class InteropCallback : IInteropCallback
    {
        /// <summary>
        /// Asks the host to connect the session's virtual channel to the named pipe; false when
        /// the channel is not there.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)]
        public delegate bool CreateChannelCommsFunction(int sessionUniqueId,
            [MarshalAs(UnmanagedType.LPWStr)] string channelName, [MarshalAs(UnmanagedType.LPWStr)] string pipeName);
        public delegate void WaitForUIShowupFunction(int sessionUniqueId);
        /// <summary>
        /// The bool is marshaled as a four-byte Win32 BOOL, matching the native signature.
        /// </summary>
        public delegate void StartOrEndSeamlessModalModeFunction(int sessionUniqueId, [MarshalAs(UnmanagedType.Bool)] bool start);

        /// <summary>
        /// Each field stays null until its code is registered, and the wrappers check for that
        /// before calling.
        /// </summary>
        CreateChannelCommsFunction createChannelComms;
        WaitForUIShowupFunction waitForUIShowup;
        StartOrEndSeamlessModalModeFunction startOrEndSeamlessModalMode;

        /// <summary>
        /// Codes this library does not call (GetGlobalChannelNumber, GetSessionMainWindow) are
        /// ignored.
        /// </summary>
        public void RegisterCallback(InteropCallbackFunction code, IntPtr ptrNativeFunction)
        {
            switch (code)
            {
                case InteropCallbackFunction.CreateChannelComms:
                    // The delegate does not keep the native function alive, so the host must keep
                    // the pointer valid while this object can call it. A zero pointer makes
                    // GetDelegateForFunctionPointer throw.
                    createChannelComms = (CreateChannelCommsFunction)Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, typeof(CreateChannelCommsFunction));
                    break;
                case InteropCallbackFunction.WaitForUIShowup:
                    waitForUIShowup = (WaitForUIShowupFunction)Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, typeof(WaitForUIShowupFunction));
                    break;
                case InteropCallbackFunction.StartOrEndSeamlessModalMode:
                    startOrEndSeamlessModalMode = (StartOrEndSeamlessModalModeFunction)Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, typeof(StartOrEndSeamlessModalModeFunction));
                    break;
            }
        }

        public bool CreateChannelComms(int sessionUniqueId, string channelName, string pipeName)
        {
            // The short-circuit makes an unregistered function give false instead of throwing a
            // NullReferenceException.
            return createChannelComms != null && createChannelComms(sessionUniqueId, channelName, pipeName);
        }

        public void WaitForUIShowup(int sessionUniqueId)
        {
            // The null-conditional call makes this a no-op until the host registers the function.
            waitForUIShowup?.Invoke(sessionUniqueId);
        }

        public void StartOrEndSeamlessModalMode(int sessionUniqueId, bool start)
        {
            startOrEndSeamlessModalMode?.Invoke(sessionUniqueId, start);
        }
    }
}
