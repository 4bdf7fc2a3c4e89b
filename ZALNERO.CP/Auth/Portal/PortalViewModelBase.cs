/*
 * This base class holds the user, plugin settings and callback for a portal challenge dialog and
 * notifies bindings of changes. The constructor calls the abstract CreateCommandButtons, so
 * subclasses build their commands before settings are applied. ApplyPluginSettings supplies the
 * settings later. GetForgotPasswordChallangeQuestions fills challenge_Question from the session,
 * and OnOKButtonClick raises EntryComplete for the hosting window. DoEvents lets queued dispatcher
 * work run while the UI thread is busy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Portal
{
    /// <summary>
    /// Shared state of the portal challenge dialog: the questions asked, the recovery id when it runs
    /// inside password recovery, and the result handed back to the caller.
    /// </summary>
    public abstract class PortalViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        protected IUser _user;
        protected ISettings _pluginSettings;
        protected ICallback _callback;
        protected string _userMessage = string.Empty;
        private bool _waitingForServer;

        public List_Challenge_Question challenge_Question;

        public PortalViewModelBase()
        {
            // This is a virtual call from the base constructor. A subclass's field initializers
            // have already run but its constructor body has not, and _pluginSettings and _user are
            // still null.
            CreateCommandButtons();
        }

        public event EventHandler EntryComplete;
        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand OKCommand { get; protected set; }
        public ICommand CancelCommand { get; protected set; }
        public int AuthenticationResult { get; set; }
        public string DisplayPlatform { get; set; }
        public string PasswordRecoverid { get; set; }
        public bool IsUserMessageSet { get; set; }

        public IUser User
        {
            get { return _user; }
            // ProgressIndicatorMsg is raised too, because its text depends on the user's method
            // counts.
            set { _user = value; OnPropertyChanged("User"); OnPropertyChanged("ProgressIndicatorMsg"); }
        }

        public string UserMessage
        {
            get { return _userMessage; }
            // Null is stored as an empty string, so bindings never receive null.
            set { _userMessage = value ?? string.Empty; OnPropertyChanged("UserMessage"); }
        }

        /// <summary>
        /// "Step 2 of 3: Portal Challenge" when the user passes several methods outside recovery.
        /// </summary>
        public string ProgressIndicatorMsg
        {
            get
            {
                string msg = "Portal Challenge";
                // Example: AuthMethodCount 3 and one entry in AuthenticatedWith, with no recovery
                // id, gives "Step 2 of 3: Portal Challenge". A single-method user, or any recovery
                // id, gives the plain text.
                if (_user != null && _user.AuthMethodCount > 1 && string.IsNullOrWhiteSpace(PasswordRecoverid))
                {
                    msg = $"Step {_user.AuthenticatedWith.Count + 1} of {_user.AuthMethodCount}: " + msg;
                }
                return msg;
            }
        }

        public bool waitingForServer
        {
            get { return _waitingForServer; }
            set { _waitingForServer = value; OnPropertyChanged("waitingForServer"); }
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;
        }

        /// <summary>
        /// The policies are accepted for the interface but do not change this dialog.
        /// </summary>
        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        /// <summary>
        /// In password recovery the questions come from the forgot-password step, which leaves them
        /// in the session as "challangequestions".
        /// </summary>
        public bool GetForgotPasswordChallangeQuestions()
        {
            string json = _user.SessionAccount.GetSettingAsString("useridentity", "challangequestions");
            // A blank setting yields null without parsing. A JSON null or an empty array also
            // counts as having no questions.
            List<string> questions = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<List<string>>(json);
            challenge_Question = new List_Challenge_Question { success = questions != null && questions.Count > 0, questions = questions };
            if (!challenge_Question.success)
            {
                // With no questions the error is shown with AuthFailedError true, the result is
                // set to Failed, and false is returned.
                ShowErrorToUser("No challenge questions for " + _user.UserDisplayName, true);
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
            }
            return challenge_Question.success;
        }

        public void OnOKButtonClick()
        {
            // The host closes on this event, so AuthenticationResult must be set before this
            // method is called.
            EntryComplete?.Invoke(this, new EventArgs());
        }

        protected abstract void CreateCommandButtons();

        protected abstract void OnButtonStateChange();

        protected abstract void ShowErrorToUser(string error, bool AuthFailedError = false);

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        public void DoEvents()
        {
            DispatcherFrame f = new DispatcherFrame();
            // Background priority sits below input and rendering, so ExitFrame runs only after
            // that queued work. Until then, PushFrame keeps a nested message loop running.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), f);
            Dispatcher.PushFrame(f);
        }
    }
}
