/*
 * Runs the whole clean-up through Control.Cleanup on a machine seeded by Machine. It then checks
 * which registry keys, values, files, shortcuts and processes were removed and which were kept.
 * The constructor resets the machine, so each test sees only what it seeds itself. The first test
 * seeds something for every step named in its comments, plus near misses that must survive. The
 * second shows that a CleanupDisable list turns steps off and that a throwing step does not stop
 * later ones. The last checks the window texts.
 */
using System;
using System.IO;
using System.Linq;
using Cleanup;
using Dazzle;
using Dazzle.Install;
using Microsoft.Win32;
using Xunit;

public class CleanupTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so Reset runs before each one.
    /// </summary>
    public CleanupTests()
    {
        Machine.Reset();
    }

    /// <summary>
    /// Only the location, target and arguments vary in these tests; the last three arguments are
    /// always null.
    /// </summary>
    static void Shortcut(string folder, string name, string target, string arguments = "")
    {
        Shortcuts.Create(Path.Combine(folder, name + ".lnk"), target, arguments, null, null, null);
    }

    [Fact]
    public void CleanupRemovesWhatEachStepNamesAndLeavesTheNotedDirectories()
    {
        // apps and rade: installed apps, one of them a native app that streams
        string installed = Machine.Install("s1.App1").AddRemoveProgramsRegistryKey;
        // With no uninstall entry and the rade client type, InstallerTests shows the key goes
        // under the Native subkey rather than Uninstall, so the clean-up must reach that location
        // too.
        string native = Machine.Install("s1.App2", uninstallEntry: false, clientType: "rade").AddRemoveProgramsRegistryKey;
        // apps_dirty: shortcuts into the client's folders or to its launcher, an orphaned
        // uninstall entry, and things that are not the client's
        Shortcut(Machine.Desktop, "Stub", Path.Combine(Config.CommonStubDirectory, "App.exe"));
        Shortcut(Machine.QuickLaunch, "Launch", @"C:\Program Files\Obrotro\SelfService.exe", "-launch \"s2.App\"");
        Shortcut(Machine.Desktop, "Editor", @"C:\Tools\editor.exe");
        // Carries the same ID value the installer writes (see InstallerTests) but has no app
        // behind it, so it is removed. Other has no such value and stays.
        Machine.Value(Registry.CurrentUser, Machine.Uninstall + @"\Orphan", "ObrotroID", "s3.Orphan");
        Machine.Value(Registry.CurrentUser, Machine.Uninstall + @"\Other", "DisplayName", "Other");
        // defaultfta and fta_dirty: the client's default handler and classes
        Machine.Value(Registry.CurrentUser, @"Software\Classes\.pdf", "DazzleFTAChoice", "1");
        // The extension's default points at the client's class. Both this value and the choice
        // value must go, while the OpenWithProgids entry for another handler is kept.
        Machine.Value(Registry.CurrentUser, @"Software\Classes\.pdf", "", "DazzleDefaultFTA.pdf");
        Machine.Value(Registry.CurrentUser, @"Software\Classes\.pdf\OpenWithProgids", "Reader.pdf", "");
        Machine.Value(Registry.CurrentUser, @"Software\Classes\DazzleDefaultFTA.pdf", "", "PDF");
        Machine.Value(Registry.CurrentUser, @"Software\Classes\Old.Dazzle.Type", "", "stale");
        // Only Handler is expected to disappear, while Editor on the same key survives, so this
        // step works value by value and does not delete the extension key.
        Machine.Value(Registry.CurrentUser, @"Software\Classes\.log", "Handler", "dazzle.log");
        Machine.Value(Registry.CurrentUser, @"Software\Classes\.log", "Editor", "editor.exe");
        // legacy, cache and authman
        string backup = Machine.File(Path.Combine(Config.AnthemStoreDirectory, "Backup-1.xml"));
        // One file per cache folder; every one of them must be gone afterwards.
        string[] cached = new[] { Config.CacheDirectory, Config.RawCacheDir, Config.ImageCacheDir, Config.TempDirectory, Config.AnthemLocalStoreDirectory }
            .Select(d => Machine.File(Path.Combine(d, "data"))).ToArray();
        // Data, Logs and Tracing must vanish whole, while the sibling Program Files folder under
        // the same parent keeps its file, so only named subfolders are deleted.
        string[] authMan = new[] { "Data", "Logs", "Tracing" }.Select(d => Machine.File(@"%LOCALAPPDATA%\Obrotro\AuthManager\" + d + @"\f")).ToArray();
        string leftAuthMan = Machine.File(@"%LOCALAPPDATA%\Obrotro\AuthManager\Program Files\f");
        // sspconfig, config and icaconfig: per-user settings
        Machine.Value(Registry.CurrentUser, @"Software\Obrotro\Dazzle\Sites\s1", "name", "Store");
        Machine.Value(Registry.CurrentUser, @"Software\Obrotro\Receiver", "UpgradeDone", "1");
        // This file must survive even though the registry key of the same name is removed.
        string leftReceiver = Machine.File(@"%LOCALAPPDATA%\Obrotro\Receiver\f");
        Machine.Value(Registry.CurrentUser, @"Software\Obrotro\ICA Client", "x", "1");
        // This value sits on the parent of the removed subkeys and must keep "7".
        Machine.Value(Registry.CurrentUser, @"Software\Obrotro", "ReceiverCleanUpId", "7");
        // vclockdown
        Machine.Value(Registry.LocalMachine, Control.ControlPath, "CLIPBOARD", "0");
        // process_dirty: a client process still running in this session
        string receiver = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Receiver");
        Directory.CreateDirectory(Path.GetDirectoryName(receiver));
        File.Copy("/bin/sleep", receiver);
        var running = System.Diagnostics.Process.Start(receiver, "60");
        // Proves the process is alive before the clean-up, so its later exit is caused by the
        // clean-up.
        Assert.False(running.WaitForExit(100));

        Control.Cleanup(false, false);

        // Gives the process_dirty step up to five seconds to end a sleep that would otherwise last
        // 60.
        Assert.True(running.WaitForExit(5000));

        Assert.False(Machine.Exists(Registry.CurrentUser, installed));
        Assert.False(Machine.Exists(Registry.CurrentUser, native));
        // The folders and file-type class made by Machine.Install must go along with the registry
        // entries.
        Assert.False(Directory.Exists(Path.Combine(Utils.GetCurrentUserProgramsDir(), "Store s1.App1")));
        Assert.False(File.Exists(Path.Combine(Machine.Desktop, "Apps s1.App2", "App_s1.App2.lnk")));
        Assert.False(Machine.Exists(Registry.CurrentUser, @"Software\Classes\Dazzle.s1.App1.Docs1.App1"));

        Assert.False(File.Exists(Path.Combine(Machine.Desktop, "Stub.lnk")));
        Assert.False(File.Exists(Path.Combine(Machine.QuickLaunch, "Launch.lnk")));
        Assert.True(File.Exists(Path.Combine(Machine.Desktop, "Editor.lnk")));
        Assert.False(Machine.Exists(Registry.CurrentUser, Machine.Uninstall + @"\Orphan"));
        Assert.True(Machine.Exists(Registry.CurrentUser, Machine.Uninstall + @"\Other"));

        Assert.Null(Machine.Read(Registry.CurrentUser, @"Software\Classes\.pdf", "DazzleFTAChoice"));
        Assert.Null(Machine.Read(Registry.CurrentUser, @"Software\Classes\.pdf", ""));
        Assert.Equal("", Machine.Read(Registry.CurrentUser, @"Software\Classes\.pdf\OpenWithProgids", "Reader.pdf"));
        Assert.False(Machine.Exists(Registry.CurrentUser, @"Software\Classes\DazzleDefaultFTA.pdf"));
        Assert.False(Machine.Exists(Registry.CurrentUser, @"Software\Classes\Old.Dazzle.Type"));
        Assert.Null(Machine.Read(Registry.CurrentUser, @"Software\Classes\.log", "Handler"));
        Assert.Equal("editor.exe", Machine.Read(Registry.CurrentUser, @"Software\Classes\.log", "Editor"));

        Assert.False(File.Exists(backup));
        // The whole store directory goes, not only the backup file in it.
        Assert.False(Directory.Exists(Config.AnthemStoreDirectory));
        Assert.All(cached, f => Assert.False(File.Exists(f)));
        Assert.All(authMan, f => Assert.False(Directory.Exists(Path.GetDirectoryName(f))));
        Assert.True(File.Exists(leftAuthMan));
        Assert.True(File.Exists(leftReceiver));

        Assert.False(Machine.Exists(Registry.CurrentUser, @"Software\Obrotro\Dazzle"));
        Assert.False(Machine.Exists(Registry.CurrentUser, @"Software\Obrotro\Receiver"));
        Assert.Equal("7", Machine.Read(Registry.CurrentUser, @"Software\Obrotro", "ReceiverCleanUpId"));
        Assert.False(Machine.Exists(Registry.CurrentUser, @"Software\Obrotro\ICA Client"));
        if (Control.IsRunningAsAdmin)
            Assert.Equal("*", Machine.Read(Registry.LocalMachine, Control.ControlPath, "CLIPBOARD"));
    }

    [Fact]
    public void CleanupDisableSuppressesAStepAndAFailingStepDoesNotStopTheNext()
    {
        // CleanupDisable is read from the local machine hive and holds step names separated by
        // spaces. With "config cache", the cache file and Receiver key stay while authman still
        // runs.
        string cache = Machine.File(Path.Combine(Config.CacheDirectory, "data"));
        string authMan = Machine.File(@"%LOCALAPPDATA%\Obrotro\AuthManager\Logs\f");
        Machine.Value(Registry.LocalMachine, @"Software\Obrotro\Dazzle", "CleanupDisable", "config cache");
        // InstallDir survives while Sites and FirstRunInstallDate go, so this step removes chosen
        // values and subkeys rather than the whole key.
        Machine.Value(Registry.CurrentUser, @"Software\Obrotro\Dazzle", "InstallDir", @"C:\Obrotro");
        Machine.Value(Registry.CurrentUser, @"Software\Obrotro\Dazzle\Sites\s1", "name", "Store");
        Machine.Value(Registry.CurrentUser, @"Software\Obrotro\Dazzle", "FirstRunInstallDate", "today");
        Machine.Value(Registry.CurrentUser, @"Software\Obrotro\Receiver", "UpgradeDone", "1");

        // With no HKCU Software\Classes at all the fta_dirty step throws; the steps after it run.
        Control.Cleanup(false, false);

        Assert.True(File.Exists(cache));
        Assert.True(Machine.Exists(Registry.CurrentUser, @"Software\Obrotro\Receiver"));
        Assert.False(File.Exists(authMan));
        Assert.Equal(@"C:\Obrotro", Machine.Read(Registry.CurrentUser, @"Software\Obrotro\Dazzle", "InstallDir"));
        Assert.False(Machine.Exists(Registry.CurrentUser, @"Software\Obrotro\Dazzle\Sites"));
        Assert.Null(Machine.Read(Registry.CurrentUser, @"Software\Obrotro\Dazzle", "FirstRunInstallDate"));
        // RunBlock returns false when the action throws and true when it returns, without letting
        // the exception out; this is how the next step still runs.
        Assert.False(Control.RunBlock("failing", "failing", () => throw new InvalidOperationException()));
        Assert.True(Control.RunBlock("working", "working", () => { }));
    }

    [Fact]
    public void TheWindowTextsComeFromTheEmbeddedResources()
    {
        // Exact strings are compared, so a resource edit must be matched here.
        Assert.Equal("Allow as administrator", Resource.Checkbox);
        Assert.Equal("OK", Resource.ok);
        Assert.Equal("Cancel", Resource.cancel);
        Assert.Equal("Obrotro Receiver Clean-up", Resource.Title);
    }
}
