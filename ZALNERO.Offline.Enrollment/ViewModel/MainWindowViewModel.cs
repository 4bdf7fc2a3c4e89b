/*
 * Holds whether the TOTP and FIDO tabs should be shown. Both flags are read once from the running
 * App during construction. Change notifications go through the base class only when a value
 * actually differs.
 */
using System;
using System.Windows;

namespace ZALNERO.Offline.Enrollment.ViewModel
{
    /// <summary>
    /// Main Window View Model telling if each tab should be visible.
    /// </summary>
    public class MainWindowViewModel : EnrollmentViewModelBase
    {
        private bool _isTotpTabVisible;
        private bool _isFidoTabVisible;

        public bool IsTotpTabVisible
        {
            get => _isTotpTabVisible;
            set
            {
                // The equality check keeps bindings from being notified when the value is
                // unchanged.
                if (!_isTotpTabVisible.Equals(value))
                {
                    _isTotpTabVisible = value;
                    OnPropertyChanged(nameof(IsTotpTabVisible));
                }
            }
        }

        public bool IsFidoTabVisible
        {
            get => _isFidoTabVisible;
            set
            {
                if (!_isFidoTabVisible.Equals(value))
                {
                    _isFidoTabVisible = value;
                    OnPropertyChanged(nameof(IsFidoTabVisible));
                }
            }
        }

        public MainWindowViewModel()
        {
            // The cast requires Application.Current to be this program's App. Because the backing
            // fields start false, a notification is raised here only for a tab reported as
            // visible.
            IsTotpTabVisible = ((App)Application.Current).GetTotpTabVisibility();
            IsFidoTabVisible = ((App)Application.Current).GetFidoTabVisibility();
        }
    }
}
