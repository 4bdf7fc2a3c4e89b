/*
 * Holds the state of a forgot-user-name prompt that its platform subclasses share.
 * InitForgotUsernameProcess asks the server and stores the reply in _initResponse. The message,
 * placeholder and button checks all read the email and SMS channels from that reply and report
 * nothing while it is null. Subclasses supply the commands, the button refresh and the error
 * display, and the constructor calls CreateCommandButtons before any subclass constructor body
 * runs. OnOKButtonClick raises EntryComplete, and the caller then reads AuthenticationResult,
 * which stays Cancelled unless a subclass changes it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using ZALNERO.ForgotUsername.JSON;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.ForgotUsername
{
    /// <summary>
    /// Shared state of the forgot-user-name dialog: the e-mail address or mobile number typed, which
    /// of the two the server accepts, and the result handed back to the caller.
    /// </summary>
    public abstract class ForgotUsernameViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        protected IUser _user;
        protected ISettings _pluginSettings;
        protected ICallback _callback;
        /// <summary>
        /// Null until the init call returns; every channel check treats null as no channel enabled.
        /// </summary>
        protected ForgotUsernameInitResponse _initResponse;
        private string _forgotUserName = string.Empty;
        private string _userMessage = string.Empty;
        private string _placeHolderMessage = string.Empty;
        private bool _waitingForServer;
        private bool _isUIFeatureVisible;
        private bool _isGoUIEnabled;

        public ForgotUsernameViewModelBase()
        {
            AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
            CreateCommandButtons();
        }

        public event EventHandler EntryComplete;
        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand OKCommand { get; protected set; }
        public ICommand CancelCommand { get; protected set; }
        public ISettings PluginSettings => _pluginSettings;
        public int UIWindowHandle { get; set; }
        public int LogonUIWindowHandle { get; set; }
        public int AuthenticationResult { get; set; }
        public string DisplayPlatform { get; set; }

        public IUser User
        {
            get { return _user; }
            set { _user = value; OnPropertyChanged("User"); }
        }

        public string ForgotUserName
        {
            get { return _forgotUserName; }
            set
            {
                // The compare runs before null is coalesced, so setting null while the value is
                // empty still raises both notifications.
                if (_forgotUserName != value)
                {
                    _forgotUserName = value ?? string.Empty;
                    OnPropertyChanged("ForgotUserName");
                    // Lets the subclass re-evaluate its buttons after each edit of the entry.
                    OnButtonStateChange();
                }
            }
        }

        public string UserMessage
        {
            get { return _userMessage; }
            set { _userMessage = value; OnPropertyChanged("UserMessage"); }
        }

        public string PlaceHolderMessage
        {
            get { return _placeHolderMessage; }
            set { _placeHolderMessage = value; OnPropertyChanged("PlaceHolderMessage"); }
        }

        public bool waitingForServer
        {
            get { return _waitingForServer; }
            set { _waitingForServer = value; OnPropertyChanged("waitingForServer"); }
        }

        public bool IsUIFeatureVisible
        {
            get { return _isUIFeatureVisible; }
            set { _isUIFeatureVisible = value; OnPropertyChanged("IsUIFeatureVisible"); }
        }

        public bool IsGoUIEnabled
        {
            get { return _isGoUIEnabled; }
            set { _isGoUIEnabled = value; OnPropertyChanged("IsGoUIEnabled"); }
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;
        }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        /// <summary>
        /// Asks the server whether forgot user name is on and by which channels; false when it is off
        /// or the server gives no answer.
        /// </summary>
        public bool InitForgotUsernameProcess()
        {
            IRapidIdentityAPI api = new Factory(_pluginSettings).NewServerInstance();
            api.Initialize(_pluginSettings);
            try
            {
                // If this throws, _initResponse keeps its earlier value, and the server's failure
                // reason goes to the subclass's ShowErrorToUser.
                _initResponse = (api.GetForgotUsernameAPI() as IForgotUsernameAPI).InitForgotUsername(_pluginSettings);
            }
            catch (Exception ex)
            {
                ShowErrorToUser(api.getErrorReasonForServerFailure(ex));
                return false;
            }
            // The reply must exist, report success and have the feature enabled; the channel flags
            // are checked later, by CheckUserMessage and CheckButtonVisibility.
            return _initResponse != null && _initResponse.Success && _initResponse.enabled;
        }

        /// <summary>
        /// Tells the user what to type, after the channels the server accepts; false when none is.
        /// </summary>
        public bool CheckUserMessage(ISettings settings)
        {
            string what = Channels();
            // With both channels on, the text reads "Enter your email address or phone number to
            // receive your username."; with neither, the message is emptied and false is returned.
            UserMessage = what.Length > 0 ? "Enter your " + what + " to receive your username." : string.Empty;
            return what.Length > 0;
        }

        public bool CheckPlaceHolderMessage(ISettings settings)
        {
            // The placeholder is the bare channel text, such as "phone number" when only SMS is
            // on.
            PlaceHolderMessage = Channels();
            return PlaceHolderMessage.Length > 0;
        }

        private string Channels()
        {
            if (_initResponse == null)
            {
                return string.Empty;
            }
            if (_initResponse.emailEnabled && _initResponse.smsEnabled)
            {
                return "email address or phone number";
            }
            return _initResponse.emailEnabled ? "email address" : _initResponse.smsEnabled ? "phone number" : string.Empty;
        }

        /// <summary>
        /// An entry with "@" is an e-mail address; one of digits, spaces and "+-()" is a phone number.
        /// </summary>
        public ResponseType CheckInputType(string input)
        {
            input = (input ?? string.Empty).Trim();
            // Tested first, so an entry that holds both "@" and digits counts as e-mail.
            if (input.Contains("@"))
            {
                return ResponseType.Email;
            }
            // At least one digit is required, so "" or "()" is None. "+1 (555) 123-4567" is Sms,
            // while "555-CALL" is None because of its letters.
            if (input.Any(char.IsDigit) && input.All(c => char.IsDigit(c) || " +-()".IndexOf(c) >= 0))
            {
                return ResponseType.Sms;
            }
            return ResponseType.None;
        }

        /// <summary>
        /// True when the entry is of a kind the server accepts.
        /// </summary>
        public bool CheckButtonVisibility(string input)
        {
            switch (CheckInputType(input))
            {
                case ResponseType.Email:
                    // An entry whose channel is off, or any entry before the server replied, gives
                    // false.
                    return _initResponse != null && _initResponse.emailEnabled;
                case ResponseType.Sms:
                    return _initResponse != null && _initResponse.smsEnabled;
            }
            return false;
        }

        public void OnOKButtonClick()
        {
            // Only signals completion; AuthenticationResult must already hold the outcome the
            // caller will read.
            EntryComplete?.Invoke(this, new EventArgs());
        }

        protected abstract void CreateCommandButtons();

        protected abstract void OnButtonStateChange();

        protected abstract void ShowErrorToUser(string error, bool AuthFailedError = false);

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Ends the nested loop that DoEvents pushed; f must be the DispatcherFrame it passed.
        /// </summary>
        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        public void DoEvents()
        {
            DispatcherFrame f = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), f);
            // PushFrame runs a nested dispatcher loop. Queued work above Background priority, such
            // as rendering a changed message, is processed before ExitFrame runs and ends the
            // loop.
            Dispatcher.PushFrame(f);
        }
    }
}
