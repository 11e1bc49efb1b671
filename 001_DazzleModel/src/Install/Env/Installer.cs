using Microsoft.Win32;

namespace Dazzle.Install.Env
{
    public class Installer
    {
        internal const string RadeDeployAppValue = "RadeDeployApp";

        /// <summary>
        /// True when the app installed at registryKey (under HKCU) is deployed to stream for
        /// offline use.
        /// </summary>
        public static bool GetRadeDeployApp_ByReg(string registryKey)
        {
            if (string.IsNullOrEmpty(registryKey))
                return false;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryKey))
            {
                bool rade;
                return bool.TryParse(key?.GetValue(RadeDeployAppValue) as string, out rade) && rade;
            }
        }
    }
}
