/*
 * Installs and uninstalls store apps for the current user and checks what the install leaves
 * behind. Each test builds a store through the shared Store fixture and refreshes it to get
 * resources in the server's order. It then installs one or more of them and checks the uninstall
 * registry entry, the shortcut files, the icon files, the file types and the subscription state.
 * The fixture deletes its registry subtree and the store directory on dispose, so every test
 * starts with nothing installed.
 */
using System;
using System.IO;
using System.Linq;
using Dazzle;
using Dazzle.Install;
using Dazzle.Model;
using Dazzle.PNAgent;
using Microsoft.Win32;
using Xunit;

public class InstallTests : IDisposable
{
    readonly Store store = new Store();

    public void Dispose() => store.Dispose();

    /// <summary>
    /// Writes a value under the store's Properties subkey, creating that subkey if it is absent;
    /// the tests rely on it to change how shortcuts are named and when reinstalls are asked for.
    /// </summary>
    static void Property(PNAgentClient client, string name, string value)
    {
        using (RegistryKey properties = Registry.CurrentUser.CreateSubKey(client.RegistryKeyUnderCU + @"\Properties"))
            properties.SetValue(name, value);
    }

    [Fact]
    public void InstallMakesShortcutsEntryFileTypesIconAndProperties()
    {
        PNAgentClient client = store.Create();
        PNAResource notepad = store.Refresh(client)[0];
        // Each format gets the app name as {0} and the store name as {1}. Notepad in Test store
        // therefore becomes "Notepad (Test store)" on the Start menu and "Notepad on Test store"
        // on the desktop.
        Property(client, "StartMenuNameFormatString", "{0} ({1})");
        Property(client, "DesktopNameFormatString", "{0} on {1}");

        Assert.Equal(InstallerJob.Status.Installed_NoDownload, notepad.Install(true, false));

        Assert.Equal(SubscriptionState.LogicallyGot, notepad.State);
        string key = notepad.LocalRegistryKey;
        // The entry sits under the Uninstall key, named from the RID with spaces turned into
        // underscores by InstallKey.
        Assert.Equal(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallKey(notepad), key);
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(key))
        {
            Assert.Equal(notepad.RID, entry.GetValue("ObrotroID"));
            Assert.Equal(notepad.GetThumbprint(), entry.GetValue("Thumbprint"));
            Assert.Equal("True", entry.GetValue("ShowOnDesktop"));
            Assert.Equal("True", entry.GetValue("ShowOnStartmeu"));
            Assert.Equal("Tools", entry.GetValue("StartmenuFolder"));
            // DisplayIcon holds the path of an icon file written by the install; only the first
            // six bytes of that file are compared.
            byte[] icon = File.ReadAllBytes((string)entry.GetValue("DisplayIcon"));
            Assert.Equal(new byte[] { 0, 0, 1, 0, 2, 0 }, icon.Take(6));
        }
        // The shortcut goes under the Store Apps root and then the app's Tools Start menu folder,
        // and it points at the launcher, not at the app itself.
        string startMenu = Path.Combine(Utils.GetCurrentUserProgramsDir(), "Store Apps", "Tools", "Notepad (Test store).lnk");
        Assert.Equal(InstallAPI.LauncherPath, Shortcuts.Read(startMenu).TargetPath);
        Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Notepad on Test store.lnk")));
        // Each of the app's extensions gets a class whose default value starts with "Dazzle.", so
        // those file types open through the store app.
        foreach (string extension in new[] { ".txt", ".log" })
            using (RegistryKey type = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + extension))
                Assert.StartsWith("Dazzle.", (string)type.GetValue(""));
    }

    /// <summary>
    /// For example, a RID of "abc.Office Desktop" gives the key name "abc.Office_Desktop".
    /// </summary>
    static string InstallKey(IResource resource) => resource.RID.Replace(' ', '_');

    [Fact]
    public void UninstallingAnAppLeavesTheIconOfTheSameNamedAppFromAnotherStore()
    {
        // Two stores on the same server each list their own Notepad, so the two installs share an
        // app name but get separate entries and icon files.
        PNAResource first = store.Refresh(store.Create())[0];
        PNAResource second = store.Refresh(store.Create())[0];
        first.Install(true, false);
        second.Install(true, false);
        string firstIcon = DisplayIcon(first), secondIcon = DisplayIcon(second);

        // Only the first store's icon may disappear; the second assertion shows that the uninstall
        // does not remove icons by app name alone.
        InstallAPI.Uninstall(first);

        Assert.False(File.Exists(firstIcon));
        Assert.True(File.Exists(secondIcon));
    }

    static string DisplayIcon(IResource resource)
    {
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(resource.LocalRegistryKey))
            return (string)entry.GetValue("DisplayIcon");
    }

    [Fact]
    public void AStreamedAppNeedsADownloadAndAFailedInstallIsMarked()
    {
        PNAgentClient client = store.Create();
        var resources = store.Refresh(client);
        // Index 3 is Reports, which is listed with client type rade, so the install reports that a
        // download is required and the state becomes ready to update.
        PNAResource reports = resources[3];
        Assert.Equal(InstallerJob.Status.Installed_DownloadRequired, reports.Install(true, false));
        Assert.True(reports.State.ReadyToUpdate());

        // Replacing the Icons directory with a plain file blocks the icon write for the next
        // install. Calculator's install must then return Error and leave neither LogicallyGot nor
        // Adding set.
        string icons = Path.Combine(Config.AnthemStoreDirectory, "Icons");
        Directory.Delete(icons, true);
        File.WriteAllText(icons, "in the way");
        PNAResource calculator = resources[1];
        Assert.Equal(InstallerJob.Status.Error, calculator.Install(true, false));
        Assert.False(calculator.State.HasAnyFlag(SubscriptionState.LogicallyGot | SubscriptionState.Adding));
    }

    [Fact]
    public void ReinstallIsRequiredWhenTheThumbprintChanged()
    {
        PNAgentClient client = store.Create();
        PNAResource notepad = store.Refresh(client)[0];
        notepad.Install(true, false);
        Assert.False(notepad.RequiresReinstall());

        // Turning on AutoReinstallModifiedApps alone asks for nothing. A reinstall is reported
        // only after a refresh brings server data that changes the thumbprint, here a new app
        // name.
        Property(client, "AutoReinstallModifiedApps", "true");
        Assert.False(notepad.RequiresReinstall());
        store.Edit("apps.xml", apps => apps.Elements("AppData").First().Element("FName").Value = "Notepad Plus");
        client.RefreshResources(new System.Collections.Generic.List<IResource> { notepad }, RefreshMode.Network, false, null);
        Assert.True(notepad.RequiresReinstall());

        // A LocalThumbprint that no longer matches also asks for a reinstall, until
        // MarkNotSubscribed drops the app's subscription.
        notepad.LocalThumbprint = "reinstall-to-recreate-shortucts";
        Assert.True(notepad.RequiresReinstall());
        notepad.MarkNotSubscribed();
        Assert.False(notepad.RequiresReinstall());
    }
}
