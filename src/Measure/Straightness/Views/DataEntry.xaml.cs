/*
 * Collects straightness readings into an X grid and, for two-axis results, a Y grid that is
 * created on first use. Readings are typed in or taken from a serial-connected level, and the page
 * also holds a pitch and work details. The next-step button's text acts as the page state. With
 * the level selected, the first click parses the device family, opens the port and wires a message
 * handler, and a later click validates and calculates; keyboard input goes straight to validation.
 * _currentCol and _isCorrectingPreviousCell decide which cell the next device reading fills, and
 * the selection handler moves them when the user steps back one column. Loading a file fills the
 * model and locks the inputs, and Clear resets all of this state.
 */
#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Windows.Media.Animation;
using Talrovel.Common.Helpers;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Common.ViewModels;
using Talrovel.Common.Views;
using Talrovel.Enums;
using InputMode = Talrovel.Enums.InputMode;
using Talrovel.Measure.Straightness.Logics;
using Talrovel.Measure.Straightness.Models;
using Talrovel.Resources.UserControls.ViewModels;
using Talrovel.Views;
using Talrovel.Views.Settings;
using Serilog;

namespace Talrovel.Measure.Straightness.Views;

/// <summary>
///  Data entry page
/// </summary>
public partial class DataEntry : Page
{
    /// <summary>
    /// Model for the X grid. It is built in the constructor, and its row 0 is what is saved,
    /// counted and passed to the calculation.
    /// </summary>
    private readonly DataGridViewModel _vmDataGridValue;
    /// <summary>
    /// Model for the Y grid. It stays null until EnsureYValueDataGridInitialized builds it, so any
    /// code that may run earlier must go through that method or use a null-conditional.
    /// </summary>
    private DataGridViewModel _vmDataGridValueY;
    /// <summary>
    /// Holds the user's choices and data for the calculation and the results page. Clear replaces
    /// it with a new instance.
    /// </summary>
    private UserInputModel _userInput;
    private LoadMeasureDataViewModel _measDataVm = new();
    private WorkInfoInputViewModel _workInfoVm = new();

    /// <summary>
    /// Read from the application properties in the constructor. RefreshLevelnicSettings reads it
    /// again, so it reflects any change made in the settings dialog.
    /// </summary>
    private ConfigInfo _configInfo;
    /// <summary>
    /// Set only at the end of Page_Loaded. Checked handlers that fire during InitializeComponent,
    /// from IsChecked="True" in the markup, return early while it is false.
    /// </summary>
    private bool _pageLoaded;

    /// <summary>
    /// Frequencies are in hertz and durations in milliseconds, as Console.Beep takes them. One pair
    /// sounds on an accepted reading and the other on a failed one.
    /// </summary>
    private const int BeepFrequency_Acquire = 840;
    private const int BeepDuration_Acquire = 250;
    private const int BeepFrequency_Error = 1500;
    private const int BeepDuration_Error = 750;

    // Cached button text values
    private readonly string _nextStepButtonMeasureStart;
    private readonly string _nextStepButtonCalculateResult;

    /// <summary>
    /// Anchored, so it matches only text made entirely of digits. It serves the keyboard filter and
    /// the paste check.
    /// </summary>
    private readonly Regex _regexNumber = new("^\\d+$");
    /// <summary>
    /// Built in the constructor from the culture's decimal separator inside a character class. For
    /// example "," gives "[,]".
    /// </summary>
    private Regex _regexPoint;
    private readonly Regex _regexSign = new("[+-]");
    /// <summary>
    /// Serial link to the level. It is created on the first next-step click in level mode and
    /// disposed through ReleaseCommunication.
    /// </summary>
    private SerialPortStreamCommunication _comm;
    private bool _commError;
    /// <summary>
    /// Guards ReleaseCommunication so that Dispose runs once per opened link. NextStep_Click sets
    /// it back to false each time it creates a link.
    /// </summary>
    private bool _commDisposed;

    /// <summary>
    /// Result of parsing the latest device message. The Acquire button commits _receiveX and
    /// _receiveY only while this is true.
    /// </summary>
    private bool _succeededReceive;
    private string _receiveX = "";
    /// <summary>
    /// Stays null unless a two-axis message has been parsed. AddValueToCell writes the Y grid only
    /// when a non-null Y value is passed.
    /// </summary>
    private string _receiveY = null;

    /// <summary>
    /// Set from the configured level name each time measurement starts. It selects the message
    /// parser and the line terminator.
    /// </summary>
    private LevelnicFamily _levelnicFamily;
    /// <summary>
    /// Index into _cellOrder used only by MoveCell. Clear resets it to 0.
    /// </summary>
    private int _currentIndex = 0;
    /// <summary>
    /// Column that the next device reading fills, and also the data count shown in level mode.
    /// Stepping back one column lowers it by one until the corrected reading is written.
    /// </summary>
    private int _currentCol = 0;
    private bool _isSelectingCell = false;
    /// <summary>
    /// True while the user has stepped back one column to overwrite a reading. In that state
    /// AddValueToCell overwrites the cell even if it holds text.
    /// </summary>
    private bool _isCorrectingPreviousCell = false;
    /// <summary>
    /// Set while code writes the work-info view model, so WorkInfoControl_WorkInfoTextChanged does
    /// not copy those values back into the model.
    /// </summary>
    private bool _isUpdatingWorkInfoUi;
    private readonly List<DataGrid> _allGrids = [];
    /// <summary>
    /// Every cell of every grid in _allGrids, in row-major order and grid by grid. BuildCellOrder
    /// rebuilds it.
    /// </summary>
    private readonly List<(DataGrid grid, int row, int col)> _cellOrder = [];
    /// <summary>
    /// A fresh, culture-independent format that takes only the decimal separator from the current
    /// culture. Keyboard entries are parsed with it, and device readings are converted to this
    /// separator.
    /// </summary>
    private readonly NumberFormatInfo _numberFormat;
    /// <summary>
    /// Fixed at true, so the input-mode handler enables and disables the Y grid together with the X
    /// grid.
    /// </summary>
    private readonly bool _keyboardInTwoAxis = true;

    /// <summary>
    ///  Constructor
    /// </summary>
    public DataEntry()
    {
        // Hide the page content during initialization to prevent visual artifacts
        Opacity = 0;

        InitializeComponent();

        _userInput = new UserInputModel();

        // Throws when the application properties hold no ConfigInfo under the key, so the page
        // cannot be built without configuration.
        _configInfo = Application.Current.Properties[ConfigInfo.AppPropsKey] is ConfigInfo configInfo
            ? configInfo
            : throw new NullReferenceException("App.ini properties not found.");

        LoadDataControl.DataContext = _measDataVm;
        WorkInfoControl.DataContext = _workInfoVm;
        LoadDataControl.LoadFileClicked += LoadDataControl_LoadFileClicked;
        WorkInfoControl.WorkInfoTextChanged += WorkInfoControl_WorkInfoTextChanged;
        // The view model gets a display list of extensions, while the control gets a
        // semicolon-separated file-dialog filter. Both cover the SID and JSON formats that
        // OnTextChangedFilePathTextBox also accepts.
        _measDataVm.Ext = "sid, json";
        LoadDataControl.ExtFilter = "*.json;*.SID";

        // Cache button text values
        _nextStepButtonMeasureStart = (string)base.FindResource("LR_Sys_StartMeas");
        _nextStepButtonCalculateResult = (string)base.FindResource("LR_Sys_DisplayCalcResult");

        // Only NumberDecimalSeparator is copied. Group separators and other settings keep the
        // defaults of a new NumberFormatInfo.
        _numberFormat = new NumberFormatInfo();
        NumberFormatInfo currentInfo = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
        _numberFormat.NumberDecimalSeparator = currentInfo.NumberDecimalSeparator;
        _regexPoint = new Regex("[" + _numberFormat.NumberDecimalSeparator + "]");

        // The size given here sets ColumnCount, which caps how many readings AddValueToCell and
        // the Enter-key navigation can reach. Only row 0 is used for data.
        _vmDataGridValue = new DataGridViewModel(1, 300);
        _vmDataGridValue.SetRowHeader("", new string[]
        {
            (string)base.FindResource("LR_Meas_MeasuredValue") + " [mm/M]"
        });

        // Columns are generated in code because the markup turns off auto-generation.
        DataGridHelper.GenerateColumns(XValueDataGrid, _vmDataGridValue.ColumnCount);

        XValueDataGrid.DataContext = _vmDataGridValue;
        XValueDataGrid.ItemsSource = _vmDataGridValue.Items;

        // The edition has to be known before the check below. In the free edition the load button
        // starts disabled, and the load and save handlers refuse as well.
        App.RequestLicense();
        if (App.Edition == Edition.Free_License)
        {
            _measDataVm.LoadButtonEnabled = false;
        }
    }

