/*
 * Shows the confirmation dialog of the cleanup program and runs the cleanup the user picks. The
 * window is its own data context, exposing ShowAll, DoAdmin and EnableAdmin with change
 * notifications for the XAML bindings. The all-users option is shown only when Control reports a
 * per-machine install or settings and the configuration allows it. OK sets a wait cursor, which
 * also blocks further OK and Cancel clicks, then starts a background thread that runs the cleanup
 * and sends a message box back to the UI thread through the dispatcher. A hook on the window
 * procedure brings the window to the front when a second starting instance posts the registered
 * focus message.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

using System.Windows.Media.Imaging;

namespace Cleanup
{
  public partial class MainWindow : Window, INotifyPropertyChanged
  {
    Visibility _ShowAll;
    bool _DoAdmin;
    bool _EnableAdmin;

    /// <summary>
    /// In high contrast mode, swaps the dialog's colours for the system window brushes so that text
    /// stays readable; otherwise the colours set in XAML remain.
    /// </summary>
    public void _508ColorSetting()
    {
      if (SystemParameters.HighContrast)
      {
        DialogBorder.Background = SystemColors.WindowBrush;
        Title.Foreground = SystemColors.WindowTextBrush;
        Description.Foreground = SystemColors.WindowTextBrush;
        Checkbox.Foreground = SystemColors.WindowTextBrush;
        AdminWarning.Foreground = SystemColors.WindowTextBrush;
        Warning.Foreground = SystemColors.WindowTextBrush;
        BottomBorder.Background = SystemColors.WindowBrush;
        OkButton.Foreground = SystemColors.WindowTextBrush;
        CancelButton.Foreground = SystemColors.WindowTextBrush;
      }
    }
    private Cursor oldCursor = Cursors.Arrow;

    public MainWindow()
    {
      InitializeComponent();
      _508ColorSetting();
      // The screen-reader name joins the title, description and warning text, so the whole prompt
      // is read at once.
      string name = Resource.Title + " " + Resource.Description + " " + Resource.Warning;
      this.CleanupMainWindow.SetValue(AutomationProperties.NameProperty, name);

      
      this.DataContext = this;

      if (Control.HasPerMachineInstallOrSettings() && Dazzle.Config.AllowAllMachineReset)
      {
        ShowAll = Visibility.Visible;
        // The window grows only when the extra all-users option is visible.
        this.Height = 286;
      }
      else
      {
        ShowAll = Visibility.Collapsed;
      }

      EnableAdmin = true;
      OkButton.Focus();

      // Converts the stock system warning icon from its icon handle into a WPF bitmap for the
      // Alert image.
      System.Drawing.Icon warn = System.Drawing.SystemIcons.Warning;
      BitmapSource iconSrc = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                  warn.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
      this.Alert.Source = iconSrc;
    }

    /// <summary>
    /// The hook needs a window handle, which only exists once the source has been initialised.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
      HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
      source.AddHook(new HwndSourceHook(WndProc));
    }

    public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      // RegisterWindowMessage returns the same number for the same string within a session, so
      // this matches the value that App.OnStartup posts from a second instance.
      int message = (int)NativeMethods.RegisterWindowMessage("CleanupSetFocus");
      if (msg == message)
      {
        this.Activate();
        handled = true;
      }
      else
      {
        handled = false;
      }
      return IntPtr.Zero;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    void OnPropertyChanged(String Property)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(Property));
      }
    }

    public Visibility ShowAll
    {
      get
      {
        return _ShowAll;
      }
      set
      {
        _ShowAll = value;
        OnPropertyChanged("ShowAll");
      }
    }
    public bool DoAdmin
    {
      get
      {
        return _DoAdmin;
      }
      set
      {
        _DoAdmin = value;
        OnPropertyChanged("DoAdmin");
      }
    }
    public bool EnableAdmin
    {
      get
      {
        return _EnableAdmin;
      }
      set
      {
        _EnableAdmin = value;
        OnPropertyChanged("EnableAdmin");
      }
    }
    private void HideWindow()
    {
      Application.Current.Dispatcher.Invoke(new Action(this.Hide));
    }      
    private void ShowMessage(bool hide, String msg, MessageBoxImage img)
    {
      // Worker threads call this, so the dialog is shown on the UI thread; Invoke blocks the
      // caller until the box is closed, so the worker's next step only runs after the user has
      // answered.
      Application.Current.Dispatcher.Invoke(new Action(
          () =>
          {
            if (hide)
              this.Hide();
            var r = MessageBox.Show(this, msg, Resource.ObrotroReceiver, MessageBoxButton.OK, img);
            // Only a finished clean-up hides the window and restarts the client; after an error
            // the window stays open for another attempt.
            if (r == MessageBoxResult.OK && hide)
              Actions.RestartSSP();
          }
        ));
    }
    private void DoCleanupUser()
    {
      // The cleanup runs off the UI thread so the window stays responsive; the process exits after
      // the completion message is dismissed.
      Thread thread = new Thread(
          () =>
          {
            Control.Cleanup(false, false);
            ShowMessage(true, Resource.Complete, MessageBoxImage.Information);
            Environment.Exit(0);
          }
        );
      thread.Start();
    }

    private void DoCleanupAll()
    {
      Thread thread = new Thread(
          () =>
          {
            // When already elevated, all users are cleaned in this process. Otherwise a new
            // elevated instance is started with -asAdmin -cleanAll, which App.OnStartup sends to
            // the machine-wide cleanup without showing a window.
            if (Control.IsRunningAsAdmin)
            {
              Control.Cleanup(true, false);
              ShowMessage(true, Resource.Complete, MessageBoxImage.Information);
              Environment.Exit(0);
            }
            else
            {
              if (Control.SwitchToElevated("-asAdmin -cleanAll"))
              {
                ShowMessage(true, Resource.Complete, MessageBoxImage.Information);
                Environment.Exit(0);
              }
              else
              {
                // On failure the window stays open and the cursor is restored, so OK and Cancel
                // respond again.
                ShowMessage(false, Resource.ElevationFailed, MessageBoxImage.Error);
                Application.Current.Dispatcher.Invoke(new Action(() => this.Cursor = oldCursor));
              }
            }
          }
        );
      thread.Start();
    }

    void OkClick(object sender, RoutedEventArgs e)
    {
      // The wait cursor doubles as a busy flag, so a second click while a cleanup is running does
      // nothing.
      if (this.Cursor == Cursors.Wait)
        return;
      oldCursor = this.Cursor;
      this.Cursor = Cursors.Wait;

      if (DoAdmin)
          DoCleanupAll();
      else
          DoCleanupUser();
    }

    void CancelClick(object sender, RoutedEventArgs e)
    {
      if (this.Cursor == Cursors.Wait)
        return;
      Environment.Exit(0);
    }

    /// <summary>
    /// The font name comes from resources and is parsed again each time the property is read.
    /// </summary>
    public static FontFamily TitleTextBoldFontFamily
    {
      get
      {
        return (FontFamily)_converter.ConvertFromString(Resource.TitleTextBoldFontFace);
      }
    }
    public static FontFamily TextFontFamily
    {
      get
      {
        return    (FontFamily)_converter.ConvertFromString(Resource.TextFontFace);
      }
    }
    private static FontFamilyConverter _converter = new FontFamilyConverter();
  }
}
