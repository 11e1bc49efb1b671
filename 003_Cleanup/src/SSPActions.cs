/*
 * Removes per-user traces of a self-service app installation: registered apps, shortcuts, file
 * type associations, registry settings, cached folders and running processes. The actions sit in
 * static classes, and each public method performs one step. The clean path uninstalls apps through
 * the install API. The dirty path deletes shortcuts, uninstall registry entries and directories
 * directly, sharing one list of shortcut files between its collection steps and its delete loop.
 * State shared across calls is limited to the global Config flag that RemoveSSPApps_Clean turns
 * off and the native library that RadePnaDLL loads once. Most steps log failures through
 * Tracer.CleanUp and carry on, so one bad key or file does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Dazzle;
using Dazzle.DB;
using Dazzle.Install;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using Dazzle.Install.Env;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Dazzle.Model;
using Dazzle.ResourceProvider;

namespace Cleanup
{
    /// <summary>
    /// Holds the cleanup steps for the self-service app: association removal, clean and dirty app
    /// removal, startup and shortcut cleanup, legacy and cached file removal, and user settings
    /// cleanup.
    /// </summary>
    public static class SSPActions
    {
        /// <summary>
        /// Removes only associations and class keys whose names begin with DazzleDefaultFTA, in any
        /// case. Keys that start with other prefixes, such as Dazzle., are left for the dirty path.
        /// </summary>
        public static void CleanDefaultFTA()
        {
            CleanFTAByPrefix("DazzleDefaultFTA");
        }

        /// <summary>
        /// Works in two phases. First, for each progid found by the registry scan, it deletes that
        /// progid's choice value and asks the installer to drop associations that carry the prefix.
        /// Second, it deletes every HKCU class key whose own name starts with the prefix.
        /// </summary>
        static void CleanFTAByPrefix(string prefix)
        {
            var installer = new Dazzle.Install.Installer();

            // Failures are caught per progid, so one bad progid does not stop the rest. If
            // deleting the choice value throws, the association removal for that progid is skipped
            // too, because both calls share one try.
            var allProgIds = InstallUtils.ScanRegistryForDefaultFTAs();
            foreach (var progid in allProgIds)
            {
                // cleanup UserChoice key
                try
                {
                    RegUtils.DeleteHKCUValue($@"Software\Classes\{progid}", "DazzleFTAChoice");

                    installer.RemoveFileTypeAssociationByPrefix(progid, prefix);
                }
                catch (Exception ex)
                {
                    Tracer.CleanUp.Error(ex, "failed to remove default fta for : {0}", progid);
                }
                 
            }

            // For prefix "Dazzle.", a key named "dazzle.App1" is removed, but
            // "DazzleDefaultFTA.pdf" is not, because the dot is part of the prefix. A failure to
            // open or list the classes key is logged and ends only this phase.
            using (Tracer.CleanUp.Block("Scan Registry for Default FTA handler progid"))
            {
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
                    {
                        // GetSubKeyNames returns an array read up front, so deleting subkeys
                        // inside this loop does not disturb the enumeration. Each failed delete is
                        // logged and the loop moves on.
                        foreach (var subkey in k.GetSubKeyNames())
                        {
                            if (subkey.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    k.DeleteSubKeyTree(subkey);
                                }
                                catch (Exception ex)
                                {

                                    Tracer.CleanUp.Error(ex, "Error - ignore");
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Tracer.CleanUp.Error(ex, "Error - ignore");
                }
            }
        }

        public static void UpdateShell()
        {
            InstallUtils.NotifyShellOfUpdate();
        }

        /// <summary>
        /// Collects every HKCU subkey that carries an ID value, under both the Uninstall key and
        /// the native apps key. It then removes rade packages among them and finally uninstalls
        /// each one through InstallAPI. An exception outside the per-app try blocks is logged and
        /// ends the method.
        /// </summary>
        public static void RemoveSSPApps_Clean()
        {
            try
            {
                using (Tracer.CleanUp.Block("CleanPrograms"))
                {
                    IList<string> allProgramRids = new List<string>();
                    IList<string> allProgramRegPaths = new List<string>();

                    // A missing Uninstall key leaves both lists untouched, and the second scan
                    // below still runs.
                    using (RegistryKey allPrograms = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                    {
                        if (allPrograms != null)
                        {
                            foreach (string subkey in allPrograms.GetSubKeyNames())
                            {
                                using (RegistryKey subkeyreg = allPrograms.OpenSubKey(subkey))
                                {
                                    // read from subkey reg
                                    if (subkeyreg == null)
                                    {
                                        Tracer.CleanUp.Trace("Failed to open key {0}, ignore", subkey);
                                        continue;
                                    }
                                    // Only the presence of the value decides whether the key is
                                    // collected; the value itself is used only for tracing.
                                    object idValue = subkeyreg.GetValue("ObrotroID");
                                    if (idValue != null)
                                    {
                                        string appId = (string)idValue;
                                        Tracer.CleanUp.Trace("Found app {0}", appId);
                                        Tracer.CleanUp.Trace(" add to cleanup list");
                                        // The full key name, including the root, goes into
                                        // allProgramRids. It is what gets passed as the app
                                        // identifier to the rade delete call and to LocalResource,
                                        // not the ObrotroID value that was just read.
                                        allProgramRids.Add(subkeyreg.Name);
                                        // Strips the "HKEY_CURRENT_USER\" prefix (root name length
                                        // plus the backslash) to get a path relative to HKCU. For
                                        // example, "HKEY_CURRENT_USER\Software\X" becomes
                                        // "Software\X". allProgramRids and allProgramRegPaths are always
                                        // appended together, so index i refers to the same app in
                                        // both lists.
                                        allProgramRegPaths.Add(subkeyreg.Name.Substring(Registry.CurrentUser.Name.Length + 1));
                                    }
                                }
                            }
                        }
                    }
                    // Same scan over the native apps key. Its keys append to the same two lists,
                    // so the loops below handle entries from both roots, Uninstall entries first.
                    using (RegistryKey allPrograms = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Dazzle\Native", true))
                    {
                        if (allPrograms != null)
                        {
                            foreach (string subkey in allPrograms.GetSubKeyNames())
                            {
                                using (RegistryKey subkeyreg = allPrograms.OpenSubKey(subkey))
                                {
                                    // read from subkey reg
                                    if (subkeyreg == null)
                                    {
                                        Tracer.CleanUp.Trace("Failed to open key {0}, ignore", subkey);
                                        continue;
                                    }
                                    object idValue = subkeyreg.GetValue("ObrotroID");
                                    if (idValue != null)
                                    {
                                        string appId = (string)idValue;
                                        Tracer.CleanUp.Trace("Found app {0}", appId);
                                        Tracer.CleanUp.Trace(" add to cleanup list");
                                        allProgramRids.Add(subkeyreg.Name);
                                        allProgramRegPaths.Add(subkeyreg.Name.Substring(Registry.CurrentUser.Name.Length + 1));
                                    }
                                }
                            }
                        }
                    }
                    // Rade packages are removed before the generic uninstall loop. This relies on
                    // allProgramRegPaths and allProgramRids staying index-aligned.
                    Control.RunBlock("rade", "Remove rade app packages", () =>
                    {
                        for (int i = 0; i < allProgramRegPaths.Count; i++)
                        {
                            // The rade check is made from the HKCU-relative path. Only apps it
                            // reports as rade are passed to the native delete, which receives the
                            // full key name at the same index.
                            bool israde = Dazzle.Install.Env.Installer.GetRadeDeployApp_ByReg(allProgramRegPaths[i]);

                            if (israde)
                            {
                                try
                                {
                                    // The first call here runs RadePnaDLL's static constructor,
                                    // which loads the DLL. If loading failed, this call throws and
                                    // lands in the catch below, so the generic uninstall loop
                                    // still runs.
                                    RadePnaDLL.RadePNA_OfflineAppDelete(allProgramRids[i]);
                                }
                                catch (Exception ex)
                                {
                                    Tracer.CleanUp.Error(ex, "rade cleanup (ignore)");
                                }
                            }
                        }
                    });



                    // This global setting is switched off before any uninstall and is not restored
                    // in this method. It therefore stays off for any later step in the same
                    // process.
                    Config.ConfigMgrSupportEnabled = false;

                    for (int i = 0; i < allProgramRegPaths.Count; i++)
                    {
                        try
                        {
                            // Each app is rebuilt as a subscribed LocalResource keyed by its full
                            // registry key name, with the HKCU-relative path passed as well. A
                            // failure for one app is logged and the loop continues with the next
                            // index.
                            var app = new LocalResource(null, allProgramRids[i], SubscriptionState.Subscribed, "name", "desc", null, null, allProgramRegPaths[i], null, false, false, null);
                            InstallAPI.Uninstall(app);
                        }
                        catch (Exception ex)
                        {
                            Tracer.CleanUp.Error(ex, "Error uninstalling {0}", allProgramRegPaths[i]);
                        }
                    }


                }
            }
            catch (Exception ex)
            {

                Tracer.CleanUp.Error(ex, "Error during cleanup");
            }
        }

        /// <summary>
        /// Removes app traces by hand instead of through the install API. The steps run in a fixed
        /// order: collect matching shortcuts, add matching Startup shortcuts, delete uninstall
        /// entries that carry an ID value, delete the collected files while pruning emptied
        /// folders, then remove data directories and Dazzle. class keys.
        /// </summary>
        public static void RemoveSSPApps_Dirty()
        {
            // Filled by the first two steps and read only in the delete loop after the registry
            // step. Because the Startup folder lies inside the Start Menu tree that the first step
            // searches, the same path may be added twice.
            IList<string> filesToDelete = new List<string>();

            // list all shortcuts in common start menu, recurive
            // list all shortcuts in user start menu and user quicklaunch
            // list all shortcuts on recursive
            Control.RunBlock("shortcuts_dirty", "List shortcuts for removal", () =>
            {
                foreach (IShortcut shortcut in ListAllShortcutsForPotentialRemoval())
                {
                    try
                    {
                        // Falls back to the icon location when the target is empty, so the
                        // directory checks below can still classify the shortcut. Shortcuts with
                        // neither value are skipped.
                        string targetpath = shortcut.TargetPath;
                        if (string.IsNullOrEmpty(targetpath))
                            targetpath = shortcut.IconLocation;

                        if (string.IsNullOrEmpty(targetpath))
                            continue;

                        // a shortcut that will delete

                        // meta: eg: %programfiles%\obrotro\selfserviceplugin\SelfServicePlugin.exe
                        // classic: %LOCALAPPDATA%\Obrotro\SelfService\Apps\Acrobat Reader DC.exe
                        // xenapp: %LOCALAPPDATA%\Obrotro\SelfService\Program Files\Obrotro\ICA Client\wfica32.exe
                        // anthem: %appdata%\obrotro\dazzle\install\img2\uFD552a011cd674b1c9fee7f49df3e1b64CDF5F17A7C9B49B7\AdobeReader.exe

                        // potental problem areas:
                        // store meta shortcut is windows client (sspplugin.exe)
                        // store classic premerged: now they may run anthem
                        // store mixed: customer ws shortcuses

                        targetpath = Utils.ExpandEnvironmentVariables(targetpath);

                        // Checks run in order: a directory match first, then the -launch argument
                        // test, then the pnagent target. Any other shortcut is kept and traced as
                        // a warning. The directory test is exact equality, so a target one folder
                        // below the stub directory does not match.
                        string dir = Path.GetDirectoryName(targetpath);
                        if (string.IsNullOrEmpty(dir))
                            continue;

                        // if it's a common directory to all Obrotro components, slate it
                        if (dir.Equals(Config.CommonStubDirectory, StringComparison.OrdinalIgnoreCase)
                            || dir.Equals(Config.AnthemStoreDirectory, StringComparison.OrdinalIgnoreCase)
                            )
                        {
                            Tracer.CleanUp.Trace("Delete SSP Stub shortcut {0}", shortcut.Location);
                            filesToDelete.Add(shortcut.Location);
                            continue;
                        }
                        // if it was SelfService.exe w/ -launch parameter slate it
                        else if (shortcut.TargetPath.EndsWith("SelfService.exe", StringComparison.InvariantCultureIgnoreCase)
                            && shortcut.Arguments.StartsWith("-launch"))
                        {
                            Tracer.CleanUp.Trace("Delete SSP stubless shortcut {0}", shortcut.Location);
                            filesToDelete.Add(shortcut.Location);
                            continue;
                        }
                        // if it was pnagent.exe, slate it
                        else if (shortcut.TargetPath.EndsWith(@"\obrotro\ica client\pnagent.exe",
                                    StringComparison.InvariantCultureIgnoreCase))
                        {
                            Tracer.CleanUp.Trace("Delete PNA (receiver 3.4) stubless shortcut {0}", shortcut.Location);
                            filesToDelete.Add(shortcut.Location);
                            continue;
                        }
                        else
                        {
                            Tracer.CleanUp.Trace(TraceKind.Warning, "Skip shortcut {0}->{1}", shortcut.Location, targetpath);
                        }

                    }
                    catch (Exception ex)
                    {
                        Tracer.CleanUp.Error(ex, "Reading shortcut (skip)");
                    }

                }
            });


            // Adds shortcuts from the top level of the Startup folder that point at
            // selfserviceplugin.exe in one of the known install folders.
            Control.RunBlock("startupgroup_dirty", "Clean Startup Group", () =>
            {
                CleanupStartupGroup(filesToDelete); 
            });

            Control.RunBlock("appregistry_dirty", "Clean app entries from registry", () =>
            {
                using (RegistryKey allPrograms = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                {
                    if (allPrograms != null)
                    {
                        // can't delete during iteration, so cache them in a list
                        IList<string> subkeystodelete = new List<string>();
                        // Note that a key whose ObrotroID is present but not a string will throw
                        // on the cast. That aborts this whole RunBlock rather than just the one
                        // key.
                        foreach (var subkey in allPrograms.GetSubKeyNames())
                        {

                            // An empty ID value counts the same as a missing one, so such keys are
                            // kept.
                            bool isObrotroApp = false;
                            using (RegistryKey subkeyreg = allPrograms.OpenSubKey(subkey))
                            {
                                // read from subkey reg
                                if (subkeyreg == null)
                                {
                                    Tracer.CleanUp.Trace("Failed to open sub key {0}", subkey);
                                    continue;
                                }

                                object idValue = subkeyreg.GetValue("ObrotroID");
                                isObrotroApp = (!string.IsNullOrEmpty((string)idValue));
                            }

                            if (isObrotroApp)
                                subkeystodelete.Add(subkey);
                        }

                        foreach (var subkey in subkeystodelete)
                        {
                            Tracer.CleanUp.Trace("Delete reg key for " + subkey);
                            try
                            {
                                allPrograms.DeleteSubKeyTree(subkey);
                            }
                            catch (Exception ex)
                            {
                                Tracer.CleanUp.Error(ex, "Error deleting reg key, ignore");
                                // ignore the error, to a minimal, cleanup the shortcuts
                            }
                        }
                    }
                }
            });

            // Roots passed with each emptied folder when pruning empty directories after a
            // shortcut is deleted. They cover both the all-users and the current-user Start Menu
            // and Programs folders.
            IList<string> allowedRootForEmptyDir = new[]
            {
                Utils.GetAllUsersStartMenuDir(),
                Utils.GetAllUsersProgramsDir(),
                Utils.GetCurrentUserStartMenuDir(),
                Utils.GetCurrentUserProgramsDir(),
            };

            foreach (var file in filesToDelete)
            {
                Tracer.CleanUp.Trace("Remove file " + file);
                try
                {

                    var parent = Path.GetDirectoryName(file);

                    // Each file has its own try, so a failed delete or prune is logged and the
                    // next file is still processed.
                    FileUtils.SafeDeleteFile(file);

                    // cleanup shortcuts that point *only* in shortcut folders
                    //
                    // check the easy ones first
                    // if somebody had them somewhere else, I'll leave them there
                    // assumption: a shortcut can be removed only of the folder that contains it
                    // otherwise it may be shared with any other applications on the system


                    // assumption: common root for all shortcuts is like %programdata%\Microsoft\Windows\Start Menu

                    Uninstaller.RemoveEmptyParentFoldersAbove(parent, allowedRootForEmptyDir);
                }
                catch (Exception ex)
                {
                    Tracer.CleanUp.Error(ex, "Error removing file, ignore");
                }
            }

            // Runs last, after shortcuts and registry entries are gone. Calling CleanFTAByPrefix
            // with "Dazzle." removes class keys with that prefix, in addition to the default
            // associations found by the registry scan.
            Control.RunBlock("sspdirectories_dirty", "Remove Directories", () =>
            {
                FileUtils.SafeDeleteDirectory(Config.AnthemStoreDirectory);
                CleanFTAByPrefix("Dazzle.");
                FileUtils.SafeDeleteDirectory(Dazzle.Config.BatchFileDir);
                FileUtils.SafeDeleteDirectory(@"%APPDATA%\obrotro\dazzle");
            });
        }


        /// <summary>
        /// Appends matches to the caller's list instead of deleting them, so the delete loop in
        /// RemoveSSPApps_Dirty removes them along with the other shortcuts. Only the top level of
        /// the current user's Startup folder is searched.
        /// </summary>
        static void CleanupStartupGroup(IList<string> filesToDelete)
        {
            string startupDir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            var startupGroup = Shortcuts.GetShortcuts(startupDir, SearchOption.TopDirectoryOnly);

            string cwa = Utils.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\Obrotro\SelfService\Program Files");

            string sspPluginDir = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}\Obrotro\SelfServicePlugin";
            // Derives the 32-bit folder by text replacement. For example, "C:\Program
            // Files\...\SelfServicePlugin" becomes "C:\Program Files (x86)\...\SelfServicePlugin".
            string sspPluginDirX86 = sspPluginDir.Replace("Program Files", "Program Files (x86)");

            IList<string> anthemDirs = new[] { Config.AnthemInstallDirectory, cwa, sspPluginDir, sspPluginDirX86 };
            foreach (var shortcut in startupGroup)
            {
                string targetPath = shortcut.TargetPath;
                if (string.IsNullOrEmpty(targetPath))
                    continue;

                targetPath = Utils.ExpandEnvironmentVariables(targetPath);
                string targetDir = Path.GetDirectoryName(targetPath);
                string targetFileName = Path.GetFileName(targetPath);

                // Both the folder and the file name must match, and both comparisons ignore case.
                // A target named SelfServicePlugin.exe in the x86 plugin folder matches. Another
                // exe in that folder does not, and neither does the right exe in a subfolder.
                if (anthemDirs.Contains(targetDir, StringComparer.OrdinalIgnoreCase)
                    && targetFileName.Equals("selfserviceplugin.exe", StringComparison.OrdinalIgnoreCase))
                {
                    filesToDelete.Add(shortcut.Location);
                }
            }

        }


        /// <summary>
        /// Returns shortcuts from the current user's Start Menu, roaming Quick Launch and desktop,
        /// in that order, with each location searched through all of its subfolders.
        /// </summary>
        static IEnumerable<IShortcut> ListAllShortcutsForPotentialRemoval()
        {
            // The common start menu is not scanned here.
            string userStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            string roamingQuickLaunch = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch");
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            var startmenu = Shortcuts.GetShortcuts(userStartMenu, SearchOption.AllDirectories);
            var quicklaunch = Shortcuts.GetShortcuts(roamingQuickLaunch, SearchOption.AllDirectories);
            var desktop = Shortcuts.GetShortcuts(desktopDir, SearchOption.AllDirectories);

            return startmenu.Concat(quicklaunch).Concat(desktop);
        }

        /// <summary>
        /// Deletes top-level files in the store directory named Backup-*.xml, ignoring case. For
        /// example, "Backup-1.xml" and "backup-2.XML" are deleted, but "Backup-1.xml.bak" is not.
        /// If the directory is missing, the method returns at once.
        /// </summary>
        public static void RemoveLegacyFiles()
        {
            if (!Directory.Exists(Config.AnthemStoreDirectory))
                return;

            try
            {
                // One try covers the whole loop, so an exception while listing or deleting ends
                // the loop and is logged once.
                foreach (var f in Directory.GetFiles(Config.AnthemStoreDirectory))
                {
                    var shortname = Path.GetFileName(f);
                    if (shortname.StartsWith("Backup-", StringComparison.OrdinalIgnoreCase)
                        && shortname.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        FileUtils.SafeDeleteFile(f);
                    }
                }

            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "deleting file");
            }
        }

        /// <summary>
        /// Unlike CleanFTAByPrefix, this matches "dazzle" anywhere in key names, value names or
        /// string data, at any depth under HKCU\Software\Classes.
        /// </summary>
        public static void RemoveFTA_Dirty()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
            {
                CleanClasses(k);
            }
        }

        /// <summary>
        /// Walks one key depth-first. Subkeys whose name contains "dazzle" in any case are deleted
        /// whole; other subkeys are opened writable and cleaned the same way. This key's own values
        /// are checked afterwards. Progress and failed deletes go to the console. An unexpected
        /// exception is traced and stops work on this key only, because each nested call has its
        /// own catch.
        /// </summary>
        static void CleanClasses(RegistryKey k)
        {
            try
            {
                var subkeys = k.GetSubKeyNames();
                foreach (var subkey in subkeys)
                {
                    if (subkey.ToLower().Contains("dazzle"))
                    {
                        Console.Out.WriteLine("- Remove key " + k.Name + "\\" + subkey);

                        try
                        {
                            k.DeleteSubKeyTree(subkey);
                        }
                        catch (Exception)
                        {
                            Console.Out.WriteLine("! failed to delete sub key");
                        }
                    }
                    else
                    {
                        // OpenSubKey can return null, for example on access denied; that key is
                        // skipped. Each nested key is closed once it has been cleaned.
                        using (RegistryKey nested = k.OpenSubKey(subkey, true))
                            if (nested != null)
                                CleanClasses(nested);
                    }
                }

                // A value is removed if its name contains the text or, for string values only, if
                // its data does. For example, a value named Open with data "Dazzle.App1" is
                // deleted. A binary or DWORD value is never inspected, because the as-cast gives
                // null for it.
                var values = k.GetValueNames();
                foreach (var v in values)
                {
                    if (v.ToLower().Contains("dazzle"))
                    {
                        Console.Out.WriteLine("- Remove " + k.Name + "\\" + v);

                        try
                        {
                            k.DeleteValue(v);
                        }
                        catch (Exception)
                        {
                            Console.Out.WriteLine("! failed to delete value");
                        }
                    }
                    else
                    {
                        string stringValue = k.GetValue(v) as string;
                        if (stringValue != null && stringValue.ToLower().Contains("dazzle"))
                        {
                            Console.Out.WriteLine("- Remove " + k.Name + "\\" + v);

                            try
                            {
                                k.DeleteValue(v);
                            }
                            catch (Exception)
                            {
                                Console.Out.WriteLine("! failed to delete value");
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "Cleaning registry " + k.Name);
            }

        }

        /// <summary>
        /// Deletes five configured folders in sequence. There is no try here, so an exception that
        /// escapes SafeDeleteDirectory stops the remaining deletes.
        /// </summary>
        public static void RemoveCachedData()
        {
            FileUtils.SafeDeleteDirectory(Config.CacheDirectory);
            FileUtils.SafeDeleteDirectory(Config.RawCacheDir);
            FileUtils.SafeDeleteDirectory(Config.ImageCacheDir);

            FileUtils.SafeDeleteDirectory(Config.TempDirectory);
            FileUtils.SafeDeleteDirectory(Config.AnthemLocalStoreDirectory);
        }

        /// <summary>
        /// Uses the InstallDir value as the test. When it is missing or empty, the whole settings
        /// key is deleted. Otherwise the install is kept, and only the Sites subtree and the two
        /// first-run values are removed.
        /// </summary>
        public static void CleanUserConfig()
        {
            // ensure this is SSP/RX install, someone may have install AM only
            // and cleanup is being invoced
            //
            string dir = (string)RegUtils.GetValue(false, $@"Software\Obrotro\Dazzle", "InstallDir");
            if (string.IsNullOrEmpty(dir))
            {
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Dazzle");
            }
            else
            { // RX/SSP still installed
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Dazzle\Sites");
                RegUtils.DeleteHKCUValue($@"Software\Obrotro\Dazzle", "FirstRunInstallDate");
                RegUtils.DeleteHKCUValue($@"Software\Obrotro\Dazzle", "FTAShortcut");
            }
        }
    }

    public static class ReceiverCoreActions
    {
        /// <summary>
        /// When the per-user uninstall key is absent, the entire settings key is deleted. When it
        /// is present, only the listed subkeys and values are removed, so the rest of that key
        /// survives. The local app data folder is deleted in both cases.
        /// </summary>
        public static void CleanUserConfig()
        {
            bool isPerUser = RegUtils.HasRegKey(false, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb");

            Tracer.CleanUp.Trace("ReceiverCore.CleanUserConfig isPerUser={0}", isPerUser);
            if (!isPerUser)
            {
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Receiver");
            }
            else
            {
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Receiver\CtxAccount");
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Receiver\SR");
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Receiver\InstallDetect");
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Receiver\Inventory");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"EnableX1FTU");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"ConnectivityStatusMessage");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"UpgradeDone");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"VPNInstalled");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"VPNIsFB");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"VPNConnected");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"NetworkConnectivity");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"PrimaryDomain");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"CertRootKey");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"PendingUpdateCheck");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"PendingUpdateCheckFlags");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"ToasterDockedHorizontal");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"LastToasterX");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"ToasterDockedVertical");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"LastToasterY");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"ShowActiveApps");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", @"HideAddAccountOnRestart");
            }
            // anyway
            FileUtils.SafeDeleteDirectory($@"%LOCALAPPDATA%\Obrotro\Receiver");
        }
    }

    public static class ICAActions
    {
        /// <summary>
        /// Always removes the two per-user configuration subtrees. Only when perMachine is true
        /// does it also try to reset the configuration by running IcaConf.exe.
        /// </summary>
        public static void ResetICAConfig(bool perMachine)
        {
            using (RegistryKey obrotroKey = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro", true))
            {
                RegUtils.DeleteSubKeyTree(obrotroKey, "ICA Client");
                RegUtils.DeleteSubKeyTree(obrotroKey, "Program Neighborhood Agent");
            }

            if (perMachine)
            {
                // in 3.5 LSDPLUGIN-964, ICA config path was corrupted with ICA 13 - too many path separators in reg value
                // defensive cleanup: reset configuration to reg keys defualt
                Control.RunBlock("icaconf", "IcaConf to reset configuration", () =>
                {
                    // GetIcaConfPath can return a path that does not exist, so this existence
                    // check decides whether the step runs at all.
                    string exePath = GetIcaConfPath();

                    if (!System.IO.File.Exists(exePath))
                        return; // just skip the step

                    // Resets the ICA configuration to its registry defaults. The redirected output
                    // is read and dropped, so a child that writes a lot cannot block on a full pipe.
                    ProcessStartInfo psi = new ProcessStartInfo(exePath, "import --replace -f -all Configuration");
                    psi.CreateNoWindow = true;
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError = true;
                    psi.UseShellExecute = false;

                    Process p = Process.Start(psi);
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    // Waits with no timeout, and the exit code is not read.
                    p.WaitForExit();

                });
            }
        }

        /// <summary>
        /// Tries candidate locations in order and returns the first that exists: the Program Files
        /// folder, its x86 variant, two fixed paths on C:, then per-user local app data folders.
        /// The last candidate is returned without a check, so callers must test it.
        /// </summary>
        private static string GetIcaConfPath()
        {
            string icaConfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro\ICA Client\IcaConf.exe");

            if (File.Exists(icaConfPath))
                return icaConfPath;

            // For example, "C:\Program Files\...\IcaConf.exe" becomes "C:\Program Files
            // (x86)\...\IcaConf.exe".
            icaConfPath = icaConfPath.Replace("Program Files", "Program Files (x86)");

            if (File.Exists(icaConfPath))
                return icaConfPath;

            icaConfPath = @"C:\program files (x86)\obrotro\ica client\icaconf.exe";

            if (File.Exists(icaConfPath))
                return icaConfPath;

            icaConfPath = @"C:\program files\obrotro\ica client\icaconf.exe";

            if (File.Exists(icaConfPath))
                return icaConfPath;

            icaConfPath = Utils.ExpandEnvironmentVariables(@"%localappdata%\Obrotro\ICA Client\icaconf.exe");

            if (File.Exists(icaConfPath))
                return icaConfPath;

            icaConfPath = Utils.ExpandEnvironmentVariables(@"%localappdata%\Obrotro\Program Files\ICA Client\icaconf.exe");

            if (File.Exists(icaConfPath))
                return icaConfPath;

            icaConfPath = Utils.ExpandEnvironmentVariables(@"%localappdata%\Obrotro\Program Files (x86)\ICA Client\icaconf.exe");

            if (File.Exists(icaConfPath))
                return icaConfPath;

            icaConfPath = Utils.ExpandEnvironmentVariables(@"%localappdata%\Program Files\Obrotro\Receiver\icaconf.exe");

            if (File.Exists(icaConfPath))
                return icaConfPath;

            icaConfPath = Utils.ExpandEnvironmentVariables(@"%localappdata%\Program Files (x86)\Obrotro\Receiver\icaconf.exe");

            return icaConfPath;
        }
    }


    public static class Actions
    {
        /// <summary>
        /// Sets the session-local event named AppRStop, which signals any process in this session
        /// that waits on the same name. It then pauses for 3000 ms; nothing checks whether any
        /// process actually stopped. A failure is logged.
        /// </summary>
        public static void KillProcesses_Clean()
        {
            try
            {
                using (EventWaitHandle evt = new EventWaitHandle (false, EventResetMode.ManualReset, "Local\\AppRStop"))
                {
                    evt.Set();
                }

                Thread.Sleep(3000);
            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "Trying to exit receiver cleanly");
            }
        }

        /// <summary>
        /// Kills only processes in the caller's session whose name is in the fixed list, so other
        /// sessions are not touched. A failure while listing processes is logged and ends the
        /// method.
        /// </summary>
        public static void KillProcesses_Dirty()
        {
            try
            {
                Process[] processes = Process.GetProcesses();

                int sessionId = Process.GetCurrentProcess().SessionId;

                

                IList<System.Diagnostics.Process> sessionProcesses = new List<System.Diagnostics.Process>();

                // Each name is compared with == against Process.ProcessName, which has no .exe
                // suffix. Matching is therefore exact and case-sensitive: "wfica32" matches,
                // "WFICA32" does not.
                string[] processNames = new[] {
                                "AuthManSvr",
                                "SelfService",
                                 "SelfServicePlugin",
                                "Receiver",
                                "wfcrun32",
                                "wfica32",
                                "concentr",
                                "PrefPanel",
                                "nsload",
                                "CDViewer"};


                for (int i = 0; i < processes.Length; i++)
                {
                    if (processes[i].SessionId == sessionId)
                    {
                        foreach (var n in processNames)
                        {
                            if (processes[i].ProcessName == n)
                            {
                                sessionProcesses.Add(processes[i]);
                            }
                        }
                    }
                }
                // Receiver processes are killed before the rest of the list. The later pass
                // reaches them again, where HasExited skips them or a failed Kill is caught and
                // logged.
                KillProcessByName(sessionProcesses, "Receiver");
                foreach (var n in processNames)
                {
                    KillProcessByName(sessionProcesses, n);
                }
            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "Killing processes");
            }
        }

        /// <summary>
        /// Kills every process in the list with the given name. Each failure is logged with the
        /// process id, and the loop continues.
        /// </summary>
        static void KillProcessByName(IList<Process> processes, string name)
        {
            foreach (var proc in processes)
            {
                if (proc.ProcessName == name)
                {
                    try
                    {
                        if (!proc.HasExited)
                        {
                            Tracer.CleanUp.Trace("Killing process {0}: {1}", proc.Id, proc.ProcessName);
                            proc.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.CleanUp.Error(ex, "Failed to  kill process {0}", proc.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Starts SelfService.exe from the install directory, passing -showMyApps when IsRxWeb is
        /// set. A failure to start is logged with the path.
        /// </summary>
        public static void RestartSSP()
        {
            string exePath = Path.Combine(Config.AnthemInstallDirectory, "SelfService.exe");
            try
            {
                if (Config.IsRxWeb)
                    Process.Start(exePath, "-showMyApps");
                else
                    Process.Start(exePath);
            }
            catch
            {
                Tracer.CleanUp.Error("Failed to start: " + exePath);
            }
        }

    }

    /// <summary>
    /// Wraps the native rade delete call and loads its DLL from the configured,
    /// environment-expanded path.
    /// </summary>
    internal static class RadePnaDLL
    {

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Declared by bare file name. The module loaded in the static constructor is already in
        /// the process, so Windows resolves this call to it.
        /// </summary>
        [DllImport("radepna.dll")]
        internal static extern uint RadePNA_OfflineAppDelete([MarshalAs(UnmanagedType.LPWStr)] string appName);

        /// <summary>
        /// Runs once, before the first call to RadePNA_OfflineAppDelete. A load failure is only
        /// logged; the later P/Invoke call then throws at its call site, where the rade step
        /// catches it.
        /// </summary>
        static RadePnaDLL()
        {
            try
            {
                IntPtr library = LoadLibrary(Dazzle.Utils.ExpandEnvironmentVariables(Config.ObrotroRadePnaDll));

                if (library == IntPtr.Zero)
                {
                    Tracer.CleanUp.Error("!Failed to load RadePNA.dll");
                }

            }
            catch (Exception)
            {
                Tracer.CleanUp.Error("!Failed to load RadePNA.dll");
            }
        }
    }

}
