/*
 * Shows a WPF logon dialog that asks for a username and hands user, policy, plugin-setting and
 * platform access straight to the view model in its DataContext. ApplyPluginSettings must run
 * before ShowDialog, because ShowDialog uses the callback stored there to fetch the current state,
 * including an optional parent window handle. When that handle is nonzero, the parent window is
 * disabled while the dialog is open and re-enabled in a finally block. The dialog closes when the
 * view model raises EntryComplete.
 */
using System;
using System.Windows;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.CP
{
    /// <summary>
    /// Interaction logic for UserNamePage.xaml
    /// </summary>
    public partial class UserNamePage : Window, IVMUser, IWindowViewControl, IVMSetUserAuthPolicies
    {
        IVMUser _viewModel;
        /// <summary>
        /// Stays null until ApplyPluginSettings stores it, and ShowDialog calls through it without
        /// a check.
        /// </summary>
        ICallback _callback = null;

        public UserNamePage()
        {
            ILog log = new Factory().NewLogInstance();
            log.Debug("UserNamePage: Initializing component");
            // The view model is read from DataContext only after this call, so it must come first.
            InitializeComponent();

            //Cast the viewModel to IVMUser 
            _viewModel = this.DataContext as IVMUser;

            // This subscription is the only path in this class that closes the dialog on its own.
            log.Debug("UserNamePage: Capture EntryComplete Event");
            (_viewModel as IVMUserEvent).EntryComplete += UsernameCaptured;

        }

        public IUser User
        {
            get
            {
                return _viewModel.User;
            }

            set
            {
                _viewModel.User = value;
            }
        }

        /// <summary>
        /// Hides Window.ShowDialog and maps its bool? result: true gives OK, while false or null
        /// gives Cancel.
        /// </summary>
        public new WVCDialogResult ShowDialog()
        {
            ZALNERO.RapidIdentityAPI.Factory baseFactory = new Factory();
            ILog log = baseFactory.NewLogInstance();
            log.Debug("get new empty settings");
            // An empty settings object that the callback fills with the current state.
            ISettings state = baseFactory.NewConfiguration(null);
            log.Debug("get the current state via callback");
            _callback.GetCurrentState(state);
            // Zero means no parent window. If the "state" section or its "parentwindowhandle"
            // setting is missing, both values stay 0, nothing is disabled, and the view model
            // receives 0 for both handles.
            int parentWindowHandle = 0;
            //Disable the windows logon background to avoid airspace problem
            if (state.SectionExists("state") && state.SettingExists("state", "parentwindowhandle"))
            {
                log.Debug("have state settings - retrieve handle to parent window");
                parentWindowHandle = state.GetSettingAsInt32("state", "parentwindowhandle");
                log.Debug(string.Format("handle: {0}", parentWindowHandle));
            }
            int myWindow = 0;
            if (parentWindowHandle != 0)
            {
                // EnsureHandle creates the native handle before the window is shown, so it can be
                // given to the view model and used for positioning.
                IntPtr thisWindow = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
                myWindow = (int)thisWindow;
                log.Debug(string.Format("ensure handle: {0}", thisWindow));

                log.Debug(string.Format("Our dialog {0} disabling Windows LoginUI {1} window", thisWindow, parentWindowHandle));
                ZALNERO.Helper.Windows.WinAPI.EnableWindow((IntPtr)parentWindowHandle, false);
            }
            try
            {
                // Spinner and message start collapsed, and the view model gets the controls so it
                // can toggle them itself.
                BusySpinner.Visibility = Visibility.Collapsed;
                lblUserMessage.Visibility = Visibility.Collapsed;
                ((UserViewModel)_viewModel).BusySpinner = BusySpinner;
                ((UserViewModel)_viewModel).UserMessage = lblUserMessage;
                ((UserViewModel)_viewModel).IsUIElementVisible = true;
                ((UserViewModelBase)_viewModel).UIWindowHandle = myWindow;
                ((UserViewModelBase)_viewModel).LogonUIWindowHandle = parentWindowHandle;

                //Insure window stay on the top level over Windows LoginUI
                ZALNERO.Helper.Windows.WinAPI.SetWindowPositionOnTop(myWindow, parentWindowHandle);
                
                //Show the custom page
                if (base.ShowDialog() == true)
                {
                    (this.DataContext as UserViewModel).StopInactivityTimer();
                    return WVCDialogResult.OK;
                }
                else
                {
                    (this.DataContext as UserViewModel).StopInactivityTimer();
                    return WVCDialogResult.Cancel;
                }
            }
            finally
            {
                // Runs on return or exception, so the parent window is not left disabled.
                if (parentWindowHandle != 0)
                {
                    //Enable windows UI backgound
                    log.Debug(string.Format("Our dialog enabling Windows LoginUI {0} window", parentWindowHandle));
                    ZALNERO.Helper.Windows.WinAPI.EnableWindow((IntPtr)parentWindowHandle, true);
                }
            }

        }
        
        private void UsernameCaptured(object sender, System.EventArgs e)
        {
            
            // True only when a user exists and its "useridentity"/"username" setting is nonempty.
            // Setting DialogResult on a modal window ends it, and base.ShowDialog then returns
            // this value.
            this.DialogResult = (User != null) && (User.SessionAccount.GetSettingAsString("useridentity", "username").Length > 0);
            this.Close();
        }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
            (_viewModel as IVMSetUserAuthPolicies).ApplyPolicies(WorkstationPolicies, UserPolicies);

        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            (_viewModel as IVMSetUserAuthPolicies).ApplyPluginSettings(pluginSettings, callback);
            // Stored after forwarding, for ShowDialog to fetch the current state.
            _callback = callback;
        }

        /// <summary>
        /// Reads and writes go straight to the view model; nothing is kept here.
        /// </summary>
        public string DisplayPlatform
        {
            get
            {
                return (_viewModel as IVMSetUserAuthPolicies).DisplayPlatform;
            }

            set
            {
                (_viewModel as IVMSetUserAuthPolicies).DisplayPlatform = value;
            }
        }
        
    }
}
