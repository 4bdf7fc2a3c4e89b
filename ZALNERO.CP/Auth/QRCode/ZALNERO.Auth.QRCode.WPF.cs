/*
 * Runs QR code sign-in through a camera dialog and a server check. Initialize keeps the settings
 * and callback, confirms a camera exists and starts a one-second timer that can close the camera
 * dialog. AuthenticateUser creates a decoder for the user and shows its dialog. On OK it verifies
 * the scanned code on a background task while pumping the UI dispatcher until that task ends. It
 * then requires CheckQRCodeAvailability to confirm an enabled qrcode policy. The camera field is
 * shared: AuthenticateUser replaces the decoder created in Initialize, and the timer closes
 * whichever decoder the field holds when it fires.
 */
using System;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using ZALNERO.Helper.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Drawing.Imaging;
using QRCodeVideoDecoder;
using System.Threading;
using System.Windows.Forms;
using System.Linq;

namespace ZALNERO.Auth.QRCode.CP {
  public class MainWindow : IAuthPlugin {
    ZALNERO.Interfaces.ISettings _settings;
    ZALNERO.Interfaces.ICallback _callback;
    System.Windows.Threading.DispatcherTimer forceActivityTimer;
    QRCodeVideoDecoder.QRCodeVideoDecoder camera;
    /// <summary>
    /// Static, so the step text is shared by every instance and keeps its last value between calls.
    /// </summary>
    public static string ProgressIndicatorMsg = string.Empty;
    public static string INVALID_QRCODE = ZALNERO.Auth.QRCode.CP.Properties.Resources.AuthenticationFailedMessage;

    /// <summary>
    /// Clearing Continue ends the frame pushed by DoEvents, so Dispatcher.PushFrame returns; null
    /// is returned only because DispatcherOperationCallback must return an object.
    /// </summary>
    public object ExitFrame(object f) { ((DispatcherFrame)f).Continue = false; return null; }

    /// <summary>
    /// Set only by the background verification task on a timeout message; AuthenticateUser's return
    /// value does not read it.
    /// </summary>
    public int AuthenticationResult { get; set; }

    public int AuthenticateUser(ZALNERO.Interfaces.IUser user) {
      IFactory factory = new Factory(_settings);
      var logger = factory.NewLogInstance();
      logger.Debug("instantiating QRCodeVideoDecoder");
      camera = new QRCodeVideoDecoder.QRCodeVideoDecoder(logger, user);

      // only continue if we have a camera
      if (!camera.CameraPresent()) {
        logger.Debug("camera is not available - returing not present");
        return (int)ZALNERO.Interfaces.AuthenticationResult.MissingMethodError;
      }

      logger.Debug("Showing camera...attempt");
      DialogResult dialogResult;

      //Set Progress Indicator
      if (user != null && user.AuthMethodCount > 1) {
        int totalStepsCompleted = user.AuthenticatedWith.Count + 1;
        ProgressIndicatorMsg = string.Format("Step {0} of {1} : QRCode Authentication", totalStepsCompleted, user.AuthMethodCount);
        camera.changeLabelText(ProgressIndicatorMsg);
      }
      // Any exception while showing the dialog is treated the same as the user cancelling.
      try {
        dialogResult = camera.ShowDialog();
      }
      catch (Exception ex) {
        logger.Debug("Setting result to cancel :: exception showing camera dialog " + ex.ToString());
        dialogResult = DialogResult.Cancel;
      }
      logger.Debug(string.Format("Showing camera...complete with result {0}", dialogResult));

      switch (dialogResult) {
        case DialogResult.OK:
          logger.Debug("received QR code from camera");

          string QRCode = camera.QRCode;

          IRapidIdentityAPI server = factory.NewServerInstance();
          logger.Debug("initialize server");
          server.Initialize(_settings);
          IQRCode QRServer = server.GetQRCodeAPI() as IQRCode;
          bool result = false;
          bool waitingForServer = true;
          string errorFromServer = string.Empty;

          //READ OUT LOUD THAT WE ARE PROCESSING THE USER
          if (Process.GetProcessesByName("Narrator").Length > 0) {
            SpeechSynthesizer speaker = new SpeechSynthesizer();
            speaker.Speak("Processing your request");
          }

          //If Narrator is turned on, READ: "Processing your request" - Else do not READ (we don't want to break the login process in the event that the synthesizer can not read the message)

          Task.Run(async () => {
            try {
              result = QRServer.VerifyUser(user, QRCode, _settings);

              await Task.Delay(TimeSpan.FromMilliseconds(10));
              waitingForServer = false;
            }
            catch (Exception excep) {
              errorFromServer = excep.Message;
              if (excep.Message.IndexOf("timeout") > 0)
                AuthenticationResult = (int)ZALNERO.Interfaces.AuthenticationResult.ServerConnectionError;
              waitingForServer = false;
            }
          });

          // Pumps pending dispatcher work every 100 ms so the UI keeps responding while the task
          // runs.
          while (waitingForServer) {
            DoEvents();
            Thread.Sleep(100);
          }

          // Both checks must pass; CheckQRCodeAvailability is not called when verification failed.
          if (result && CheckQRCodeAvailability(user, server)) {
            logger.Debug("user authenticated");
            return (int)ZALNERO.Interfaces.AuthenticationResult.Succeeded;
          }
          // A server exception always shows a message. A plain rejection shows INVALID_QRCODE only
          // when the session is not on the main screen.
          if (!string.IsNullOrEmpty(errorFromServer)) {
            logger.Debug("failed with error " + errorFromServer);
            System.Windows.Forms.MessageBox.Show("Unable to authenticate. Server may be unavailable.\n " + errorFromServer);
          }
          else if (user.SessionAccount.GetSettingAsBool("useridentity", "ismainscreen"))
              return (int)ZALNERO.Interfaces.AuthenticationResult.Failed;
          else
            System.Windows.Forms.MessageBox.Show(INVALID_QRCODE);
          return (int)ZALNERO.Interfaces.AuthenticationResult.Failed;

        // operation was cancelled so just return as is
        case DialogResult.Cancel:
          logger.Debug("canceled");
          return (int)ZALNERO.Interfaces.AuthenticationResult.Cancelled;
        case DialogResult.Ignore:
          logger.Debug("Try another");
          // Returns the literal 10 instead of an AuthenticationResult member, for the "try
          // another" choice.
          return 10;
        default:
          logger.Debug("failed - cancel");
          return (int)ZALNERO.Interfaces.AuthenticationResult.Cancelled;
      }
    }

