using System;
using System.Windows.Forms;

namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// The host's parent window, as owner of the managers' message boxes.
    /// </summary>
    public sealed class Win32WindowHandle : IWin32Window
    {
        public Win32WindowHandle(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }
    }
}
