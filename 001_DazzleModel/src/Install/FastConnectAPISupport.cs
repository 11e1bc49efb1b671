using Microsoft.Win32;

namespace Dazzle.Install.FastConnect
{
    /// <summary>
    /// What the FastConnect API tells its callers about reconnects in progress.
    /// </summary>
    public class FastConnectAPISupport
    {
        public static FastConnectAPISupport FastConnectSupport { get; } = new FastConnectAPISupport();

        /// <summary>
        /// Publishes how many sessions a reconnect is starting, for IsReconnectInProgress.
        /// </summary>
        public void InitialiseFcIsReconnectInProgressSessionSupport(int sessionCount)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle\FastConnect"))
                key.SetValue("ReconnectInProgressSessions", sessionCount, RegistryValueKind.DWord);
        }
    }
}
