/*
 * Base for the enrollment view models. Subclasses raise binding updates through OnPropertyChanged
 * and can check whether Narrator is running.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace ZALNERO.Offline.Enrollment.ViewModel
{
    public abstract class EnrollmentViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when no handler has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Windows Narrator is running, so messages are to be read out.</summary>
        public bool IsNarratorActive => Process.GetProcessesByName("Narrator").Length > 0;
    }
}
