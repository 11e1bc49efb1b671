/*
 * Shortcut placement and naming rules plus install, reinstall and removal policies for a
 * provider's apps. Placement covers whether shortcuts go to the Start menu, the desktop or both,
 * how categories shape the folder paths, and how names are formatted. Every member here is
 * read-only except IsMandatory.
 */
using System.Windows;

namespace Dazzle.Model
{
    // These settings are specified by the Store Admin and sent down on the discovery document
    public interface IProviderSettings
    {
        bool UseCategoryAsStartMenuPath { get; }
        bool UseCategoryAsDesktopPath { get; }
        bool UseDifferentPathsforStartmenuAndDesktop { get; }
        bool UseLegacyIconForFTA { get; }
        string StartMenuRootUnderPrograms { get; }
        string DesktopRoot { get; }

        bool PutShortcutsInStartMenu { get; }
        bool PutShortcutsOnDesktop { get; }

        string DesktopNameFormatString { get; }
        string StartMenuNameFormatString { get; }

        bool SilentlyUninstallRemovedResources { get; }
        bool AutoInstallSubscribedApps { get; }
        bool DontWarnOfRemovedResources { get; }
        bool DontCreateAddRemoveEntry { get; }
        bool AutoReinstallModifiedApps { get; }
        bool AutoRemoveUnsubscribedApps { get; }
        bool TreatAsMandatory { get; }
        bool UnsubscribeOnUninstall { get; }
        bool UseLegacyStore { get; }

        /// <summary>
        /// The only writable member, separate from the read-only TreatAsMandatory.
        /// </summary>
        bool IsMandatory { get; set; }

        bool EnableStartMenuFolder { get; }
    }
}
