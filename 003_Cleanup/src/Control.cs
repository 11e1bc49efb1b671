using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;
using Dazzle;
using Dazzle.DB;

namespace Cleanup
{
    /// <summary>
    /// ICA Control class
    /// </summary>
    public static class Control
    {
        /// <summary>
        /// Registry Path
        /// </summary>
        public const string ControlPath = @"SOFTWARE\Obrotro\ICA Client\Engine\Lockdown Profiles\All Regions\Lockdown\Virtual Channels\Control";

        /// <summary>
        /// Perform the cleanup
        /// </summary>
        /// <param name="incPerMachine">true to include per-machine user settings (if run in admin mode)</param>
        /// <param name="restart">true to auto restart app after cleanup</param>
        public static void Cleanup(bool incPerMachine, bool restart)
        {
            // Register these before any step runs, because SafeDeleteDirectory skips a noted
            // directory and only clears around a noted directory that lies below the one being
            // deleted.
            FileUtils.NoteDirectoryToLeave(@"%LOCALAPPDATA%\Obrotro\AuthManager\Program Files");
            FileUtils.NoteDirectoryToLeave(@"%LOCALAPPDATA%\Obrotro\Obrotro Receiver");
            FileUtils.NoteDirectoryToLeave(@"%LOCALAPPDATA%\Obrotro\ICA Client");
            FileUtils.NoteDirectoryToLeave(@"%LOCALAPPDATA%\Obrotro\Receiver");
            FileUtils.NoteDirectoryToLeave(@"%LOCALAPPDATA%\Obrotro\SelfService\Program Files");
            FileUtils.NoteDirectoryToLeave(@"%LOCALAPPDATA%\Program Files\Obrotro\Receiver");
            // The dirty kill step runs only when the clean kill step ran without being suppressed
            // and without throwing.
            if (RunBlock("process", "KillProcesses_Clean", Actions.KillProcesses_Clean))
            {
                RunBlock("process_dirty", "KillProcesses_Dirty", Actions.KillProcesses_Dirty);
            }
            RunBlock("defaultfta", "SSPActions.CleanDefaultFTA", SSPActions.CleanDefaultFTA);
            RunBlock("apps", "SSPActions.RemoveSSPApps_Clean", SSPActions.RemoveSSPApps_Clean);
            RunBlock("legacy", "RemoveLegacyFiles", SSPActions.RemoveLegacyFiles);
            RunBlock("apps_dirty", "RemoveSSPApps_Dirty", SSPActions.RemoveSSPApps_Dirty);
            RunBlock("fta_dirty", "RemoveFTA_Dirty", SSPActions.RemoveFTA_Dirty);
            RunBlock("cache", "RemoveCachedData", SSPActions.RemoveCachedData);
            RunBlock("sspconfig", "Clean SSP UserConfig", SSPActions.CleanUserConfig);
            RunBlock("config", "Clean Receiver UserConfig", ReceiverCoreActions.CleanUserConfig); 
            // incPerMachine is captured so the step keeps the shape of an Action with no
            // arguments.
            RunBlock("icaconfig", "ResetICAConfig", delegate() { ICAActions.ResetICAConfig(incPerMachine); });
            RunBlock("authman", "AuthMan.CleanFolders", AuthManActions.CleanFolders);
            RunBlock("shell", "UpdateShell", SSPActions.UpdateShell);
            // Writing under HKLM needs the administrator role; for a current user the lockdown
            // step is skipped.
            if (IsRunningAsAdmin)
            {
                RunBlock("vclockdown", "ClearLocalAppRegistrySettings", ClearLocalAppRegistrySettings); //clear the lock down.
            }
            // finally record the one time cleanup id
            try
            {
                // check for a one time cleanup id on the command line. write it if found
                int onceIndex = ((IList<string>)Environment.GetCommandLineArgs()).IndexOf("-once");
                // The value right after "-once" is taken as the id. If "-once" is the last
                // argument, the index is out of range; the catch below traces this and the run
                // still goes on to the restart.
                if (onceIndex != -1)
                {
                    string value = Environment.GetCommandLineArgs()[onceIndex + 1];
                    // write it
                    using (RegistryKey cu = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro"))
                    {
                        // CreateSubKey opens the key if it exists and creates it if not.
                        if (cu != null)
                        {
                            Tracer.CleanUp.Trace("Record cleanup id as '{0}'", value);
                            cu.SetValue("ReceiverCleanUpId", value, RegistryValueKind.String);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                Tracer.CleanUp.Error(E, "Setting -once value");
            }
            // The restart comes last, so the client starts only after every step and the id write
            // are done.
            if (restart)
            {
                Actions.RestartSSP();
            }
        }

        /// <summary>
        /// Perform one step of the cleanup.
        /// </summary>
        /// <remarks>
        /// This is driven by a lot of CLI settings
        /// </remarks>
        /// <param name="id">step id</param>
        /// <param name="name">name for debugging only</param>
        /// <param name="action">action</param>
        public static bool RunBlock(string id, string name, Action action)
        {
            using (Tracer.CleanUp.Block("Call {0} ({1})", name, id))
            {
                IList<string> args = Environment.GetCommandLineArgs();
                int runIndex = args.IndexOf("-run");   // those to run explicitly
                int norunIndex = args.IndexOf("-norun");// those not to run
                int argIdx = args.IndexOf(id);  // find the ID
                // Argument positions decide the outcome. For example, with "-norun cache -run
                // apps", cache follows norun but comes before run, so it is suppressed, while apps
                // follows run and runs.
                if (runIndex > -1 && norunIndex > -1)
                {
                    // if both run and norun args are present the id runs unless it follows norun,
                    // except when run follows norun and the id follows run
                    if (argIdx > norunIndex && (runIndex < norunIndex || argIdx < runIndex))
                    {
                        Tracer.CleanUp.Trace("{0} Suppressed by CLI option -run", id);
                        return false;
                    }
                }
                else if (runIndex > -1 && argIdx < runIndex)
                {
                    Tracer.CleanUp.Trace("{0} Suppressed by CLI option -run", id);
                    return false;
                }
                else if (norunIndex > -1 && argIdx > norunIndex)
                {
                    Tracer.CleanUp.Trace("{0} Suppressed by CLI option -norun", id);
                    return false;
                }
                // pad with spaces so an id that is part of another id (e.g. config in sspconfig)
                // does not match
                if ((" " + RegUtils.GetValue(true, @"software\obrotro\dazzle", "CleanupDisable", "") + " ").Contains(" " + id + " "))
                {
                    Tracer.CleanUp.Trace("Suppressed by CleanupDisable registry key");
                    return false;
                }

                // A failing step is traced and reported as false, so later steps still run.
                try
                {
                    action();
                }
                catch (Exception E)
                {
                    Tracer.CleanUp.Error(E, "Error in " + name);
                    return false;
                }
            }
            // True means the step was not suppressed and did not throw.
            return true;
        }
        
        /// <summary>
        /// Check for the presence of admin values that didnt exist in XA2010
        /// </summary>
        /// <returns></returns>
        public static bool HasPerMachineInstallOrSettings()
        {
            // Any one of these HKLM keys is enough; they are checked in order and the first hit
            // returns.
            if (RegUtils.HasRegKey(true,@"Software\Obrotro\Dazzle"))
            {
                return true;
            }
            if (RegUtils.HasRegKey(true, @"Software\Obrotro\Receiver"))
            {
                return true;
            }
            if (RegUtils.HasRegKey(true, @"Software\Obrotro\AuthManager"))
            {
                return true;
            }
            if (RegUtils.HasRegKey(true, @"Software\Obrotro\ICA Client"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determine if the current user has local admin rights.
        /// </summary>
        /// <returns>True if running as an admin</returns>
        public static bool IsRunningAsAdmin
        {
            get
            {
                // determine our elevation level.
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// restart with admin check
        /// </summary>
        /// <returns>true if restarted - and should therefore shut down.</returns>
        public static bool SwitchToElevated(string args)
        {
            // The same executable is relaunched with the "runas" verb, which asks for elevation.
            String name = Assembly.GetEntryAssembly().Location;
            ProcessStartInfo psi = new ProcessStartInfo(name, args);
            psi.Verb = "runas";

            // We don't need to know if the program fails to start; it will simply
            // fail to do its job and thats fine.  Ignore exceptions here.
            Process proc = new Process();
            proc.EnableRaisingEvents = true;
            proc.StartInfo = psi;
            // Start throws if the user declines the elevation prompt. That case returns false so
            // the caller carries on without elevation.
            try
            {
                proc.Start();
            }
            catch (Exception)
            {
                return false;
            }
            // This blocks until the elevated copy has finished, so the caller shuts down only
            // after the cleanup is done.
            proc.WaitForExit();
            return true;
        }

        /// <summary>
        /// Reset the virtual channel lockdown values
        /// </summary>
        public static void ClearLocalAppRegistrySettings()
        {
            // Every existing value is set to "*". No values are added or deleted, and a missing
            // key is skipped. HKLM needs admin rights to open for write.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Control.ControlPath, true))
            {
                if (key != null)
                {
                    string[] names = key.GetValueNames();
                    for (int i = 0; i < names.Length; ++i)
                    {
                        key.SetValue(names[i], "*");
                    }
                }
            }

            // The same reset is applied to the current user's copy of the key.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Control.ControlPath, true))
            {
                if (key != null)
                {
                    string[] names = key.GetValueNames();
                    for (int i = 0; i < names.Length; ++i)
                    {
                        key.SetValue(names[i], "*");
                    }
                }
            }
        }
    }
}
