/*
 * Wraps the pictograph authentication view model in a Xamarin.Forms page, passing user, platform,
 * settings and result through to it and re-raising its entry-complete event, so host code only
 * deals with the page.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Pictograph
{
    [DesignTimeVisible(true)]
    public partial class MainWindow : ContentPage, ZALNERO.Interfaces.IVMUser, ZALNERO.Interfaces.IVMUserEvent, ZALNERO.Interfaces.IVMSetUserAuthPolicies, ZALNERO.Interfaces.IVMAuthenticationResult
    {
        /// <summary>
        /// The page keeps no copy of the result, so reads and writes go straight to the view
        /// model's value.
        /// </summary>
        public int AuthenticationResult
        {
            get
            {
                return PictographViewModel.AuthenticationResult;
            }
            set
            {
                PictographViewModel.AuthenticationResult = value;
            }
        }
        public event EventHandler EntryComplete;
        public IUser User { get => PictographViewModel.User; set => PictographViewModel.User = value; }

        public MainWindow() : base()
        {
            InitializeComponent();
            // The handler is attached once and never detached, which links the page and the view
            // model for their shared lifetime.
            PictographViewModel.EntryComplete += OnPictographEntryComplete;
        }

        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            PictographViewModel.ApplyPluginSettings(pluginSettings, callback);
        }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        public string DisplayPlatform { get => PictographViewModel.DisplayPlatform; set => PictographViewModel.DisplayPlatform = value; }

        private void OnPictographEntryComplete(object sender, EventArgs e)
        {
            // The view model's sender is passed on unchanged, so subscribers see it rather than
            // the page, and nothing is raised when there are no subscribers.
            EntryComplete?.Invoke(sender, e);
        }
    }
}
