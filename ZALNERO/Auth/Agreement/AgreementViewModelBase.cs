using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Agreement
{
    /// <summary>
    /// AgreementViewModelBase view model base class.
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    /// <seealso cref="ZALNERO.Interfaces.IVMUser" />
    /// <seealso cref="ZALNERO.Interfaces.IVMUserEvent" />
    /// <seealso cref="ZALNERO.Interfaces.IVMSetUserAuthPolicies" />
    /// <seealso cref="ZALNERO.Interfaces.IVMAuthenticationResult" />
    public abstract class AgreementViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent,
        IVMSetUserAuthPolicies, IVMAuthenticationResult
    {

        /// <summary>
        /// The username
        /// </summary>
        string _username = string.Empty;

        /// <summary>
        /// The title
        /// </summary>
        string _title = string.Empty;
        protected IUser _user;
        /// <summary>
        /// The plugin settings
        /// </summary>
        protected ISettings _pluginSettings;
        /// <summary>
        /// The report back
        /// </summary>
        protected ICallback _callback;


        protected IAgreementAPI _AgreementAPI;
        public ZALNERO.Forgot.UserAgreementAuthn UserAgreement;
        private string _userMessage;
        public bool _challengespin;



        /// <summary>
        /// Gets or sets the OK command.
        /// </summary>
        /// <value>The OK command.</value>
        public ICommand OKCommand { get; protected set; }

        /// <summary>
        /// Gets or sets the cancel command.
        /// </summary>
        /// <value>The cancel command.</value>
        public ICommand CancelCommand { get; protected set; }

        /// <summary>
        /// Gets the plugin settings.
        /// </summary>
        /// <value>The plugin settings.</value>
        public ISettings PluginSettings
        {
            get { return _pluginSettings; }
        }

        /// <summary>
        /// Gets the report back.
        /// </summary>
        /// <value>The report back.</value>
        public ICallback Callback
        {
            get { return _callback; }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the user message. This (View) message is updated by the model
        /// and provides visual cue to user as to why authentication But fails.
        /// </summary>
        /// <value>The user message.</value>
        public string UserMessage
        {
            get
            {
                return _userMessage;
            }

            set
            {
                // Always raises, even for an unchanged value.
                _userMessage = value;
                OnPropertyChanged("UserMessage");
            }
        }
        /// <summary>
        /// Gets or sets the user.
        /// </summary>
        /// <value>The user.</value>
        public IUser User
        {
            get
            {
                return _user;
            }

            set
            {
                // Assigning the same user raises nothing and leaves the button state as it is.
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged("User");
                    // Reassigning the same value still raises UserMessage changed, so the bound
                    // view refreshes the message whenever the user changes.
                    UserMessage = _userMessage; //Update the UI
                    // Runs after the new user is stored, so the derived class sees the new User
                    // when it recomputes button state.
                    OnButtonStateChange();
                }
            }
        }

        /// <summary>
        /// Gets or sets the title for the authentcation plugin
        /// </summary>
        /// <value>The title.</value>
        public string Title
        {
            get { return _title; }
            set { _title = value; OnPropertyChanged("Title"); }
        }


        public int AuthenticationResult { get; set; }


        public bool waitingForServer
        {
            get
            {
                return _challengespin;
            }

            set
            {
                if (_challengespin != value)
                {
                    _challengespin = value;
                    OnPropertyChanged("waitingForServer");
                    // IsUIElementVisible has no setter and is derived from waitingForServer, so
                    // its change must be announced here as well.
                    OnPropertyChanged("IsUIElementVisible");
                }
            }
        }

        public bool IsUIElementVisible
        {
            get
            {
                return !waitingForServer;
            }
        }

        public string userAgreementID { get; set; }

        public bool showEveryTime { get; set; }

        public bool accepted { get; set; }


        public event EventHandler EntryComplete;//implementation in IVMUserEvent

        public AgreementViewModelBase()
        {
            UserMessage = string.Empty; //Clear Only the View Property(s)
            // This abstract call runs the derived override before the derived constructor body has
            // run. Only field initializers have been applied at that point.
            CreateCommandButtons();
        }
        /// <summary>
        /// Creates the command buttons.
        /// </summary>
        protected abstract void CreateCommandButtons();

        /// <summary>
        /// Applies the plugin settings.
        /// </summary>
        /// <param name="pluginSettings">The plugin settings.</param>
        /// <param name="callback">The report back.</param>
        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            // No change notification is raised, so anything bound to PluginSettings or Callback
            // keeps the old value.
            _pluginSettings = pluginSettings;
            _callback = callback;
        }
        /// <summary>
        /// Raises the <see cref="E:OKButtonClick" /> event.
        /// </summary>
        public void OnOKButtonClick()
        {
            // With no subscribers, nothing happens. Handlers run synchronously on the calling
            // thread.
            EntryComplete?.Invoke(this, new EventArgs());
        }
        protected abstract void OnButtonStateChange();


        #region implementation INotifyPropertyChanged
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region implementation IVMSetUserAuthPolicies interface
        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }
        #endregion
        public string DisplayPlatform
        {
            get; set;
        }


        /// <summary>
        /// Forces the Screeen to Update ...
        /// <param hint="Wait, Use carefully may cause StackOverflow!"></param>
        /// </summary>
        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

       public void DoEvents()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                                                  new DispatcherOperationCallback(ExitFrame),
                                                  frame);
            // Blocks in a nested message loop until ExitFrame clears Continue. Because ExitFrame
            // is queued at Background priority, pending work at higher priority, such as input and
            // rendering, is processed first.
            Dispatcher.PushFrame(frame);
        }
    }
}