    public DataEntry(string loadFilePath) : this()
    {
        _measDataVm.FilePath = loadFilePath;
        // The file is loaded from the Loaded event, once the controls are live, rather than in the
        // constructor. This handler runs on each Loaded event of the page.
        this.Loaded += (_, _) => LoadDataControl_LoadFileClicked(this, _measDataVm);
    }

    #region Event Handlers

    /// <summary>
    /// The constructor sets opacity to 0. The fade-in is queued at ApplicationIdle priority so that
    /// it starts after layout has settled.
    /// </summary>
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Render the page only after layout is complete to prevent vertical sliding
        this.Dispatcher.BeginInvoke(() =>
        {
            // Show the page by starting animation
            this.BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        PageContainer.Current.ResetHeaderContents();
        PageContainer.Current.SetHeaderContents("Straightness");

        // Read Levelnic section settings and display
        RefreshLevelnicSettings();

        // Add the Grid to the manageable Grid list
        if (!_allGrids.Contains(XValueDataGrid)) _allGrids.Add(XValueDataGrid);
        // The Contains checks keep each grid in the list once, even though Loaded fires again each
        // time the page is shown.
        if (!_allGrids.Contains(YValueDataGrid)) _allGrids.Add(YValueDataGrid);

        // Must follow the grid registration above so that _cellOrder covers both grids. The Y grid
        // has no rows until it is initialized, so it adds cells only after that.
        BuildCellOrder();

        // Set last, so the value-type and result-mode Checked handlers only react to changes made
        // after the page is ready.
        _pageLoaded = true;
    }

    /// <summary>
    /// Closes the serial link when the page leaves the visual tree, for example after navigating
    /// away.
    /// </summary>
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        ReleaseCommunication();
    }

    /// <summary>
    /// Safe to call repeatedly. The flag makes later calls return until NextStep_Click opens a new
    /// link and clears it.
    /// </summary>
    private void ReleaseCommunication()
    {
        if (_commDisposed)
        {
            return;
        }

        // _comm may be null, either before any measurement or after a failed setup. Then only the
        // flag is set.
        _comm?.Dispose();
        _comm = null;
        _commDisposed = true;
    }

    /// <summary>
    /// Load button on measurement data load screen pressed event handler
    /// </summary>
    private void LoadDataControl_LoadFileClicked(object sender, LoadMeasureDataViewModel e)
    {
        // Loading is refused in the free edition here as well as by the disabled button. This path
        // can also be reached from the file-path constructor.
        if (App.Edition == Edition.Free_License)
        {
            CustomMessageBox.ShowMessage(
                (string)FindResource("LR_Err001"),
                (string)FindResource("LR_ErrCat000"),
                CustomMessageBoxIcon.Error,
                CustomMessageBoxButton.OK);
            return;
        }

        // An empty path does nothing and shows no message.
        if (_measDataVm.FilePath != string.Empty)
        {
            var dataManager = new MeasureDataManager(MeasureDataManager.Measurement.Straightness)
            {
                FilePath = _measDataVm.FilePath
            };

            if (dataManager.LoadData())
            {
                // The file stores its modes as integer codes. The mappings below turn 1 and 2 into
                // the enum values; any other code leaves the model's current value unchanged.
                StraightnessDataGroup dataGroup = MeasureDataManager.StraightnessData;

                // Input mode
                if (dataGroup.InputMode == 1)
                {
                    _userInput.InputMode = InputMode.Levelnic;
                }
                else if (dataGroup.InputMode == 2)
                {
                    _userInput.InputMode = InputMode.Key;
                }

                // Value type
                if (dataGroup.ValueType == 1) // Level
                {
                    _userInput.ValueType = Enums.ValueType.Level;
                }
                else if (dataGroup.ValueType == 2) // Displacement
                {
                    _userInput.ValueType = Enums.ValueType.Displacement;
                }

                // Result type
                if (dataGroup.ResultType == 1) // One-axis
                {
                    _userInput.ResultType = StraightnessResultType.OneAxis;
                }
                else if (dataGroup.ResultType == 2) // Two-axis
                {
                    _userInput.ResultType = StraightnessResultType.TwoAxis;
                }

                // The model takes the stored count, pitch and values. UpdateUiFromModel then
                // copies them into the text boxes and into row 0 of the X grid.
                _userInput.DataCount = dataGroup.DataCount;
                _userInput.Pitch = dataGroup.Pitch;
                // The page enters view mode. The next-step button jumps straight to calculation,
                // and the input controls are disabled so the loaded data cannot be edited.
                _userInput.MeasuredData = dataGroup.Value;

                _userInput.WorkInfo.WorkName = dataGroup.WorkName;
                _userInput.WorkInfo.WorkNumber = dataGroup.WorkNumber;
                _userInput.WorkInfo.Measurer = dataGroup.Measurer;
                _userInput.WorkInfo.Description = dataGroup.Description;

                // Change button text to LR_Sys_DisplayCalcResult (Display calculation result)
                NextStepButton.Content = _nextStepButtonCalculateResult;

                UpdateUiFromModel();

                // Disable the UI
                ControlHelper.SetEnabled(false,
                    StackPanel_InputMode,
                    Button_LevelnicSettings,
                    StackPanel_ValueType,
                    StackPanel_ResultType,
                    PitchTextBox,
                    XValueDataGrid,
                    WorkInfoControl);

                _userInput.ViewMode = true;

                // Store file path and work info in the history list
                LoadDataControl.RecordLoadedFile(
                    MeasureDataManager.Measurement.Straightness,
                    _userInput.WorkInfo);
            }
            else
            {
                ShowLoadDataError(dataManager);
            }
        }
    }

    /// <summary>
    /// Builds the Y grid model and its columns on first call and returns the cached instance
    /// afterwards. Every Y-grid access in this page goes through it, so the model is never used
    /// while null.
    /// </summary>
    private DataGridViewModel EnsureYValueDataGridInitialized()
    {
        if (_vmDataGridValueY is not null)
        {
            return _vmDataGridValueY;
        }

        // Uses the same size and row header as the X grid, so column indices match across both
        // grids.
        _vmDataGridValueY = new DataGridViewModel(1, 300);
        _vmDataGridValueY.SetRowHeader("", new string[]
        {
            (string)base.FindResource("LR_Meas_MeasuredValue") + " [mm/M]"
        });
        DataGridHelper.GenerateColumns(YValueDataGrid, _vmDataGridValueY.ColumnCount);
        YValueDataGrid.DataContext = _vmDataGridValueY;
        YValueDataGrid.ItemsSource = _vmDataGridValueY.Items;

        // Before Page_Loaded, the Y grid is not yet in _allGrids and BuildCellOrder runs there
        // anyway. After that, _cellOrder has to be rebuilt here to include the new Y cells.
        if (_pageLoaded)
        {
            BuildCellOrder();
        }

        return _vmDataGridValueY;
    }

    /// <summary>
    /// Shows the manager's own error text when it has one, and the generic load error otherwise.
    /// </summary>
    private void ShowLoadDataError(MeasureDataManager dataManager)
    {
        CustomMessageBox.ShowMessage(
            string.IsNullOrEmpty(dataManager.LoadErrorMessage)
                ? (string)FindResource("LR_Err303")
                : dataManager.LoadErrorMessage,
            (string)FindResource("LR_ErrCat300"),
            CustomMessageBoxIcon.Error);
    }

