/*
 * Hosts the recovery flow in a Xamarin.Forms page and forwards the host interface calls to its
 * ForgotViewModel. Policies, plugin settings and the display platform pass straight through, and
 * ApplyPluginSettings is what starts the recovery requests. The view model's EntryComplete is
 * raised again as the page's own event, keeping the original sender. User always reads null and
 * ignores writes.
 */
using System;
using System.ComponentModel;

using Xamarin.Forms.Xaml;


namespace ZALNERO.Forgot
{
  [DesignTimeVisible(false)]
  public partial class MainWindow : Xamarin.Forms.ContentPage, ZALNERO.Interfaces.IVMUser, ZALNERO.Interfaces.IVMUserEvent, ZALNERO.Interfaces.IVMSetUserAuthPolicies
  {
    public event EventHandler EntryComplete;

    public MainWindow()
    {
      InitializeComponent();

      ForgotViewModel.EntryComplete += new EventHandler(OnUserAuthenticationComplete);
    }


    public ZALNERO.Interfaces.IUser User { get { return null; } set { } }

    void OnUserAuthenticationComplete(object sender, EventArgs e)
    {
      EntryComplete?.Invoke(sender, e);
    }

    public void ApplyPolicies(Interfaces.IAuthPolicies WorkstationPolicies, Interfaces.IAuthPolicies UserPolicies)
    {
      ForgotViewModel.ApplyPolicies(WorkstationPolicies, UserPolicies);
    }

    public string DisplayPlatform { get => this.ForgotViewModel.DisplayPlatform; set => this.ForgotViewModel.DisplayPlatform = value; }

    public void ApplyPluginSettings(Interfaces.ISettings pluginSettings, Interfaces.ICallback callback)
    {
      ForgotViewModel.ApplyPluginSettings(pluginSettings, callback);
    }
  }
}
