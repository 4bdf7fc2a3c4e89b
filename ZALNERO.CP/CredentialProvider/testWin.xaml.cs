/*
 * A WPF dialog that gets a user through one of two authentication clients and reports the outcome
 * through DialogResult. Each sign-in handler creates a new Factory and a fresh user object, stores
 * the object in _user, and passes it to AuthenticateAnyUser. It then closes the window with
 * DialogResult true on success and false otherwise. The caller reads User after ShowDialog
 * returns. User stays null until a sign-in handler runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.CredentialProvider
{
    /// <summary>
    /// Interaction logic for testWin.xaml
    /// </summary>
    public partial class testWin : Window
    {
        /// <summary>
        /// Holds the object from the last sign-in handler that ran; a failed authentication still
        /// leaves that new object here.
        /// </summary>
        private IUser _user;

        public IUser User
        {
            get { return _user; }
        }

        public testWin()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Log.LogMethodCall();

            IFactory factory = new Factory();

            ISettings config = factory.CurrentConfiguration();

            Log.Debug("creating new user object instance");
            _user = factory.NewUser();

            Log.Debug("creating client API instance");
            // The settings are read before the client is created and applied through
            // IRapidIdentityClient, so the client is configured before AuthenticateAnyUser runs.
            IAuthentication apiClient = factory.NewClientInstance(string.Empty) as IAuthentication;
            (apiClient as IRapidIdentityClient).SetConfiguration(config);

            bool foundUser = false;
            // An exception is shown in a message box and leaves foundUser false, so the window
            // still closes with DialogResult false.
            try
            {
                Log.Debug("prompting for user...attempt");
                foundUser = apiClient.AuthenticateAnyUser(_user, "CP");
                Log.Debug("prompting for user...complete");
            }
            catch (Exception error)
            {
                Log.Debug($"failure authenticating a user: {error}");
                MessageBox.Show(error.Message);
            }

            if (foundUser)
            {
                string userName = _user.SessionAccount.GetSettingAsString("useridentity", "username");
                Log.Debug("user name: " + userName);
                byte[] password = _user.SessionAccount.GetSettingAsBytes("useridentity", "password");
                // This result only goes to the log; DialogResult below depends on foundUser alone,
                // not on whether a username and password were stored.
                bool haveUser = !string.IsNullOrEmpty(userName) && password.Length > 0;
                Log.Debug($"haveUser: {haveUser}");

                DialogResult = true;
                Close();
                return;
            }
            else
            {
                DialogResult = false;
                Close();
            }
        }

        private void CredUI_Click(object sender, RoutedEventArgs e)
        {
            Log.LogMethodCall();

            IFactory factory = new Factory();

            Log.Debug("creating new user object instance");
            _user = factory.NewUser();

            Log.Debug("creating Cred API instance");
            // Unlike Button_Click, this client gets no configuration and is called with an empty
            // string instead of "CP".
            IAuthentication apiClient = factory.NewCredClientInstance(string.Empty);

            bool foundUser = false;
            try
            {
                Log.Debug("prompting for cred user...attempt");
                foundUser = apiClient.AuthenticateAnyUser(_user, "");
                Log.Debug("prompting for cred user...complete");
            }
            catch (Exception error)
            {
                Log.Debug($"failure authenticating user: {error}");
                MessageBox.Show(error.Message);
            }

            if (foundUser)
            {
                string userName = _user.SessionAccount.GetSettingAsString("useridentity", "username");
                Log.Debug("user name: " + userName);
                byte[] password = _user.SessionAccount.GetSettingAsBytes("useridentity", "password");
                bool haveUser = !string.IsNullOrEmpty(userName) && password.Length > 0;
                Log.Debug($"haveUser: {haveUser}");

                DialogResult = true;
                Close();
                return;
            }
            else
            {
                DialogResult = false;
                Close();
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Cancels without creating a user, so the caller sees DialogResult false.
            DialogResult = false;
            Close();
        }
    }
}
