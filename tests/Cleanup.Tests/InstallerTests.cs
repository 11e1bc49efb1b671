/*
 * Checks the installer end to end on the shared user profile. Machine.Install writes an uninstall
 * entry, an icon, shortcuts and a file type, and the first test reads each one back. It then
 * passes a LocalResource pointing at the same key to InstallAPI.Uninstall, which must remove all
 * of it. The other tests cover the native key used when there is no uninstall entry, and the
 * bounded removal of empty folders.
 */
using System.IO;
using System.Linq;
using Dazzle;
using Dazzle.Install;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using Microsoft.Win32;
using Xunit;

public class InstallerTests
{
    public InstallerTests()
    {
        Machine.Reset();
    }

    [Fact]
    public void InstallThenUninstallLeavesNothingBehind()
    {
        InstallerJob job = Machine.Install("s1.App1");
        string key = job.AddRemoveProgramsRegistryKey;
        // The uninstall key is the rid under Uninstall; CleanupTests relies on this layout.
        Assert.Equal(Machine.Uninstall + @"\s1.App1", key);
        Assert.Equal("s1.App1", Machine.Read(Registry.CurrentUser, key, "ObrotroID"));
        Assert.Equal("T-s1.App1", Machine.Read(Registry.CurrentUser, key, "Thumbprint"));
        string icon = (string)Machine.Read(Registry.CurrentUser, key, "DisplayIcon");
        Assert.True(File.Exists(icon));

        string programs = Utils.GetCurrentUserProgramsDir();
        // PathUnderProgramsMenu is "Store s1.App1\Tools", so the search must be recursive, and
        // Single demands exactly one shortcut.
        IShortcut startMenu = Shortcuts.GetShortcuts(Path.Combine(programs, "Store s1.App1"), SearchOption.AllDirectories).Single();
        Assert.EndsWith(Path.Combine("Tools", "App s1.App1.lnk"), startMenu.Location);
        Assert.Equal(InstallAPI.LauncherPath, startMenu.TargetPath);
        // The same launcher form as the Launch shortcut that the clean-up test expects to be
        // removed.
        Assert.Equal("-launch \"s1.App1\"", startMenu.Arguments);
        Assert.Equal(icon, startMenu.IconLocation);
        Assert.Single(Shortcuts.GetShortcuts(Path.Combine(Machine.Desktop, "Apps s1.App1"), SearchOption.TopDirectoryOnly));

        // The class name is a fixed prefix, the rid s1.App1 and the file type name Docs1.App1
        // ("Doc" + rid), joined by dots.
        const string progId = @"Dazzle.s1.App1.Docs1.App1";
        Assert.Equal(progId, Machine.Read(Registry.CurrentUser, @"Software\Classes\.ds1.App1", ""));
        Assert.Equal("", Machine.Read(Registry.CurrentUser, @"Software\Classes\.ds1.App1\OpenWithProgids", progId));
        // Only the start is pinned, so text the installer appends after the launch argument is not
        // checked.
        Assert.StartsWith("\"" + InstallAPI.LauncherPath + "\" -launch \"s1.App1\"",
            (string)Machine.Read(Registry.CurrentUser, @"Software\Classes\" + progId + @"\shell\open\command", ""));

        var installed = new LocalResource(null, "s1.App1", SubscriptionState.Subscribed, "App", "desc", icon, null, key, null, true, true, null);
        Assert.Equal("T-s1.App1", installed.LocalThumbprint);
        InstallAPI.Uninstall(installed);

        // Uninstall clears LocalRegistryKey on the resource it was given.
        Assert.Null(installed.LocalRegistryKey);
        Assert.False(Machine.Exists(Registry.CurrentUser, key));
        Assert.False(Directory.Exists(Path.GetDirectoryName(icon)));
        Assert.False(Directory.Exists(Path.Combine(programs, "Store s1.App1")));
        // The emptied Store folder goes, but the Programs folder itself is the limit and stays.
        Assert.True(Directory.Exists(programs));
        Assert.False(Directory.Exists(Path.Combine(Machine.Desktop, "Apps s1.App1")));
        Assert.False(Machine.Exists(Registry.CurrentUser, @"Software\Classes\" + progId));
        Assert.False(Machine.Exists(Registry.CurrentUser, @"Software\Classes\.ds1.App1"));
    }

    [Fact]
    public void AnAppWithoutUninstallEntryIsKeptAsANativeAppAndRadeNeedsADownload()
    {
        // With CreateUninstallEntry false, the key lands under Native. A rade client type makes
        // Install report Installed_DownloadRequired instead of plain success.
        var job = new InstallerJob { CtxId = "s1.Stream", CreateUninstallEntry = false, ClientTypes = new[] { "rade", "ica30" } };
        Assert.Equal(InstallerJob.Status.Installed_DownloadRequired, InstallAPI.Install(job));
        Assert.Equal(@"Software\Obrotro\Dazzle\Native\s1.Stream", job.AddRemoveProgramsRegistryKey);
        // True for the rade app; false for an app with only ica30 and for a null key.
        Assert.True(Dazzle.Install.Env.Installer.GetRadeDeployApp_ByReg(job.AddRemoveProgramsRegistryKey));

        InstallerJob ica = Machine.Install("s1.Ica");
        Assert.False(Dazzle.Install.Env.Installer.GetRadeDeployApp_ByReg(ica.AddRemoveProgramsRegistryKey));
        Assert.False(Dazzle.Install.Env.Installer.GetRadeDeployApp_ByReg(null));
    }

    [Fact]
    public void EmptyFoldersAreRemovedUpToTheRootOnly()
    {
        string root = Path.Combine(Utils.GetCurrentUserProgramsDir());
        string deep = Path.Combine(root, "A", "B", "C");
        Directory.CreateDirectory(deep);
        Machine.File(Path.Combine(root, "A", "keep.lnk"));
        string outside = Path.Combine(Machine.Desktop, "Outside");
        Directory.CreateDirectory(outside);

        // Trace: C is empty and goes, then B, and A still holds keep.lnk, so the walk stops there.
        // The null entry in the root list is tolerated.
        Uninstaller.RemoveEmptyParentFoldersAbove(deep, new[] { root, null });
        // Outside lies under no root, so it is kept although empty.
        Uninstaller.RemoveEmptyParentFoldersAbove(outside, new[] { root });

        Assert.False(Directory.Exists(Path.Combine(root, "A", "B")));
        Assert.True(Directory.Exists(Path.Combine(root, "A")));
        Assert.True(Directory.Exists(outside));
    }
}