    /// <summary>
    /// Copies the work-info control's fields into the model. The control's Comment field goes into
    /// WorkInfo.Description.
    /// </summary>
    private void WorkInfoControl_WorkInfoTextChanged(object sender, WorkInfoInputViewModel e)
    {
        if (_isUpdatingWorkInfoUi)
        {
            return;
        }

        // Each field is assigned only when it differs, so an unchanged field is never rewritten.
        if (_userInput.WorkInfo.WorkName != e.WorkName)
            _userInput.WorkInfo.WorkName = e.WorkName;

        if (_userInput.WorkInfo.WorkNumber != e.WorkNumber)
            _userInput.WorkInfo.WorkNumber = e.WorkNumber;

        if (_userInput.WorkInfo.Measurer != e.Measurer)
            _userInput.WorkInfo.Measurer = e.Measurer;

        if (_userInput.WorkInfo.Description != e.Comment)
            _userInput.WorkInfo.Description = e.Comment;
    }

    /// <summary>
    /// Flattens all grids into one list: for each grid, every column of row 0, then row 1, and so
    /// on. With one row of 300 columns per grid and both grids built, it holds 600 entries.
    /// </summary>
    private void BuildCellOrder()
    {
        _cellOrder.Clear();
        foreach (var grid in _allGrids)
        {
            for (int r = 0; r < grid.Items.Count; r++)
                for (int c = 0; c < grid.Columns.Count; c++)
                    _cellOrder.Add((grid, r, c));
        }
    }

    /// <summary>
    /// Writes text into the cell at _currentIndex and advances the index. Once the index passes the
    /// end of _cellOrder, further calls do nothing.
    /// </summary>
    private void MoveCell(string text)
    {
        if (_currentIndex >= _cellOrder.Count)
        {
            return;
        }

        var (grid, row, column) = _cellOrder[_currentIndex];

        if (grid.Items[row] is RowData rowData)
        {
            rowData.Cells[column].Value = text;
        }

        _currentIndex++;
    }

    /// <summary>
    /// Pushes the model into the controls after a file load. It can also correct the model where
    /// the chosen input mode does not allow a loaded setting.
    /// </summary>
    private void UpdateUiFromModel()
    {
        // Input mode
        if (_userInput.InputMode == InputMode.Levelnic)
        {
            RadioButton_LevelnicInput.IsChecked = true;
        }
        else if (_userInput.InputMode == InputMode.Key)
        {
            RadioButton_KeyInput.IsChecked = true;
        }

        // Value type
        if (_userInput.ValueType == Enums.ValueType.Level)
        {
            RadioButton_LevelValue.IsChecked = true;
        }
        else if (_userInput.ValueType == Enums.ValueType.Displacement)
        {
            // Level input supports only the level value type. A loaded displacement type is
            // changed to level in both the model and the radio button.
            if (_userInput.InputMode == InputMode.Levelnic)
            {
                // Level only when using Levelnic as input mode
                _userInput.ValueType = Enums.ValueType.Level;
                RadioButton_LevelValue.IsChecked = true;
            }
            else
            {
                RadioButton_DisplacementValue.IsChecked = true;
            }
        }

        // Result type
        if (_userInput.ResultType == StraightnessResultType.OneAxis) // One-axis
        {
            RadioButton_OneAxis.IsChecked = true;
        }
        else if (_userInput.ResultType == StraightnessResultType.TwoAxis) // Two-axis
        {
            // For two-axis, only the model is adjusted: it stays two-axis with level input and
            // becomes one-axis with keyboard input.
            if (_userInput.InputMode == InputMode.Levelnic)
            {
                _userInput.ResultType = StraightnessResultType.TwoAxis;
            }
            else
            {
                _userInput.ResultType = StraightnessResultType.OneAxis;
            }
        }

        TextBox_DataCount.Text = _userInput.DataCount.ToString();
        PitchTextBox.Text = _userInput.Pitch.ToString();

        if (_userInput.MeasuredData is not null)
        {
            for (int i = 0; i < _userInput.MeasuredData.Length; i++)
            {
                // Values are written as strings through double.ToString, which formats them with
                // the current culture. Only the X grid is filled here.
                _vmDataGridValue.SetItemString(0, i, _userInput.MeasuredData[i].ToString());
            }
        }

        // The guard stops WorkInfoControl_WorkInfoTextChanged from echoing these assignments back
        // into the model. The finally block clears it even if a setter throws.
        _isUpdatingWorkInfoUi = true;
        try
        {
            _workInfoVm.WorkName = _userInput.WorkInfo.WorkName;
            _workInfoVm.WorkNumber = _userInput.WorkInfo.WorkNumber;
            _workInfoVm.Measurer = _userInput.WorkInfo.Measurer;
            _workInfoVm.Comment = _userInput.WorkInfo.Description;
        }
        finally
        {
            _isUpdatingWorkInfoUi = false;
        }
    }

