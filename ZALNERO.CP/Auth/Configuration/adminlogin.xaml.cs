/*
 * A WPF dialog that serves as an authentication plugin. Initialize stores the settings and
 * callback, and AuthenticateUser needs them, because it calls the callback with no null check.
 * AuthenticateUser asks the host for its state and reads the host window handle from it. It
 * disables that window, shows this dialog modally, then re-enables the window and returns the view
 * model's result. The view model's EntryComplete event closes the dialog. The code-behind switches
 * between a masked PasswordBox and a text box showing the password, and hides both while a busy
 * spinner is shown.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Diagnostics;
using FontAwesome.WPF;
using System.Windows.Threading;

using ZALNERO.Interfaces;
using ZALNERO.Helper.Windows;
using ZALNERO.RapidIdentityAPI;

using System.IO.MemoryMappedFiles;
using Microsoft.Win32;   
using System.Windows.Controls.Primitives;

namespace ZALNERO.Auth.Configuration.CP
{
  /// <summary>
  /// Interaction logic for adminlogin.xaml
  /// </summary>
  public partial class Adminlogin : System.Windows.Window, IAuthPlugin, IVMUser
  {

    #region Private members
    IVMUser _viewModel = null;
    /// <summary>
    /// True while the masked PasswordBox is the visible field; RevealPassword sets it false and
    /// ConcealPassword sets it true.
    /// </summary>
    private bool _IsPasswordVisible = true;
    private ILog log;
    private ISettings _settings = null;
    private ICallback _callback = null;

    #endregion

    #region Constructors
    public Adminlogin()
    {
      ILog log = (new Factory()).NewLogInstance();
      log.Debug($@"AdminLogin: Initializing component");
      InitializeComponent();
      // DataContext comes from the XAML; because of the "as" casts, a view model that lacks these
      // interfaces fails here with a NullReferenceException.
      _viewModel = DataContext as IVMUser;

      log.Debug($@"AdminLogin: Capture EntryComplete Event");
      (_viewModel as IVMUserEvent).EntryComplete += AuthenticationComplete;
    }

    private void AuthenticationComplete(object sender, EventArgs e)
    {
      Close();
    }

    #endregion
    #region IAuthPlugin Members

    public IUser User
    {
      get { return _viewModel.User; }
      set { _viewModel.User = value; }
    }

    public int AuthenticateUser(IUser user)
    {

      Factory f = new Factory();

      // create scratch pad state settings so we can get the state of the Windows LoginUI
      ILog log = f.NewLogInstance();
      log.Debug($@"AdminLogin: get new empty settings");
      // Starts as an empty configuration that GetCurrentState fills in.
      ISettings state = f.NewConfiguration(null);

      log.Debug($@"AdminLogin: get the current state via callback");
      _callback.GetCurrentState(state);

      int hwnd = 0;

      // get the current state of the login ui
      if (state.SectionExists("state") && state.SettingExists("state", "parentwindowhandle"))
      {
        log.Debug($@"AdminLogin: have state settings - retrieve handle to parent window");
        hwnd = state.GetSettingAsInt32("state", "parentwindowhandle");
        log.Debug($@"handle: {hwnd}");
      }

      int ourWindow = 0;
      // Only when the host reported a window. EnsureHandle creates the native handle before the
      // window is shown, so it can be passed to the view model.
      if (hwnd != 0)
      {
        IntPtr native = (new WindowInteropHelper(this)).EnsureHandle();
        ourWindow = (int)native;

        log.Debug($@"AdminLogin: ensure handle: {native}");

        log.Debug($@"AdminLogin: Our dialog {native} disabling Windows LoginUI {hwnd} window");
        // Disables input to the host window, so the user can interact only with this dialog.
        WinAPI.EnableWindow((System.IntPtr)hwnd, false);
      }

      _viewModel.User = user;

      // If no host handle was found, ourWindow and hwnd stay 0. Any exception from the view model
      // setup or the dialog is logged and returns 1.
      try
      {

        (_viewModel as ConfigurationViewModelBase).UIWindowHandle = ourWindow;
        (_viewModel as ConfigurationViewModelBase).LogonUIWindowHandle = hwnd;
        (_viewModel as AdminloginViewModel).UIWindow = this;
        (_viewModel as ConfigurationViewModelBase).ApplyPluginSettings(_settings, _callback);
        // Blocks until Close is called, normally from AuthenticationComplete.
        ShowDialog();
      }
      catch (Exception ex)
      {
        log.Error($@"failed to initialize AdminLogin with error: " + ex.ToString());
        return 1;
      }
      finally
      {
        // Runs on both the success path and the exception path, so the host window is re-enabled
        // either way.
        if (hwnd != 0)
        {
          log.Debug($@"Our dialog enabling Windows LoginUI {hwnd} window");
          WinAPI.EnableWindow((System.IntPtr)hwnd, true);
        }
      }

      // Read after the dialog has closed, so the view model holds the final outcome.
      return (_viewModel as IVMAuthenticationResult).AuthenticationResult;
    }
     

    public int EnrollUser(IUser user)
    { throw new System.NotSupportedException(); }

    public int Initialize(ISettings settings, ICallback callback)
    {
      _settings = settings;
      _callback = callback;

      return 0;
    }

    #endregion
    private void passwordChanged(object sender, RoutedEventArgs e)
    {
      // Copies the password into AdminloginViewModel through the type name, not through
      // _viewModel.
      AdminloginViewModel.Password = txtPassword.Password;
      // When the field is empty, the text box shows the placeholder and the eye is hidden.
      // Otherwise its text tracks the password so a reveal shows the current value.
      if (txtPassword.Password.Length == 0)
      {
        txtPasswordMask.Visibility = Visibility.Visible;
        txtPasswordMask.Text = "Enter Password";
        imgEye.Visibility = Visibility.Hidden;

      }
      else
      {

        txtPasswordMask.Visibility = Visibility.Hidden;
        txtPasswordMask.Text = txtPassword.Password;
        imgEye.Visibility = Visibility.Visible;
      }
    }
    private void imgEye_MouseDown(object sender, RoutedEventArgs e)
    {
      RevealPassword();

    }
    private void imgEye_Event_HidePlaintextPassword(object sender, RoutedEventArgs e)
    {
      ConcealPassword();
    }
    private void txtPasswordMask_KeyUp(object sender, KeyEventArgs e)
    {
      ConcealPassword();
    }
    private void txtPassword_KeyDown(object sender, KeyEventArgs e)
    {
      // Alt+F8 reveals the password. Handled stops the key from reaching the PasswordBox.
      if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
      {
        if (Keyboard.IsKeyDown(Key.F8))
        {
          e.Handled = true;
          RevealPassword();
        }
      }
    }
    private void RevealPassword()
    {
      // Does nothing when the field is empty. It swaps in the plain text box in a dark color, with
      // the caret placed at the end.
      if (txtPassword.Password.Length > 0)
      {
        _IsPasswordVisible = false;
        txtPassword.Visibility = Visibility.Hidden;
        txtPasswordMask.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 31, 84, 115));
        txtPasswordMask.Text = txtPassword.Password;
        txtPasswordMask.Visibility = Visibility.Visible;
        txtPasswordMask.Select(txtPasswordMask.Text.Length, 0);
        txtPasswordMask.Focus();
      }
    }
    private void ConcealPassword()
    {
      // Undoes RevealPassword. The light gray foreground restores the placeholder look.
      if (txtPassword.Password.Length > 0)
      {
        txtPassword.Visibility = Visibility.Visible;
        txtPassword.Focus();
        txtPasswordMask.Foreground = Brushes.LightGray;
        txtPasswordMask.Visibility = Visibility.Hidden;
        _IsPasswordVisible = true;
      }
    }
    private void GotFocus(object sender, RoutedEventArgs e)
    {
      // Sends focus back to the PasswordBox whenever the masked field is the active one.
      if (_IsPasswordVisible)
      {
        txtPasswordMask.Visibility = Visibility.Hidden;
        txtPassword.Visibility = Visibility.Visible;
        txtPassword.Focus();
      }
    }

    private void BusySpinner_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (BusySpinner.Visibility == Visibility.Visible)
      {
        txtPassword.Visibility = Visibility.Hidden;
        txtPasswordMask.Visibility = Visibility.Hidden;
        imgEye.Visibility = Visibility.Hidden;
      }
      else
      {
        txtPassword.Visibility = Visibility.Visible;
        txtPasswordMask.Visibility = txtPassword.Password.Length == 0 ? Visibility.Visible : Visibility.Hidden;
        // The eye stays hidden in both branches until the next passwordChanged with non-empty
        // text.
        imgEye.Visibility = Visibility.Hidden;
      }
    }

    public void UnInitialize()
    {

    }

    private void BusySpinnerLabelVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // Acts only when the label becomes visible.
      if (!((bool)e.NewValue))
        return;

      BusySpinnerLabel.Focusable = true;
      BusySpinnerLabel.Focus();

      BusySpinnerLabel.Text = string.Empty;

      // Clearing the text and then setting it at Background priority makes the label text change
      // again once work of higher priority has run.
      this.Dispatcher.InvokeAsync(() =>
              {
                BusySpinnerLabel.Text = "Processing your request";
              },
              DispatcherPriority.Background);

    }
  }
}
