using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dazzle.DB;
using Dazzle.Model;
using Microsoft.Win32;

namespace Dazzle.Install
{
    /// <summary>
    /// Installs an app for the current user as an InstallerJob describes it: shortcuts in the Start
    /// menu and on the desktop that start the client's launcher with the app's id, the icon file,
    /// file type associations under HKCU Software\Classes, and a registry entry that records all
    /// of it for Uninstall. The entry is an Add/Remove Programs entry, or a native app key when the
    /// job asks for no uninstall entry; either carries the app's id as ObrotroID.
    /// </summary>
    public static class InstallAPI
    {
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        internal const string NativeAppsKey = @"Software\Obrotro\Dazzle\Native";
        const string FileTypePrefix = "Dazzle.";

        static string IconsDirectory => Path.Combine(Config.AnthemStoreDirectory, "Icons");

        public static string LauncherPath => Path.Combine(Config.AnthemInstallDirectory, "SelfService.exe");

        public static InstallerJob.Status Install(InstallerJob job)
        {
            using (Tracer.Install.Block("Install {0}", job.CtxId))
            {
                try
                {
                    string name = SafeName(job.CtxId);
                    string regKey = (job.CreateUninstallEntry ? UninstallKey : NativeAppsKey) + "\\" + name;
                    string launcher = job.LauncherProgram ?? LauncherPath;
                    string arguments = job.LauncherProgramArgs.Count > 0
                        ? string.Join(" ", job.LauncherProgramArgs)
                        : "-launch \"" + job.CtxId + "\"";

                    string icon = null;
                    if (job.ProgramIcon != null)
                    {
                        string iconDirectory = Path.Combine(IconsDirectory, name);
                        Directory.CreateDirectory(iconDirectory);
                        job.ProgramIcon.WriteToFile(iconDirectory);
                        icon = Path.Combine(iconDirectory, job.ProgramIcon.Filename);
                        job.FilesToUninstall.Add(icon);
                    }

                    StartMenuEntry entry = job.StartMenuEntry;
                    if (!string.IsNullOrEmpty(entry.StartMenuName))
                        job.FilesToUninstall.Add(CreateShortcut(Utils.GetCurrentUserProgramsDir(), entry.PathUnderProgramsMenu,
                            entry.StartMenuName, launcher, arguments, icon, job.ProgramDescription));
                    if (!string.IsNullOrEmpty(entry.DesktopName))
                        job.FilesToUninstall.Add(CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                            entry.PathUnderDesktop, entry.DesktopName, launcher, arguments, icon, job.ProgramDescription));

                    var progIds = new List<string>();
                    var extensions = new List<string>();
                    foreach (FileType fileType in job.FileTypes)
                    {
                        string progId = FileTypePrefix + name + "." + SafeName(fileType.Name);
                        Installer.AddFileTypeAssociation(progId, fileType, "\"" + launcher + "\" " + arguments, icon);
                        progIds.Add(progId);
                        extensions.AddRange(fileType.Extensions.Select(e => e.Name));
                    }

                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regKey))
                    {
                        key.SetValue("ObrotroID", job.CtxId);
                        key.SetValue("DisplayName", job.ProgramName ?? job.CtxId);
                        key.SetValue("Comments", job.ProgramDescription ?? "");
                        key.SetValue("Publisher", job.Publisher ?? "");
                        key.SetValue("UninstallString", "\"" + launcher + "\" -uninstall \"" + job.CtxId + "\"");
                        if (icon != null)
                            key.SetValue("DisplayIcon", icon);
                        key.SetValue("FilesToUninstall", job.FilesToUninstall.ToArray(), RegistryValueKind.MultiString);
                        key.SetValue("FileTypes", progIds.ToArray(), RegistryValueKind.MultiString);
                        key.SetValue("FileExtensions", extensions.Distinct().ToArray(), RegistryValueKind.MultiString);
                        key.SetValue(Env.Installer.RadeDeployAppValue, IsRade(job).ToString());
                        foreach (KeyValuePair<string, object> property in job.RegPropertiesToAdd)
                            key.SetValue(property.Key, property.Value ?? "");
                    }
                    job.AddRemoveProgramsRegistryKey = regKey;
                    job.OnComplete?.Invoke();

