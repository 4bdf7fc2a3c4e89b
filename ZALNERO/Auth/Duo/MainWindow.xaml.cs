using System;
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALNERO.Auth.Duo
{
    /// <summary>
    /// This class servers as the mainwindow for Duo Authentication
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(true)]
    public partial class MainWindow : ContentPage
    {
        public event EventHandler EntryComplete;

        /// <summary>
        /// InitializeComponent creates the DuoViewModel binding context from the XAML, so each page
        /// gets its own view model.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DuoViewModel.EntryComplete += (sender, e) => EntryComplete?.Invoke(sender, e);
        }

    }
}
