/*
 * Drives a pictograph sign-in screen. ApplyPluginSettings gets a pictograph API from a server
 * factory and loads the user's picture sets, either from that API or, when a recovery id is set,
 * from JSON challenges stored in the user's session settings. Each set is split into pages of up
 * to nine images, and the shown page is spread over 27 row/column ID, URL and alt-text properties
 * that a view binds to. OnImageSelected records one choice per set and moves to the next set.
 * OnTimerTick, called by a subclass, sends the choices for verification once every set has one,
 * and returns false only after a successful verification.
 */
using ZALNERO.Forgot;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZALNERO.Auth.Pictograph
{
    /// <summary>
    /// Implements INotifyPropertyChanged so every cell, button-state and progress property can be
    /// data-bound; subclasses supply the commands, button-state handling and error display.
    /// </summary>
    public abstract class PictographViewModelBase : INotifyPropertyChanged, IVMUser, IVMUserEvent, IVMSetUserAuthPolicies, IVMAuthenticationResult
    {
        /// <summary>
        /// Message texts come from the project resources and are shown through ShowErrorToUser with
        /// the auth-failed flag set.
        /// </summary>
        public static String INVALID_PICTOGRAPH = Properties.Resources.AuthenticationFailedMessage;
        public static String NOT_ENROLLED_PICTOGRAPH = Properties.Resources.NotEnrolledMessage;

        protected IUser _user;
        protected ISettings _pluginSettings;
        protected ICallback _callback;
        protected IPictograph _pictoServer;
        /// <summary>
        /// Index into _picturesForUser of the set the user is choosing from; -1 until
        /// ApplyPluginSettings sets it to 0, then raised by one per selection.
        /// </summary>
        protected int _currentPictureSetIndex = -1;
        /// <summary>
        /// One grid per selection step, so the number of images the user must pick equals this
        /// array's length.
        /// </summary>
        public PictographGrid[] _picturesForUser;
        /// <summary>
        /// Chosen IDs in selection order, one per set; passed to VerifyUser and cleared after a
        /// failed verification.
        /// </summary>
        public List<String> _selectedImageIDs = new List<String>();
        /// <summary>
        /// Filled through the out parameter of LoadPictures and handed back unchanged to
        /// VerifyUser; stays empty in the recovery path.
        /// </summary>
        protected String _cookie = String.Empty;
        private ObservableCollection<IPictographData> _pictoGrid = new ObservableCollection<IPictographData>();
        protected String _progressIndicatorMsg = String.Empty;

        /// <summary>
        /// Pages of the current set, nine images each, filled in this order; a set with more than
        /// 36 images leaves the rest on no page.
        /// </summary>
        private ObservableCollection<IPictographData> initialGrid = new ObservableCollection<IPictographData>();
        private ObservableCollection<IPictographData> firstGrid = new ObservableCollection<IPictographData>();
        private ObservableCollection<IPictographData> secondGrid = new ObservableCollection<IPictographData>();
        private ObservableCollection<IPictographData> thirdGrid = new ObservableCollection<IPictographData>();

      
        /// <summary>
        /// Index of the last page that received an image (0 to 3), used to decide when Next is
        /// disabled.
        /// </summary>
        protected int totalGrid;
        /// <summary>
        /// Index of the page currently shown; Previous and Next move it by one.
        /// </summary>
        protected int _loadTile;

        protected bool _IsNextEnabled;
        protected bool _IsPreviousEnabled;

        /// <summary>
        /// Backing fields for the 3x3 cells; each cell has an ID, an image URL and alt text, filled
        /// row by row from PictoGrid.
        /// </summary>
        string _row0Column0ID;
        string _row0Column0URL;
        string _row0Column0alttext;
        string _row0Column1ID;
        string _row0Column1URL;
        string _row0Column1alttext;
        string _row0Column2ID;
        string _row0Column2URL;
        string _row0Column2alttext;
        string _row1Column0ID;
        string _row1Column0URL;
        string _row1Column0alttext;
        string _row1Column1ID;
        string _row1Column1URL;
        string _row1Column1alttext;
        string _row1Column2ID;
        string _row1Column2URL;
        string _row1Column2alttext;
        string _row2Column0ID;
        string _row2Column0URL;
        string _row2Column0alttext;
        string _row2Column1ID;
        string _row2Column1URL;
        string _row2Column1alttext;
        string _row2Column2ID;
        string _row2Column2URL;
        string _row2Column2alttext;
        protected string _PasswordRecoverid = String.Empty;


        /// <summary>
        /// CreateCommandButtons runs from this base constructor, so a subclass override sees its
        /// field initializers applied but not its own constructor body.
        /// </summary>
        public PictographViewModelBase()
        {
            CreateCommandButtons();
        }


        /// <summary>
        /// True only when a user is set and at least one picture set has been loaded.
        /// </summary>
        private bool UserPropertiesAvailable()
        {
            return _user != null && _picturesForUser != null && _picturesForUser.Length != 0;
        }

        protected abstract void CreateCommandButtons();

        protected abstract void OnButtonStateChange();

        /// <summary>
        /// Nothing happens until one ID per set has been selected, so repeated calls before then
        /// just return true.
        /// </summary>
        protected bool OnTimerTick()
        {
           
          
            if (UserPropertiesAvailable() && _selectedImageIDs.Count == _picturesForUser.Length)
            {
                // Setting this first hides the bound UI elements and blocks AllowNextMethod while
                // the request runs.
                waitingForServer = true;
                bool VerificationResult = false;
                string errorFromServer = "";
              
                  // Speech is used only when a process with this name is running.
                  if(Process.GetProcessesByName("Narrator").Length>0)
                {
                    Speak("Processing your request");
                }
                  // VerifyUser runs off the UI thread; the lambda writes the captured locals
                  // VerificationResult and errorFromServer, which are read only after the wait
                  // loop below ends.
                  Task.Run(async () => {
                      try
                      {
                          VerificationResult = _pictoServer.VerifyUser(_user, _pluginSettings, _cookie, _selectedImageIDs,PasswordRecoverid);
                          await Task.Delay(TimeSpan.FromMilliseconds(10));
                          waitingForServer = false;
                      }
                      catch (Exception ex)
                      {
                          // The full exception text is kept for display; VerificationResult stays
                          // false, so the failure branch below also runs.
                          errorFromServer = ex.ToString();
                          if (ex.Message.IndexOf("timeout") > 0)
                          {
                              AuthenticationResult = (int)Interfaces.AuthenticationResult.TimedOut;
                          }
                      }
                      waitingForServer = false;
                  });
                // Blocks this call until the background task clears the flag, pumping the
                // dispatcher every 100 ms so bindings and rendering keep updating meanwhile.
                while(waitingForServer)
                {
                    DoEvents();
                    System.Threading.Thread.Sleep(100);
                }

              
              
                if (!String.IsNullOrEmpty(errorFromServer))
                {
                    ShowErrorToUser(errorFromServer);
                }

                // On success the result is set before EntryComplete is raised so handlers can read
                // it.
                if (VerificationResult)
                {
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Succeeded;
                    EntryComplete?.Invoke(this, new EventArgs());
                    return false;
                }
                else
                {
                    // A failed attempt starts over: selections are cleared and ApplyPluginSettings
                    // reloads the pictures, gets a new cookie and returns to the first set.
                    AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                    ShowErrorToUser(INVALID_PICTOGRAPH, true);
                    waitingForServer = false;
                    _selectedImageIDs.Clear();
                    ApplyPluginSettings(_pluginSettings, _callback);
                }
            }

            return true;
        }

       

        protected abstract void ShowErrorToUser(String error, bool AuthFailedError = false);

        // In its own method so the speech library is loaded only when Narrator runs (Mono has none).
        private static void Speak(string text)
        {
            new SpeechSynthesizer().Speak(text);
        }

        public ICommand CancelCommand { get; protected set; }
        public ICommand ImageSelected { get; protected set; }
        public ICommand PreviousCmd { get; protected set; }
        public ICommand NextCmd { get; protected set; }


        /// <summary>
        /// Maps a column of row 0 onto its three cell properties; columns outside 0 to 2 are
        /// ignored, as in the other row helpers.
        /// </summary>
        private void setRow0ColumnData(int col, IPictographData pic)
        {
            switch (col)
            {
                case 0:
                    Row0Column0ID = pic.ID;
                    Row0Column0URL = pic.URL;
                    Row0Column0alttext = pic.AltText;
                    break;
                case 1:
                    Row0Column1ID = pic.ID;
                    Row0Column1URL = pic.URL;
                    Row0Column1alttext = pic.AltText;
                    break;
                case 2:
                    Row0Column2ID = pic.ID;
                    Row0Column2URL = pic.URL;
                    Row0Column2alttext = pic.AltText;
                    break;
            }
        }



        private void setRow1ColumnData(int col, IPictographData pic)
        {
            switch (col)
            {
                case 0:
                    Row1Column0ID = pic.ID;
                    Row1Column0URL = pic.URL;
                    Row1Column0alttext = pic.AltText;
                    break;
                case 1:
                    Row1Column1ID = pic.ID;
                    Row1Column1URL = pic.URL;
                    Row1Column1alttext = pic.AltText;
                    break;
                case 2:
                    Row1Column2ID = pic.ID;
                    Row1Column2URL = pic.URL;
                    Row1Column2alttext = pic.AltText;
                    break;
            }
        }

        private void setRow2ColumnData(int col, IPictographData pic)
        {
            switch (col)
            {
                case 0:
                    Row2Column0ID = pic.ID;
                    Row2Column0URL = pic.URL;
                    Row2Column0alttext = pic.AltText;
                    break;
                case 1:
                    Row2Column1ID = pic.ID;
                    Row2Column1URL = pic.URL;
                    Row2Column1alttext = pic.AltText;
                    break;
                case 2:
                    Row2Column2ID = pic.ID;
                    Row2Column2URL = pic.URL;
                    Row2Column2alttext = pic.AltText;
                    break;
            }
        }


        /// <summary>
        /// Rows outside 0 to 2 are ignored, so a tenth or later item in PictoGrid reaches no cell.
        /// </summary>
        private void setRowColumnData(int row, int col, IPictographData pic)
        {
            switch (row)
            {
                case 0:
                    setRow0ColumnData(col, pic);
                    break;
                case 1:
                    setRow1ColumnData(col, pic);
                    break;
                case 2:
                    setRow2ColumnData(col, pic);
                    break;
            }
        }

        /// <summary>
        /// The collection a view reads; its setter also copies each item into the matching cell
        /// properties.
        /// </summary>
        public ObservableCollection<IPictographData> PictoGrid
        {
            get { return _pictoGrid; }
            protected set
            {
                // object.Equals compares the collections by reference here, so only a different
                // instance is mapped again; LoadImages always passes a new one. The value must not
                // be null.
                if (object.Equals(_pictoGrid, value) == false)
                {
                    // With fewer than nine images, URLs and alt text are cleared first so cells
                    // left empty by this page do not show the previous page's pictures; cell IDs
                    // are not cleared.
                    if (value.Count < 9)
                    {
                        ClearImageURLDetails();
                        ClearImageAltTextDetails();

                    }
                    // Fills in row-major order: item i goes to row i / 3, column i % 3, so the
                    // fifth item (index 4) lands in row 1, column 1.
                    int row = 0, col = 0;
                    foreach (IPictographData pic in value)
                    {
                        setRowColumnData(row, col, pic);
                        col++;
                        if (col > 2)
                        {
                            col = 0;
                            row++;
                        }
                    }
                    _pictoGrid = value;
                    OnPropertyChanged(nameof(PictoGrid));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;





        /// <summary>
        /// Raises EntryComplete without changing AuthenticationResult.
        /// </summary>
        public void OnOKButtonClick()
        {
            EntryComplete?.Invoke(this, new EventArgs());
        }


        /// <summary>
        /// Holds an Interfaces.AuthenticationResult value cast to int: Succeeded, Failed or
        /// TimedOut as set in this class.
        /// </summary>
        public int AuthenticationResult { get; set; }




        /// <summary>
        /// Must run after ApplyPluginSettings has loaded picture sets. Duplicate IDs are not
        /// checked, and after the last set the grid keeps showing its final page; verification
        /// itself waits for OnTimerTick.
        /// </summary>
        public void OnImageSelected(string ID)
        {

            _selectedImageIDs.Add(ID);
            _currentPictureSetIndex++;
            if (_currentPictureSetIndex < _picturesForUser.Length)
            {
                ClearGridDetails();
                LoadImagesIntoGrids();
            }

        }



        public event EventHandler EntryComplete;


        #region IMPLEMENT INTERFACE (IVMUser, IVMSetUserAuthPolicies, IVMAuthenticationResult)

        /// <summary>
        /// Changing the user re-raises AllowNextMethod and recomputes the step text by assigning
        /// ProgressIndicatorMsg to itself.
        /// </summary>
        public IUser User
        {
            get { return _user; }
            set
            {
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged(nameof(User));

                    OnPropertyChanged(nameof(AllowNextMethod));
                    ProgressIndicatorMsg = _progressIndicatorMsg;
                }
            }
        }

        /// <summary>
        /// A non-empty value makes ApplyPluginSettings read challenges from the session settings
        /// and turns off both the step text and AllowNextMethod; it raises a change notification
        /// named IsPasswordRecovery.
        /// </summary>
        public string PasswordRecoverid
        {
            get { return _PasswordRecoverid; }
            set
            {
                if (_PasswordRecoverid != value)
                {
                    _PasswordRecoverid = value;
                    OnPropertyChanged("IsPasswordRecovery");

                    OnPropertyChanged(nameof(AllowNextMethod));
                    ProgressIndicatorMsg = _progressIndicatorMsg;
                }
            }
        }

        /// <summary>
        /// The assigned value is ignored; the setter rebuilds the text from the user and always
        /// raises the change notification.
        /// </summary>
        public string ProgressIndicatorMsg
        {
            get { return _progressIndicatorMsg; }
            set
            {
                // For example, with AuthMethodCount 3 and one method already in AuthenticatedWith,
                // the text becomes "Step 2 of 3 : Pictograph Authentication". Otherwise the
                // previous text is kept.
                if (_user != null && _user.AuthMethodCount > 1 && string.IsNullOrWhiteSpace(PasswordRecoverid))
                {
                    int count = _user.AuthenticatedWith.Count + 1;
                    _progressIndicatorMsg = String.Format("Step {0} of {1} : Pictograph Authentication", count, _user.AuthMethodCount);
                }
                OnPropertyChanged(nameof(ProgressIndicatorMsg));
            }
        }
        #endregion

        /// <summary>
        /// Dispatcher callback that ends the nested frame pushed by DoEvents.
        /// </summary>
        public object ExitFrame(object f)
        { 
            ((DispatcherFrame)f).Continue = false;
            return null;
        }
        /// <summary>
        /// Posts ExitFrame at Background priority and pushes a nested frame, so the dispatcher
        /// handles all queued work of higher priority before the frame exits and this call returns.
        /// </summary>
        public void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        protected virtual void OnPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public String DisplayPlatform { get; set; }

        /// <summary>
        /// Requires User to be set first. Builds a fresh server instance and pictograph API on
        /// every call, including the reload after a failed verification.
        /// </summary>
        public void ApplyPluginSettings(ISettings pluginSettings, ICallback callback)
        {
            _pluginSettings = pluginSettings;
            _callback = callback;
            IFactory factory = new ZALNERO.RapidIdentityAPI.Factory(_pluginSettings);
            IRapidIdentityAPI server = factory.NewServerInstance();
            server.Initialize(_pluginSettings);
            _pictoServer = server.GetPictographAPI() as IPictograph;

            if (String.IsNullOrWhiteSpace(PasswordRecoverid))
            {
                _picturesForUser = _pictoServer.LoadPictures(_user, _pluginSettings, out _cookie);
            }
            else 
            { 
                // The challenges setting is a JSON array of arrays; each inner array becomes one
                // PictographGrid, that is one selection step.
                var pictoSerializeCollection = JsonConvert.DeserializeObject<PictoArrayJSONData[][]>(_user.SessionAccount.GetSettingAsString("useridentity", "challenges"));
                if (pictoSerializeCollection != null && pictoSerializeCollection.Length > 0)
                {
                    var pictoRow = new PictographGrid[pictoSerializeCollection.Length];

                    for (int pictoRowIndex = 0; pictoRowIndex < pictoSerializeCollection.Length; pictoRowIndex++)
                    {
                        pictoRow[pictoRowIndex] = new PictographGrid();
                        foreach (PictoArrayJSONData pictoPool in pictoSerializeCollection[pictoRowIndex])
                        {
                            IPictographData lPictoItem = new PictographData(pictoPool.url, pictoPool.id, pictoPool.altText);
                            pictoRow[pictoRowIndex].Add(lPictoItem);
                        }
                    }
                    _picturesForUser = pictoRow;
                }
                else
                {
                    _picturesForUser = null;
                }
            }
              
            // No sets at all means the user is not enrolled: the result is Failed and
            // EntryComplete is raised before the error is shown.
            if (_picturesForUser == null ||
                    (_picturesForUser != null && _picturesForUser.Length < 1))
            {
                AuthenticationResult = (int)Interfaces.AuthenticationResult.Failed;
                EntryComplete?.Invoke(this, new EventArgs());
                ShowErrorToUser(NOT_ENROLLED_PICTOGRAPH, true);
                return;
            }

            // Starts at the first set with empty pages before loading its images.
            _currentPictureSetIndex = 0;

            ClearGridDetails();
            LoadImagesIntoGrids();

        }
        /// <summary>
        /// Splits the current set into pages of nine. For example, 20 images give pages of 9, 9 and
        /// 2, totalGrid 2, Next enabled and page 0 shown.
        /// </summary>
        private void LoadImagesIntoGrids()
        {
            foreach (IPictographData pic in _picturesForUser[_currentPictureSetIndex])
            {
                if (initialGrid.Count < 9)
                {
                    initialGrid.Add(pic);
                    totalGrid = 0;
                }
                else if (firstGrid.Count < 9)
                {
                    firstGrid.Add(pic);
                    totalGrid = 1;
                }
                else if (secondGrid.Count < 9)
                {
                    secondGrid.Add(pic);
                    totalGrid = 2;
                }
                else if (thirdGrid.Count < 9)
                {
                    thirdGrid.Add(pic);
                    totalGrid = 3;
                }
            }
            // Next is enabled here only when a second page received images.
            if (totalGrid > 0)
            {
                IsNextEnabled = true;
            }
            _loadTile = 0;
            LoadTiles(_loadTile);
        }

        /// <summary>
        /// The parameter hides the field of the same name; values outside 0 to 3 leave the grid
        /// unchanged.
        /// </summary>
        public void LoadTiles(int _loadTile)
        {
            switch (_loadTile)
            {
                case 0:
                    LoadImages(initialGrid);
                    break;
                case 1:
                    LoadImages(firstGrid);
                    break;
                case 2:
                    LoadImages(secondGrid);
                    break;
                case 3:
                    LoadImages(thirdGrid);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Copies the page into a new collection so the PictoGrid setter sees a different instance
        /// and maps its cells, and the page list itself is never handed to the view.
        /// </summary>
        protected void LoadImages(ObservableCollection<IPictographData> Images)
        {
            ObservableCollection<IPictographData> pictos = new ObservableCollection<IPictographData>();
            foreach (IPictographData img in Images)
            {
                pictos.Add(img);
            }

            PictoGrid = pictos;

        }


        /// <summary>
        /// Clears the collection the view currently shows and all pages; the cell properties keep
        /// their values until PictoGrid is next assigned.
        /// </summary>
        protected void ClearGridDetails()
        {
            PictoGrid.Clear();
            initialGrid.Clear();
            firstGrid.Clear();
            secondGrid.Clear();
            thirdGrid.Clear();
            IsPreviousEnabled = false;
        }

        /// <summary>
        /// Sets all nine cell URLs to null; used when a page has fewer than nine images.
        /// </summary>
        protected void ClearImageURLDetails()
        {
            Row0Column0URL = null;
            Row0Column1URL = null;
            Row0Column2URL = null;
            Row1Column0URL = null;
            Row1Column1URL = null;
            Row1Column2URL = null;
            Row2Column0URL = null;
            Row2Column1URL = null;
            Row2Column2URL = null;

        }

        protected void ClearImageAltTextDetails()
        {
            Row0Column0alttext = null;
            Row0Column1alttext = null;
            Row0Column2alttext = null;
            Row1Column0alttext = null;
            Row1Column1alttext = null;
            Row1Column2alttext = null;
            Row2Column0alttext = null;
            Row2Column1alttext = null;
            Row2Column2alttext = null;

        }



      
        /// <summary>
        /// For example, with totalGrid 2 and page 2 shown, Previous shows page 1 and enables Next
        /// because 2 differs from 1; reaching page 0 disables Previous. The index is not checked
        /// against 0, and LoadTiles does nothing for negative values.
        /// </summary>
        public void OnPrevCmdButtonClick()
        {
            _loadTile--;
            LoadTiles(_loadTile);
            if (totalGrid != _loadTile)
            {
                IsNextEnabled = true;
            }
            if (_loadTile == 0)
            {
                IsNextEnabled = true;
                IsPreviousEnabled = false;
            }
        }

        /// <summary>
        /// For example, with totalGrid 2, Next from page 0 shows page 1 and enables Previous; Next
        /// from page 1 shows page 2 and disables Next.
        /// </summary>
        public void OnNextCmdButtonClick()
        {
            _loadTile++;
            LoadTiles(_loadTile);

            IsPreviousEnabled = true;

            if (totalGrid == _loadTile)
            {
                IsNextEnabled = false;
            }
        }

        public void ApplyPolicies(IAuthPolicies WorkstationPolicies, IAuthPolicies UserPolicies)
        {
        }

        /// <summary>
        /// Each cell property raises a change notification only when its value actually changes, so
        /// setting the same ID, URL or alt text again does not refresh the view.
        /// </summary>
        public string Row0Column0ID
        {
            get { return _row0Column0ID; }
            set
            {
                if (_row0Column0ID != value)
                {
                    _row0Column0ID = value;
                    OnPropertyChanged(nameof(Row0Column0ID));
                }
            }
        }
        public string Row0Column0URL
        {
            get { return _row0Column0URL; }
            set
            {
                if (_row0Column0URL != value)
                {
                    _row0Column0URL = value;
                    OnPropertyChanged(nameof(Row0Column0URL));
                }
            }
        }
        public string Row0Column0alttext
        {
            get { return _row0Column0alttext; }
            set
            {
                if (_row0Column0alttext != value)
                {
                    _row0Column0alttext = value;
                    OnPropertyChanged(nameof(Row0Column0alttext));
                }
            }
        }
        public string Row0Column1ID
        {
            get { return _row0Column1ID; }
            set
            {
                if (_row0Column1ID != value)
                {
                    _row0Column1ID = value;
                    OnPropertyChanged(nameof(Row0Column1ID));
                }
            }
        }
        public string Row0Column1URL
        {
            get { return _row0Column1URL; }
            set
            {
                if (_row0Column1URL != value)
                {
                    _row0Column1URL = value;
                    OnPropertyChanged(nameof(Row0Column1URL));
                }
            }
        }
        public string Row0Column1alttext
        {
            get { return _row0Column1alttext; }
            set
            {
                if (_row0Column1alttext != value)
                {
                    _row0Column1alttext = value;
                    OnPropertyChanged(nameof(Row0Column1alttext));
                }
            }
        }
        public string Row0Column2ID
        {
            get { return _row0Column2ID; }
            set
            {
                if (_row0Column2ID != value)
                {
                    _row0Column2ID = value;
                    OnPropertyChanged(nameof(Row0Column2ID));
                }
            }
        }
        public string Row0Column2URL
        {
            get { return _row0Column2URL; }
            set
            {
                if (_row0Column2URL != value)
                {
                    _row0Column2URL = value;
                    OnPropertyChanged(nameof(Row0Column2URL));
                }
            }
        }
        public string Row0Column2alttext
        {
            get { return _row0Column2alttext; }
            set
            {
                if (_row0Column2alttext != value)
                {
                    _row0Column2alttext = value;
                    OnPropertyChanged(nameof(Row0Column2alttext));
                }
            }
        }
        public string Row1Column0ID
        {
            get { return _row1Column0ID; }
            set
            {
                if (_row1Column0ID != value)
                {
                    _row1Column0ID = value;
                    OnPropertyChanged(nameof(Row1Column0ID));
                }
            }
        }
        public string Row1Column0URL
        {
            get { return _row1Column0URL; }
            set
            {
                if (_row1Column0URL != value)
                {
                    _row1Column0URL = value;
                    OnPropertyChanged(nameof(Row1Column0URL));
                }
            }
        }
        public string Row1Column0alttext
        {
            get { return _row1Column0alttext; }
            set
            {
                if (_row1Column0alttext != value)
                {
                    _row1Column0alttext = value;
                    OnPropertyChanged(nameof(Row1Column0alttext));
                }
            }
        }
        public string Row1Column1ID
        {
            get { return _row1Column1ID; }
            set
            {
                if (_row1Column1ID != value)
                {
                    _row1Column1ID = value;
                    OnPropertyChanged(nameof(Row1Column1ID));
                }
            }
        }
        public string Row1Column1URL
        {
            get { return _row1Column1URL; }
            set
            {
                if (_row1Column1URL != value)
                {
                    _row1Column1URL = value;
                    OnPropertyChanged(nameof(Row1Column1URL));
                }
            }
        }
        public string Row1Column1alttext
        {
            get { return _row1Column1alttext; }
            set
            {
                if (_row1Column1alttext != value)
                {
                    _row1Column1alttext = value;
                    OnPropertyChanged(nameof(Row1Column1alttext));
                }
            }
        }
        public string Row1Column2ID
        {
            get { return _row1Column2ID; }
            set
            {
                if (_row1Column2ID != value)
                {
                    _row1Column2ID = value;
                    OnPropertyChanged(nameof(Row1Column2ID));
                }
            }
        }
        public string Row1Column2URL
        {
            get { return _row1Column2URL; }
            set
            {
                if (_row1Column2URL != value)
                {
                    _row1Column2URL = value;
                    OnPropertyChanged(nameof(Row1Column2URL));
                }
            }
        }
        public string Row1Column2alttext
        {
            get { return _row1Column2alttext; }
            set
            {
                if (_row1Column2alttext != value)
                {
                    _row1Column2alttext = value;
                    OnPropertyChanged(nameof(Row1Column2alttext));
                }
            }
        }

        public string Row2Column0ID
        {
            get { return _row2Column0ID; }
            set
            {
                if (_row2Column0ID != value)
                {
                    _row2Column0ID = value;
                    OnPropertyChanged(nameof(Row2Column0ID));
                }
            }
        }
        public string Row2Column0URL
        {
            get { return _row2Column0URL; }
            set
            {
                if (_row2Column0URL != value)
                {
                    _row2Column0URL = value;
                    OnPropertyChanged(nameof(Row2Column0URL));
                }
            }
        }
        public string Row2Column0alttext
        {
            get { return _row2Column0alttext; }
            set
            {
                if (_row2Column0alttext != value)
                {
                    _row2Column0alttext = value;
                    OnPropertyChanged(nameof(Row2Column0alttext));
                }
            }
        }
        public string Row2Column1ID
        {
            get { return _row2Column1ID; }
            set
            {
                if (_row2Column1ID != value)
                {
                    _row2Column1ID = value;
                    OnPropertyChanged(nameof(Row2Column1ID));
                }
            }
        }
        public string Row2Column1URL
        {
            get { return _row2Column1URL; }
            set
            {
                if (_row2Column1URL != value)
                {
                    _row2Column1URL = value;
                    OnPropertyChanged(nameof(Row2Column1URL));
                }
            }
        }
        public string Row2Column1alttext
        {
            get { return _row2Column1alttext; }
            set
            {
                if (_row2Column1alttext != value)
                {
                    _row2Column1alttext = value;
                    OnPropertyChanged(nameof(Row2Column1alttext));
                }
            }
        }
        public string Row2Column2ID
        {
            get { return _row2Column2ID; }
            set
            {
                if (_row2Column2ID != value)
                {
                    _row2Column2ID = value;
                    OnPropertyChanged(nameof(Row2Column2ID));
                }
            }
        }
        public string Row2Column2URL
        {
            get { return _row2Column2URL; }
            set
            {
                if (_row2Column2URL != value)
                {
                    _row2Column2URL = value;
                    OnPropertyChanged(nameof(Row2Column2URL));
                }
            }
        }
        public string Row2Column2alttext
        {
            get { return _row2Column2alttext; }
            set
            {
                if (_row2Column2alttext != value)
                {
                    _row2Column2alttext = value;
                    OnPropertyChanged(nameof(Row2Column2alttext));
                }
            }
        }

        /// <summary>
        /// True only when the user has more than one auth policy, no recovery id is set and no
        /// verification is running.
        /// </summary>
        public bool AllowNextMethod
        {
            get
            {
                return _user != null &&
                     _user.AuthPolicies != null &&
                     string.IsNullOrWhiteSpace(PasswordRecoverid) &&
                     !waitingForServer &&
                     _user.AuthPolicies.Count > 1;
            }
        }

        /// <summary>
        /// Public backing field of waitingForServer; writing it directly skips the three change
        /// notifications the property raises.
        /// </summary>
        public bool _pictographspin;
        /// <summary>
        /// Notifies AllowNextMethod and IsUIElementVisible as well, since both are derived from
        /// this flag.
        /// </summary>
        public bool waitingForServer
        {
            get { return _pictographspin; }
            set
            {
                if (_pictographspin != value)
                {
                    _pictographspin = value;
                    OnPropertyChanged(nameof(waitingForServer));
                    OnPropertyChanged(nameof(AllowNextMethod));
                    OnPropertyChanged(nameof(IsUIElementVisible));
                }
            }
        }

        /// <summary>
        /// Bound UI elements are visible only while no verification is running.
        /// </summary>
        public bool IsUIElementVisible
        {
            get { return !waitingForServer; }
        }

        /// <summary>
        /// Raises the change notification on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsNextEnabled
        {
            get
            {
                return _IsNextEnabled;
            }
            set
            {
                if (_IsNextEnabled != value)
                {
                    _IsNextEnabled = value;
                }
                OnPropertyChanged(nameof(IsNextEnabled));
            }
        }

        /// <summary>
        /// Like IsNextEnabled, notifies on every assignment whether or not the value changed.
        /// </summary>
        public bool IsPreviousEnabled
        {
            get
            {
                return _IsPreviousEnabled;
            }
            set
            {
                if (IsPreviousEnabled != value)
                {
                    _IsPreviousEnabled = value;
                }
                OnPropertyChanged(nameof(IsPreviousEnabled));
            }
        }
    }
}