                    // A streamed (rade) app still needs its package before it can run offline.
                    return IsRade(job) ? InstallerJob.Status.Installed_DownloadRequired : InstallerJob.Status.Installed_NoDownload;
                }
                catch (Exception e)
                {
                    Tracer.Install.Error(e, "Install of {0} failed", job.CtxId);
                    return InstallerJob.Status.Error;
                }
            }
        }

        static bool IsRade(InstallerJob job)
        {
            return job.ClientTypes != null && job.ClientTypes.Contains("rade");
        }

        static string CreateShortcut(string root, string relativeFolder, string name, string launcher, string arguments,
            string icon, string description)
        {
            string location = Path.Combine(Path.Combine(root, relativeFolder ?? ""), FileName(name) + ".lnk");
            Shortcuts.Create(location, launcher, arguments, Path.GetDirectoryName(launcher), icon, description);
            return location;
        }

        /// <summary>
        /// A name fit for a registry key or a ProgID.
        /// </summary>
        internal static string SafeName(string name)
        {
            return FileName(name).Replace(' ', '_');
        }

        /// <summary>
        /// The name with the characters a file name cannot hold replaced.
        /// </summary>
        static string FileName(string name)
        {
            return new string((name ?? "").Select(c => "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c).ToArray());
        }

        /// <summary>
        /// Removes what Install made for the resource, as its registry entry records it.
        /// </summary>
        public static void Uninstall(IResource resource)
        {
            string regKey = resource.LocalRegistryKey;
            if (string.IsNullOrEmpty(regKey))
                return;
            using (Tracer.Install.Block("Uninstall {0}", regKey))
            {
                string[] files, progIds, extensions;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey))
                {
                    if (key == null)
                        return;
                    files = key.GetValue("FilesToUninstall") as string[] ?? new string[0];
                    progIds = key.GetValue("FileTypes") as string[] ?? new string[0];
                    extensions = key.GetValue("FileExtensions") as string[] ?? new string[0];
                }

                var installer = new Installer();
                foreach (string progId in progIds)
                {
                    foreach (string extension in extensions)
                        installer.RemoveFileTypeAssociationByPrefix(extension, progId);
                    Registry.CurrentUser.DeleteSubKeyTree(Installer.ClassesKey + "\\" + progId, false);
                }
                foreach (string extension in extensions)
                {
                    DeleteIfEmpty(Installer.ClassesKey + "\\" + extension + "\\OpenWithProgids");
                    DeleteIfEmpty(Installer.ClassesKey + "\\" + extension);
                }

                var roots = new[] { Utils.GetCurrentUserProgramsDir(), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), IconsDirectory };
                foreach (string file in files)
                {
                    if (File.Exists(file))
                        File.Delete(file);
                    Uninstaller.RemoveEmptyParentFoldersAbove(Path.GetDirectoryName(file), roots);
                }

                Registry.CurrentUser.DeleteSubKeyTree(regKey, false);
                resource.LocalRegistryKey = null;
            }
        }

        static void DeleteIfEmpty(string keyPath)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                if (key == null || key.ValueCount > 0 || key.SubKeyCount > 0)
                    return;
            }
            Registry.CurrentUser.DeleteSubKey(keyPath, false);
        }

        /// <summary>
        /// True when this machine can launch one of the client types: content always opens, ICA
        /// needs the ICA client and rade the streaming client.
        /// </summary>
        public static bool HaveSuitableClient(IResource resource, IList<string> clientTypes)
        {
            return clientTypes != null && clientTypes.Any(type =>
                type == "content"
                || (type == "ica30" && File.Exists(Utils.ExpandEnvironmentVariables(Config.ICAClientPath)))
                || (type == "rade" && File.Exists(Utils.ExpandEnvironmentVariables(Config.ObrotroRadePnaDll))));
        }

        /// <summary>
        /// A keyword that names a client type (ica30, rade or content) asks for that type.
        /// </summary>
        public static string ImpliedClientTypeFromKeywords(IEnumerable<string> keywords)
        {
            return keywords?.Select(k => k.ToLowerInvariant()).FirstOrDefault(k => k == "ica30" || k == "rade" || k == "content");
        }
    }

    /// <summary>
    /// File type associations for the current user.
    /// </summary>
    public class Installer
    {
        internal const string ClassesKey = @"Software\Classes";

        /// <summary>
        /// Registers progId as a handler of the file type's extensions; an extension without a
        /// default handler gets progId as its default.
        /// </summary>
        internal static void AddFileTypeAssociation(string progId, FileType fileType, string command, string icon)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassesKey + "\\" + progId))
            {
                key.SetValue("", fileType.Description ?? fileType.Name);
                if (icon != null)
                    using (RegistryKey defaultIcon = key.CreateSubKey("DefaultIcon"))
                        defaultIcon.SetValue("", icon);
                using (RegistryKey open = key.CreateSubKey(@"shell\open\command"))
                    open.SetValue("", command + " " + (string.IsNullOrEmpty(fileType.Parameters) ? "\"%1\"" : fileType.Parameters));
            }
            foreach (FileExtension extension in fileType.Extensions)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassesKey + "\\" + extension.Name))
                {
                    using (RegistryKey progIds = key.CreateSubKey("OpenWithProgids"))
                        progIds.SetValue(progId, "");
                    if (string.IsNullOrEmpty(key.GetValue("") as string))
                        key.SetValue("", progId);
                }
            }
        }

        /// <summary>
        /// Takes the ProgIDs that start with prefix off the class key: its default handler and its
        /// Open With list.
        /// </summary>
        public void RemoveFileTypeAssociationByPrefix(string classKey, string prefix)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ClassesKey + "\\" + classKey, true))
            {
                if (key == null)
                    return;
                if ((key.GetValue("") as string ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    key.DeleteValue("");
                using (RegistryKey progIds = key.OpenSubKey("OpenWithProgids", true))
                {
                    foreach (string name in progIds?.GetValueNames() ?? new string[0])
                        if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            progIds.DeleteValue(name);
                }
            }
        }
    }

    public static class InstallUtils
    {
        /// <summary>
        /// The class keys under HKCU Software\Classes where the client made itself the default
        /// handler: they carry the DazzleFTAChoice value.
        /// </summary>
        public static IEnumerable<string> ScanRegistryForDefaultFTAs()
        {
            var found = new List<string>();
            using (RegistryKey classes = Registry.CurrentUser.OpenSubKey(Installer.ClassesKey))
            {
                foreach (string name in classes?.GetSubKeyNames() ?? new string[0])
                {
                    using (RegistryKey key = classes.OpenSubKey(name))
                        if (key?.GetValue("DazzleFTAChoice") != null)
                            found.Add(name);
                }
            }
            return found;
        }

        /// <summary>
        /// Tells the shell that file associations changed.
        /// </summary>
        public static void NotifyShellOfUpdate()
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        const int SHCNE_ASSOCCHANGED = 0x08000000;
        const uint SHCNF_IDLIST = 0;

        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
    }

    public static class Uninstaller
    {
        /// <summary>
        /// Deletes folder and then each parent while they are empty and lie below one of
        /// allowedRoots; the roots themselves and anything outside them stay.
        /// </summary>
        public static void RemoveEmptyParentFoldersAbove(string folder, IList<string> allowedRoots)
        {
            var roots = allowedRoots.Where(r => !string.IsNullOrEmpty(r)).Select(Normalize).ToList();
            while (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)
                   && roots.Any(r => Normalize(folder).StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                   && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
                folder = Path.GetDirectoryName(folder);
            }
        }

        static string Normalize(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