    /// <summary>
    /// Edit the UI when next buttan pressed event handler
    /// </summary>
    private async void NextStep_Click(object sender, RoutedEventArgs e)
    {
        // With level input, the first click, while the button still reads "start measurement",
        // resolves the configured level name to a LevelnicFamily. The name has '-' replaced by '_'
        // to match enum member names, so "DL-S2W" parses as DL_S2W. An unknown name shows a
        // warning and stops.
        if (_userInput.InputMode == InputMode.Levelnic && (string)NextStepButton.Content == _nextStepButtonMeasureStart)
        {
            if (Enum.TryParse<LevelnicFamily>(_configInfo.Levelnic.YourLevelnic.Replace('-', '_'), out LevelnicFamily levelnicFamily))
            {
                _levelnicFamily = levelnicFamily;
            }
            else
            {
                new CustomMessageBox(
                    (string)FindResource("LR_Err106"),
                    (string)FindResource("LR_ErrCat100"),
                    CustomMessageBoxIcon.Warning,
                    CustomMessageBoxButton.OK)
                    .ShowDialog();
                return;
            }
        }

        // Grid data is gathered for keyboard input, and for level input once measurement has
        // started. A blank cell between filled cells rejects the entry. The arrays are stored in
        // the model before the calculation, which reads MeasuredData and MeasuredDataY.
        if (_userInput.InputMode == InputMode.Key
            || (_userInput.InputMode == InputMode.Levelnic && (string)NextStepButton.Content == _nextStepButtonCalculateResult))
        {
            if (_vmDataGridValue.IsContainEmptyCellAtBetweenData())
            {
                new CustomMessageBox(
                    (string)FindResource("LR_Err100"),
                    (string)FindResource("LR_ErrCat100"),
                    CustomMessageBoxIcon.Error,
                    CustomMessageBoxButton.OK)
                    .ShowDialog();
                return;
            }
            _userInput.MeasuredData = _vmDataGridValue.GetArray(0);

            // The Y grid takes the same gap check only in two-axis mode. It is created here if it
            // does not exist yet, so an empty Y grid gives an empty array rather than a null
            // model.
            if (_userInput.ResultType == StraightnessResultType.TwoAxis)
            {
                DataGridViewModel yValueDataGridViewModel = EnsureYValueDataGridInitialized();
                if (yValueDataGridViewModel.IsContainEmptyCellAtBetweenData())
                {
                    new CustomMessageBox(
                        (string)FindResource("LR_Err100"),
                        (string)FindResource("LR_ErrCat100"),
                        CustomMessageBoxIcon.Error,
                        CustomMessageBoxButton.OK)
                        .ShowDialog();
                    return;
                }
                _userInput.MeasuredDataY = yValueDataGridViewModel.GetArray(0);
            }
        }

        // This requires the pitch text to be an integer. The 10 to 1000 range is tracked
        // separately by Pitch_TextChanged, which stores -1 in the model when the value is outside
        // it.
        if (int.TryParse(PitchTextBox.Text, out int pitch) == false)
        {
            new CustomMessageBox(
                (string)FindResource("LR_Err101"),
                (string)FindResource("LR_ErrCat100"),
                CustomMessageBoxIcon.Error,
                CustomMessageBoxButton.OK)
                .ShowDialog();
            return;
        }

        Calculation straightness;
        ResultsModel results;

        if (_userInput.InputMode == InputMode.Levelnic)
        {
            if ((string)NextStepButton.Content == _nextStepButtonMeasureStart)
            {
                try
                {
                    // Port name and baud rate come from the current Levelnic settings. If
                    // construction throws, the error is logged, _commError is set, an error box is
                    // shown and the handler returns before any handler is attached.
                    ReleaseCommunication();
                    _comm = new SerialPortStreamCommunication(new PortInfo
                    {
                        PortName = _configInfo.Levelnic.ComPort,
                        BaudRate = _configInfo.Levelnic.BaudRate
                    });
                    _commDisposed = false;
                    Log.Information(
                        "Straightness wired measurement communication prepared. Port={PortName}, BaudRate={BaudRate}, Levelnic={Levelnic}, AcquisitionTiming={AcquisitionTiming}, ResultType={ResultType}",
                        _configInfo.Levelnic.ComPort,
                        _configInfo.Levelnic.BaudRate,
                        _configInfo.Levelnic.YourLevelnic,
                        _configInfo.Levelnic.AcquisitionTiming,
                        _userInput.ResultType);
                }
                catch (Exception error)
                {
                    Log.Warning(
                        "Straightness wired measurement communication setup failed. Error={ErrorMessage}",
                        error.Message);
                    _comm = null;
                    _commError = true;
                    new CustomMessageBox(
                        (string)FindResource("LR_Err200"),
                        (string)FindResource("LR_ErrCat200"),
                        CustomMessageBoxIcon.Error,
                        CustomMessageBoxButton.OK)
                        .ShowDialog();
                    return;
                }

                // This family ends its messages with a carriage return, so the link's terminator
                // is changed before messages are read.
                if (_levelnicFamily == LevelnicFamily.DL_S2W)
                {
                    _comm.Terminator = "\r";
                }

                // Acquire measurement data from the Levelnic
                if (_configInfo.Levelnic.AcquisitionTiming == 1)
                {
                    // Acquisition timing 1 means the level triggers each reading. Every message
                    // that parses is written straight into the next cell with the acquire beep,
                    // and a failed parse beeps the error tone and only shows the parsed fields.
                    _comm.MessageReceived += (string data) =>
                    {
                        if (_userInput.ResultType == StraightnessResultType.TwoAxis)
                        {
                            var parsed = DlData.StrToData2Axis(data, _levelnicFamily);
                            _succeededReceive = parsed.IsGood;
                            _receiveX = parsed.XValue;
                            _receiveY = parsed.YValue;
                        }
                        else
                        {
                            var parsed = DlData.StrToData1Axis(data, _levelnicFamily);
                            _succeededReceive = parsed.IsGood;
                            _receiveX = parsed.Value;
                        }

                        if (_succeededReceive)
                        {
                            if (_configInfo.System.BeepAcquire)
                            {
                                Console.Beep(BeepFrequency_Acquire, BeepDuration_Acquire);
                            }
                            // Device values use '.' as the decimal point. They are converted to
                            // the culture separator so that later parsing with _numberFormat
                            // accepts them; for example "1.25" becomes "1,25" where the separator
                            // is a comma.
                            if (_numberFormat.NumberDecimalSeparator != ".")
                            {
                                _receiveX = _receiveX.Replace('.', _numberFormat.NumberDecimalSeparator[0]);
                                if (_receiveY is not null) _receiveY = _receiveY.Replace('.', _numberFormat.NumberDecimalSeparator[0]);
                            }
                            // In one-axis mode _receiveY is not assigned by this handler, so it
                            // keeps its earlier value, which is null after construction or Clear.
                            AddValueToCell(_receiveX, _receiveY);
                        }
                        else
                        {
                            if (_configInfo.System.BeepError)
                            {
                                Console.Beep(BeepFrequency_Error, BeepDuration_Error);
                            }
                            Log.Warning(
                                "Straightness wired measurement data conversion failed. Levelnic={Levelnic}, AcquisitionTiming={AcquisitionTiming}, ResultType={ResultType}, MessageLength={MessageLength}",
                                _levelnicFamily,
                                _configInfo.Levelnic.AcquisitionTiming,
                                _userInput.ResultType,
                                data.Length);
                            TextBox_LevelnicValueX.Text = _receiveX;
                            TextBox_LevelnicValueY.Text = _receiveY;
                        }
                    };
                }
                else
                {
                    // Any other timing means the computer triggers the reading. Each message only
                    // updates the two read-only boxes and _succeededReceive, and the Acquire
                    // button commits the last good values.
                    _comm.MessageReceived += (string data) =>
                    {
                        if (_userInput.ResultType == StraightnessResultType.TwoAxis)
                        {
                            var parsed = DlData.StrToData2Axis(data, _levelnicFamily);
                            _succeededReceive = parsed.IsGood;
                            _receiveX = parsed.XValue;
                            _receiveY = parsed.YValue;
                        }
                        else
                        {
                            var parsed = DlData.StrToData1Axis(data, _levelnicFamily);
                            _succeededReceive = parsed.IsGood;
                            _receiveX = parsed.Value;
                        }

                        if (!_succeededReceive)
                        {
                            Log.Warning(
                                "Straightness wired measurement data conversion failed. Levelnic={Levelnic}, AcquisitionTiming={AcquisitionTiming}, ResultType={ResultType}, MessageLength={MessageLength}",
                                _levelnicFamily,
                                _configInfo.Levelnic.AcquisitionTiming,
                                _userInput.ResultType,
                                data.Length);
                        }

                        if (_numberFormat.NumberDecimalSeparator != ".")
                        {
                            _receiveX = _receiveX.Replace('.', _numberFormat.NumberDecimalSeparator[0]);
                            if (_receiveY is not null) _receiveY = _receiveY.Replace('.', _numberFormat.NumberDecimalSeparator[0]);
                        }
                        TextBox_LevelnicValueX.Text = _receiveX;
                        TextBox_LevelnicValueY.Text = _receiveY;
                    };

                    // The Acquire button is enabled only in this mode. With device-triggered
                    // timing, readings are committed without it.
                    Button_Acquire.IsEnabled = true;
                }

                if (_commError)
                {
                    await PageTransition.FadeOutAsync(this);
                    NavigationService.GoBack();
                }
                else if (_userInput.InputMode == InputMode.Levelnic)
                {
                    try
                    {
                        // Opens the port after the handlers are attached, so no message arrives
                        // unhandled. An open failure is logged, the link is closed and an error
                        // box is shown.
                        _comm.PortOpen();
                    }
                    catch (Exception error)
                    {
                        Log.Warning(
                            "Straightness wired measurement port open failed. Port={PortName}, Error={ErrorMessage}",
                            _configInfo.Levelnic.ComPort,
                            error.Message);
                        ReleaseCommunication();
                        CustomMessageBox.ShowMessage((string)FindResource("LR_Err200"), (string)FindResource("LR_ErrCat200"), CustomMessageBoxIcon.Error);
                        return;
                    }
                }

                // The X grid is enabled but read-only. Cells can be selected, which drives the
                // step-back correction in XYValue_SelectedCellsChanged, but they cannot be typed
                // into.
                StackPanel_LevelnicInput.IsEnabled = true;

                XValueDataGrid.IsEnabled = true;
                XValueDataGrid.IsReadOnly = true;

                // The next click follows the calculation branch below, because the button text is
                // the state that NextStep_Click tests.
                NextStepButton.Content = _nextStepButtonCalculateResult;
            }
            else
            {
                // The count comes from the data-count text box. For level input this is
                // _currentCol, as written by AddValueToCell.
                if (!ValidateDataCountForCalculation())
                {
                    return;
                }

                // The second argument tells the calculation whether the result is two-axis.
                straightness = new Calculation(_userInput, (_userInput.ResultType == StraightnessResultType.TwoAxis) ? true : false);
                results = new ResultsModel();

                if (_userInput.ResultType == StraightnessResultType.OneAxis) // One-axis
                {
                    DataGridHelper.CommitEditDataGrids(XValueDataGrid);
                }
                else if (_userInput.ResultType == StraightnessResultType.TwoAxis) // Two-axis
                {
                    DataGridHelper.CommitEditDataGrids(XValueDataGrid, YValueDataGrid);
                }

                // The serial link is closed before leaving the page, so no more readings reach the
                // grids after the data has been handed to the calculation.
                ReleaseCommunication();

                if (_userInput.ResultType == StraightnessResultType.OneAxis)
                {
                    await PageTransition.FadeOutAsync(this);
                    NavigationService.Navigate(new Results(
                        _userInput,
                        straightness.ExecuteAllCalculation(ref results, _vmDataGridValue.GetArray(0))));
                }
                else if (_userInput.ResultType == StraightnessResultType.TwoAxis)
                {
                    // Two-axis results first get the correction from both axes' arrays in results,
                    // and then ExecuteAllCalculation runs on the same results object with the X
                    // grid's values.
                    straightness.TwoAxisCorrection(ref results, _userInput.MeasuredData, _userInput.MeasuredDataY);
                    await PageTransition.FadeOutAsync(this);
                    NavigationService.Navigate(new ResultsTwoAxis(
                        _userInput,
                        straightness.ExecuteAllCalculation(ref results, _vmDataGridValue.GetArray(0))));
                }
            }
        }
        else
        {
            // Keyboard input runs the same validation and calculation as the level branch, but has
            // no serial link to release.
            if (!ValidateDataCountForCalculation())
            {
                return;
            }

            straightness = new Calculation(_userInput, (_userInput.ResultType == StraightnessResultType.TwoAxis) ? true : false);
            results = new ResultsModel();

            if (_userInput.ResultType == StraightnessResultType.OneAxis) // One-axis
            {
                DataGridHelper.CommitEditDataGrids(XValueDataGrid);
            }
            else if (_userInput.ResultType == StraightnessResultType.TwoAxis) // Two-axis
            {
                DataGridHelper.CommitEditDataGrids(XValueDataGrid, YValueDataGrid);
            }

            // The X values passed to ExecuteAllCalculation are read again from the grid after the
            // pending edits have been committed above.
            if (_userInput.ResultType == StraightnessResultType.OneAxis)
            {
                await PageTransition.FadeOutAsync(this);
                NavigationService.Navigate(new Results(
                    _userInput,
                    straightness.ExecuteAllCalculation(ref results, _vmDataGridValue.GetArray(0))));
            }
            else if (_userInput.ResultType == StraightnessResultType.TwoAxis)
            {
                straightness.TwoAxisCorrection(ref results, _userInput.MeasuredData, _userInput.MeasuredDataY);
                await PageTransition.FadeOutAsync(this);
                NavigationService.Navigate(new ResultsTwoAxis(
                    _userInput,
                    straightness.ExecuteAllCalculation(ref results, _vmDataGridValue.GetArray(0))));
            }
        }
    }

