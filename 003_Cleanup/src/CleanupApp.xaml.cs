/*
 * Runs the startup checks of the cleanup program before any window appears. If another process
 * with the same executable file is already running, it posts the registered "CleanupSetFocus"
 * message to that process's top-level windows and shuts down. Otherwise it starts tracing, logs
 * any error from that search, and handles the command-line switches in order: -once may exit early
 * based on a registry value, factory reset must be enabled, -asAdmin exits unless elevated, and
 * -cleanAll or -cleanUser run Control.Cleanup without a window and exit. base.OnStartup runs, so
 * the normal window starts, only when no switch has ended the process.
 */
namespace Cleanup
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Windows;
  using Dazzle;

  ///
  /// Interaction logic for App.xaml
  /// 

  public partial class App : System.Windows.Application
  {
    protected override void OnStartup(StartupEventArgs e)
    {
      // set AppUserModelID for Windows 7 and above
      try
      {
        // Accepts version 6.1 and later: 6.1 passes the first test and 10.0 passes the second.
        if ((Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1) ||
            (Environment.OSVersion.Version.Major > 6))
        {
          NativeMethods.SetCurrentProcessExplicitAppUserModelID("Obrotro.Receiver.X1");
        }
      }
      catch // don't let exceptions here prevent us from running
      {
      }

      // The error is kept rather than logged, because tracing is only initialised after the
      // instance search.
      Exception error = null;
      try
      {
        var currentProc = Process.GetCurrentProcess();
        // The lookup is by process name, so the list includes this process and a length above one
        // means another instance exists; the full executable path check below skips unrelated
        // processes that share the name.
        var otherProcs = Process.GetProcessesByName(currentProc.ProcessName);
        if (otherProcs.Length > 1)
        {
          uint msg = NativeMethods.RegisterWindowMessage("CleanupSetFocus");
          foreach (var p in otherProcs)
          {
            if (p.MainModule.FileName.Equals(currentProc.MainModule.FileName))
            {
              var windowList = new List<IntPtr>();
              // Collects every top-level window owned by the matching process; the callback
              // returns true so the enumeration continues to the end.
              NativeMethods.EnumWindows(
                  delegate(IntPtr hwnd, int lParam)
                  {
                    int pid = 0;
                    NativeMethods.GetWindowThreadProcessId(hwnd, out pid);
                    if (pid == p.Id)
                      windowList.Add(hwnd);
                    return true;
                  },
                  0);
              foreach (var hwnd in windowList)
              {
                NativeMethods.PostMessage(hwnd, msg, IntPtr.Zero, IntPtr.Zero);
              }
            }
          }
          Current.Shutdown();
          return;
        }
      }
      catch (Exception ex)
      {
        error = ex;
      }

      string overrideConfig = (Config.AutoTrace) ? Config.DefaultTracingConfiguration : null;
      Dazzle.DB.TraceModule.Init(Config.AnthemTraceDirectory, "log.conf", "CleanUp", e.Args, overrideConfig);
      if (error != null)
        Dazzle.DB.Tracer.CleanUp.Error(error, "Error looking for running instances");

      // See if we need to process -once option
      try
      {
        int index = ((IList<string>) e.Args).IndexOf("-once");
        if (index != -1)
        {
          // The argument after -once is compared with the registry value; if -once is the last
          // argument, the indexer throws, the catch logs it, and startup continues.
          string value = e.Args[index + 1];
          string regValue = (string) RegUtils.GetValue(false, @"Software\Obrotro", "ReceiverCleanUpId", "");
          if (regValue == value)
          {
            Dazzle.DB.Tracer.CleanUp.Trace("Skip cleanup as 'once' registry key set to expected value");
            Environment.Exit(0);
          }
        }
      }
      catch (Exception ex)
      {
        Dazzle.DB.Tracer.CleanUp.Error(ex, "processing -once");
      }

      bool doRestart = !e.Args.Contains("-noRestart");
      if (!Config.EnableFactoryReset)
      {
        MessageBox.Show(Resource.Disabled, Resource.ObrotroReceiver, MessageBoxButton.OK, MessageBoxImage.Hand);
        Environment.Exit(-1);
      }

      // Elevated relaunches pass -asAdmin; a copy started with it that still lacks admin rights
      // exits quietly with code 0.
      if (e.Args.Contains("-asAdmin"))
      {
        if (!Control.IsRunningAsAdmin)
        {
          Environment.Exit(0);
        }
      }

      if (e.Args.Contains("-cleanAll"))
      {
        if (!Config.AllowAllMachineReset)
        {
          MessageBox.Show(Resource.Disabled, Resource.ObrotroReceiver, MessageBoxButton.OK, MessageBoxImage.Hand);
          Environment.Exit(-1);
        }

        // The first argument is true here and false for -cleanUser, and -noRestart clears the
        // second.
        Control.Cleanup(true, doRestart);
        Environment.Exit(0);
      }
      
      if (e.Args.Contains("-cleanUser"))
      {
        Control.Cleanup(false, doRestart);
        Environment.Exit(0);
      }

      base.OnStartup(e);
    }
  }
}