    /// <summary>
    /// Re-initializes the server with the current configuration and resolves the workstation ID,
    /// creating and saving a new GUID when the ID is absent or empty. It loads workstation and user
    /// policies, then reports whether a qrcode policy in user.AuthPolicies is enabled.
    /// </summary>
    private bool CheckQRCodeAvailability(IUser user, IRapidIdentityAPI server) {
      IFactory factory = new Factory(_settings);
      ILog logger = factory.NewLogInstance();
      ZALNERO.Interfaces.ISettings newSettings = factory.NewConfiguration();
      ZALNERO.Interfaces.ISettings settings = factory.CurrentConfiguration();
      logger.Debug("initialize server");
      server.Initialize(settings);
      string wsid = string.Empty;
      if (settings.SectionExists("Workstation")) {
        // get workstation id from settings - if exists
        logger.Debug("retrieve workstation id");
        wsid = settings.GetSettingAsString("Workstation", "WorkstationID");
        logger.Debug("workstation id is: " + wsid);
      }
      if (String.IsNullOrEmpty(wsid)) {
        // generate new workstation id and store it into settings file
        Guid newWorkstationID = Guid.NewGuid();
        wsid = newWorkstationID.ToString();
        settings.SetSettingAsString("Workstation", "WorkstationID", wsid);
        logger.Debug("NEW workstation id is: " + wsid);
      }
      server.GetWorkstationPolicies(wsid, newSettings);
      IAuthPolicies wsPolicies = factory.NewAuthPolicies();

      // "{0:X2}" formats a number as two uppercase hex digits, so 10 becomes
      // "Workstation/method0A".
      PolicyHelper.PoliciesFromSettings(factory, wsPolicies, newSettings, "Workstation", "KeyCount", "Workstation/method{0:X2}");

      server.GetUserPolicies(user, wsPolicies);
      bool check = false;
      // On the main screen only the first policy of each group is checked, and a group whose first
      // entry isn't qrcode is skipped. Otherwise the first qrcode entry in each group is checked.
      // Either loop stops at the first enabled match.
      if (user.SessionAccount.GetSettingAsBool("useridentity", "ismainscreen")) {
        foreach (IAuthPolicies policies in user.AuthPolicies) {
          foreach (IAuthPolicy p in policies) {
            if (!p.MethodType.Equals("qrcode", StringComparison.InvariantCultureIgnoreCase)) {
              break;
            }
            check = p.Enabled;
            break;
          }
          if (check) {
            break;
          }
        }
      }
      else {
        foreach (IAuthPolicies policies in user.AuthPolicies) {
          foreach (IAuthPolicy p in policies) {
            if (p.MethodType.Equals("qrcode", StringComparison.InvariantCultureIgnoreCase)) {
              check = p.Enabled;
              break;
            }
          }
          if (check) {
            break;
          }
        }
      }

      return check;
    }

    public int EnrollUser(IUser user) {
      throw new NotSupportedException();
    }


    // perform any uninitialization here
    public void UnInitialize() {
    }
    /// <summary>
    /// Returns 1 after telling the user to attach a camera, or 0 once the timer is running.
    /// </summary>
    public int Initialize(ZALNERO.Interfaces.ISettings settings, ZALNERO.Interfaces.ICallback callback) {
      _settings = settings;
      _callback = callback;
      // check for camera
      // non - exception - prepared error - just return not present
      camera = new QRCodeVideoDecoder.QRCodeVideoDecoder();
      if (!camera.CameraPresent()) {
        System.Windows.Forms.MessageBox.Show("Please attach camera to use this functionality");
        return 1;
      }
      forceActivityTimer = new DispatcherTimer();
      // Once the helper returns false, the current camera dialog is closed and the timer stops for
      // good.
      forceActivityTimer.Tick += (sender, e) => {
      if (!ZALNERO.Helper.Windows.WinAPI.OnForcerActivityTimerTick(_settings))
      {
           camera.Close();
      forceActivityTimer.Stop();
      }
      };
      forceActivityTimer.Interval = TimeSpan.FromSeconds(1);
      forceActivityTimer.Start();

      return 0;
    }

    /// <summary>
    /// Queues ExitFrame at Background priority and then pushes a nested frame. Pending work of
    /// higher priority runs before ExitFrame ends the frame.
    /// </summary>
    public void DoEvents() {
      DispatcherFrame UiDispatcherFrame = new DispatcherFrame();
      Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), UiDispatcherFrame);
      Dispatcher.PushFrame(UiDispatcherFrame);
    }
  }
}
