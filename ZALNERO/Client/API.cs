/*
 * Drives interactive sign-in on the client. AuthenticateAnyUser sets up a server connection, a
 * workstation ID and the branding logo path. It then either hands off to an admin-login plugin, or
 * takes the user through a user-name prompt and a policy prompt before ValidateUser settles the
 * credential with the server. PromptForExpiredPassword chains a forced password-change plugin, a
 * server-side recover call and a forgot-password plugin. Settings arrive through
 * IRapidIdentityClient.SetConfiguration, and the factory is built lazily from them, so that call
 * must come before authentication unless the constructor received a factory. The class passes
 * itself as the callback to every plugin it loads and relays those callbacks to the ICallback it
 * was given.
 */
using ZALNERO.Interfaces;
using System;
using System.IO;
using ZALNERO.RapidIdentityAPI; 
using ZALNERO.Auth.Password;

namespace ZALNERO.Client
{
  /// <summary>
  /// Client-side interface to authenticating an IUser and
  /// do some workstation settings
  /// </summary>
  public class API : IAuthentication, IRapidIdentityClient, ICallback
  {
    #region private properties
    /// <summary>
    /// Built lazily from _clientSettings in AuthenticateAnyUser when the constructor left it null;
    /// once set it is reused for later calls.
    /// </summary>
    private IFactory _factory = null;
    /// <summary>
    /// Set only through IRapidIdentityClient.SetConfiguration; feeds the lazy factory, the error
    /// logger in ValidateUser, the password policy lookup and the password plugin's initialisation.
    /// </summary>
    private ISettings _clientSettings = null;
    /// <summary>
    /// Target of the ICallback relays at the end of the class; may stay null, in which case those
    /// relays do nothing.
    /// </summary>
    private ICallback _callback = null;
    #endregion

    #region construction
    /// <summary>
    /// Create a new instance
    /// </summary>
    /// <param name="factory">IFactory instance</param>
    /// <param name="callback">ICallback interface reference</param>
    /// <remarks>callback can be null</remarks>
    public API(IFactory factory, ICallback callback)
    {
      // A null factory is allowed here; AuthenticateAnyUser then builds one from the client
      // settings.
      _factory = factory;
      SetCallback(callback);
    }

    /// <summary>
    /// Replaces the callback that plugins reach through this object; passing null makes the relays
    /// do nothing.
    /// </summary>
    public void SetCallback(ICallback callback)
    {
      _callback = callback;
    }

    /// <summary>
    /// Create a new instance without factory or callback
    /// </summary>
    public API()
    {
    }
    #endregion

    #region private methods

    /// <summary>
    /// Determine that user supplied the correct secret
    /// </summary>
    /// <param name="user">User object</param>
    /// <param name="server">RapidIdentity API</param>
    /// <returns>true if user supplied correct secret</returns>
    private bool ValidateUser(IUser user, IRapidIdentityAPI server)
    {
      // An empty AuthenticatedWith means no policy was completed, so the user is rejected without
      // contacting the server.
      if (user.AuthenticatedWith.Count > 0)
      {
        // Let the server issue a user object that has a valid token/password
        //The first time if IsConnection get Password only if do not available.
        if (Utilities.ISConnection)
        {
          try
          {
            // The claim is exchanged for a token first; if this throws, the password step is
            // skipped and the catch clears the user.
            server.ExchangeClaimForToken(user);
            byte[] localPassword = user.SessionAccount.GetSettingAsBytes("useridentity", "password");
            // A missing or zero-length stored password triggers a second exchange that fetches the
            // password so the local account can be updated, as after a password change.
            if (localPassword == null || localPassword.Length == 0)
            {
              //this is Changed password. so need to get the password to enable password in local account.
              server.ExchangeClaimForPassword(user);             
            }
            return true;
          }
          catch (Exception e)
          {
            // Builds a throwaway factory from the client settings only to get a logger; the user
            // is cleared so a half-authenticated object is not reused.
            IFactory factory = new Factory(_clientSettings);
            ILog log = factory.NewLogInstance();
            log.Trace("" + e.ToString());
            user.Clear();
            return false;
          }
        }
        else
        {
          // Without a connection nothing is exchanged: the locally held password is protected and
          // the user is accepted on the completed policies alone.
          server.ProtectLocalPassword(user);
          return true;
        }
      }
      return false;
    }


