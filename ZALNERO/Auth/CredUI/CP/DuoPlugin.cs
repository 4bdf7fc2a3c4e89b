/*
 * Presents a Duo second-factor chooser and three follow-up dialogs for push, passcode and SMS
 * checks. DuoPlugin fetches the user's devices through IDuoAPI.DuoInitialization. Only when at
 * least one device comes back does it open PushDuoPlugin or SMSDuoPlugin with that response; the
 * passcode path reuses TOTPPlugin to collect the code. Each check sends a DuoAuthRequest through
 * IDuoAPI.DuoAuth on a Task.Run task that records its result in captured flags. A BackgroundWorker
 * polls those flags once per second, so its RunWorkerCompleted handler can update the form. A
 * successful check sets DialogResult.OK and closes the form, which PushDuoPlugin.Run turns into
 * true.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZALNERO.Auth.Duo;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.CredUI.CP
{
	/// <summary>
	/// Holds the user, API and settings so each button handler can pass them on unchanged to the
	/// follow-up forms.
	/// </summary>
	public class DuoPlugin : CredUIFormBase
	{
		private const string labelText = "Choose Duo Authentication Method";
		
		private readonly IUser _user;
		private readonly IDuoAPI _API;
		private readonly ISettings _clientConfig;
		
		private Label label;
		private Label errorMessage;
		private CredButton pushButton;
		private CredButton passcodeButton;
		private CredButton smsButton;
		private CredButton cancelButton;
		private Spinner spinner;
		
		public DuoPlugin(IUser user, IDuoAPI API, ISettings clientConfig)
		{
			_user = user;
			_API = API;
			_clientConfig = clientConfig;
			AddFieldsToForm();
		}
		
		private void AddFieldsToForm()
		{
			AddLabel();
			AddErrorMessageLabel();
			AddPushButton();
			AddPasscodeButton();
			AddSMSButton();
			AddCancelButton();
		}
		
		private void AddLabel()
		{
			label = CredControlFactory.GetLabel(labelText, 20);
			Controls.Add(label);
		}
		
		private void AddErrorMessageLabel()
		{
			// Starts empty at top 45, between the heading at 20 and the first button at 85; every
			// handler clears it before a new attempt.
			errorMessage = CredControlFactory.GetLabel("", 45);
			errorMessage.ForeColor = Theme.ERROR_MESSAGE_COLOR;
			Controls.Add(errorMessage);
		}
		
		private void AddPushButton()
		{
			pushButton = CredControlFactory.GetButton("Send me a Push", CredButtonType.Main);
			pushButton.Top = 85;
			pushButton.Click += OnPushButtonClick;
			Controls.Add(pushButton);
		}
		
		private void AddPasscodeButton()
		{
			passcodeButton = CredControlFactory.GetButton("Enter a Passcode", CredButtonType.Main);
			passcodeButton.Top = 130;
			passcodeButton.Click += OnPasscodeButtonClick;
			Controls.Add(passcodeButton);
		}
		
		private void AddSMSButton()
		{
			smsButton = CredControlFactory.GetButton("Send SMS", CredButtonType.Main);
			smsButton.Top = 175;
			smsButton.Click += OnSMSButtonClick;
			Controls.Add(smsButton);
		}
		
		private void AddCancelButton()
		{
			cancelButton = CredControlFactory.GetButton(CANCEL_BUTTON_TEXT, CredButtonType.Cancel);
			cancelButton.Click += OnCancelButtonClick;
			Controls.Add(cancelButton);
		}
		
		private void OnPushButtonClick(object sender, EventArgs e)
		{
			errorMessage.Text = "";
			// This call runs on the UI thread and blocks it until the device list returns; the
			// same response is handed to the push form, so that form never fetches again.
			DuoInitResponse duoInitResponse = _API.DuoInitialization(_user.UserID, _clientConfig);
			// The push form indexes Devices[0], so it is only opened when at least one device
			// exists.
			if (duoInitResponse.Devices.Count > 0)
			{
				PushDuoPlugin duoPushForm = new PushDuoPlugin(_user, _API, _clientConfig, duoInitResponse);
				// A false result leaves this chooser open with no message here, because the push
				// form shows its own failure text.
				if (duoPushForm.Run())
				{
					DialogResult = DialogResult.OK;
					Close();
				}
			}
			else
			{
				errorMessage.Text = "No available device to push request.";
			} 
		}
		
		private void OnPasscodeButtonClick(object sender, EventArgs e)
		{
			errorMessage.Text = "";
			TOTPPlugin passcodeForm = new TOTPPlugin("Duo Passcode Authentication");
			// Returning on a cancelled passcode prompt means no spinner is created and no request
			// is sent.
			if (!passcodeForm.Run())
			{
				return;
			}
			
			spinner = CredControlFactory.GetSpinner(this);
			spinner.Show();
			
			string passcode = passcodeForm.GetInput();
			errorMessage.Text = "";
			// These locals are captured by both the task and the worker, which makes them the only
			// channel carrying the result back; each click gets its own pair.
			bool authRequestValidated = false;
			bool operationComplete = false;
			
			// DuoAuth runs off the UI thread, and any exception counts as a failed check; the
			// finally block sets the completion flag in every case, so the waiting loop below
			// always ends.
			Task.Run(async () => {
				try
				{
					DuoAuthRequest duoAuthRequest = new DuoAuthRequest
					{
						passcode = passcode,
						factor = "passcode",
						target = _user.UserID
					};
					
					authRequestValidated = _API.DuoAuth(duoAuthRequest, _user, _clientConfig);
				}
				catch (Exception)
				{
					authRequestValidated = false;
				}
				finally
				{
					operationComplete = true;
				}
			});
			
			// The worker only waits. Polling once per second means the result reaches the form up
			// to about one second after DuoAuth returns, and controls are touched only in
			// RunWorkerCompleted.
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			
			backgroundWorker.DoWork += (s, workerEvent) =>
			{
				while (!operationComplete)
				{
					Thread.Sleep(1000);
				}
			};
			
			backgroundWorker.RunWorkerCompleted += (s, workerEvent) =>
			{
				spinner.Close();
		
				if(authRequestValidated)
				{
					DialogResult = DialogResult.OK;
					Close();
				}
				else
				{
					errorMessage.Text = "Authentication Failed";
				}
			};
			
			backgroundWorker.RunWorkerAsync();
		}
		
		private void OnSMSButtonClick(object sender, EventArgs e)
		{
			errorMessage.Text = "";
			
			DuoInitResponse duoInitResponse = _API.DuoInitialization(_user.UserID, _clientConfig);
				
			if (duoInitResponse.Devices.Count > 0)
			{
				SMSDuoPlugin smsDuoPlugin = new SMSDuoPlugin(_user, _API, _clientConfig, duoInitResponse);
				if(smsDuoPlugin.Run())
				{
					DialogResult = DialogResult.OK;
					Close();
				}
				else
				{
					// Unlike the push path, a false result from the SMS form is reported on this
					// chooser.
					errorMessage.Text = "Authentication Failed";
				} 
			}
			else
			{
				errorMessage.Text = "No available device to send SMS.";
			}
		}
		
		private void OnCancelButtonClick(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}
	}
	
	/// <summary>
	/// Sends a push to one device and waits for approval. With one device the push starts as soon
	/// as Run is called, and the button appears only as Retry after a failure. With two or more
	/// devices the user picks from a list and presses the button.
	/// </summary>
	internal class PushDuoPlugin : CredUIFormBase
	{
		/// <summary>
		/// Device count at which the chooser list and manual push button appear; below it the push
		/// is sent automatically.
		/// </summary>
		private const int MIN_DEVICE_FOR_MANUAL_PUSH = 2;
		/// <summary>
		/// Together with CYCLE_DURATION this caps each attempt's wait at 60 × 1000 ms, about one
		/// minute.
		/// </summary>
		private const int MAX_TIMEOUT_CYCLES = 60;
		private const int CYCLE_DURATION = 1000;
		
		private readonly IUser _user;
		private readonly IDuoAPI _API;
		private readonly ISettings _clientConfig;
		private readonly DuoInitResponse _duoInitResponse;
		/// <summary>
		/// These flags are read by the worker thread and written by the cancel handler;
		/// DoPushAuthentication resets all three at the start of every attempt.
		/// </summary>
		private bool pushValidated;
		private bool pushCancelled;
		private bool operationComplete;
		
		private Label label;
		private ComboBox deviceComboBox;
		private Label errorMessage;
		private CredButton pushButton;
		private CredButton cancelButton;
		private Spinner spinner;
		
		private readonly string labelText = "Duo Push Authentication";
		
		public PushDuoPlugin(IUser user, IDuoAPI API, ISettings clientConfig, DuoInitResponse duoInitResponse)
		{
			_user = user;
			_API = API;
			_clientConfig = clientConfig;
			_duoInitResponse = duoInitResponse;
			AddFieldsToForm();
		}
		
		private void AddFieldsToForm()
		{
			AddLabel();
			AddDeviceComboBox();
			AddErrorMessageLabel();
			AddPushButton();
			AddCancelButton();
		}
		
		private void AddLabel()
		{
			label = CredControlFactory.GetLabel(labelText, 20);
			Controls.Add(label);
		}
		
		private void AddDeviceComboBox()
		{
			if(_duoInitResponse.Devices.Count >= MIN_DEVICE_FOR_MANUAL_PUSH)
			{
				deviceComboBox = CredControlFactory.GetComboBox(45);
				RefreshDevices();
				Controls.Add(deviceComboBox);
			}
		}
		
		private void AddErrorMessageLabel()
		{
			// With a device list the error label moves down to 70, under the list at 45; without
			// one it takes the list's place at 45.
			if(_duoInitResponse.Devices.Count >= MIN_DEVICE_FOR_MANUAL_PUSH)
			{
				errorMessage = CredControlFactory.GetLabel("", 70);
			}
			else
			{
				errorMessage = CredControlFactory.GetLabel("", 45);
			}
			errorMessage.ForeColor = Theme.ERROR_MESSAGE_COLOR;
			Controls.Add(errorMessage);
		}
		
		private void AddPushButton()
		{
			if(_duoInitResponse.Devices.Count >= MIN_DEVICE_FOR_MANUAL_PUSH)
			{
				pushButton = CredControlFactory.GetButton("Push request to selected device", CredButtonType.Main);
			}
			else
			{
				pushButton = CredControlFactory.GetButton("Retry", CredButtonType.Main);
				// Hidden at first because Run sends the push automatically; the completion handler
				// shows it after a failure.
				pushButton.Visible = false;
			}
			pushButton.Click += OnPushButtonClick;
			Controls.Add(pushButton);
		}
		
		private void AddCancelButton()
		{
			cancelButton = CredControlFactory.GetButton(CANCEL_BUTTON_TEXT, CredButtonType.Cancel);
			cancelButton.Click += OnCancelButtonClick;
			Controls.Add(cancelButton);
		}
		
		private void OnPushButtonClick(object sender, EventArgs e)
		{
			DoPushAuthentication();
		}
		
		private void OnCancelButtonClick(object sender, EventArgs e)
		{
			// Setting both flags makes the wait loop exit at its next check, within about one
			// cycle.
			pushCancelled = true;
			operationComplete = true;
			DialogResult = DialogResult.Cancel;
			Close();
		}
		
		private void RefreshDevices()
		{
			deviceComboBox.Items.Clear();
			
			foreach(Devices devices in _duoInitResponse.Devices)
			{
				// ?? binds looser than +, so DisplayName is used when present, else Name and
				// Device joined with no separator; Name "Phone" with Device "X1" gives "PhoneX1".
				string displayName = devices.DisplayName ?? devices.Name + devices.Device;
				deviceComboBox.Items.Add(displayName);
			}
			
			// Selecting the first entry keeps SelectedIndex valid for DoPushAuthentication; this
			// list is only built when there are at least two devices.
			deviceComboBox.SelectedIndex = 0;
		}
		
		private void DoPushAuthentication()
		{
			errorMessage.Text = "";
			pushButton.Visible = false;
			spinner = Spinner.GetSpinnerForPartialOverlay(this);
			spinner.Show();
			
			pushValidated = false;
			pushCancelled = false;
			operationComplete = false;
			// Per-attempt locals mean a task left over from an earlier timed-out attempt writes
			// only to its own copies, never to this attempt's.
			bool callValidated = false;
			bool callComplete = false;
			
			// Device 0 covers the single-device case, where no list exists. With more devices the
			// list index maps straight onto Devices because RefreshDevices added them in the same
			// order; a null Device becomes "" only in that branch.
			string selectedDevice = _duoInitResponse.Devices[0].Device;
			if(_duoInitResponse.Devices.Count > 1)
			{
				selectedDevice = _duoInitResponse.Devices[deviceComboBox.SelectedIndex].Device ?? "";
			}

			Task.Run(async () => {
				try
				{
					DuoAuthRequest duoAuthRequest = new DuoAuthRequest
					{
						device = selectedDevice,
						factor = "push",
						target = _user.UserID
					};
					
					callValidated = _API.DuoAuth(duoAuthRequest, _user, _clientConfig);
				}
				catch (Exception)
				{
					callValidated = false;
				}
				finally
				{
					callComplete = true;
				}
			});
			
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			
			backgroundWorker.DoWork += (s, e) =>
			{
				int cycles = 0;
				// Ends on cancel, on call completion or when operationComplete is set; with no
				// response at all the counter stops the loop after the 60th one-second sleep.
				while(!pushCancelled && !callComplete && !operationComplete)
				{
					Thread.Sleep(CYCLE_DURATION);
					++cycles;
					if(cycles >= MAX_TIMEOUT_CYCLES)
					{
						break;
					}
				}
				// Marks the operation complete even when the loop ended by timeout, so a later
				// cancel or retry starts from a known state; a background task that finishes later
				// does not change pushValidated.
				pushValidated = callValidated;
				operationComplete = true;
			};
			
			backgroundWorker.RunWorkerCompleted += (s, e) =>
			{
				spinner.Close();
				// After a timeout this holds whatever callValidated was at that moment, which is
				// false unless the call had already finished.
				if(pushValidated)
				{
					DialogResult = DialogResult.OK;
					Close();
				}
				else
				{
					errorMessage.Text = "Authentication Failed";
					pushButton.Visible = true;
				}
			};
			
			backgroundWorker.RunWorkerAsync();
		}
		
		public override bool Run()
		{
			// With exactly one device (DuoPlugin guarantees at least one) the push goes out before
			// the dialog appears.
			if(_duoInitResponse.Devices.Count < MIN_DEVICE_FOR_MANUAL_PUSH)
			{
				DoPushAuthentication();
			}
			Activate();
			TopMost = true;
			// True only when a completion handler set DialogResult.OK before closing.
			return ShowDialog() == DialogResult.OK;
		}
	}

	/// <summary>
	/// Two-step SMS check. Send SMS calls DuoAuth with factor "sms" for the chosen device, then the
	/// typed code is verified as a "passcode" factor.
	/// </summary>
	internal class SMSDuoPlugin : CredUIFormBase
	{
		private const string labelText = "Enter Duo SMS Authentication Code";
		
		private readonly IUser _user;
		private readonly IDuoAPI _API;
		private readonly ISettings _clientConfig;
		private readonly DuoInitResponse _duoInitResponse;
		/// <summary>
		/// Last code submitted for verification, kept for GetInput; starts empty.
		/// </summary>
		private string input = "";
		
		private Label label;
		private TextBox smsTextBox;
		private Label userMessage;
		private Label errorMessage;
		private ComboBox deviceComboBox;
		private CredButton sendSMSButton;
		private CredButton submitButton;
		private CredButton cancelButton;
		private Spinner spinner;
		
		public SMSDuoPlugin(IUser user, IDuoAPI API, ISettings clientConfig, DuoInitResponse duoInitResponse)
		{
			_user = user;
			_API = API;
			_clientConfig = clientConfig;
			_duoInitResponse = duoInitResponse;
			AddFieldsToForm();
		}
		
		private void AddFieldsToForm()
		{
			AddLabel();
			AddTextField();
			AddUserMessageLabel();
			AddErrorMessageLabel();
			AddDeviceComboBox();
			AddSendSMSButton();
			AddSubmitButton();
			AddCancelButton();
		}
		
		private void AddLabel()
		{
			label = CredControlFactory.GetLabel(labelText, 20);
			Controls.Add(label);
		}
		
		private void AddTextField()
		{
			smsTextBox = CredControlFactory.GetTextBox(40);
			smsTextBox.TextChanged += OnDuoSMSTextChanged;
			smsTextBox.KeyUp += OnTextBoxEnterPress;
			Controls.Add(smsTextBox);
		}
		
		private void AddUserMessageLabel()
		{
			userMessage = CredControlFactory.GetLabel("", 65);
			Controls.Add(userMessage);
		}
		
		private void AddErrorMessageLabel()
		{
			errorMessage = CredControlFactory.GetLabel("", 80);
			errorMessage.ForeColor = Theme.ERROR_MESSAGE_COLOR;
			Controls.Add(errorMessage);
		}
		
		private void AddDeviceComboBox()
		{
			// Placed at 100, below the error label at 80 and above the send button at 130.
			deviceComboBox = CredControlFactory.GetComboBox(100);
			RefreshDevices();
			Controls.Add(deviceComboBox);
		}
		
		private void AddSendSMSButton()
		{
			sendSMSButton = CredControlFactory.GetButton("Send SMS", CredButtonType.Main);
			sendSMSButton.Top = 130;
			sendSMSButton.Click += OnSendSMSButtonClick;
			Controls.Add(sendSMSButton);
		}
		
		private void AddSubmitButton()
		{
			submitButton = CredControlFactory.GetButton(SUBMIT_BUTTON_TEXT, CredButtonType.Main);
			// Starts disabled with the disabled colour; OnDuoSMSTextChanged hands the text box and
			// this button to CredControlUtility to turn it back on.
			submitButton.BackColor = Theme.SUBMIT_BUTTON_BACKCOLOR_DISABLED;
			submitButton.Enabled = false;
			submitButton.Click += OnSubmitButtonClick;
			Controls.Add(submitButton);
		}
		
		private void AddCancelButton()
		{
			cancelButton = CredControlFactory.GetButton(CANCEL_BUTTON_TEXT, CredButtonType.Cancel);
			cancelButton.Click += OnCancelButtonClick;
			Controls.Add(cancelButton);
		}
		
		private void OnDuoSMSTextChanged(object sender, EventArgs e)
		{
			CredControlUtility.OnValidTextChangeEnableButton(smsTextBox, submitButton);
		}
		
		private void OnTextBoxEnterPress(object sender, KeyEventArgs e)
		{
			if(e.KeyCode == Keys.Enter)
			{
				// Suppressing the key keeps Enter from reaching the text box; Enter runs the same
				// verification as the submit button.
				e.SuppressKeyPress = true;
				DoDuoSMSVerification();
			}
		}
		
		private void OnSendSMSButtonClick(object sender, EventArgs e)
		{
			// Renamed on the first click so later presses read as sending another code.
			sendSMSButton.Text = "Resend SMS";
			errorMessage.Text = "";
			SendSMS();
		}
		
		private void OnSubmitButtonClick(object sender, EventArgs e)
		{
			DoDuoSMSVerification();
		}
		
		private void OnCancelButtonClick(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}
		
		private void RefreshDevices()
		{
			deviceComboBox.Items.Clear();
			
			foreach(Devices device in _duoInitResponse.Devices)
			{
				System.Text.StringBuilder deviceInfo = new System.Text.StringBuilder("");
				// DisplayName wins over Name. With a name an entry reads like "Work -
				// (mobile:123)"; without one it reads just "(mobile:123)".
				string friendlyName = device.DisplayName ?? device.Name;
				if(!string.IsNullOrWhiteSpace(friendlyName))
				{
					deviceInfo.Append(friendlyName + " - ");
				}
					
				deviceInfo.Append("(" + device.Type + ":" + device.Number + ")");
				deviceComboBox.Items.Add(deviceInfo.ToString());
			}
			
			// Index 0 exists because DuoPlugin opens this form only when Devices is non-empty;
			// list order matches Devices, so SelectedIndex indexes it directly.
			deviceComboBox.SelectedIndex = 0;
		}
		
		private void SendSMS()
		{
			spinner = CredControlFactory.GetSpinner(this);
			spinner.Show();
			
			errorMessage.Text = string.Empty;
			
			// The device is read on the UI thread before the task starts, since WinForms controls
			// must not be read from the pool thread.
			string selectedDevice = _duoInitResponse.Devices[deviceComboBox.SelectedIndex].Device;
			
			bool smsSent = false;
			bool operationComplete = false;

			Task.Run(async () => {
				try
				{
					DuoAuthRequest duoSMSAuthRequest = new DuoAuthRequest
					{
						device = selectedDevice,
						factor = "sms",
						target = _user.UserID
					};
					
					// The form stays open whatever this returns; success only updates userMessage,
					// so the user still has to enter the received code.
					smsSent = _API.DuoAuth(duoSMSAuthRequest, _user, _clientConfig);
				}
				catch (Exception)
				{
					smsSent = false;
				}
				finally
				{
					operationComplete = true;
				}
			});
			
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			
			backgroundWorker.DoWork += (s, e) =>
			{
				while (!operationComplete)
				{
					Thread.Sleep(1000);
				}
			};
			
			backgroundWorker.RunWorkerCompleted += (s, e) =>
			{
				spinner.Close();
				
				if (smsSent)
				{
					userMessage.Text = "A code has been sent to " + _duoInitResponse.Devices[deviceComboBox.SelectedIndex].Number;
				}
				else
				{
					smsTextBox.Text = string.Empty;
					errorMessage.Text = "Request Failed. Server may be unavailable.";
				}
			};
			
			backgroundWorker.RunWorkerAsync();
		}
		
		private void DoDuoSMSVerification()
		{
			spinner = CredControlFactory.GetSpinner(this);
			spinner.Show();
			
			errorMessage.Text = string.Empty;
			
			// Stored in the field before the task starts, so GetInput returns the code last tried
			// and the task reads the field rather than the text box.
			input = smsTextBox.Text;
			
			bool smsValidated = false;
			bool operationComplete = false;

			Task.Run(async () => {
				try
				{
					DuoAuthRequest duoSMSAuthRequest = new DuoAuthRequest
					{
						passcode = input,
						factor = "passcode",
						target = _user.UserID
					};
					
					smsValidated = _API.DuoAuth(duoSMSAuthRequest, _user, _clientConfig);
				}
				catch (Exception)
				{
					smsValidated = false;
				}
				finally
				{
					operationComplete = true;
				}
			});
			
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			
			backgroundWorker.DoWork += (s, e) =>
			{ 
				while (!operationComplete)
				{
					Thread.Sleep(1000);
				}
			};

			backgroundWorker.RunWorkerCompleted += (s, e) =>
			{ 
				spinner.Close();
				if (smsValidated)
				{
					DialogResult = DialogResult.OK;
					Close();
				}
				else
				{
					smsTextBox.Text = string.Empty;
					errorMessage.Text = "Invalid SMS code entered. Please try again.";
				}
			};
			
			backgroundWorker.RunWorkerAsync();
		}
		
		public string GetInput()
		{
			// Returns an empty string rather than null.
			return input ?? string.Empty;
		}
	}
}
