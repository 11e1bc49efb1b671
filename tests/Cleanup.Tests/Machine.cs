/*
 * Seeds and clears the real current-user registry and folders that the installer and clean-up use.
 * Reset deletes every subtree those tests write. File and Value create entries along with any
 * missing parents, and Read and Exists report null or false for missing keys. Install drives
 * InstallAPI with one fixed app shape, named from the rid. The assembly attribute stops test
 * classes from running in parallel, because they all share these locations.
 */
using System;
using System.IO;
using Dazzle;
using Dazzle.Install;
using Dazzle.Model;
using Microsoft.Win32;
using Xunit;

// The tests share this user's registry and folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Puts things where the clean-up and the installer look, and empties those places again.
/// </summary>
static class Machine
{
    public const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Computed on every access; Reset deletes this folder, and File or CreateDirectory recreates
    /// it when needed.
    /// </summary>
    public static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    public static string QuickLaunch => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch");

    public static void Reset()
    {
        // With false, DeleteSubKeyTree does not throw for a missing key, so Reset also works on a
        // clean profile. Deleting all of Software\Classes is why the second clean-up test has no
        // Classes key.
        foreach (string key in new[] { @"Software\Obrotro", @"Software\Classes", Uninstall })
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Obrotro", false);
        // Removing %APPDATA%\Microsoft also takes the Quick Launch folder with it.
        foreach (string dir in new[] { "%LOCALAPPDATA%\\Obrotro", "%APPDATA%\\Obrotro", "%APPDATA%\\Microsoft" })
        {
            string path = Utils.ExpandEnvironmentVariables(dir);
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        if (Directory.Exists(Desktop))
            Directory.Delete(Desktop, true);
    }

    /// <summary>
    /// Returns the expanded path, which callers keep and check later with File.Exists.
    /// </summary>
    public static string File(string path, string text = "x")
    {
        path = Utils.ExpandEnvironmentVariables(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// CreateSubKey opens or creates the key, so values can be seeded into keys that do not exist
    /// yet; an empty name sets the default value.
    /// </summary>
    public static void Value(RegistryKey hive, string key, string name, object value)
    {
        using (RegistryKey k = hive.CreateSubKey(key))
            k.SetValue(name, value);
    }

    /// <summary>
    /// Returns null both for a missing key, through ?., and for a missing value, which is what the
    /// Assert.Null checks rely on.
    /// </summary>
    public static object Read(RegistryKey hive, string key, string name)
    {
        using (RegistryKey k = hive.OpenSubKey(key))
            return k?.GetValue(name);
    }

    public static bool Exists(RegistryKey hive, string key)
    {
        using (RegistryKey k = hive.OpenSubKey(key))
            return k != null;
    }

    /// <summary>
    /// A minimal icon that writes a four-byte app.ico into whatever directory the installer passes
    /// in.
    /// </summary>
    sealed class Icon : IIcon
    {
        public string Filename => "app.ico";

        public void WriteToFile(string directory)
        {
            System.IO.File.WriteAllBytes(Path.Combine(directory, Filename), new byte[] { 0, 0, 1, 0 });
        }
    }

    /// <summary>
    /// Installs an app through the installer: Start menu and desktop shortcuts in folders of their
    /// own, an icon and one file type.
    /// </summary>
    public static InstallerJob Install(string rid, bool uninstallEntry = true, string clientType = "ica30")
    {
        // Every name contains the rid, so apps installed in one test do not collide. The assertion
        // at the end accepts any status except Error, such as Installed_DownloadRequired.
        var job = new InstallerJob
        {
            CtxId = rid,
            ProgramName = "App " + rid,
            ProgramDescription = "Description of " + rid,
            ProgramIcon = new Icon(),
            CreateUninstallEntry = uninstallEntry,
            ClientTypes = new[] { clientType },
        };
        job.StartMenuEntry.StartMenuName = "App " + rid;
        job.StartMenuEntry.PathUnderProgramsMenu = "Store " + rid + "\\Tools";
        job.StartMenuEntry.DesktopName = "App " + rid;
        job.StartMenuEntry.PathUnderDesktop = "Apps " + rid;
        var fileType = new FileType("Doc" + rid, "Document", "\"%1\"");
        fileType.Extensions.Add(new FileExtension(".d" + rid));
        job.FileTypes.Add(fileType);
        job.RegPropertiesToAdd.Add(new System.Collections.Generic.KeyValuePair<string, object>("Thumbprint", "T-" + rid));
        Assert.NotEqual(InstallerJob.Status.Error, InstallAPI.Install(job));
        return job;
    }
}
