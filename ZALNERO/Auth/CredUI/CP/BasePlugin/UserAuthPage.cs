using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.CredUI.CP.BasePlugin
{
    /// <summary>
    /// Class for User Auth Page Form
    /// Creates form where it lists user policies and policy methods
    /// User can select Auth method and process it
    /// </summary>
    public class UserAuthPage : CredUIFormBase
    {
        /// <summary>
        /// ./*Fields that will be added*./
        /// </summary>
        private Label policyLabel;
        private ComboBox policyComboBox;
        private Label authMethodLabel;
        private ComboBox authMethodComboBox;
        private CredButton submitButton;
        private CredButton cancelButton;

        private readonly IUser _user;
        private readonly IRapidIdentityAPI _server;

        private bool allAuthMethodsInPolicyVerified;

        private List<AuthenticationType> currentAuthMethodList = new List<AuthenticationType>();

        /// <param name="user">User Instance</param>
        /// <param name="server">RapidIdentityAPI Object</param>
        public UserAuthPage(IUser user, IRapidIdentityAPI server)
        {
            _user = user;
            _server = server;
            AddFieldsToForm();
            // The handler is attached before the first policy is selected, so setting
            // SelectedIndex below fills the method list right away.
            policyComboBox.SelectedIndexChanged += RefreshAuthMethods;

            // With no policies, no index is set, the method box stays empty, and submitting
            // resolves the method to Unknown.
            if (user.AuthPolicies.Count > 0)
            {
                policyComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// ./*Add fields to Form*./
        /// </summary>
        private void AddFieldsToForm()
        {
            AddPolicyControls();
            AddAuthMethodControls();
            AddSubmitButton();
            AddCancelButton();
        }

        /// <summary>
        /// Add Policy label and combobox
        /// </summary>
        private void AddPolicyControls()
        {
            policyLabel = CredControlFactory.GetLabel("Select Policy", 20);
            policyComboBox = CredControlFactory.GetComboBox(40);
            RefreshPolicies();

            Controls.Add(policyLabel);
            Controls.Add(policyComboBox);
        }

        /// <summary>
        /// Add Auth method label and combobox
        /// </summary>
        private void AddAuthMethodControls()
        {
            authMethodLabel = CredControlFactory.GetLabel("Select Authentication Method", 80);
            authMethodComboBox = CredControlFactory.GetComboBox(100);

            Controls.Add(authMethodLabel);
            Controls.Add(authMethodComboBox);
        }

        /// <summary>
        /// Add submit button
        /// </summary>
        private void AddSubmitButton()
        {
            submitButton = CredControlFactory.GetButton(SUBMIT_BUTTON_TEXT, CredButtonType.Normal, 0);
            submitButton.Click += new EventHandler(OnSubmitButtonClick);
            Controls.Add(submitButton);
        }

        /// <summary>
        /// Add cancel button
        /// </summary>
        private void AddCancelButton()
        {
            cancelButton = CredControlFactory.GetButton(CANCEL_BUTTON_TEXT, CredButtonType.Cancel, 0);
            cancelButton.Click += new EventHandler(OnCancelButtonClick);
            Controls.Add(cancelButton);
        }
        
        /// <summary>
        /// Function that processes Plugin authentication
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSubmitButtonClick(object sender, EventArgs e)
        {
            PerformPluginAuthentication();
        }

        /// <summary>
        /// Function that gets invoked when Cancel button is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Run User Auth Page
        /// </summary>
        /// <returns>boolean result of authentication</returns>
        public override bool Run()
        {
            this.Activate();
            this.TopMost = true;

            // Closing the form any way other than Cancel still returns false unless every method
            // was verified.
            if (ShowDialog() == DialogResult.Cancel)
            {
                return false;
            }
            return allAuthMethodsInPolicyVerified;
        }

        /// <summary>
        /// Initializes plugin according to selected policy method
        /// </summary>
        public void PerformPluginAuthentication()
        {
            ILog log = new Factory().NewLogInstance();
            try
            {
                log.Debug("Starting CredUI Plugin Authentication: " + authMethodComboBox.Text);
                bool success = PluginManager.InitializePlugin(_user, _server, GetSelectedPolicyMethod());
                log.Debug("Finished CredUI Plugin Authentication: " + authMethodComboBox.Text);
                log.Debug("Plugin Auth Result: " + success);

                if (success)
                {
                    // The method list and the combo items are kept index-aligned, so the entry at
                    // the selected index is removed from both before the selection changes.
                    currentAuthMethodList.RemoveAt(authMethodComboBox.SelectedIndex);
                    // Items are removed by display text, which takes out the first match; the list
                    // entry was removed by index.
                    authMethodComboBox.Items.Remove(authMethodComboBox.Text);

                    // The dialog closes with OK only once every method of the policy has
                    // succeeded; a failed method leaves the box unchanged so it can be retried.
                    if (authMethodComboBox.Items.Count == 0)
                    {
                        //In the event that all auth methods in a policy have been verified
                        allAuthMethodsInPolicyVerified = true;
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    } else
                    {
                        authMethodComboBox.SelectedIndex = 0;
                    }
                } 
            }
            catch (Exception e)
            {
                log.Debug("Error: " + e.Message);
                log.Debug("Error Stack Trace" + e.StackTrace + "\nStack Trace End");
            }
        }

        /// <summary>
        /// Refresh userpolicy combo box
        /// </summary>
        private void RefreshPolicies()
        {
            policyComboBox.Items.Clear();
            foreach (IAuthPolicies authPolicy in _user.AuthPolicies)
            {
                policyComboBox.Items.Add(authPolicy.Name);
            }
        }

        /// <summary>
        /// Refresh user policy methods combo box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefreshAuthMethods(object sender, EventArgs e)
        {
            currentAuthMethodList.Clear();
            authMethodComboBox.Items.Clear();
            // Switching policy resets progress, so methods verified under a previous policy never
            // count toward the new one.
            allAuthMethodsInPolicyVerified = false;

            int selectedIndex = policyComboBox.SelectedIndex;

            // GetAuthMethodDisplayName appends to currentAuthMethodList, so the list grows in step
            // with the combo items added here.
            foreach (IAuthPolicy authMethod in _user.AuthPolicies[selectedIndex])
            {
                string methodName = GetAuthMethodDisplayName(authMethod.MethodType);
                // One unsupported method invalidates the whole policy: both lists are reduced to a
                // single Unknown placeholder so they stay aligned.
                if (string.IsNullOrWhiteSpace(methodName))
                {
                    currentAuthMethodList.Clear();
                    currentAuthMethodList.Add(AuthenticationType.Unknown);
                    authMethodComboBox.Items.Clear();
                    authMethodComboBox.Items.Add("No supported authentication method available");
                    break;
                }

                authMethodComboBox.Items.Add(methodName);
            }

            // An empty policy still gets a placeholder item so index 0 below is valid;
            // currentAuthMethodList stays empty here and the lookup falls back to Unknown.
            if (authMethodComboBox.Items.Count == 0)
            {
                authMethodComboBox.Items.Add("No supported authentication method available");
            }

            authMethodComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Return Auth Method display name for given string type. One can change authentication 
        /// method name for display inside combo box in follwoing method.
        /// </summary>
        /// <param name="type">policy matching method type</param>
        /// <returns>Auth method display name</returns>
        private string GetAuthMethodDisplayName(string type)
        {
            // The type is matched ignoring case against the members this switch and PluginManager
            // use, so "pingMe" yields PingMe; anything else stays Unknown.
            AuthenticationType authType = AuthenticationType.Unknown;
            try
            {
                authType = new[] { AuthenticationType.Duo, AuthenticationType.Password, AuthenticationType.PingMe, AuthenticationType.PortalChallenge, AuthenticationType.TOTP, AuthenticationType.SMS, AuthenticationType.Email }
                    .First(t => string.Equals(t.ToString(), type, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception) { }

            // Every parsed method is recorded, even an unsupported one, keeping the list
            // index-aligned until the caller clears it.
            currentAuthMethodList.Add(authType);
            switch (authType)
            {
                case AuthenticationType.Duo:
                    return "Duo";
                case AuthenticationType.Password:
                    return "Password";
                case AuthenticationType.PingMe:
                    return "MobileApp";
                case AuthenticationType.PortalChallenge:
                    return "Portal Challenge";
                case AuthenticationType.TOTP:
                    return "TOTP";
                case AuthenticationType.SMS:
                    return "SMS";
                case AuthenticationType.Email:
                    return "Email";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns selected policy method as KeyValuePair int and AuthenticationType
        /// </summary>
        /// <returns></returns>
        public KeyValuePair<int, AuthenticationType> GetSelectedPolicyMethod()
        {
            AuthenticationType methodType;
            try
            {
                // An out-of-range index, for example with an empty list, is turned into Unknown
                // rather than thrown.
                methodType = currentAuthMethodList[authMethodComboBox.SelectedIndex];
            }
            catch
            {
                methodType = AuthenticationType.Unknown;
            }
            // The key is the policy index, not its name, and matches the order in
            // _user.AuthPolicies.
            return new KeyValuePair<int, AuthenticationType>(policyComboBox.SelectedIndex, methodType);
        }
    }
}
