/*
 * Drives a view model for choosing and running authentication methods. It filters the user's
 * policies down to those the workstation also supports and the user has not yet passed, pages them
 * into Know, Have and Are lists for binding, and runs the plugin behind whichever method is
 * picked. ApplyPolicies recomputes the page count and resets to page 0. ApplyPoliciesPages then
 * fills the lists for the current page and records the required methods and the user policy set
 * that paging, selection and the completion check all reuse. After each plugin run, the result
 * decides whether the method joins the user's passed set, another policy set is rotated in, the
 * prompt is cancelled, or lock state is refreshed, and ApplyPluginSettings must come first because
 * every factory and plugin built here uses the stored settings.
 */
using ZALNERO.Auth;
using ZALNERO.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZALNERO.Auth
{
    public abstract class UserAuthPromptViewModelBase : INotifyPropertyChanged, ZALNERO.Interfaces.IVMUser, ZALNERO.Interfaces.IVMUserEvent, ZALNERO.Interfaces.IVMSetUserAuthPolicies
    {
        /// <summary>
        /// Methods shown per page. ApplyPolicies resets it to 4, or to 1 when the session's
        /// "ismfapolicy" setting is on.
        /// </summary>
        public int itemPerPage = 4;
        protected IUser _user;
        /// <summary>
        /// Index of the user's policy set that the next Next-method click applies. It starts at 1
        /// and wraps to 0 past the end, so with 3 sets successive clicks apply sets 1, 2, 0, 1.
        /// </summary>
        int _nextPolicy = 1;
        protected Interfaces.IAuthPolicies _workstationPolicies;
        /// <summary>
        /// IDs of enabled required policies, rebuilt by every ApplyPoliciesPages call. OnTimerTick
        /// waits until each of them is in the user's passed set.
        /// </summary>
        List<string> _requiredAuthMethods = new List<string>();
        protected ISettings _pluginSettings;
        protected ICallback _callback;
        static string NO_SUPPORTED_POLICIES = "There are no supported authentication policies available. Please contact your systems administrator.";
        string _userMessage;
        int _currentPageIndex;
        protected bool _isPasswordRecovery;
        public bool _isSpinnerVisible;
        bool _IsNextEnabled;
        bool _IsPreviousEnabled;
        /// <summary>
        /// Number of pages. Only ApplyPolicies sets it, and the currentPageIndex setter reads it to
        /// decide which paging buttons are enabled.
        /// </summary>
        int totalPage;

        /// <summary>
        /// User policy set last given to ApplyPoliciesPages. Paging, method selection, the
        /// agreement check and OnTimerTick all read it.
        /// </summary>
        IAuthPolicies _userPolicies;

        public ISettings PluginSettings => _pluginSettings;
        public ICallback Callback => _callback;
        public ObservableCollection<AuthMethod> HaveAuthMethods { get; set; }
        public ObservableCollection<AuthMethod> KnowAuthMethods { get; set; }
        public ObservableCollection<AuthMethod> AreAuthMethods { get; set; }
        public ObservableCollection<AuthMethod> AllAuthMethods { get; set; }
        protected abstract void CreateCommandButtons();
        protected abstract void OnButtonStateChange();
        public ICommand CancelCommand
        {
            get; protected set;
        }

        public ICommand NextCommand
        {
            get; protected set;
        }

        public ICommand AuthenticateMethodSelected
        {
            get; protected set;
        }

        public ICommand PreviousCmd
        {
            get; protected set;
        }

        public ICommand NextCmd
        {
            get; protected set;
        }

       
        public event EventHandler EntryComplete;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Set from the "ismfapolicy" session setting in ApplyPolicies. While it is true, both
        /// paging buttons stay disabled whatever value is assigned to them.
        /// </summary>
        public bool ItemforpasswordRecovery;
        public bool IsPasswordRecovery
        {
            get
            {
                return _isPasswordRecovery;
            }
            set
            {
                if (_isPasswordRecovery != value)
                {
                    _isPasswordRecovery = value;
                  
                    OnPropertyChanged("PasswordRecoverid");
                    OnPropertyChanged("AllowNextMethod");
                }
            }
        }
        public IUser User
        {
            get => _user;

            set
            {
                if (_user != value)
                {
                    _user = value;

                    OnPropertyChanged("User");
                    OnPropertyChanged("AllowNextMethod");

                }
            }
        }

        public bool IsSpinnerVisible
        {
            get => _isSpinnerVisible;

            set
            {
                if (_isSpinnerVisible != value)
                {
                    _isSpinnerVisible = value;
                    OnPropertyChanged("IsSpinnerVisible");
                }
            }
        }
        public string UserMessage
        {
            get => _userMessage;

            set
            {

                _userMessage = value;
                OnPropertyChanged("UserMessage");
            }
        }
        public UserAuthPromptViewModelBase()
        {
            HaveAuthMethods = new ObservableCollection<AuthMethod>();
            KnowAuthMethods = new ObservableCollection<AuthMethod>();
            AreAuthMethods = new ObservableCollection<AuthMethod>();
            AllAuthMethods = new ObservableCollection<AuthMethod>();
            // CreateCommandButtons runs here, before the derived class's constructor body, so it
            // can rely only on state set by field initializers and by this base constructor.
            CreateCommandButtons();
        }
        public bool IsNextEnabled
        {
            get
            {
                return _IsNextEnabled;
            }

            set
            {
                // Unlike the other setters, this one raises PropertyChanged on every assignment,
                // even when the value is unchanged.
                _IsNextEnabled = ItemforpasswordRecovery ? false : value;
                OnPropertyChanged("IsNextEnabled");
            }
        }

        public bool IsPreviousEnabled
        {
            get
            {
                return _IsPreviousEnabled;
            }

            set
            {
                _IsPreviousEnabled = ItemforpasswordRecovery ? false : value;
                OnPropertyChanged("IsPreviousEnabled");
            }
        }

        public int currentPageIndex
        {
            get { return _currentPageIndex; }
            // Both buttons are cleared first and then re-enabled by position. With totalPage 3,
            // index 0 enables Next only, 1 enables both, and 2 enables Previous only; with
            // totalPage 1 or 0 at index 0, neither is enabled. The value is stored as given.
            set
            {
                _currentPageIndex = value;
                IsNextEnabled = false;
                IsPreviousEnabled = false;

                if (totalPage - 1 > _currentPageIndex)
                {
                    if (_currentPageIndex == 0)
                    {
                        IsNextEnabled = true;
                    }
                    else
                    {
                        IsNextEnabled = true;
                        IsPreviousEnabled = true;
                    }
                }
                else if (_currentPageIndex > 0)
                {
                    IsPreviousEnabled = true;
                }
            }
        }
       /// <summary>
       /// True only when the user and the policy list for the current mode (forgot policies in
       /// password recovery, auth policies otherwise) exist, no server call is pending, and there
       /// are at least two sets to rotate between.
       /// </summary>
       public bool AllowNextMethod
        {
            get
            {
                if (IsPasswordRecovery)
                {
                    return _user != null && _user.ForgotPolicies != null && !waitingForServer ? _user.ForgotPolicies.Count > 1 : false;
                }
                else
                {
                    return _user != null && _user.AuthPolicies != null && !waitingForServer ? _user.AuthPolicies.Count > 1 : false;
                }
            }

        }
        /// <summary>
        /// Clearing the passed methods before raising EntryComplete signals that the prompt ended
        /// without authentication. OnUserAuthenticated raises the same event with the passed set
        /// left intact.
        /// </summary>
        public void OnCancelButtonClick()
        {
            _user.AuthenticatedWith.Clear();
            EntryComplete?.Invoke(this, new EventArgs());
        }
        /// <summary>
        /// Switches to the user's next policy set. In password recovery it first restarts the
        /// forgot flow on the server for the session's username and then rotates through
        /// ForgotPolicies; otherwise it rotates through AuthPolicies. Each entry of these lists is
        /// itself a policy set, handed to ApplyPolicies as the user policies.
        /// </summary>
        public void OnNextAuthButtonClick()
        {
            if (IsPasswordRecovery)
            {
                IFactory RapidIdentityAPIFactory = new ZALNERO.RapidIdentityAPI.Factory(_pluginSettings);
                IRapidIdentityAPI RILogin = RapidIdentityAPIFactory.NewServerInstance();
                RILogin.Initialize(_pluginSettings);
                ZALNERO.Forgot.IForgotAPI fgAPI = RILogin.GetForgotAPI() as ZALNERO.Forgot.IForgotAPI;
                try
                {
                    ZALNERO.Forgot.ForgotInitResponse forgotInitResp = fgAPI.InitForgot(_pluginSettings, true);
                    if (forgotInitResp != null)
                    {
                        ZALNERO.Forgot.ForgotAuthnStepOneRequest authnStepOneReq = new ZALNERO.Forgot.ForgotAuthnStepOneRequest()
                        {
                            id = forgotInitResp.id,
                            type = forgotInitResp.type,
                            isPasswordRecovery = true,
                            username = _user.SessionAccount.GetSettingAsString("useridentity", "username")
                        };
                        fgAPI.ForgotAuthnStepOne(_user, _pluginSettings, authnStepOneReq);
                    }
                }
                catch (Exception msg)
                {
                    // A server failure is rethrown with the server's reason when there is one.
                    // With no reason, the exception is dropped and the rotation below still
                    // happens.
                    string reason = RILogin.getErrorReasonForServerFailure(msg);
                    if (!string.IsNullOrEmpty(reason)) { throw new Exception(reason); }
                }
                if (_nextPolicy >= _user.ForgotPolicies.Count)
                {
                    _nextPolicy = 0;
                }
                // Methods passed under the previous set are cleared so they don't count toward the
                // new one.
                _user.AuthenticatedWith.Clear();
                this.ApplyPolicies(_workstationPolicies, _user.ForgotPolicies[_nextPolicy]);
                _nextPolicy++;
                return;
            }
            if (_nextPolicy >= _user.AuthPolicies.Count)
            {
                _nextPolicy = 0;
            }
            _user.AuthenticatedWith.Clear();
            this.ApplyPolicies(_workstationPolicies, _user.AuthPolicies[_nextPolicy]);
            _nextPolicy++;
        }
        public void OnNextCmdAuthButtonClick()
        {
            // The setter refreshes the button states. The page count stays as ApplyPolicies set
            // it, and the lists are rebuilt from the stored user policies.
            currentPageIndex++;

            this.ApplyPoliciesPages(_workstationPolicies, _userPolicies);
         

           
        }
        public void OnPrevCmdAuthButtonClick()
        {
            // Mirror of OnNextCmdAuthButtonClick, moving one page back.
            currentPageIndex--;

            this.ApplyPoliciesPages(_workstationPolicies, _userPolicies);


           
        }
        /// <summary>
        /// Also empties the required-method list, so ApplyPoliciesPages rebuilds it from scratch on
        /// every call.
        /// </summary>
        protected void ClearMethodLists()
        {
            HaveAuthMethods.Clear();
            KnowAuthMethods.Clear();
            AreAuthMethods.Clear();
            AllAuthMethods.Clear();
            _requiredAuthMethods.Clear();
            UserMessage = string.Empty;
        }
         /// <summary>
         /// Returns true while authentication is still incomplete and false once EntryComplete has
         /// been raised. Nothing completes until ApplyPoliciesPages has stored a user policy set.
         /// </summary>
         protected bool OnTimerTick()
        {
            if (UserPropertiesAvailable())
            {
                if (UserRequiredToPerformSpecificAuthMethods())
                {
                    // Any required method not yet passed keeps the prompt waiting; only when all
                    // of them are passed does it complete.
                    foreach (string methodID in _requiredAuthMethods)
                    {
                        if (!_user.AuthenticatedWith.PolicyExists(methodID))
                        {
                            return true;
                        }
                    }
                    OnUserAuthenticated();
                    return false;
                }
                else
                {
                    // With no required methods, a single passed method of any kind is enough.
                    int count = 0;
                    foreach (IAuthPolicy method in _user.AuthenticatedWith)
                    {
                        count++;
                    }
                    if (count > 0)
                    {
                        OnUserAuthenticated();
                        return false;
                    }
                }
            }
            return true;
        }
        private void OnUserAuthenticated()
        {
            EntryComplete?.Invoke(this, new EventArgs());
        }

        private bool UserRequiredToPerformSpecificAuthMethods()
        {
            return _requiredAuthMethods.Count > 0;
        }

        private bool UserPropertiesAvailable()
        {
            return _user != null && _userPolicies != null;
        }
        public void OnAuthenticateMethodSelected(AuthMethod selectedItem)
        {
            // DisplayPlatform is forced to "CP" for password recovery or the main screen.
            // Otherwise the value set from outside is kept and passed to the plugin.
            if(IsPasswordRecovery || _user.SessionAccount.GetSettingAsBool("useridentity", "ismainscreen"))
            {
                DisplayPlatform = "CP";
            }
            string selectedPolicyID = selectedItem.ID;
            string riPolicyId = selectedItem.RIPolicyID;
            // The chosen method's policy ID is written to the session before the plugin is created
            // and run.
            _user.SessionAccount.SetSettingAsString("useridentity", "ripolicy", riPolicyId);
            IFactory authFactory = new RapidIdentityAPI.Factory(_pluginSettings);
            IAuthPolicy policyMethod = _userPolicies.GetPolicy(selectedPolicyID);
            IAuthPlugin selectedPlugin = policyMethod.CreateInstance(DisplayPlatform, authFactory);
            // Initialize happens outside the try, but UnInitialize in the finally runs even when
            // AuthenticateUser throws.
            selectedPlugin.Initialize(_pluginSettings, _callback);
            int pluginResult = (int)Interfaces.AuthenticationResult.Unassigned;
            try
            {
               
                // Tells the plugin how many methods are required when there are any. Otherwise
                // AuthMethodCount keeps its earlier value, which the Failed branch below reads.
                if (_requiredAuthMethods.Count > 0)
                {
                    _user.AuthMethodCount = _requiredAuthMethods.Count;
                }
                pluginResult = selectedPlugin.AuthenticateUser(_user);
            }
            finally
            {
                selectedPlugin.UnInitialize();
            }
            bool ismainscreen = User.SessionAccount.GetSettingAsBool("useridentity", "ismainscreen");
            bool isforgotwithmfa = User.SessionAccount.GetSettingAsBool("useridentity", "ismfaforgotinqueue");
            // The user agreement runs only after a success that completes every user policy, as
            // decided by CheckUserAgreement. If the agreement is not accepted, the main screen
            // turns the result into Failed. Elsewhere, the passed set is cleared, the policies are
            // reapplied, and the agreement's own result falls into the switch below.
            if (pluginResult == (int)Interfaces.AuthenticationResult.Succeeded && CheckUserAgreement(policyMethod) == true)
            {
                if (!AuthenticateByUserAgreement(out pluginResult))
                {
                    if (ismainscreen)
                    {
                        _user.AuthenticatedWith.Clear();
                        pluginResult = (int)Interfaces.AuthenticationResult.Failed;
                    }
                    else
                    {
                        _user.AuthenticatedWith.Clear();
                        this.ApplyPolicies(_workstationPolicies, _userPolicies);
                    }
                }
            }

            IsSpinnerVisible = false;
            switch (pluginResult)
            {
                case (int)ZALNERO.Interfaces.AuthenticationResult.Succeeded:
                    {
                        // The method joins the passed set, and ApplyPolicies recounts the pages so
                        // that it drops out of the lists; OnTimerTick then sees it.
                        _user.AuthenticatedWith.Append(policyMethod);
                        ApplyPolicies(_workstationPolicies, _userPolicies);
                        break;
                    }
                case (int)Interfaces.AuthenticationResult.HardFailure:
                    {
                            // Ends the prompt only when password recovery has reached the
                            // "isforgotcomplete" state.
                            bool IsFRPComplete = User.SessionAccount.GetSettingAsBool("useridentity", "isforgotcomplete");
                            if (IsPasswordRecovery == true && IsFRPComplete == true)
                            {
                                OnCancelButtonClick();
                            }
                            break;
                    }
                case (int)Interfaces.AuthenticationResult.Failed:
                    {
                            // On the main screen a failure cancels. Elsewhere it rotates to the
                            // next policy set, but only when a single method is required and there
                            // is another set to move to.
                            if (ismainscreen)
                            {
                                OnCancelButtonClick();
                            }
                            else
                            {
                                if (_user.AuthMethodCount == 1 && _user.AuthPolicies.Count > 1)
                                {
                                    OnNextAuthButtonClick();
                                }
                            }

                        // When a connection is up, the user's lock state is fetched from the
                        // server unless the user is already disabled, and a disabled or locked
                        // state is then written to the offline store.
                        if (ZALNERO.RapidIdentityAPI.Utilities.ISConnection)
                        {
                            if (!_user.IsDisabled)
                            {
                                var RILogin = authFactory.NewServerInstance();
                                RILogin.Initialize(_pluginSettings);
                                RILogin.GetUserLockState(_user);
                            }

                            if ((_user.IsDisabled || _user.IsLocked))
                            {
                                // Task.Run plus GetResult blocks this call until both store
                                // updates finish, so the handler returns only after the offline
                                // state is written.
                                System.Threading.Tasks.Task.Run(() => UpdateUserStateForOfflineMode(_user.UserID, _user.IsDisabled, _user.IsLocked)).GetAwaiter().GetResult();
                            }
                        }

                        break;
                    }
                case (int)Interfaces.AuthenticationResult.Failback:
                    {
                        // Failback rotates to another policy set whenever there is more than one.
                        if (_user.AuthPolicies.Count > 1)
                        {
                            OnNextAuthButtonClick();
                        }
                        break;
                    }
            }

        }

        /// <summary>
        /// Passes true for a disabled user and false for a locked one to UpdateUserStateForAsync. A
        /// user who is both disabled and locked gets both calls, in that order, and any exception
        /// yields false.
        /// </summary>
        public async Task<bool> UpdateUserStateForOfflineMode(string UserId, bool IsDisabled, bool IsLocked)
        {
            try
            {
                if (IsDisabled)
                {
                    await RapidIdentityAPI.Database.Database.UpdateUserStateForAsync(UserId, true);
                }

                if (IsLocked)
                {
                    await RapidIdentityAPI.Database.Database.UpdateUserStateForAsync(UserId, false);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same test as the HardFailure branch: password recovery with the "isforgotcomplete"
        /// setting ends the prompt.
        /// </summary>
        private void CheckPasswordRecoveryComplete()
        {
            bool IsFRPComplete = User.SessionAccount.GetSettingAsBool("useridentity", "isforgotcomplete");
            if (IsPasswordRecovery == true)
            {
                if (IsFRPComplete == true)
                {
                    OnCancelButtonClick();
                }
            }
        }
        /// <summary>
        /// True only when the user policies carry an agreement and every user policy is both
        /// supported by the workstation and either already passed or the one just passed. The total
        /// counts all user policies, disabled or unsupported ones too, so any of those keeps the
        /// result false. Example: 3 supported policies, with one passed earlier plus the current
        /// one, give 2 of 3 and return false; the third success gives 3 of 3.
        /// </summary>
        private bool CheckUserAgreement(IAuthPolicy _policy)
        {
            int total_no = _userPolicies.Count;
            int total_yes = 0;
            if (_userPolicies.GetAgreement() == null)
                return false;
            List<String> methodlist = new List<String>();
            foreach (IAuthPolicy method in _workstationPolicies)
            {
                methodlist.Add(method.PolicyID);
            }
            foreach (IAuthPolicy method in _userPolicies)
            {
                if (methodlist.Contains(method.PolicyID) == true)
                {
                    if (User.AuthenticatedWith.GetPolicy(method.PolicyID) == method || _policy == method)
                    {
                        total_yes++;
                    }
                }
            }
            if (total_no == total_yes)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Runs the agreement as its own plugin. Its result comes back through pluginResult, and on
        /// success the agreement is added to the passed set.
        /// </summary>
        private bool AuthenticateByUserAgreement(out int pluginResult)
        {
            IFactory authFactory = new RapidIdentityAPI.Factory(_pluginSettings);
            AuthMethod selectedItem = new AuthMethod();
            IAuthAgreement authAgreement = _userPolicies.GetAgreement();
            selectedItem.ID = authAgreement.UserAgreementId;
            IAuthPlugin selectedPlugin = authAgreement.CreateInstance(DisplayPlatform, authFactory);
            pluginResult = (int)Interfaces.AuthenticationResult.Unassigned;
            selectedPlugin.Initialize(_pluginSettings, _callback);
            try
            {
                // The agreement ID and the show-every-time flag live in the session only for this
                // run; the finally block blanks them even if the plugin throws.
                User.SessionAccount.SetSettingAsString("useridentity", "useragreementid", authAgreement.UserAgreementId);

                User.SessionAccount.SetSettingAsBool("useridentity", "useragreementeverytime", authAgreement.ShowUserAgreementEveryTime);
                pluginResult = selectedPlugin.AuthenticateUser(_user);
            }
            finally
            {
                selectedPlugin.UnInitialize();
                _user.SessionAccount.SetSettingAsString("useridentity", "useragreementid", "");
                _user.SessionAccount.SetSettingAsString("useridentity", "useragreementeverytime", "");
            }
            if (pluginResult == (int)ZALNERO.Interfaces.AuthenticationResult.Succeeded)
            {
                _user.AuthenticatedWith.Append(authAgreement);
                return true;
            }
            return false;
        }

        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Recomputes the page count from the policies ApplyPoliciesPages lists (enabled, supported
        /// by the workstation, not yet passed) and returns to page 0. For example, 6 such policies
        /// at 4 per page give 6 / 4 = 1, remainder 2, so 2 pages.
        /// </summary>
        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
            // Read on every call, so a change to "ismfapolicy" takes effect on the next reapply.
            ItemforpasswordRecovery = User.SessionAccount.GetSettingAsBool("useridentity", "ismfapolicy");
            if (ItemforpasswordRecovery)
            {
                itemPerPage = 1;
            }
            else
                itemPerPage = 4;

            if (UserPolicies != null)
            {
                
                int listedCount = 0;
                List<string> listedWorkstationIDs = new List<string>();
                foreach (IAuthPolicy method in WorkstationPolicies)
                {
                    listedWorkstationIDs.Add(method.PolicyID);
                }
                foreach (IAuthPolicy method in UserPolicies)
                {
                    if (method.Enabled && listedWorkstationIDs.Contains(method.PolicyID) && User.AuthenticatedWith.GetPolicy(method.PolicyID) != method)
                    {
                        listedCount++;
                    }
                }
                totalPage = (listedCount / itemPerPage);
                if ((listedCount % itemPerPage) != 0)
                    totalPage = totalPage + 1;
                // Assigning 0 also runs the setter, which recomputes the paging buttons for the
                // new page count. With null user policies, the count and page are left as they
                // were.
                currentPageIndex = 0;
            }

            this.ApplyPoliciesPages(WorkstationPolicies, UserPolicies);
        }

        public void ApplyPoliciesPages(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
            // Counts only methods that would be listed, so page p shows list positions
            // itemPerPage*p up to itemPerPage*(p+1)-1. With 4 per page, page 1 shows positions 4
            // to 7.
            int index = 0;
            ClearMethodLists();
            // Stored for later paging and rotation calls, which pass this field back in.
            _workstationPolicies = WorkstationPolicies;
            List<string> workstationPolicyIDs = new List<string>();
            foreach (IAuthPolicy method in WorkstationPolicies)
            {
                workstationPolicyIDs.Add(method.PolicyID);
            }
            if (UserPolicies != null)
            {
                foreach (IAuthPolicy method in UserPolicies)
                {
                    if (method.Enabled)
                    {
                        AuthMethod authMethod = new AuthMethod();
                        authMethod.IsRequired = false;
                        authMethod.ID = method.PolicyID;
                        authMethod.ForgotID = method.forgotPolicyID;
                        authMethod.RIPolicyID = method.riPolicyID;
                        // Required methods are checked on every page, not just the shown one, so
                        // the required list is complete. One the workstation lacks aborts with an
                        // exception before _userPolicies is updated.
                        if (method.Required)
                        {
                            if (!workstationPolicyIDs.Contains(method.PolicyID))
                            {
                                throw new Exception("Unable to authenticate this user on this device.  A required authentication method is not supported");
                            }
                            authMethod.IsRequired = true;
                            _requiredAuthMethods.Add(method.PolicyID);
                        }
                        if (workstationPolicyIDs.Contains(method.PolicyID) && User.AuthenticatedWith.GetPolicy(method.PolicyID) != method)
                        {
                            if (index >= (itemPerPage * currentPageIndex) && index < (itemPerPage * (currentPageIndex + 1)))
                            {
                                authMethod.Title = method.PolicyDisplayName;
                                authMethod.ImageURL = method.UIIconURL;
                                // Takes the text before the first '.' of the icon URL and appends
                                // "Authentication Method", so "card.png" gives "cardAuthentication
                                // Method".
                                authMethod.MethodName = method.UIIconURL.Split('.')[0].Trim() + "Authentication Method";
                                // Icon paths that don't start with "http", in any letter case, are
                                // taken as relative to the directory of the running assembly.
                                if (!(authMethod.ImageURL.ToLower().StartsWith("http")))
                                {
                                    var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                                    var assemblyPath = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                                    authMethod.ImageURL = Path.Combine(assemblyPath, authMethod.ImageURL);
                                }
                                AllAuthMethods.Add(authMethod);
                                switch (method.PolicyKind)
                                {
                                    case Interfaces.PolicyType.Know:
                                        KnowAuthMethods.Add(authMethod);
                                        OnPropertyChanged("KnowAuthMethods");
                                        break;
                                    case Interfaces.PolicyType.Have:
                                        HaveAuthMethods.Add(authMethod);
                                        OnPropertyChanged("HaveAuthMethods");
                                        break;
                                    case Interfaces.PolicyType.Are:
                                        AreAuthMethods.Add(authMethod);
                                        OnPropertyChanged("AreAuthMethods");
                                        break;
                                }
                            }
                            index++;
                        }
                    }
                }
            }
            OnPropertyChanged("AllAuthMethods");
            // An empty page turns the spinner on; within this class, OnAuthenticateMethodSelected
            // is what turns it back off.
            if (AllAuthMethods.Count == 0)
            {
                IsSpinnerVisible = true;
            }
            _userPolicies = UserPolicies;
            // The no-policies message appears only for a null or empty set, not when every policy
            // is filtered out. ClearMethodLists has already blanked any earlier message.
            if (UserPolicies == null || UserPolicies.Count == 0)
            {
                UserMessage = NO_SUPPORTED_POLICIES;
            }
        }
        /// <summary>
        /// When the current page holds exactly one method, that method is run straight away without
        /// a selection. AllAuthMethods holds only the current page.
        /// </summary>
        public void DisplayByPolicy()
        {
            if (AllAuthMethods.Count == 1)
            {
                OnAuthenticateMethodSelected(AllAuthMethods[0]);
            }
        }

        /// <summary>
        /// Must be called before anything that builds a factory or plugin, since those use the
        /// stored settings and callback.
        /// </summary>
        public void ApplyPluginSettings(ISettings pluginSettings, Interfaces.ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;
        }
        public string DisplayPlatform { get; set; }
        public bool _Tilespin;
        /// <summary>
        /// Backed by _Tilespin. A change also notifies AllowNextMethod and IsUIElementVisible,
        /// which are derived from it.
        /// </summary>
        public bool waitingForServer
        {
            get
            {
                return _Tilespin;
            }
            set
            {
                if (_Tilespin != value)
                {
                    _Tilespin = value;
                    OnPropertyChanged("waitingForServer");
                    OnPropertyChanged("AllowNextMethod");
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
    }
}
