/*
 * Duo enrollment runs in two view models. Enroll asks the server for an activation and stores its
 * user id, activation code and barcode in static fields of DuoEnrollmentFinalStepViewModelBase. It
 * then runs DuoEnrollmentQRScanner, whose result becomes this step's result. The final-step model
 * passes those statics to OnTimerTick once a second. Both models end the entry through
 * OnOKButtonClick, and their cancel commands set Cancelled first.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Auth.Duo.CP
{
    /// <summary>
    /// Enroll asks the server for a Duo activation and shows its QR code until the phone is
    /// activated.
    /// </summary>
    internal class DuoEnrollmentViewModel : DuoEnrollmentViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            EnrollCommand = new Xamarin.Forms.Command(() =>
            {
                try
                {
                    IRapidIdentityAPI api = new Factory(_pluginSettings).NewServerInstance();
                    api.Initialize(_pluginSettings);
                    DuoEnrollmentResponse enrollment = (api.GetDuoAPI() as IDuoAPI).DuoEnrollment(_user.UserID, _pluginSettings);
                    // The final step's timer reads these statics on each tick, so they are filled
                    // before the scanner starts.
                    DuoEnrollmentFinalStepViewModelBase.DuoUserId = enrollment.duoUserId;
                    DuoEnrollmentFinalStepViewModelBase.ActivationCode = enrollment.activationCode;
                    DuoEnrollmentFinalStepViewModelBase.BarcodeUrl = enrollment.activationBarcode;
                    DuoEnrollmentQRScanner scanner = new DuoEnrollmentQRScanner();
                    scanner.Initialize(_pluginSettings, _callback);
                    // The scanner's int result is taken as this step's AuthenticationResult
                    // without change.
                    AuthenticationResult = scanner.EnrollUser(_user);
                }
                catch (Exception ex)
                {
                    ShowErrorToUser(ex.Message);
                    // Any failure while fetching the activation or scanning is shown to the user
                    // and ends the step as Failed.
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                }
                // This line is reached after both success and failure, so the entry always
                // completes once a result is set.
                OnOKButtonClick();
            });
            EnrollCancelCommand = new Xamarin.Forms.Command(() =>
            {
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                OnOKButtonClick();
            });
        }

        protected override void OnButtonStateChange()
        {
        }

        protected override void ShowErrorToUser(string error)
        {
            MessageBox.Show("Unable to enroll.  Server may be unavailable.\n " + error);
        }
    }

    /// <summary>
    /// Shows the activation QR code and waits for the server to report the phone activated.
    /// </summary>
    internal class DuoEnrollmentFinalStepViewModel : DuoEnrollmentFinalStepViewModelBase
    {
        protected override void CreateCommandButtons()
        {
            EnrollFinalCancelCommand = new Xamarin.Forms.Command(() =>
            {
                CancelVerify();
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Cancelled;
                OnOKButtonClick();
            });
            // The timer starts when the view model builds its commands, not when the window is
            // shown. It stops itself the first time OnTimerTick returns false.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, __) =>
            {
                if (!OnTimerTick(DuoUserId, ActivationCode))
                {
                    timer.Stop();
                }
            };
            timer.Start();
        }

        protected override void ShowErrorToUser(string error, bool AuthFailedError = false)
        {
            MessageBox.Show(error);
        }
    }
}