    /// <summary>
    /// Fill array with random values
    /// </summary>
    /// <param name="array">Array</param>
    /// <returns>Array that has been filled with random values</returns>
    private static double[] FillArrayWithRandomValues(double[] array, double minValue, double maxValue)
    {
        Random rand = new();
        int num = array.GetLength(0);
        for (int i = 0; i < num; i++)
        {
            // Maps NextDouble's range [0, 1) onto [minValue, maxValue). For example, with -1 and
            // 1, a draw of 0.25 gives 0.25 × 2 − 1 = −0.5. The array passed in is filled in place
            // and also returned.
            array[i] = rand.NextDouble() * (maxValue - minValue) + minValue;
        }
        return array;
    }

    /// <summary>
    /// Offers a JSON file whose default name is "st_" plus the current local time in yyyyMMddHHmmss
    /// form.
    /// </summary>
    public static string OpenSaveDialog()
    {
        var sfd = new Microsoft.Win32.SaveFileDialog()
        {
            Title = App.GetResource("LR_File_SaveAs"),
            Filter = $"{App.GetResource("LR_File_JsonFiles")} (*.json)|*.json|{App.GetResource("LR_File_AllFiles")} (*.*)|*.*",
            DefaultExt = "json",
            FileName = $"st_{DateTime.Now:yyyyMMddHHmmss}.json"
        };

        // Cancelling gives an empty string, which SaveData_Click treats as "do nothing".
        return sfd.ShowDialog() == true ? sfd.FileName : "";
    }

    /// <summary>
    /// Writes one device reading at _currentCol, in the X grid and, when valueY is given, in the Y
    /// grid. It then moves the selection to the next column and shows the new count.
    /// </summary>
    private void AddValueToCell(string valueX, string valueY = null)
    {
        // Once all columns are filled, further readings are dropped.
        if (_currentCol >= _vmDataGridValue.ColumnCount)
            return;
        // A cell that already has text is not overwritten unless the user has stepped back to
        // correct it. The cell is re-selected and the reading is dropped.
        if (!_isCorrectingPreviousCell && _vmDataGridValue.GetItemString(0, _currentCol) != "")
        {
            SelectCellAndScrollIntoView(XValueDataGrid, _vmDataGridValue, 0, _currentCol);
            return;
        }
        DataGridViewModel vmDataGridValueY = null;
        // A Y value makes sure the Y grid exists and takes the same occupied-cell check. That
        // check runs before either grid is written, so neither grid is updated when the Y cell is
        // occupied.
        if (valueY is not null)
        {
            vmDataGridValueY = EnsureYValueDataGridInitialized();
            if (!_isCorrectingPreviousCell && vmDataGridValueY.GetItemString(0, _currentCol) != "")
            {
                SelectCellAndScrollIntoView(YValueDataGrid, vmDataGridValueY, 0, _currentCol);
                return;
            }
        }
        // The grids are refreshed because the view model is changed directly.
        _vmDataGridValue.SetItemString(0, _currentCol, valueX);
        XValueDataGrid.Items.Refresh();
        if (valueY is not null && vmDataGridValueY is not null)
        {
            vmDataGridValueY.SetItemString(0, _currentCol, valueY);
            YValueDataGrid.Items.Refresh();
        }

        // _currentCol is incremented before the next cell is selected. The selection-changed
        // handler then sees the column equal to _currentCol and leaves it alone. A correction ends
        // after one write.
        _currentCol++;
        _isCorrectingPreviousCell = false;
        if (_currentCol < _vmDataGridValue.ColumnCount)
        {
            SelectCellAndScrollIntoView(XValueDataGrid, _vmDataGridValue, 0, _currentCol);
        }
        if (valueY is not null && vmDataGridValueY is not null && _currentCol < vmDataGridValueY.ColumnCount)
        {
            SelectCellAndScrollIntoView(YValueDataGrid, vmDataGridValueY, 0, _currentCol);
        }

        // The count equals _currentCol. After stepping back from column 3 to 2 and writing,
        // _currentCol returns to 3 and the count shows 3 again.
        TextBox_DataCount.Text = _currentCol.ToString();
    }

    /// <summary>
    /// Selects a cell and then scrolls horizontally so that it is visible in the grid's enclosing
    /// ScrollViewer.
    /// </summary>
    private void SelectCellAndScrollIntoView(DataGrid dataGrid, DataGridViewModel vm, int row, int col)
    {
        DataGridHelper.SelectCell(dataGrid, row, col);
        ScrollCellIntoView(dataGrid, vm, row, col);
    }