    /// <summary>
    /// Recover_Password for Force change Password use-case.
    /// </summary>
    /// <param name="user">local or adconnect user</param>
    /// <param name="settings">Session configuration</param>
    /// <returns></returns>
    public bool Recover_Password(IUser user, ISettings settings, string password)
    {
      // Builds its own factory and server from the given settings instead of the instance's, so it
      // works without SetConfiguration or a constructor factory.
      IFactory factory = new Factory(settings);
      ILog log = factory.NewLogInstance();
      log.Debug("Recover password method");
      IRapidIdentityAPI server = factory.NewServerInstance();
      server.Initialize(settings);
      IPasswordAPI passwordAPI = server.GetPasswordAPI() as IPasswordAPI;
      // The recovery itself happens inside the password API; this method only wires it to a
      // freshly initialised server.
      return passwordAPI.Recover(user, settings, password);
    }
    #endregion

    #region public methods for updating user and checking state
    /// <summary>
    /// Returns the user to continue with, or null when the account is locked or disabled or a
    /// password dialog does not end in Succeeded. With a null factory nothing runs and the user
    /// comes back unchanged. Any exception escaping the steps is rethrown as a plain Exception with
    /// the SetConfiguration message, and the original exception is not kept.
    /// </summary>
    public IUser PromptForExpiredPassword(IUser user, IFactory f, ISettings clientConfig, string uiPlatformName = "")
    {
      try
      {
        if (f != null)
        {
          #region setup
          ILog log = f.NewLogInstance();

          // Without a user, a fresh object is filled from the server's view of the current session
          // before any dialog is shown.
          if (user == null)
          {            
            log.Debug("PromptForExpiredPassword: PromptForExpiredPassword: User null");
            user = f.NewUser();
            IRapidIdentityAPI server = f.NewServerInstance();
            server.Initialize(clientConfig);
            user = server.GetUserCurrentState(user, clientConfig);
            // Locked or disabled accounts end the flow here with null, before any password UI
            // appears.
            if (user.IsLocked || user.IsDisabled)
            {
              log.Debug($"PromptForExpiredPassword: User is locked/disabled : locked:{user.IsLocked} and Disabled: {user.IsDisabled}");
              user = null;
              return user;
            }
            log.Debug("PromptForExpiredPassword: Initialize ForgotUsername API...attempt");
            // Writes the base URL and client into static fields of ForgotViewModelBase, which are
            // shared with the forgot-password dialog opened further down. This runs only on the
            // null-user path; with a caller-supplied user those statics keep whatever values they
            // already hold.
            Forgot.ForgotInitResponse settings = (server.GetForgotAPI() as Forgot.IForgotAPI).InitForgot(clientConfig, false);
            Forgot.ForgotViewModelBase.baseurl = settings.base_url;
            Forgot.ForgotViewModelBase.client = settings.client;
            log.Debug("PromptForExpiredPassword: Initialize ForgotUsername API...complete");
          }

          #endregion

          #region forced change password

          // The change-password dialog appears only when the session asks for a password change
          // and the recorded AD change-password result is anything other than 1325; otherwise the
          // flow goes straight to recovery.
          if (Utilities.IS_SESSION_CHANGE_PASSWORD && Utilities.AD_CHANGE_PASSWORD_RESULT != 1325u)
          {
            IAuthPlugin cp = f.InstantiateAPI("ZALNERO.Auth.Password.dll;ZALNERO.Auth.Password.MainWindow", uiPlatformName) as IAuthPlugin;
            cp.Initialize(clientConfig, this);
            // Any result other than Succeeded, including a cancel, returns null and skips
            // recovery.
            int passResponse = cp.AuthenticateUser(user);
            log.Error($"PromptForExpiredPassword: password ui cancel response : res {passResponse} ");
            if (passResponse != (int)AuthenticationResult.Succeeded)
            {
              user = null;
              return user;
            }
          }

          #endregion

          #region forced recover password
            // Starts from LOCAL_PWD_OLD and switches to LOCAL_PWD_Latest_OLD only for a local
            // account whose last change did not succeed; for example, a local account with a
            // failed last change sends the latest old value to Recover_Password.
            string currentPassword = string.Empty;
            currentPassword = Utilities.LOCAL_PWD_OLD;
            // Marks the user as being in a policy-driven recovery; the session flag is read back
            // below only for logging.
            user.IsPasswordChange = true;
            user.IsExpirationWarningEnabled = false;
            user.SessionAccount.SetSettingAsBool("useridentity", "ispasswordpolicyrecover", true); 

            if (Utilities.IS_LOCALACCOUNT && !Utilities.IS_LAST_PASSWORD_CHANGE_SUCCESSFUL)
            {
              currentPassword = Utilities.LOCAL_PWD_Latest_OLD;
            }

            // Separate factory built from clientConfig, used only to load the forgot-password
            // plugin.
            IFactory factory = new Factory(clientConfig);
            log.Debug($"PromptForExpiredPassword: PromptForExpiredPassword: User obj {user.UserID} password old ****");

            #endregion

            #region Forgot Password

            log.Debug("PromptForExpiredPassword: Handle forgot password: Before call method recover");
            // The recovery result is only logged; the forgot-password dialog is shown whether it
            // returned true or false.
            bool resp = Recover_Password(user, clientConfig, currentPassword);
            log.Debug($"PromptForExpiredPassword: Handle forgot password: after call method recover {resp}");
            var sv = user.SessionAccount.GetSettingAsBool("useridentity", "ispasswordpolicyrecover");
            log.Debug($"PromptForExpiredPassword: Handle forgot password: session variable: {sv} and User.IsPasswordChange {user.IsPasswordChange}");
            IAuthPlugin forgotpassword = factory.InstantiateAPI("ZALNERO.Forgot.dll;ZALNERO.Forgot.MainWindow", uiPlatformName) as IAuthPlugin;
              forgotpassword.Initialize(clientConfig, this);
              try
              {
                // A non-blank LOCAL_USERNAME overrides the session user name, so the forgot dialog
                // works on that account.
                if(!string.IsNullOrWhiteSpace(Utilities.LOCAL_USERNAME))
                {
                  user.SessionAccount.SetSettingAsString("useridentity", "username", Utilities.LOCAL_USERNAME);
                }
                int Forgotres = forgotpassword.AuthenticateUser(user);
                log.Error($"PromptForExpiredPassword: forgot ui cancel response : Forgotres {Forgotres} ");
                // A non-successful forgot dialog discards the user, so the caller sees null, just
                // as for a cancelled change-password dialog.
                if (Forgotres != (int)AuthenticationResult.Succeeded)
                {
                   
                  user = null;
                  return user;
                  
                }
              }
              catch (Exception ex)
              {
                log.Debug($"PromptForExpiredPassword: Handle forgot password :Failed to handle forgot password dialog: {ex}");
                // A failure inside the dialog is logged and the user is still returned, carrying
                // the recovery flags set above.
                return user;
              }
              finally
              {
                log.Debug($"PromptForExpiredPassword: Handle forgot password: OnForgotButtonClick finally block IS_PASSWORD_EXPIRED_PROCESS {Utilities.IS_PASSWORD_EXPIRED_PROCESS}");
                // Runs on every exit from the try, including the early null return, so the plugin
                // is uninitialised once its dialog has been attempted.
                forgotpassword.UnInitialize();
              }


            }
            // Reached after a successful forgot dialog, or directly when the factory argument is
            // null.
            return user;         
         #endregion
      }
      catch (Exception)
      {
        throw new Exception("PromptForExpiredPassword: SetConfiguration has not been called");
      }     
    }
    /// <summary>
    /// Given a user object authenticate them
    /// </summary>
    /// <param name="user">User object</param>
    /// <param name="uiPlatformName">UI platform to use</param>
    /// <returns>true if user is authenticated</returns>
    public bool AuthenticateAnyUser(IUser user, string uiPlatformName = "")
    {

      // configuration should have been set before
      // we can get here...if not there is a problem
      if (Utilities.IS_SETTING_CP)
      {
        // When IS_SETTING_CP is set, this branch prepares the same server, workstation ID and
        // branding as the other branch, then hands the user to the admin-login plugin instead of
        // the two-step prompt. A constructor factory takes priority, then one built from the
        // SetConfiguration settings; with neither, the call throws.
        if (_factory == null)
        {
          if (_clientSettings != null)
          {
            _factory = new Factory(_clientSettings);
          }
          else
          {
            throw new Exception("SetConfiguration has not been called");
          }
        }

        //Create Login
        ILog log = _factory.NewLogInstance();
        log.Debug("instantiate new server instance from factory");
        IRapidIdentityAPI server = _factory.NewServerInstance();
        log.Debug("retrieve current configuration");
        ISettings configuration = _factory.CurrentConfiguration();
        log.Debug("initialize server");
        server.Initialize(configuration);

        log.Debug("get empty configuration for workstation policies");
        // A null stream gives the empty settings object that GetWorkstationPolicies fills in.
        ISettings workstationPolicies = _factory.NewConfiguration((Stream)null);

        string workstationId = string.Empty;
        if (configuration.SectionExists("Workstation"))
        {
          log.Debug("retrieve workstation id");
          workstationId = configuration.GetSettingAsString("Workstation", "WorkstationID");
          log.Debug("workstation id is: " + workstationId);
        }

        // A missing or empty ID is replaced by a new GUID and stored back into the configuration,
        // so later reads of that configuration return the same ID.
        if (string.IsNullOrEmpty(workstationId))
        {
          Guid workstationid = Guid.NewGuid();
          workstationId = workstationid.ToString();

          configuration.SetSettingAsString("Workstation", "WorkstationID", workstationId);
          log.Debug("NEW workstation id is: " + workstationId);
        }

        log.Debug("retrieve workstation policies");
        // Unlike the other branch, a failure here is not caught and propagates to the caller.
        server.GetWorkstationPolicies(workstationId, workstationPolicies);

        string InstallationFolder = Utilities.InstallFolder(null);
        string brandingLogoAbsolutePath = string.Empty;
        // The default image is always resolved inside the install folder: a bare file name is
        // combined as is, while a path keeps only its file name, so images\logo.png becomes
        // InstallFolder\logo.png.
        if (String.IsNullOrEmpty(Path.GetDirectoryName(BrandingInfoHelper.DefaultBrandingImage)))
        {
          brandingLogoAbsolutePath = Path.Combine(InstallationFolder, BrandingInfoHelper.DefaultBrandingImage);
        }
        else
        {
          var brandingFileName = Path.GetFileName(BrandingInfoHelper.DefaultBrandingImage);
          brandingLogoAbsolutePath = Path.Combine(InstallationFolder, brandingFileName);
        }
        // An address already set elsewhere is kept; only an empty one takes the computed path.
        if (String.IsNullOrEmpty(BrandingInfoHelper.InnerBrandingLogoAddress))
        {
          BrandingInfoHelper.InnerBrandingLogoAddress = brandingLogoAbsolutePath;
        }
        log.Debug("Load the UI ZALNERO.Auth.Configuration.dll;ZALNERO.Auth.Configuration.Adminlogin for platform: " + uiPlatformName);
        // This second factory is used only to log the warning in the catch below.
        IFactory adminAuthFact = new Factory(configuration);
        // Loaded for platform CP whatever uiPlatformName is; the user is handed to the plugin
        // before Initialize.
        IAuthPlugin cp = _factory.InstantiateAPI("ZALNERO.Auth.Configuration.dll;ZALNERO.Auth.Configuration.Adminlogin", "CP") as IAuthPlugin;
        (cp as IVMUser).User = user;
        cp.Initialize(configuration, this);
        
        try
        {
          // The plugin's result is not examined: any normal return counts as success, and only an
          // exception makes this branch return false.
          cp.AuthenticateUser(user);
          return true;
        }
        catch(Exception ex)
        {
          adminAuthFact.NewLogInstance().Warning($"Failed to handle forgot username dialog: {ex}");
          return false;
        }
        finally
        {
          // Uninitialises the plugin on both the success and failure paths.
          cp.UnInitialize();
        }
        
      }
      else
      {
        // configuration should have been set before
        // we can get here...if not there is a problem
        if (_factory == null)
        {
          // Same factory rule as above: the supplied factory first, then one built from the client
          // settings, otherwise an exception.
          if (_clientSettings != null)
          {
            _factory = new Factory(_clientSettings);
          }
          else
          {
            throw new Exception("SetConfiguration has not been called");
          }
        }

        //Create Login
        ILog log = _factory.NewLogInstance();
        log.Debug("instantiate new server instance from factory");
        IRapidIdentityAPI server = _factory.NewServerInstance();
        log.Debug("retrieve current configuration");
        ISettings configuration = _factory.CurrentConfiguration();
        log.Debug("initialize server");
        server.Initialize(configuration);

        log.Debug("get empty configuration for workstation policies");
        ISettings workstationPolicies = _factory.NewConfiguration((Stream)null);

        string workstationId = string.Empty;
        if (configuration.SectionExists("Workstation"))
        {
          log.Debug("retrieve workstation id");
          workstationId = configuration.GetSettingAsString("Workstation", "WorkstationID");
          log.Debug("workstation id is: " + workstationId);
        }

        if (string.IsNullOrEmpty(workstationId))
        {
          Guid workstationid = Guid.NewGuid();
          workstationId = workstationid.ToString();

          configuration.SetSettingAsString("Workstation", "WorkstationID", workstationId);
          log.Debug("NEW workstation id is: " + workstationId);
        }
        try
        {
          log.Debug("retrieve workstation policies");
          // A policy fetch failure is only logged; step 2 then works with workstationPolicies as
          // it was created.
          server.GetWorkstationPolicies(workstationId, workstationPolicies);
        }
        catch (Exception)
        {
          log.Debug("Error retrieving workstation policies");
        }

        // Same branding resolution as in the IS_SETTING_CP branch.
        string InstallationFolder = Utilities.InstallFolder(null);
        string brandingLogoAbsolutePath = string.Empty;
        if (String.IsNullOrEmpty(Path.GetDirectoryName(BrandingInfoHelper.DefaultBrandingImage)))
        {
          brandingLogoAbsolutePath = Path.Combine(InstallationFolder, BrandingInfoHelper.DefaultBrandingImage);
        }
        else
        {
          var brandingFileName = Path.GetFileName(BrandingInfoHelper.DefaultBrandingImage);
          brandingLogoAbsolutePath = Path.Combine(InstallationFolder, brandingFileName);
        }
        if (String.IsNullOrEmpty(BrandingInfoHelper.InnerBrandingLogoAddress))
        {
          BrandingInfoHelper.InnerBrandingLogoAddress = brandingLogoAbsolutePath;
        }

        // step 1 of 2 -  get the user name
        log.Debug("Load the UI ZALNERO.Auth.dll;ZALNERO.Auth.UserNamePage for platform: " + uiPlatformName);
        // The user-name page shares the caller's user object and gets the current configuration,
        // with this instance as its plugin callback.
        IWindowViewControl wvc = _factory.InstantiateAPI("ZALNERO.Auth.dll;ZALNERO.Auth.UserNamePage", uiPlatformName) as IWindowViewControl;
        (wvc as IVMSetUserAuthPolicies).DisplayPlatform = uiPlatformName;
        log.Debug("set user object to validate");
        (wvc as IVMUser).User = user;
        log.Debug("apply plug-in settings to UI");
        (wvc as IVMSetUserAuthPolicies).ApplyPluginSettings(_factory.CurrentConfiguration(), this);
        log.Debug("Prompt for authentication...attempt");
        try
        {
          // Cancel ends with false; an exception while showing the page is logged and the flow
          // carries on as if the dialog had closed normally.
          if (wvc.ShowDialog() == WVCDialogResult.Cancel)
          {
            log.Debug("Prompt for authentication...user canceled");
            return false;
          }
        }
        catch (Exception)
        {
          log.Debug("Error showing user name prompt");
        }
        log.Debug("Prompt for authentication...complete");

        // The name is read back from the user's session as the page left it; an empty name skips
        // straight to the final false.
        string userName = user.SessionAccount.GetSettingAsString("useridentity", "username");
        if (userName.Length > 0)
        {
          // A page that already completed a policy leaves entries in AuthenticatedWith, so the
          // policy prompt is skipped and the credential is validated directly.
          if (user.AuthenticatedWith.Count > 0)
          {
            log.Debug("User authenticated - validating: " + userName);
            return ValidateUser(user, server);
          }
          else
          {
            // step 2 of 2 - must authenticate this user
            //   this step requires connectivity
            //   * default policy is password only
            //   * AD/LDAP policy with password proxy
            log.Debug("Convert workstation policies from data to objects");
            IAuthPolicies policies = _factory.NewAuthPolicies();
            // Reads workstation policies from the Workstation section; the key format uses
            // two-digit uppercase hex, so an argument of 10 formats as Workstation/method0A.
            PolicyHelper.PoliciesFromSettings(_factory, policies, workstationPolicies, "Workstation", "KeyCount", "Workstation/method{0:X2}");
            log.Debug("Load user policies for " + userName);
            try
            {
              // Adds the user's own policies; an unknown user name surfaces as an exception
              // handled below.
              server.GetUserPolicies(user, policies);

              // step 2 of 2 - present the user with policies and let her choose
              log.Debug("Load the UI ZALNERO.Auth.dll;ZALNERO.Auth.UserAuthPrompt for platform: " + uiPlatformName);
              IWindowViewControl wvc2 = _factory.InstantiateAPI("ZALNERO.Auth.dll;ZALNERO.Auth.UserAuthPrompt", uiPlatformName) as IWindowViewControl;
              (wvc2 as IVMSetUserAuthPolicies).DisplayPlatform = uiPlatformName;
              (wvc2 as IVMUser).User = user;
              // The first of the user's policies is preselected in the prompt; when there are
              // none, null is passed.
              IAuthPolicies userPolicyToShow = null;
              if (user.AuthPolicies != null && user.AuthPolicies.Count > 0)
              {
                userPolicyToShow = user.AuthPolicies[0];
              }

              (wvc2 as IVMSetUserAuthPolicies).ApplyPolicies(policies, userPolicyToShow);
              (wvc2 as IVMSetUserAuthPolicies).ApplyPluginSettings(_factory.CurrentConfiguration(), this);
              // Only OK leads to validation; any other result clears the user and falls through to
              // the final false.
              if (wvc2.ShowDialog() == WVCDialogResult.OK)
              {
                return ValidateUser(user, server);
              }
              log.Debug("User " + userName + " did not authenticate");
              user.Clear();
            }
            catch (Exception ex)
            {
              // Compared case-insensitively by lower-casing the message; any other error is logged
              // and shown in a message box.
              if (ex.Message.ToLower() == "unrecognized username")
              {
                // Flags the session as an invalid user, then lets the password plugin correct the
                // name and authenticate; its result is not used and the method still returns
                // false.
                user.SessionAccount.SetSettingAsBool("useridentity", "invaliduser", true);
                //correct username and then do password authentication
                IAuthPlugin plugin = GetPasswordPluginClass(_factory).CreateInstance(uiPlatformName, _factory);
                plugin.Initialize(_clientSettings, this);
                try
                {
                  plugin.AuthenticateUser(user);
                }
                finally
                {
                  // Uninitialised even if AuthenticateUser throws; such an exception still leaves
                  // this method.
                  plugin.UnInitialize();
                }
              }
              else
              {
                log.Debug(ex.Message);
                System.Windows.MessageBox.Show(ex.Message);
              }
            }
          }
        }
      }
      // Every path that does not return earlier ends here with false, including the
      // password-plugin fallback.
      return false;
    }

