/*
 * Walks a user through claiming an account against the server's claim API. Start opens a session
 * and shows the attributes the server asks for; each Next sends the shown Fields for the current
 * Step and, on success, replaces them with the next step's fields. The session id is carried from
 * call to call in _id. Every server call goes through Call, which turns an exception into a
 * UserMessage, and each step writes its own failure text only while UserMessage is still empty.
 * Start must run before Next, because Next uses the API and settings that Start stores.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;

namespace ZALNERO.Claim.CP
{
    /// <summary>
    /// One entry of the claim window: an attribute, the new password or a challenge answer.
    /// </summary>
    public class ClaimField
    {
        public string Key { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Starts empty rather than null, so an unanswered field is sent as an empty string, and
        /// the blank check in the Questions step drops it.
        /// </summary>
        public string Value { get; set; } = string.Empty;
        public bool IsSecret { get; set; }
    }

    /// <summary>
    /// Claim my account in three steps under the id the server gives: who are you (the attributes
    /// the server asks for), a new password, then answers to challenge questions.
    /// </summary>
    public class ClaimViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// These are the values of Step, which starts at WhoAreYou because an int defaults to 0.
        /// Next has no case for Done, so once the claim is finished it only clears UserMessage.
        /// </summary>
        public const int WhoAreYou = 0, NewPassword = 1, Questions = 2, Done = 3;

        private IClaimAPI _api;
        private ISettings _settings;
        private string _id;
        private int _minimumAnswers;
        private string _userMessage = string.Empty;

        public ClaimViewModel()
        {
            NextCommand = new Xamarin.Forms.Command(Next);
            // Cancel raises the same EntryComplete as success. A listener tells them apart by
            // Step, which is Done only after the answers were accepted.
            CancelCommand = new Xamarin.Forms.Command(() => EntryComplete?.Invoke(this, EventArgs.Empty));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler EntryComplete;

        public ObservableCollection<ClaimField> Fields { get; } = new ObservableCollection<ClaimField>();
        public ICommand NextCommand { get; }
        public ICommand CancelCommand { get; }
        public int Step { get; private set; }

        public string UserMessage
        {
            get { return _userMessage; }
            // Null is stored as empty, so the UserMessage.Length checks never see null.
            set { _userMessage = value ?? string.Empty; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UserMessage")); }
        }

        /// <summary>
        /// Opens a claim session; false, with the reason in UserMessage, when the server has none.
        /// </summary>
        public bool Start(ISettings settings)
        {
            _settings = settings;
            IRapidIdentityAPI server = new Factory(settings).NewServerInstance();
            server.Initialize(settings);
            // The as cast gives null when the claim API is of another type; the InitClaim call
            // then throws inside Call and ends in the "Unable to reach the server" message.
            _api = server.GetClaimAPI() as IClaimAPI;
            ClaimInitResponse init = Call(() => _api.InitClaim(settings));
            if (init == null || !init.Success)
            {
                // Keeps a message that Call already set from an exception, and falls back to the
                // generic text only otherwise.
                UserMessage = string.IsNullOrEmpty(UserMessage) ? "Claim my account is not available." : UserMessage;
                return false;
            }
            _id = init.id;
            Show(WhoAreYou, (init.attributes ?? new List<ClaimAttribute>()).Select(a => new ClaimField { Key = a.id, Label = a.label }));
            return true;
        }

        /// <summary>
        /// Sends the current step; on success the next step's fields are shown, after the last one
        /// the window completes.
        /// </summary>
        public void Next()
        {
            // Cleared first, so the failure checks below can tell whether Call wrote a message
            // during this press.
            UserMessage = string.Empty;
            switch (Step)
            {
                case WhoAreYou:
                    // Field keys become the attribute dictionary. A repeated key makes
                    // ToDictionary throw inside the lambda, so Call reports it as a server
                    // failure.
                    ClaimStepOneResponse one = Call(() => _api.ClaimStepOne(_settings, new ClaimStepOneRequest { id = _id, attributes = Fields.ToDictionary(f => f.Key, f => f.Value) }));
                    if (one != null && one.Success)
                    {
                        // Later calls use the id this reply returns, and keep the previous one
                        // when the reply has none.
                        _id = one.id ?? _id;
                        Show(NewPassword, new[] { new ClaimField { Key = "password", Label = "New password", IsSecret = true }, new ClaimField { Key = "confirm", Label = "Confirm password", IsSecret = true } });
                    }
                    else if (UserMessage.Length == 0)
                    {
                        UserMessage = "The details do not match an account.";
                    }
                    break;
                case NewPassword:
                    // Relies on Show having put password at index 0 and confirm at 1. The compare
                    // is ordinal, and two empty entries match.
                    if (Fields[0].Value != Fields[1].Value)
                    {
                        UserMessage = "The passwords do not match.";
                        break;
                    }
                    bool userQuestions = false, helpdeskQuestions = false;
                    ClaimStepTwoResponse two = Call(() => _api.ClaimStepTwo(_settings, new ClaimStepTwoRequest { id = _id, password = Fields[0].Value }, out userQuestions, out helpdeskQuestions));
                    if (two != null && two.Success)
                    {
                        _id = two.id ?? _id;
                        // With no challenge setup the minimum is 0, so the Questions step accepts
                        // even no answers.
                        _minimumAnswers = two.challengeSetup?.minimumAnswers ?? 0;
                        Show(Questions, (two.challengeSetup?.userQuestions ?? new List<string>()).Select(q => new ClaimField { Key = q, Label = q }));
                    }
                    else if (UserMessage.Length == 0)
                    {
                        UserMessage = two?.message ?? "The password was not accepted.";
                    }
                    break;
                case Questions:
                    // Blank answers are left out before counting. For example, with a minimum of 3
                    // and five questions of which two are answered, answers.Count is 2 and the
                    // user is asked for at least 3.
                    List<QuestionsAndAnswer> answers = Fields.Where(f => !string.IsNullOrWhiteSpace(f.Value)).Select(f => new QuestionsAndAnswer { question = f.Key, answer = f.Value }).ToList();
                    if (answers.Count < _minimumAnswers)
                    {
                        UserMessage = $"Answer at least {_minimumAnswers} questions.";
                    }
                    else if (Call(() => _api.ClaimStepThree(_settings, new ClaimStepThreeRequest { id = _id, userQuestions = answers })))
                    {
                        // Step becomes Done and Fields empties before EntryComplete fires, so a
                        // listener sees the finished state.
                        Show(Done, new ClaimField[0]);
                        EntryComplete?.Invoke(this, EventArgs.Empty);
                    }
                    else if (UserMessage.Length == 0)
                    {
                        // Reached when ClaimStepThree returned false without an exception. After
                        // an exception, Call's default of false leaves Call's own text in place.
                        UserMessage = "The answers were not accepted.";
                    }
                    break;
            }
        }

        private void Show(int step, IEnumerable<ClaimField> fields)
        {
            Step = step;
            Fields.Clear();
            foreach (ClaimField field in fields)
            {
                Fields.Add(field);
            }
        }

        private T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception e)
            {
                // Call's default is null for response objects and false for ClaimStepThree's bool.
                UserMessage = "Unable to reach the server.\n " + e.Message;
                return default(T);
            }
        }
    }
}