    private static void ScrollCellIntoView(DataGrid dataGrid, DataGridViewModel vm, int row, int col)
    {
        // Indices outside the model's rows or the grid's columns are ignored, which covers a read
        // past the last column.
        if (row < 0 || row >= vm.Items.Count || col < 0 || col >= dataGrid.Columns.Count)
        {
            return;
        }

        dataGrid.ScrollIntoView(vm.Items[row], dataGrid.Columns[col]);
        // Runs at Loaded priority, after ScrollIntoView and layout have been processed, so the
        // column widths read below are current.
        dataGrid.Dispatcher.InvokeAsync(() =>
        {
            var scrollViewer = ControlHelper.FindParent<ScrollViewer>(dataGrid);
            if (scrollViewer is null)
            {
                return;
            }

            dataGrid.UpdateLayout();

            DataGridColumn targetColumn = dataGrid.Columns[col];
            // The column's left edge in grid coordinates is the row header width plus the widths
            // of all columns before it in display order.
            double left = dataGrid.RowHeaderActualWidth;
            foreach (DataGridColumn displayedColumn in dataGrid.Columns.OrderBy(c => c.DisplayIndex))
            {
                if (ReferenceEquals(displayedColumn, targetColumn))
                {
                    break;
                }
                left += displayedColumn.ActualWidth;
            }

            // Converts that edge into the ScrollViewer's coordinates, so it can be compared with
            // the visible viewport.
            Point viewportLeft = dataGrid.TransformToAncestor(scrollViewer).Transform(new Point(left, 0));
            double offset = scrollViewer.HorizontalOffset;

            // Keeps an 8-pixel margin on each side. For example, an edge at 500 with a column of
            // 60 in a 520-wide viewport ends at 560, which is more than 512, so the offset grows
            // by 500 + 60 − 520 + 8 = 48.
            if (viewportLeft.X < 8)
            {
                offset += viewportLeft.X - 8;
            }
            else if (viewportLeft.X + targetColumn.ActualWidth > scrollViewer.ViewportWidth - 8)
            {
                offset += viewportLeft.X + targetColumn.ActualWidth - scrollViewer.ViewportWidth + 8;
            }

            // Clamped at 0, so a column near the start never asks for a negative offset.
            scrollViewer.ScrollToHorizontalOffset(Math.Max(0, offset));
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Filters each typed character by checking the text as it would read after insertion. In the
    /// free edition, once the data count reaches 10, no more input is accepted.
    /// </summary>
    private void XYValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (App.Edition == Edition.Free_License && int.Parse(TextBox_DataCount.Text) >= 10)
        {
            e.Handled = true;
            return;
        }

        // For regex matching
        e.Handled = !_regexNumber.IsMatch(e.Text) && !_regexPoint.IsMatch(e.Text) && !_regexSign.IsMatch(e.Text);

        // Input passes the first check when it is all digits or contains the decimal separator or
        // a sign, so a typed letter is rejected here. What passes is judged below as a whole
        // number string.
        if (e.Handled)
        {
            return;
        }

        var dataGrid = (DataGrid)sender;
        var cell = dataGrid.CurrentCell;

        // Obtain the textbox within the cell
        if (cell.Column is DataGridTextColumn)
        {
            if (cell.Column.GetCellContent(cell.Item) is TextBox textBox)
            {
                // Get the entered string
                var text = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
                int caretIndex = textBox.SelectionStart;
                // The candidate text is the cell's current text with the input inserted at the
                // caret. The checks below run on that candidate.
                string displayAfter = text.Insert(caretIndex, e.Text);
                // Exclude when the input string is empty
                if (string.IsNullOrEmpty(displayAfter) || displayAfter == "-" || displayAfter == _numberFormat.NumberDecimalSeparator || displayAfter == "-" + _numberFormat.NumberDecimalSeparator)
                {
                    // Partial entries such as "", "-", the separator alone or minus and separator cannot parse
                    // yet but are allowed, so the user can go on typing.
                    return;
                }
                // When the string starts with "0"
                if (displayAfter.Length > 1 && displayAfter.StartsWith("0")
                    && !displayAfter.StartsWith("0" + _numberFormat.NumberDecimalSeparator))
                {
                    // Rejects leading zeros: "05" is refused, while "0", "0.5" (with "." as
                    // separator) and "-0.5" are accepted. The "-0" check below does the same for
                    // negatives, refusing "-05".
                    e.Handled = true;
                    return;
                }
                // When the string starts with "-0"
                if (displayAfter.Length > 2 && displayAfter.StartsWith("-0")
                    && !displayAfter.StartsWith("-0" + _numberFormat.NumberDecimalSeparator))
                {
                    e.Handled = true;
                    return;
                }
                // Parses with the culture's separator and the Float style. The candidate must be a
                // valid number before the range check.
                if (double.TryParse(displayAfter, System.Globalization.NumberStyles.Float, _numberFormat, out double displayAfterValue) == false)
                {
                    // When failed to parse the number
                    e.Handled = true;
                    return;
                }

                // Limit the value range (level: ±12, displacement: ±1000)
                if (_userInput.ValueType == Enums.ValueType.Level)
                {
                    // Level values are limited to ±12 and displacement values to ±1000, with both
                    // limits included. For example, typing "3" after "1" in level mode gives 13,
                    // and the key is refused.
                    if (displayAfterValue < -12 || 12 < displayAfterValue)
                    {
                        e.Handled = true;
                        return;
                    }
                }
                else if ( _userInput.ValueType == Enums.ValueType.Displacement )
                {
                    if( displayAfterValue< -1000 || 1000 < displayAfterValue )
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the count from its text box and stores it in the model on success. A non-number or a
    /// count below 1 is refused, and in the free edition so is a count above 10.
    /// </summary>
    private bool ValidateDataCountForCalculation()
    {
        if (!int.TryParse(TextBox_DataCount.Text, out int dataCount))
        {
            new CustomMessageBox(
                (string)FindResource("LR_Err103"),
                (string)FindResource("LR_ErrCat100"),
                CustomMessageBoxIcon.Error,
                CustomMessageBoxButton.OK)
                .ShowDialog();
            return false;
        }

        if (dataCount < 1 || (App.Edition == Edition.Free_License && dataCount > 10))
        {
            new CustomMessageBox(
                (string)FindResource("LR_Err102"),
                (string)FindResource("LR_ErrCat100"),
                CustomMessageBoxIcon.Error,
                CustomMessageBoxButton.OK)
                .ShowDialog();
            return false;
        }

        _userInput.DataCount = dataCount;
        return true;
    }

    /// <summary>
    /// On Enter, commits the edit and moves to the next column, but only if the current cell is not
    /// empty. An empty cell keeps the focus where it is.
    /// </summary>
    private void XYValue_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var dataGrid = (DataGrid)sender;
            DataGridViewModel dgvm;

            // The grid is chosen by name. The Y model is fetched through
            // EnsureYValueDataGridInitialized, so it exists even if the two-axis option has not
            // been checked.
            if (dataGrid.Name == "XValueDataGrid")
            {
                dgvm = _vmDataGridValue;
            }
            else if (dataGrid.Name == "YValueDataGrid")
            {
                dgvm = EnsureYValueDataGridInitialized();
            }
            else
            {
                throw new InvalidOperationException("This operation is not permitted.");
            }

            e.Handled = true;
            // Both the cell and the row are committed, so the view model holds the typed text
            // before GetItemString reads it.
            dataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            dataGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // The position is taken from the current cell. The column is its DisplayIndex, and the
            // generated columns are not reordered here.
            int row = dataGrid.Items.IndexOf(dataGrid.CurrentCell.Item);
            int col = dataGrid.CurrentCell.Column.DisplayIndex;

            if (dgvm.GetItemString(row, col) != "")
            {
                int newCol = col + 1;
                if (newCol >= dgvm.ColumnCount)
                {
                    return; // The last column remains
                }
                DataGridHelper.SelectCell(dataGrid, row, newCol, true);
                dataGrid.BeginEdit();
                dataGrid.ScrollIntoView(dgvm.Items[row], dataGrid.Columns[newCol]);

                // The count is updated only while the filled cells are contiguous. For example,
                // after values in columns 0 to 4 with no gaps, GetArray(0) has length 5 and the
                // count becomes 5.
                if (!dgvm.IsContainEmptyCellAtBetweenData())
                {
                    TextBox_DataCount.Text = dgvm.GetArray(0).GetLength(0).ToString();
                    _userInput.DataCount = int.Parse(TextBox_DataCount.Text);
                }
            }
        }
    }

    /// <summary>
    /// Click fires only for the user's own changes, so the model's value type changes only through
    /// the user or through the code that sets it directly.
    /// </summary>
    private void OnClickValueTypeButton(object sender, RoutedEventArgs e)
    {
        if (((RadioButton)sender).Name == "RadioButton_DisplacementValue")
        {
            _userInput.ValueType = Enums.ValueType.Displacement;
        }
        else
        {
            _userInput.ValueType = Enums.ValueType.Level;
        }
    }

    /// <summary>
    /// Changes the grid's row-header unit to match the value type: mm/M for level and um for
    /// displacement.
    /// </summary>
    private void OnCheckedValueTypeButton(object sender, RoutedEventArgs e)
    {
        if (!_pageLoaded)
        {
            return;
        }

        RadioButton rGroup = (RadioButton)sender;
        if (rGroup.Name == "RadioButton_LevelValue")
        {
            _vmDataGridValue.Items[0].Header = (string)FindResource("LR_Meas_MeasuredValue") + " [mm/M]";
        }
        else if (rGroup.Name == "RadioButton_DisplacementValue")
        {
            _vmDataGridValue.Items[0].Header = (string)FindResource("LR_Meas_MeasuredValue") + " [um]";
        }
    }

    /// <summary>
    /// Switching to the level disables the value-type buttons and both grids, and resets the button
    /// to "start measurement". Switching to keyboard enables them and sets the button to "display
    /// calculation result".
    /// </summary>
    private void OnClickInputModeButton(object sender, RoutedEventArgs e)
    {
        switch (((RadioButton)sender).Name)
        {
            case "RadioButton_LevelnicInput":
                // _keyboardInTwoAxis is fixed at true, so both grids are toggled together and the
                // result-type panel is left as it is.
                if (!_keyboardInTwoAxis)
                {
                    ControlHelper.SetEnabled(false, new FrameworkElement[] {
                            RadioButton_LevelValue,
                            RadioButton_DisplacementValue,
                            XValueDataGrid
                        });
                    RadioButton_LevelValue.IsChecked = true;
                    StackPanel_ResultType.IsEnabled = true;
                }
                else
                {
                    ControlHelper.SetEnabled(false, new FrameworkElement[] {
                        RadioButton_LevelValue,
                        RadioButton_DisplacementValue,
                        XValueDataGrid,
                        YValueDataGrid
                    });
                }
                // The button text is the state that NextStep_Click tests, so it is changed
                // together with the input mode.
                _userInput.InputMode = InputMode.Levelnic;
                NextStepButton.Content = _nextStepButtonMeasureStart;    // Change the button content (Start the measurement)
                break;
            case "RadioButton_KeyInput":
                if (!_keyboardInTwoAxis)
                {
                    ControlHelper.SetEnabled(true, new FrameworkElement[] {
                        RadioButton_LevelValue,
                        RadioButton_DisplacementValue,
                        XValueDataGrid
                    });
                    StackPanel_ResultType.IsEnabled = false;
                    RadioButton_OneAxis.IsChecked = true;
                }
                else
                {
                    ControlHelper.SetEnabled(true, new FrameworkElement[] {
                        RadioButton_LevelValue,
                        RadioButton_DisplacementValue,
                        XValueDataGrid,
                        YValueDataGrid
                    });
                }
                _userInput.InputMode = InputMode.Key;
                NextStepButton.Content = _nextStepButtonCalculateResult; // Change the button content (Display calculation result)
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The settings display is refreshed after OpenDialog returns, so any change to the COM port,
    /// model or timing is shown.
    /// </summary>
    private void OnClickLevelnicSettingButton(object sender, RoutedEventArgs e)
    {
        SettingsContainer.OpenDialog(SettingsContainer.ConfigSource.Levelnic);
        RefreshLevelnicSettings();
    }

    /// <summary>
    /// Re-read the Levelnic section settings and update the screen display.
    /// </summary>
    public void RefreshLevelnicSettings()
    {
        // Reads the configuration from the application properties again instead of keeping the
        // instance cached in the constructor, and throws if it is gone.
        _configInfo = Application.Current.Properties[ConfigInfo.AppPropsKey] is ConfigInfo configInfo
            ? configInfo
            : throw new NullReferenceException("App.ini properties not found.");

        // The "COM" prefix is removed because the markup shows it as a separate label. For
        // example, "COM3" is shown as "3".
        TextBlock_ComPort.Text = _configInfo.Levelnic.ComPort.Replace("COM", "");
        TextBlock_Levelnic.Text = _configInfo.Levelnic.YourLevelnic;
        // Timing 1 is shown as instruction from the level, and any other value as instruction from
        // the computer. This matches the two message handlers in NextStep_Click.
        TextBlock_AcqTiming.Text = (_configInfo.Levelnic.AcquisitionTiming == 1) ?
            (string)FindResource("LR_Meas_InstructionFromLevelnic") :
            (string)FindResource("LR_Meas_InstructionFromComputer");
    }

    /// <summary>
    ///  Handle the click event of the acquisition button
    /// </summary>
    /// <param name="sender">Instance of the button that was clicked</param>
    /// <param name="e">Standard event arguments</param>
    private void OnClickAcquireButton(object sender, RoutedEventArgs e)
    {
        // Commits the values from the last parsed device message, if that parse succeeded.
        // Otherwise it only sounds the error beep when that beep is enabled.
        if (_succeededReceive)
        {
            if (_configInfo.System.BeepAcquire)
            {
                Console.Beep(BeepFrequency_Acquire, BeepDuration_Acquire);
            }
            AddValueToCell(_receiveX, _receiveY);
            return;
        }

        if (_configInfo.System.BeepError)
        {
            Console.Beep(BeepFrequency_Error, BeepDuration_Error);
        }
    }

    /// <summary>
    /// Shows a copy cursor only when files are dragged over, and no effect for anything else.
    /// </summary>
    private void OnPreviewDragOverFilePathTextBox(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            e.Effects = System.Windows.DragDropEffects.Copy;
        else
            e.Effects = System.Windows.DragDropEffects.None;

        e.Handled = true;
    }

    private void XYValue_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetData(DataFormats.Text) is string)
        {
            var textData = e.DataObject.GetData(DataFormats.Text) as string;
            // Pasted text is accepted only when it is all digits. Text such as "1.5" or "-2" is
            // cancelled, even though those characters can be typed.
            if( !_regexNumber.IsMatch(textData) ) // for regex matching
            {
                e.CancelCommand();
            }
        }
    }

    private void Pitch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter moves focus to the next control instead of being handled by the text box.
            TraversalRequest tRequest = new(FocusNavigationDirection.Next);
            (sender as UIElement)?.MoveFocus(tRequest);
        }
    }

    private void Pitch_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var tb = (TextBox)sender;
        // Checks the text as it would read with the input inserted at the selection start. Input
        // that would not give an integer string is refused.
        string displayAfter = tb.Text.Insert(tb.SelectionStart, e.Text);
        e.Handled = !NumberHelper.IsIntegerStr(displayAfter);
    }

    private void Pitch_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(DataFormats.Text))
        {
            // Applies the same integer check to pasted text. A paste with no text format is
            // cancelled outright.
            if ((e.DataObject.GetData(DataFormats.Text) as string ?? "") is string textData)
            {
                var tb = (TextBox)sender;
                string displayAfter = tb.Text.Insert(tb.SelectionStart, textData);
                if(!NumberHelper.IsIntegerStr(displayAfter))
                {
                    e.CancelCommand();
                    return;
                }
            }
        }
        else
        {
            e.CancelCommand();
        }
    }

    private void Pitch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var tb = (TextBox)sender;
        if(int.TryParse(tb.Text, out int value))
        {
            // Only 10 to 1000, with both limits included, counts as a valid pitch. Anything else,
            // including text that is not an integer, stores -1 and highlights the box. For
            // example, "5" gives -1 and "250" gives 250.
            if(value < 10 || 1000 < value)
            {
                _userInput.Pitch = -1;
                tb.Background = HighlightColor;
            }
            else
            {
                _userInput.Pitch = value;
                tb.Background = DefaultColor;
            }
        }
        else
        {
            _userInput.Pitch = -1;
            tb.Background = HighlightColor;
        }
    }

    /// <summary>
    /// After confirmation, closes the serial link first and then returns the page to its starting
    /// state: level input, level values and one axis, with empty grids and fields.
    /// </summary>
    private void ClearData_Click(object sender, RoutedEventArgs e)
    {
        var result = CustomMessageBox.ShowMessage(
            (string)FindResource("LR_Msg001"),
            (string)FindResource("LR_MsgCat000"),
            CustomMessageBoxIcon.Question,
            CustomMessageBoxButton.YesNo);

        // YesNo CustomMessageBox
        if (CustomMessageBoxResult.Yes == result)
        {
            // Dispose the serial communication
            ReleaseCommunication();

            // Initialize the max number of data text box
            _measDataVm.FilePath = "";
            // Clearing the file path means the next load has to choose a file again.
            TextBox_DataCount.Text = "0";

            PitchTextBox.Text = "";
            PitchTextBox.Background = DefaultColor;

            // Levelnic input section
            TextBox_LevelnicValueX.Text = "";
            TextBox_LevelnicValueY.Text = "";
            NextStepButton.Content = _nextStepButtonMeasureStart; // Display _nextStepButtonMeasureStart
            Button_Acquire.IsEnabled = false;
            StackPanel_LevelnicInput.IsEnabled = false;

            // Clear all values in  the data grid
            _currentIndex = 0;
            // The reading position, the correction flag and the last parsed reading are reset, so
            // a new measurement starts at column 0.
            _currentCol = 0;
            _isSelectingCell = false;
            _isCorrectingPreviousCell = false;
            _commError = false;
            _succeededReceive = false;
            _receiveX = "";
            _receiveY = null;
            _vmDataGridValue.AllClearCell();
            _vmDataGridValueY?.AllClearCell();
            XValueDataGrid.DataContext = _vmDataGridValue;
            XValueDataGrid.Items.Refresh();
            YValueDataGrid.Items.Refresh();
            XValueDataGrid.SelectedCells.Clear();
            YValueDataGrid.SelectedCells.Clear();
            // The Y grid is hidden through opacity only, so it keeps its space in the layout. Its
            // model stays built and has just been cleared.
            Label_AxisY.Opacity = 0;
            ScrollViewer_ValueY.Opacity = 0;

            // Initialize edit item
            _userInput = new UserInputModel();
            // These assignments run after the model has been replaced, so Checked handlers they
            // trigger update the new model.
            RadioButton_LevelnicInput.IsChecked = true; // Enter measurement data using Levelnic
            RadioButton_LevelValue.IsChecked = true;    // Value type is "Level"
            RadioButton_OneAxis.IsChecked = true;       // Result type is "One-axis"
            // The guard keeps the emptied work-info fields from being copied back through
            // WorkInfoControl_WorkInfoTextChanged.
            _isUpdatingWorkInfoUi = true;
            try
            {
                _workInfoVm.WorkName = "";
                _workInfoVm.WorkNumber = "";
                _workInfoVm.Measurer = "";
                _workInfoVm.Comment = "";
            }
            finally
            {
                _isUpdatingWorkInfoUi = false;
            }

            // Enable the UI
            ControlHelper.SetEnabled(true,
                StackPanel_InputMode,
                Button_LevelnicSettings,
                StackPanel_ValueType,
                StackPanel_ResultType,
                PitchTextBox,
                XValueDataGrid,
                WorkInfoControl);

            // This runs after the enable call above. XValueDataGrid appears in both lists, so it
            // ends up disabled, the same as the value-type buttons, the level panel and the Y
            // grid.
            ControlHelper.SetEnabled(false,
                RadioButton_LevelValue,
                RadioButton_DisplacementValue,
                StackPanel_LevelnicInput,
                XValueDataGrid,
                YValueDataGrid);

            // Undoes the read-only flag that level measurement sets on the grid.
            XValueDataGrid.IsReadOnly = false;
            YValueDataGrid.IsReadOnly = false;
        }
    }

    /// <summary>
    /// Saving is refused in the free edition. Otherwise the file is written to the path chosen in
    /// the dialog.
    /// </summary>
    private void SaveData_Click(object sender, RoutedEventArgs e)
    {
        if (App.Edition == Edition.Free_License)
        {
            CustomMessageBox.ShowMessage(
                (string)FindResource("LR_Err001"),
                (string)FindResource("LR_ErrCat000"),
                CustomMessageBoxIcon.Error,
                CustomMessageBoxButton.OK);
            return;
        }

        string filePath = OpenSaveDialog();
        if (filePath == "")
        {
            return;
        }

        // The model takes the current X grid contents just before saving, so the file contains
        // what is on screen.
        _userInput.MeasuredData = _vmDataGridValue.GetArray(0);

        var dataManager = new MeasureDataManager(MeasureDataManager.Measurement.Straightness)
        {
            FilePath = filePath,
            StraightnessUserInputModel = _userInput
        };
        dataManager.SaveData();
    }

    private void OnTextChangedWorkInfoTextBox(object sender, TextChangedEventArgs e)
    {
        var tb = (TextBox)sender;
        switch (tb.Name)
        {
            case "TextBox_WorkName":
                _userInput.WorkInfo.WorkName = tb.Text;
                break;
            case "TextBox_WorkNumber":
                _userInput.WorkInfo.WorkNumber = tb.Text;
                break;
            case "TextBox_Measurer":
                _userInput.WorkInfo.Measurer = tb.Text;
                break;
        }
    }

    /// <summary>
    /// Enables loading only for an existing file with a .SID or .JSON extension, compared
    /// case-insensitively. Because &amp;&amp; binds tighter than ||, a missing file is refused
    /// whatever its extension: a "data.json" that does not exist still disables the button.
    /// </summary>
    private void OnTextChangedFilePathTextBox(object sender, TextChangedEventArgs e)
    {
        var tb = (TextBox)sender;

        // Check file extension (case-insensitive)
        if (System.IO.Path.GetExtension(tb.Text).ToUpper() != ".SID" &&
            System.IO.Path.GetExtension(tb.Text).ToUpper() != ".JSON" ||
            !System.IO.File.Exists(tb.Text))
        {
            _measDataVm.LoadButtonEnabled = false;
        }
        else
        {
            _measDataVm.LoadButtonEnabled = true;
        }
    }

    /// <summary>
    /// In level mode, keeps the selection on _currentCol or the column just before it. Clicking
    /// column n−1 starts a correction. During a correction, clicking column n+1 cancels it.
    /// </summary>
    private void XYValue_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        void RestoreSelection(DataGrid dataGrid)
        {
            if (dataGrid.Columns.Count == 0)
            {
                return;
            }

            // The flag makes the SelectedCellsChanged event raised by this programmatic selection
            // return at once, so the handler does not run again. The column is clamped to the last
            // column once all cells are full.
            _isSelectingCell = true;
            int col = Math.Min(_currentCol, dataGrid.Columns.Count - 1);
            DataGridHelper.SelectCell(dataGrid, 0, col);
            _isSelectingCell = false;
        }

        // Keyboard input may select any cell, so only level mode restricts the selection.
        if (_isSelectingCell || _userInput.InputMode == InputMode.Key)
        {
            return;
        }

        var dataGrid = (DataGrid)sender;

        if (dataGrid.SelectedCells.Count == 0)
        {
            return;
        }

        var cell = dataGrid.SelectedCells.First();
        int col2 = dataGrid.Columns.IndexOf(cell.Column);

        // During a correction, re-selecting the same column is allowed. For example, after
        // stepping back from 3 to 2, clicking column 3 restores _currentCol to 3 and ends the
        // correction. Any other column snaps back.
        if (_isCorrectingPreviousCell)
        {
            if (col2 == _currentCol)
            {
                return;
            }
            if (col2 == _currentCol + 1)
            {
                _currentCol = col2;
                _isCorrectingPreviousCell = false;
                return;
            }
            RestoreSelection(dataGrid);
            return;
        }

        // Stepping back is limited to one column before the next empty one. Any other column than
        // _currentCol snaps the selection back.
        if (col2 == _currentCol - 1)
        {
            _currentCol = col2;
            _isCorrectingPreviousCell = true;
            return;
        }
        if (col2 != _currentCol)
        {
            RestoreSelection(dataGrid);
        }
    }

    /// <summary>
    /// Ignored before the page has loaded, so the IsChecked default in the markup does not change
    /// the model. Two-axis builds the Y grid before showing it.
    /// </summary>
    private void OnCheckedResultMode(object sender, RoutedEventArgs e)
    {
        if (!_pageLoaded)
        {
            return;
        }

        switch (((RadioButton)sender).Name)
        {
            case "RadioButton_OneAxis":
                // The Y section is hidden and shown through opacity only, so its space in the
                // layout does not change.
                Label_AxisY.Opacity = 0;
                ScrollViewer_ValueY.Opacity = 0;
                _userInput.ResultType = StraightnessResultType.OneAxis;
                break;
            case "RadioButton_TwoAxis":
                EnsureYValueDataGridInitialized();
                Label_AxisY.Opacity = 1;
                ScrollViewer_ValueY.Opacity = 1;
                _userInput.ResultType = StraightnessResultType.TwoAxis;
                break;
            default:
                break;
        }
    }

    #endregion

    #region Constants

    /// <summary>
    /// DefaultColor is used for a valid pitch and HighlightColor for an invalid one. Clear also
    /// restores DefaultColor.
    /// </summary>
    private static readonly Brush DefaultColor = (Brush)(new BrushConverter()).ConvertFromString("#fff8f8f8");
    private static readonly Brush HighlightColor = (Brush)(new BrushConverter()).ConvertFromString("#80ff8178");

    #endregion
}
