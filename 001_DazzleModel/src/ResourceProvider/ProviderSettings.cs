/*
 * Reads a store's settings from string values under a subkey of the current user's registry hive.
 * Text opens the key and reads one value on every call, falling back to the default when the key
 * path is null, the key is missing or the value is absent. Flag builds on Text with bool.TryParse,
 * so any text other than true or false gives the default. Each property reads the registry again
 * on every get, except IsMandatory, which is read only when ReInit runs.
 */
using System;
using System.IO;
using System.Linq;
using Dazzle.Model;
using Microsoft.Win32;

namespace Dazzle.ResourceProvider
{
    /// <summary>
    /// A store's settings, read from its Properties key under HKCU, where config.xml's folder
    /// display settings are written. Each value has its own name, but for the Start menu and
    /// desktop roots, which are StartMenuDir and DesktopDir.
    /// </summary>
    public class ProviderSettings : IProviderSettings
    {
        /// <summary>
        /// Null means there is no key, so every setting returns its default.
        /// </summary>
        string keyPath;

        public ProviderSettings(string keyPath)
        {
            ReInit(keyPath);
        }

        public void ReInit(string keyPath)
        {
            this.keyPath = keyPath;
            // This is read once per ReInit, so a later registry change reaches IsMandatory only
            // when ReInit is called again; until then the setter can overwrite it in memory.
            IsMandatory = Flag("IsMandatory", false);
        }

        string Text(string name, string defaultValue)
        {
            if (keyPath == null)
                return defaultValue;
            // A missing key makes OpenSubKey return null, and the null-conditionals turn that into
            // the default. The value goes through ToString, so a DWORD 1 arrives as "1".
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
                return key?.GetValue(name)?.ToString() ?? defaultValue;
        }

        bool Flag(string name, bool defaultValue)
        {
            bool value;
            // TryParse accepts true or false in any case, so "True" gives true, while "1" or "yes"
            // fall back to defaultValue.
            return bool.TryParse(Text(name, null), out value) ? value : defaultValue;
        }

        public bool UseCategoryAsStartMenuPath => Flag("UseCategoryAsStartMenuPath", false);
        public bool UseCategoryAsDesktopPath => Flag("UseCategoryAsDesktopPath", false);
        public bool UseDifferentPathsforStartmenuAndDesktop => Flag("UseDifferentPathsforStartmenuAndDesktop", false);
        public bool UseLegacyIconForFTA => Flag("UseLegacyIconForFTA", false);
        public string StartMenuRootUnderPrograms => Text("StartMenuDir", "");
        public string DesktopRoot => Text("DesktopDir", "");
        public bool PutShortcutsInStartMenu => Flag("PutShortcutsInStartMenu", false);
        public bool PutShortcutsOnDesktop => Flag("PutShortcutsOnDesktop", false);
        public string DesktopNameFormatString => Text("DesktopNameFormatString", "{0}");
        public string StartMenuNameFormatString => Text("StartMenuNameFormatString", "{0}");
        public bool SilentlyUninstallRemovedResources => Flag("SilentlyUninstallRemovedResources", false);
        public bool AutoInstallSubscribedApps => Flag("AutoInstallSubscribedApps", false);
        public bool DontWarnOfRemovedResources => Flag("DontWarnOfRemovedResources", false);
        public bool DontCreateAddRemoveEntry => Flag("DontCreateAddRemoveEntry", false);
        public bool AutoReinstallModifiedApps => Flag("AutoReinstallModifiedApps", false);
        public bool AutoRemoveUnsubscribedApps => Flag("AutoRemoveUnsubscribedApps", false);
        public bool TreatAsMandatory => Flag("TreatAsMandatory", false);
        public bool UnsubscribeOnUninstall => Flag("UnsubscribeOnUninstall", false);
        public bool UseLegacyStore => Flag("UseLegacyStore", false);
        /// <summary>
        /// This is the only flag that defaults to true, so a store without the value still gets the
        /// resource's own Start menu folder.
        /// </summary>
        public bool EnableStartMenuFolder => Flag("EnableStartMenuFolder", true);
        public bool IsMandatory { get; set; }

        /// <summary>
        /// A Start menu folder is relative to Programs; one inside Programs\Startup would start its
        /// apps at logon, so the Startup part is taken off.
        /// </summary>
        public static string EnsureDirectoryIsNotUnderStartup(string folder)
        {
            // SkipWhile drops only the leading Startup parts: "Startup\Tools" becomes "Tools" and
            // "Startup/Startup/A" becomes "A", while "Tools\Startup" is kept. Both slash kinds
            // split, and empty parts go, so "\A\\B\" becomes "A\B".
            var parts = folder.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .SkipWhile(part => part.Equals("Startup", StringComparison.OrdinalIgnoreCase));
            return string.Join("\\", parts);
        }
    }
}