    public IAuthPolicy GetPasswordPluginClass(Interfaces.IFactory fact)
    {
      IAuthPolicy class_ = null;
      IAuthPolicies policies = fact.NewAuthPolicies();
      // Builds policies from the client settings, not from fetched workstation policies, and
      // returns the first whose display name is password in any letter case, or null when none
      // matches.
      PolicyHelper.PoliciesFromSettings(fact, policies, _clientSettings, "Workstation", "KeyCount", "Workstation/method{0:X2}");
      foreach (IAuthPolicy pol in policies)
      {
        if (pol.PolicyDisplayName.ToLower() == "password")
        {
          class_ = pol;
          break;
        }
      }
      return class_;
    }
    public bool AuthenticateThisUser(IUser user, string uiPlatformName = "")
    {
      if (user == null)
      {
        // The arguments are checked first, so a missing user or user name raises an argument
        // exception; a valid user still ends in NotSupportedException.
        throw new ArgumentNullException("user object cannot be null");
      }
      if (string.IsNullOrEmpty(user.SessionAccount.GetSettingAsString("useridentity", "username")))
      {
        throw new ArgumentException("username required as part of user object");
      }
      throw new NotSupportedException();
    }

    public bool AuthRequiredPolicy(IUser user, IAuthPolicy policy, string uiPlatformName = "")
    {
      throw new NotSupportedException();
    }

