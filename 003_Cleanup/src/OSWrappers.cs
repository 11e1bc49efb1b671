using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using Dazzle;
using Dazzle.DB;

namespace Cleanup
{
    /// <summary>
    /// Registry Utils
    /// </summary>
    static class RegUtils
    {
        /// <summary>
        /// Determine if a registry key exists
        /// </summary>
        /// <param name="hklm">true for hklm</param>
        /// <param name="key">key path</param>
        /// <returns>true for exists</returns>
        internal static bool HasRegKey(bool hklm, string key)
        {
            if (hklm)
            {
                using (var K = Registry.LocalMachine.OpenSubKey(key))
                {
                    return (K != null);
                }
            }
            else
            {
                using (var K = Registry.CurrentUser.OpenSubKey(key))
                {
                    return (K != null);
                }
            }
        }

        /// <summary>
        /// Get a reg value
        /// </summary>
        /// <param name="hklm">true to use HKLM</param>
        /// <param name="key">key</param>
        /// <param name="valuename">valuename</param>
        /// <param name="defaultValue">valuename default</param>
        /// <returns>value</returns>
        internal static Object GetValue(bool hklm, string key, string valuename, Object defaultValue = null)
        {
            if (hklm)
            {
                using (var K = Registry.LocalMachine.OpenSubKey(key))
                {
                    // A missing key and a missing value both return defaultValue.
                    return K == null ? defaultValue : K.GetValue(valuename, defaultValue);
                }
            }
            else
            {
                using (var K = Registry.CurrentUser.OpenSubKey(key))
                {
                    return K == null ? defaultValue : K.GetValue(valuename, defaultValue);
                }
            }
        }

        /// <summary>
        /// Delete a value from HKCU
        /// </summary>
        /// <param name="key">key to delete</param>
        /// <param name="valuename">value name</param>
        internal static void DeleteHKCUValue(string key, string valuename)
        {
            using (RegistryKey cuKey = Registry.CurrentUser.OpenSubKey(key, true))
            {
                if (cuKey != null)
                {
                    // Passing false means a value that does not exist is not an error.
                    cuKey.DeleteValue(valuename, false);
                }
            }
        }

        /// <summary>
        /// Delete a reg key tree
        /// </summary>
        /// <param name="registryKey">key</param>
        /// <param name="subkey">sub key</param>
        /// <param name="throwOnException">throw on exception</param>
        internal static void DeleteSubKeyTree(RegistryKey registryKey, String subkey, bool throwOnException = false)
        {
            try
            {
                registryKey.DeleteSubKeyTree(subkey);
            }
            catch (Exception)
            {
                // With throwOnException false, every failure is swallowed, including the case
                // where the subkey does not exist.
                if (throwOnException)
                {
                    throw;
                }
            }
        }

    }

    /// <summary>
    /// file utilities
    /// </summary>
    static class FileUtils
    {
        /// <summary>
        /// These paths are already expanded and are kept for the life of the process. Duplicates
        /// are allowed and are harmless.
        /// </summary>
        static readonly IList<string> leaveDirectories = new List<string>();

        /// <summary>
        /// delete files from directory recursively
        /// </summary>
        /// <remarks>
        /// First try a fast recursive delete. If that fails, or a directory to leave lies below,
        /// delete the files one by one and recurse into the sub directories, ignoring errors.
        /// </remarks>
        /// <param name="dir"></param>
        internal static void SafeDeleteDirectory(string dir)
        {
            // The path is expanded so it compares equal to the expanded paths in leaveDirectories.
            dir = Utils.ExpandEnvironmentVariables(dir);
            if (!Directory.Exists(dir))
            {
                return;
            }
            bool hasChildren = false;
            using (Tracer.CleanUp.Block("TryScrubDir {0}", dir))
            {
                // just remove the directory. This is fast.
                try
                {
                    // Comparisons ignore case, because Windows paths are case-insensitive.
                    foreach (var name in leaveDirectories)
                    {
                        // An exact match leaves the whole directory untouched, including the slow
                        // path.
                        if (name.Equals(dir, StringComparison.OrdinalIgnoreCase))
                        {
                            // asked to leave this directory - abort
                            return;
                        }
                        // The trailing "\" stops a sibling directory with the same prefix from
                        // matching. For example, a dir of "...\Obrotro\Receiver" does not match
                        // "...\Obrotro\ReceiverX".
                        if (name.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase))
                        {
                            Tracer.CleanUp.Trace("Leave sub directory {0}", name);
                            hasChildren = true;
                            break;
                        }
                    }
                    if (!hasChildren)
                    {
                        Directory.Delete(dir, true);    // recursive
                        return;
                    }
                    Tracer.CleanUp.Trace("Leave directory child - care");
                }
                catch (Exception E)
                {
                    // If the fast delete fails, the code falls through and deletes files one at a
                    // time instead.
                    Tracer.CleanUp.Error(E, "Fast Scrub failed- do slow ");
                }

                try
                {
                    var files = Directory.GetFiles(dir);
                    foreach (var file in files)
                    {
                        try
                        {
                            // The ReadOnly flag is cleared first, because File.Delete throws on
                            // read-only files.
                            File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                            File.Delete(file);
                        }
                        catch (Exception E)
                        {
                            Tracer.CleanUp.Error(E, "Failed to delete {0}", file);
                        }
                    }
                }
                catch (Exception E)
                {
                    Tracer.CleanUp.Error(E, "Error scrubbing files in {0} (ignore)", dir);
                }
                try
                {
                    var subdirs = Directory.GetDirectories(dir);
                    foreach (var subdir in subdirs)
                    {
                        // Each subdirectory is checked against leaveDirectories again through this
                        // recursive call.
                        SafeDeleteDirectory(subdir);
                    }
                }
                catch (Exception E)
                {
                    Tracer.CleanUp.Error(E, "Error scrubbing sub directories in {0} (ignore)", dir);
                }
                // When a kept directory lies below, this directory is not deleted, so only its
                // other contents are removed.
                if (!hasChildren)
                {
                    try
                    {
                        // The ReadOnly flag is cleared on the directory so the final recursive
                        // delete can succeed.
                        File.SetAttributes(dir, File.GetAttributes(dir) & ~FileAttributes.ReadOnly);
                    }
                    catch (Exception E)
                    {
                        Tracer.CleanUp.Error(E, "Error setting directory attributes");
                    }
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (Exception E)
                    {
                        Tracer.CleanUp.Error(E, "Error deleting directory");
                    }
                }
                Tracer.CleanUp.Trace("Scrub done");
            }
        }


        /// <summary>
        /// delete single file - no throw, reset r/o)
        /// </summary>
        /// <param name="file">file to delete</param>
        internal static void SafeDeleteFile(string file)
        {
            try
            {
                // A missing file is a no-op. Every other error is traced and swallowed.
                if (File.Exists(file))
                {
                    File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                    File.Delete(file);
                }
            }
            catch (Exception E)
            {
                Tracer.CleanUp.Error(E, "Error deleting file (ignore)");
            }
        }

        /// <summary>
        /// Notify the clean up process not to remove this directory
        /// </summary>
        /// <param name="dir">the directory which will be refused to clean</param>
        internal static void NoteDirectoryToLeave(string dir)
        {
            // The path is expanded now, so later checks compare concrete paths.
            dir = Utils.ExpandEnvironmentVariables(dir);
            leaveDirectories.Add(dir);
        }
    }
}
