/*
 * Runs a two-step sign-in with the credential-UI pages: a user-name page, then a policy page, then
 * a check of the completed policies with the server. Server setup, the workstation ID and the
 * workstation policies come from a factory created lazily from a null dictionary on first use.
 * Only AuthenticateAnyUser is implemented; the other IAuthentication members throw
 * NotSupportedException.
 */
using ZALNERO.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.Auth.CredUI;
using ZALNERO.Auth.CredUI.CP.BasePlugin;
using ZALNERO.Auth.CredUI.CP;

namespace ZALNERO.Client
{
  /// <summary>
  /// Client side interface to authenticating an IUser and
  /// does workstation settings
  /// </summary>
  public class CredAPI : IAuthentication
  {
    /// <summary>
    /// Created on the first AuthenticateAnyUser call and reused afterwards; nothing else in the
    /// class sets it.
    /// </summary>
    private IFactory _factory;

    public bool AuthenticateAnyUser(IUser user, string uiPlatformName = "")
    {
      // configuration should have been set before
      // we can get here...if not there is a problem
      if (_factory == null)
      {
        // Built from a null dictionary, so no explicit settings are passed to the factory.
        _factory = new Factory((Dictionary<string, string>)null);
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

      // An empty ID gets a fresh GUID that is written back into the configuration.
      if (string.IsNullOrEmpty(workstationId))
      { 
        workstationId = Guid.NewGuid().ToString();

        configuration.SetSettingAsString("Workstation", "WorkstationID", workstationId);
        log.Debug("NEW workstation id is: " + workstationId);
      }
      try
      {
        log.Debug("retrieve workstation policies");
        // A failure is only logged, leaving the workstation policies as created for step 2.
        server.GetWorkstationPolicies(workstationId, workstationPolicies);
      }
      catch (Exception)
      {
        log.Debug("Error retrieving workstation policies");
      }

      // step 1 of 2 -  get the user name
      log.Debug("Prompt for authentication...attempt");

      UserNamePage wvcp = new UserNamePage();
      // A false result from Run ends the method with false; otherwise the entered name is stored
      // in the session.
      if (wvcp.Run())
      {
          user.SessionAccount.SetSettingAsString("useridentity", "username", wvcp.GetUsername());
          log.Debug("Prompt for authentication...complete");
      }
      else
      {
          log.Debug("Prompt for authentication...user canceled");
          return false;
      }

      string userName = user.SessionAccount.GetSettingAsString("useridentity", "username");
      // There is no shortcut for an already completed policy here: every named user goes through
      // the policy page.
      if (userName.Length > 0)
      {
        // step 2 of 2 - must authenticate this user
        //   this step requires connectivity
        //   * default policy is password only
        //   * AD/LDAP policy with password proxy
        log.Debug("Convert workstation policies from data to objects");
        IAuthPolicies policies = _factory.NewAuthPolicies();
        PolicyHelper.PoliciesFromSettings(_factory, policies, workstationPolicies, "Workstation", "KeyCount", "Workstation/method{0:X2}");
        log.Debug("Load user policies for " + userName);
        try
        {
          server.GetUserPolicies(user, policies);
          // A user left with no policies after the fetch gets a message and false before the
          // policy page is shown.
          if (user.AuthPolicies.Count == 0)
          {
            BasicMessageBox.Show("No supported authentication policy available.");
            return false;
          }

          // A false result from the policy page clears the user and falls through to the final
          // false.
          if (new UserAuthPage(user, server).Run())
          {
            return ValidateUser(user, server);
          }
          else
          {
            log.Debug("User " + userName + " did not authenticate");
            user.Clear();
          }
        }
        catch (Exception ex)
        {
          // For an unrecognized user name the page's plugin authentication runs directly; its
          // errors are only logged, and the method returns false either way.
          if (ex.Message.ToLower() == "unrecognized username")
          {
            //correct username and then do password authentication
            try
            {
              new UserAuthPage(user, server).PerformPluginAuthentication();
            }
            catch(Exception er)
            {
             log.Debug("Error : " + er.Message);
            }
          }
          else
          {
            log.Debug(ex.Message);
            BasicMessageBox.Show(ex.Message);
          }
        }
      }
      return false;
    }

    private bool ValidateUser(IUser user, IRapidIdentityAPI server)
    {
            // Online, no token exchange happens; only a missing or empty stored password triggers
            // ExchangeClaimForPassword. Offline, the local password is protected and true is
            // returned.
            if (user.AuthenticatedWith.Count > 0)
            {
                // Let the server issue a user object that has a valid token/password
                //The first time if IsConnection get Password only if do not available.
                if (Utilities.ISConnection)
                {
                    try
                    {
                        byte[] localPassword = user.SessionAccount.GetSettingAsBytes("useridentity", "password");
                        if (localPassword == null || localPassword.Length == 0)
                        {
                            //this is Changed password. so need to get the password to enable password in local account.
                            server.ExchangeClaimForPassword(user);
                        }
                        return true;
                    }
                    catch (Exception e)
                    {
                        // The logger comes from a new factory with null settings; the user is
                        // cleared so a failed exchange leaves no partial state.
                        IFactory factory = new Factory((Dictionary<string, string>)null);
                        ILog log = factory.NewLogInstance();
                        log.Trace("" + e.ToString());
                        user.Clear();
                        return false;
                    }
                }
                else
                {
                    server.ProtectLocalPassword(user);
                    return true;
                }
            }
            return false;
    }
    #region Not Required but defined by Interface


    #region IAuthentication Members


    public IUser PromptForExpiredPassword(IUser user, IFactory f, ISettings clientConfig, string uiPlatformName = "")
    {
      throw new NotSupportedException();
    }

    #endregion

    public bool AuthenticateThisUser(IUser user, string uiPlatformName = "")
    {
      throw new NotSupportedException();
    }

    public bool ElevateUser(IUser user, IAuthPolicies policies, string uiPlatformName = "")
    {
      throw new NotSupportedException();
    }

    public bool AuthRequiredPolicy(IUser user, IAuthPolicy policy, string uiPlatformName = "")
    {
        throw new NotSupportedException();
    }

    #endregion
  }
}