    public bool ElevateUser(IUser user, IAuthPolicies policies, string uiPlatformName = "")
    {
      throw new NotSupportedException();
    }

    #endregion

    #region IRapidIdentityClient implementation

    /// <summary>
    /// Of the IRapidIdentityClient members, only SetConfiguration does anything; the rest throw
    /// NotSupportedException.
    /// </summary>
    void IRapidIdentityClient.GetCurrentUser(IUser user)
    {
      throw new NotSupportedException();
    }

    string IRapidIdentityClient.VersionInformation()
    {
      throw new NotSupportedException();
    }

    void IRapidIdentityClient.GetConfiguration(ISettings settings)
    {
      throw new NotSupportedException();
    }

    bool IRapidIdentityClient.SuspendPassiveAuthWorkflow(bool enabled)
    {
      throw new NotSupportedException();
    }

    bool IRapidIdentityClient.IsPassiveAuthWorkflowSuspended()
    {
      throw new NotSupportedException();
    }

    void IRapidIdentityClient.SetConfiguration(ISettings settings)
    {
      // Only stores the settings. A factory that already exists is not rebuilt, so these settings
      // reach authentication only if the factory is still null at the next AuthenticateAnyUser
      // call.
      _clientSettings = settings;
    }
    #endregion

    #region ICallback Implementation

    void ICallback.GetCurrentState(ISettings state)
    {
      // Plugins call back into this object; with no callback registered, the state is neither read
      // nor forwarded.
      if (_callback != null)
      {
        _callback.GetCurrentState(state);
      }
    }

    void ICallback.NotifyStateChange(ISettings state)
    {
      if (_callback != null)
      {
        _callback.NotifyStateChange(state);
      }
    }
    #endregion
  }
}
