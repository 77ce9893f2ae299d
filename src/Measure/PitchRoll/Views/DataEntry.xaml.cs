/*
 * Runs a WPF page that gathers pitch and roll measurement input into the UserInputModel in
 * _userInput, taken from a loaded file, from keyboard entry in the data grid or from a digital
 * level over a serial port. Radio buttons and text boxes write into _userInput through Checked and
 * TextChanged handlers, which do nothing until Page_Loaded sets _pageLoaded. Loading a file copies
 * the stored model, pushes it back into the controls with UpdateUiFromModel, then disables
 * editing. NextStep_Click reads its own button text as a step marker: the start label opens the
 * serial port, any other label copies the grid into the model (a loaded file's data is kept),
 * calculates and navigates to Results. The serial receive handlers and Acquisition_Click share the
 * last parsed reading through _commRec.
 */
using Talrovel.Common;
using Talrovel.Common.Helpers;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Common.ViewModels;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Measure.PitchRoll.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talrovel.Resources.UserControls.ViewModels;
using ValueType = Talrovel.Enums.ValueType;

namespace Talrovel.Measure.PitchRoll.Views
{
    /// <summary>
    /// Interaction logic for DataEntry.xaml
    /// </summary>
    public partial class DataEntry : Page
    {
        /// <summary>
        /// Background for a feed pitch, split or roll length box whose text parsed as an integer
        /// and falls inside its allowed range.
        /// </summary>
        private static readonly Brush DefaultColor
            = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");

        /// <summary>
        /// Background for those boxes when the text is not an integer or is out of range; the
        /// matching model field is set to -1 at the same time.
        /// </summary>
        private static readonly Brush HighlightColor
            = (Brush)new BrushConverter().ConvertFromString("#80ff8178");

        /// <summary>
        /// The four beep constants go to Console.Beep, which takes a frequency in hertz and a
        /// duration in milliseconds; the error tone is higher and three times longer than the
        /// acquire tone.
        /// </summary>
        private const int BeepFrequency_Acquire = 840;
        private const int BeepDuration_Acquire = 250;
        private const int BeepFrequency_Error = 1500;
        private const int BeepDuration_Error = 750;

        /// <summary>
        /// Working model for the whole page; handlers write into it, file loads overwrite its
        /// fields, and ClearData_Click swaps in a new instance, so never cache a reference to it.
        /// </summary>
        private UserInputModel _userInput;
        private readonly ConfigInfo _configInfo;
        private bool _pageLoaded = false;
        private bool _viewMode = false;
        /// <summary>
        /// Backs the load control; its FilePath decides whether a load runs, and the path-taking
        /// constructor presets it.
        /// </summary>
        private readonly LoadMeasureDataViewModel _measDataVm = new();
        /// <summary>
        /// Open serial link to the level, or null when none is open; it is created only in
        /// BeginSerialCommunication and released through ReleaseCommunication.
        /// </summary>
        private SerialPortStreamCommunication? _comm = null;
        private bool _commError = false;
        /// <summary>
        /// Last reading parsed from the serial port, written by the receive handlers and read by
        /// Acquisition_Click to pick which beep to play.
        /// </summary>
        private (string XValue, string YValue, bool ConvertSuccess) _commRec;
        /// <summary>
        /// Level model chosen by SetUseLevelnic and passed to the parser for every received
        /// message, so it must be set before the port opens.
        /// </summary>
        private LevelnicFamily _useLevelnic;

        private readonly WorkInfoInputViewModel _workInfoVm = new();
        private DataGridViewModel _dataGridVm;

        /// <summary>
        /// Both button labels are read from resources once and compared later by string equality in
        /// NextStep_Click, so the label shown on NextStepButton doubles as the page's step state.
        /// </summary>
        private readonly string _nextStepButtonMeasureStart;
        private readonly string _nextStepButtonCalculateResult;

        public DataEntry()
        {
            // The page starts invisible and Page_Loaded fades it in once the dispatcher is idle.
            this.Opacity = 0;
            // Radio buttons marked IsChecked in the XAML raise Checked while InitializeComponent
            // runs, before _userInput exists; the _pageLoaded guard in each handler keeps them
            // from touching it.
            InitializeComponent();

            _userInput = new();

            // 全体設定情報を取得
            try
            {
                // A missing or mistyped application property becomes an exception here, so the
                // catch below handles both the same way.
                _configInfo = Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo
                    ?? throw new NullReferenceException("The specified key was not present in the properties collection.");
            }
            catch (Exception ex)
            {
                // An empty ConfigInfo is used on failure so the page still builds, and the user
                // sees the error message with the exception text appended.
                _configInfo = new();
                new CustomMessageBox($"{FindResource("LR_Err000")}{Environment.NewLine}{ex.Message}",
                    (string)FindResource("LR_ErrCat000"),
                    CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK).ShowDialog();
            }

            WorkInfoControl.DataContext = _workInfoVm;
            LoadDataControl.DataContext = _measDataVm;
            // The load control raises LoadFileClicked with its view model; the same handler is
            // reused by the path-taking constructor.
            LoadDataControl.LoadFileClicked += LoadDataControl_LoadFileClicked;
            WorkInfoControl.WorkInfoTextChanged += WorkInfoControl_WorkInfoTextChanged;
            _measDataVm.Ext = "json";
            LoadDataControl.ExtFilter = "*.json";

            // The grid view model gets row headers X and Y, one row per axis of the two-axis
            // reading.
            _dataGridVm = new(2, 2);
            _dataGridVm.SetRowHeader(string.Empty, new string[] { "X", "Y" });

            DataGridHelper.GenerateColumns(ValueDataGrid, _dataGridVm.ColumnCount, 2, 0);
            ValueDataGrid.DataContext = _dataGridVm;
            // Columns are generated in code from the view model's column count because the XAML
            // DataGrid turns off automatic columns.
            ValueDataGrid.ItemsSource = _dataGridVm.Items;

            // FindResource casts here assume both keys hold strings; a missing key throws during
            // construction.
            _nextStepButtonMeasureStart = (string)FindResource("LR_Sys_StartMeas");
            _nextStepButtonCalculateResult = (string)FindResource("LR_Sys_DisplayCalcResult");
        }

        /// <summary>
        /// Opens the page with a file already chosen and loads it once the page is shown.
        /// </summary>
        public DataEntry(string loadFilePath)
            : this()
        {
            _measDataVm.FilePath = loadFilePath;
            // This handler is added after the XAML Loaded handler that InitializeComponent
            // attached, so Page_Loaded runs first and _pageLoaded is already true when the loaded
            // values flow back through the Checked and TextChanged handlers.
            this.Loaded += (_, _) => this.LoadDataControl_LoadFileClicked(this, _measDataVm);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // description：トランジション
            this.Dispatcher.BeginInvoke(() =>
            {
                // Queued at ApplicationIdle so the fade starts only after layout and rendering of
                // the freshly loaded page have settled.
                this.BeginAnimation(OpacityProperty, Talrovel.Views.MainWindow.TransitionFadeIn);
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            // description：ヘッダーのコンテンツを差し替え
            Talrovel.Views.PageContainer.Current.ResetHeaderContents();
            // The header is reset before setting it so content left by a previous page does not
            // remain.
            Talrovel.Views.PageContainer.Current.SetHeaderContents("PitchRoll");

            // LevelnicとRS232C情報の表示部分
            ComPortTextBlock.Text = _configInfo.Levelnic.ComPort.Replace("COM", string.Empty);
            // The COM text block shows only the port number, for example a configured "COM3"
            // becomes "3".
            LevelnicTextBlock.Text = _configInfo.Levelnic.YourLevelnic;
            // An AcquisitionTiming of 1 shows one instruction text and any other value shows the
            // other; BeginSerialCommunication branches on the same value.
            AcqTimingTextBlock.Text = _configInfo.Levelnic.AcquisitionTiming == 1
                ? (string)FindResource("LR_Meas_InstructionFromLevelnic")
                : (string)FindResource("LR_Meas_InstructionFromComputer");

            // 概要図の片側測定ラジオボタンテキスト更新
            if (_configInfo.PitchRoll.MachineShape == 1)
            {
                // MachineShape 1 or 2 relabels the second axis button; any other value keeps the
                // XAML label, and MeasureAxis_Checked then leaves the axis unset for that button.
                AnotherAxisRadioButton.Content =
                    FindResource("LR_Pr_YAxisPitchingRolling");
            }
            else if (_configInfo.PitchRoll.MachineShape == 2)
            {
                AnotherAxisRadioButton.Content =
                    FindResource("LR_Pr_ZAxisPitchingRolling");
            }

            // Set last, so handlers triggered while the page is still being set up stay inert.
            _pageLoaded = true;
            Serilog.Log.Information("Loaded PitchRoll entry page.");
        }

        /// <summary>
        /// Closes any open serial link when the page leaves, so the port is not held after
        /// navigation.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            ReleaseCommunication();
        }

        private void ReleaseCommunication()
        {
            // Nulling after disposal lets later calls and checks treat the page as having no link.
            _comm?.Dispose();
            _comm = null;
        }

        /// <summary>
        /// Refuses to load under the demo edition, does nothing when no file path is set, and
        /// otherwise copies a stored model into the page and switches it to read-only viewing.
        /// </summary>
        private void LoadDataControl_LoadFileClicked(object? sender, LoadMeasureDataViewModel e)
        {
            // ライセンスが有効かどうかを確かめて読み込みを制限
            if (App.Edition == Edition.Demo)
            {
                CustomMessageBox.ShowMessage((string)FindResource("LR_Err001"),
                    (string)FindResource("LR_ErrCat000"),
                    CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
                return;
            }

            // An empty path, as left by ClearData_Click, means no file was chosen and the click is
            // ignored.
            if (_measDataVm.FilePath != string.Empty)
            {
                MeasureDataManager dataManager = new(MeasureDataManager.Measurement.PitchRoll)
                {
                    FilePath = _measDataVm.FilePath
                };
                // LoadData reports success as a bool and the loaded content is then read from the
                // static MeasureDataManager.PitchRollData, not from this instance.
                if (dataManager.LoadData())
                {
                    PitchRollDataGroup pitchDg = MeasureDataManager.PitchRollData;
                    // Each enum field must be set in the file; a None throws, and fields checked
                    // before it have already been copied into _userInput.
                    if (pitchDg.UserInput.InputMode != InputMode.None)
                    {
                        _userInput.InputMode = pitchDg.UserInput.InputMode;
                    }
                    else
                        throw new InvalidOperationException("\"InputMode\" is None.");

                    if (pitchDg.UserInput.ValueType != ValueType.None)
                    {
                        _userInput.ValueType = pitchDg.UserInput.ValueType;
                    }
                    else
                        throw new InvalidOperationException("\"ValueType\" is None.");

                    if (pitchDg.UserInput.MeasureAxis != Axis.None)
                    {
                        _userInput.MeasureAxis = pitchDg.UserInput.MeasureAxis;
                    }
                    else
                        throw new InvalidOperationException("\"MeasureAxis\" is None.");

                    if (pitchDg.UserInput.MeasureTarget != MachineToolStructure.None)
                    {
                        _userInput.MeasureTarget = pitchDg.UserInput.MeasureTarget;
                    }
                    else
                        throw new InvalidOperationException("\"MeasureTarget\" is None.");

                    _userInput.FeedPitch = pitchDg.UserInput.FeedPitch;
                    _userInput.Split = pitchDg.UserInput.Split;
                    // The property name is spelled PitchLegnth on the model and must be kept as
                    // is.
                    _userInput.PitchLegnth = pitchDg.UserInput.PitchLegnth;
                    _userInput.RollLength = pitchDg.UserInput.RollLength;
                    _userInput.MeasuredData = pitchDg.UserInput.MeasuredData;
                    _userInput.WorkInfo = pitchDg.UserInput.WorkInfo;

                    // Setting the controls here raises their Checked and TextChanged handlers,
                    // which validate the values again; a stored feed pitch of 30, for example,
                    // turns the box highlighted and resets FeedPitch to -1.
                    UpdateUiFromModel();

                    // The loaded readings fill the grid that the split has just sized, so the next
                    // step and saving read them back from it.
                    for (int i = 0; i < Math.Min(_dataGridVm.RowCount, _userInput.MeasuredData.GetLength(0)); i++)
                    {
                        for (int j = 0; j < Math.Min(_dataGridVm.ColumnCount, _userInput.MeasuredData.GetLength(1)); j++)
                        {
                            _dataGridVm.SetItemString(i, j, _userInput.MeasuredData[i, j].ToString());
                        }
                    }

                    // After a load the next step is showing results, never starting a new serial
                    // measurement.
                    NextStepButton.Content = _nextStepButtonCalculateResult;

                    // Every input control is disabled so the loaded data is only viewed;
                    // ClearData_Click re-enables them.
                    ControlHelper.SetEnabled(false,
                        InputModeStackPanel, LevelnicConfigButton,
                        ValueTypeStackPanel, MeasureAxisStackPanel, MeasureTargetStackPanel,
                        FeedPitchTextBox, SplitTextBox, RollLengthTextBox,
                        ValueDataGrid, WorkInfoControl);

                    _viewMode = true;

                    // 計測データディレクトリを記録 最終読み込みファイル情報を記録 最近の作業情報を記録
                    LoadDataControl.RecordLoadedFile(MeasureDataManager.Measurement.PitchRoll, _userInput.WorkInfo);
                }
                else
                {
                    // Shows the manager's own error text when it has one, otherwise a generic load
                    // error.
                    ShowLoadDataError(dataManager);
                }
            }
        }

        private void ShowLoadDataError(MeasureDataManager dataManager)
        {
            CustomMessageBox.ShowMessage(string.IsNullOrEmpty(dataManager.LoadErrorMessage)
                ? (string)FindResource("LR_Err303")
                : dataManager.LoadErrorMessage,
                (string)FindResource("LR_ErrCat300"),
                CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
        }

        /// <summary>
        /// Copies only fields that changed from the work info control into the model; the control's
        /// Comment maps to the model's Description.
        /// </summary>
        private void WorkInfoControl_WorkInfoTextChanged(object? sender, WorkInfoInputViewModel e)
        {
            if (_userInput.WorkInfo.WorkName != e.WorkName)
            {
                _userInput.WorkInfo.WorkName = e.WorkName;
            }
            if (_userInput.WorkInfo.WorkNumber != e.WorkNumber)
            {
                _userInput.WorkInfo.WorkNumber = e.WorkNumber;
            }
            if (_userInput.WorkInfo.Measurer != e.Measurer)
            {
                _userInput.WorkInfo.Measurer = e.Measurer;
            }
            if (_userInput.WorkInfo.Description != e.Comment)
            {
                _userInput.WorkInfo.Description = e.Comment;
            }
        }

        /// <summary>
        /// 測定モードを設定するイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void InputMode_Checked(object sender, RoutedEventArgs e)
        {
            // Skipped before Page_Loaded so XAML defaults and constructor setup do not overwrite
            // _userInput.
            if (!_pageLoaded)
            {
                return;
            }
            // The Tag string set in the XAML selects the mode; an unknown tag changes nothing.
            switch (((RadioButton)sender).Tag as string)
            {
                case "LevelnicInput":
                    _userInput.InputMode = InputMode.Levelnic;
                    NextStepButton.Content = _nextStepButtonMeasureStart;
                    // Level readings come from the level itself, so Level is forced and the value
                    // type choice is locked while this mode is active.
                    LevelRadioButton.IsChecked = true;
                    ValueTypeStackPanel.IsEnabled = false;
                    break;
                case "KeyboardInput":
                    _userInput.InputMode = InputMode.Key;
                    // Keyboard entry goes straight to results, so the button shows the result
                    // label instead of the start label.
                    NextStepButton.Content = _nextStepButtonCalculateResult;
                    ValueTypeStackPanel.IsEnabled = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// ダイアログを開きLEVELNICの通信設定画面を開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LevelnicConfig_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, so the lines below run after it closes and repeat the display
            // logic from Page_Loaded with the current config values.
            Talrovel.Views.Settings.SettingsContainer.OpenDialog(Talrovel.Views.Settings.SettingsContainer.ConfigSource.Levelnic);

            // 設定情報内容をコントロールに反映する
            ComPortTextBlock.Text = _configInfo.Levelnic.ComPort.Replace("COM", string.Empty);
            LevelnicTextBlock.Text = _configInfo.Levelnic.YourLevelnic;
            AcqTimingTextBlock.Text = _configInfo.Levelnic.AcquisitionTiming == 1
                ? (string)FindResource("LR_Meas_InstructionFromLevelnic")
                : (string)FindResource("LR_Meas_InstructionFromComputer");
        }

        /// <summary>
        /// 測定値の種類をユーザーの意思で指定するときのイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ValueType_Checked(object sender, RoutedEventArgs e)
        {
            // Unlike the other radio handlers, an unknown tag here throws instead of being
            // ignored.
            if (!_pageLoaded)
            {
                return;
            }
            var radio = (RadioButton)sender;
            _userInput.ValueType = (radio.Tag as string) switch
            {
                "LevelValue" => ValueType.Level,
                "DisplacementValue" => ValueType.Displacement,
                _ => throw new InvalidOperationException("Invalid tag."),
            };
        }

        /// <summary>
        /// ピッチング測定かローリング測定かどうかを判断する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MeasureAxis_Checked(object sender, RoutedEventArgs e)
        {
            // X maps directly; the second button maps to Y or Z according to MachineShape, and any
            // other shape leaves MeasureAxis unchanged.
            if (!_pageLoaded)
            {
                return;
            }
            switch (((RadioButton)sender).Tag as string)
            {
                case "XAxis":
                    _userInput.MeasureAxis = Axis.X;
                    break;
                case "AnotherAxis":
                    if (_configInfo.PitchRoll.MachineShape == 1)
                    {
                        _userInput.MeasureAxis = Axis.Y;
                    }
                    else if (_configInfo.PitchRoll.MachineShape == 2)
                    {
                        _userInput.MeasureAxis = Axis.Z;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 送りピッチ変更時のイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FeedPitch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Accepts integers from 50 to 2000 inclusive; anything else, including empty text,
            // highlights the box and stores -1 as a marker for invalid.
            if (!_pageLoaded)
            {
                return;
            }
            var TB = (TextBox)sender;
            if (int.TryParse(TB.Text, out int value))
            {
                if (value < 50 || value > 2000)
                {
                    TB.Background = HighlightColor;
                    _userInput.FeedPitch = -1;
                }
                else
                {
                    TB.Background = DefaultColor;
                    _userInput.FeedPitch = value;
                    // Pitch length is recomputed only after a valid value, since ApplyPitchLength
                    // skips while either input is -1.
                    ApplyPitchLength();
                }
            }
            else
            {
                TB.Background = HighlightColor;
                _userInput.FeedPitch = -1;
            }
        }

        /// <summary>
        /// 分割数変更時のイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Split_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Accepts a division count from 1 to 50 inclusive and otherwise stores -1 the same way
            // as feed pitch.
            if (!_pageLoaded)
            {
                return;
            }
            var TB = (TextBox)sender;
            if (int.TryParse(TB.Text, out int value))
            {
                if (value < 1 || value > 50)
                {
                    TB.Background = HighlightColor;
                    _userInput.Split = -1;
                }
                else
                {
                    TB.Background = DefaultColor;
                    _userInput.Split = value;
                    ApplyPitchLength();
                    ResizeDataGrid(value);
                }
            }
            else
            {
                TB.Background = HighlightColor;
                _userInput.Split = -1;
            }
        }

        /// <summary>
        /// Makes the grid anew for an accepted split: the X and Y readings of one side, then of the
        /// other, each of Split + 1 points, as the calculation reads them. Typed values are dropped.
        /// </summary>
        private void ResizeDataGrid(int split)
        {
            _dataGridVm = new(4, split + 1);
            _dataGridVm.SetRowHeader(string.Empty, new string[] { "X", "Y", "X", "Y" });
            DataGridHelper.GenerateColumns(ValueDataGrid, _dataGridVm.ColumnCount, 2, 0);
            ValueDataGrid.DataContext = _dataGridVm;
            ValueDataGrid.ItemsSource = _dataGridVm.Items;
        }

        /// <summary>
        /// ローリング位置決め間隔を変更したときのイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RollLength_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same 50 to 2000 range and -1 marker as feed pitch, but roll length does not feed
            // into the pitch length.
            if (!_pageLoaded)
            {
                return;
            }
            var TB = (TextBox)sender;
            if (int.TryParse(TB.Text, out int value))
            {
                if (value < 50 || value > 2000)
                {
                    TB.Background = HighlightColor;
                    _userInput.RollLength = -1;
                }
                else
                {
                    TB.Background = DefaultColor;
                    _userInput.RollLength = value;
                }
            }
            else
            {
                TB.Background = HighlightColor;
                _userInput.RollLength = -1;
            }
        }

        /// <summary>
        /// データセーブのクリックイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveData_Click(object sender, RoutedEventArgs e)
        {
            // ファイルパスを取得
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = App.GetResource("LR_File_SaveAs"),
                Filter = $"{App.GetResource("LR_File_JsonFiles")} (*.json)|*.json|{App.GetResource("LR_File_AllFiles")} (*.*)|*.*",
                DefaultExt = "json",
                FileName = $"pr_{DateTime.Now:yyyyMMddHHmmss}.json"
            };

            // ShowDialog returns a nullable bool, so cancelling or closing the dialog skips the
            // save.
            if (saveFileDialog.ShowDialog() is true)
            {
                string filePath = saveFileDialog.FileName;

                // データ取得と処理: an empty cell is reported instead of failing to parse.
                if (!SetMeasuredData()) return;

                // 保存処理
                MeasureDataManager pitchRollDataManager = new(MeasureDataManager.Measurement.PitchRoll)
                {
                    FilePath = filePath, PitchRollInput = _userInput
                };
                pitchRollDataManager.SaveData();
            }
        }

        /// <summary>
        /// The button label is the step marker: with the start label and level input it checks the
        /// level model and opens the port; in any other case it validates the grid, calculates from
        /// _userInput and navigates to Results.
        /// </summary>
        private async void NextStep_Click(object sender, RoutedEventArgs e)
        {
            // Levelnic経由の計測開始の場合、計測ボードのセットアップを行う
            if (_userInput.InputMode == InputMode.Levelnic && (string)NextStepButton.Content == _nextStepButtonMeasureStart)
            {
                // Stops before any port is opened when the configured level is not a supported
                // two-axis model.
                if (!SetUseLevelnic()) return;
            }

            // キー入力の場合 または Levelnic経由での算出結果表示指示の場合は これまでの測定値に対する次ステップに進むので、測定値を取得する
            if (_userInput.InputMode == InputMode.Key || _userInput.InputMode == InputMode.Levelnic && (string)NextStepButton.Content == _nextStepButtonCalculateResult)
            {
                // A gap between entered values stops the step here with an error message.
                if (!SetMeasuredData()) return;
            }

            if (_userInput.InputMode == InputMode.Levelnic)
            {
                if ((string)NextStepButton.Content == _nextStepButtonMeasureStart)
                {
                    // ComPortと繋ぐ
                    _commError = !BeginSerialCommunication(_configInfo.Levelnic.AcquisitionTiming);
                    if (!_commError)
                    {
                        NextStepButton.Content = _nextStepButtonCalculateResult;
                    }
                }
                else
                {
                    await ShowResultsAsync();
                }
            }
            else
            {
                await ShowResultsAsync();
            }
        }

        /// <summary>
        /// Calculates with the left side as reference and navigates to Results, or shows an error
        /// and stays when the data do not hold four rows of Split + 1 points.
        /// </summary>
        private async Task ShowResultsAsync()
        {
            if (_userInput.Split < 1 || _userInput.MeasuredData.GetLength(0) < 4 || _userInput.MeasuredData.GetLength(1) <= _userInput.Split)
            {
                new CustomMessageBox((string)FindResource("LR_Err102"),
                    (string)FindResource("LR_ErrCat100"),
                    CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK).ShowDialog();
                return;
            }
            var results = new Measure.PitchRoll.Logics.Calculation(_userInput).ExecuteAllCalculation(1);
            // Both navigation paths fade the page out before navigating, so the transition
            // finishes before Results replaces it.
            await Talrovel.Views.PageTransition.FadeOutAsync(this);
            this.NavigationService.Navigate(new Results(_userInput, results));
        }

        /// <summary>
        /// After confirmation, resets the controls, the grid, the work info and the model, and
        /// leaves edit mode.
        /// </summary>
        private void ClearData_Click(object sender, RoutedEventArgs e)
        {
            if (CustomMessageBoxResult.Yes ==
                CustomMessageBox.ShowMessage(
                    (string)FindResource("LR_Msg001"),
                        (string)FindResource("LR_MsgCat000"),
                        CustomMessageBoxIcon.Question, CustomMessageBoxButton.YesNo))
            {
                _measDataVm.FilePath = string.Empty;
                // These resets raise the Checked and TextChanged handlers, which write to the old
                // _userInput; that instance is replaced a few lines below.
                LevelnicRadioButton.IsChecked = true;
                LevelRadioButton.IsChecked = true;
                FeedPitchTextBox.Text = string.Empty;
                SplitTextBox.Text = string.Empty;
                RollLengthTextBox.Text = string.Empty;
                PitchLengthTextBox.Text = string.Empty;
                _dataGridVm.AllClearCell();
                ValueDataGrid.DataContext = _dataGridVm;

                _workInfoVm.WorkName = string.Empty;
                _workInfoVm.WorkNumber = string.Empty;
                _workInfoVm.Measurer = string.Empty;
                _workInfoVm.Comment = string.Empty;

                _userInput = new();

                // All controls are enabled first and the grid is then disabled again, so after a
                // clear the grid starts locked while the level input mode is selected.
                ControlHelper.SetEnabled(true,
                    InputModeStackPanel, LevelnicConfigButton,
                    ValueTypeStackPanel, MeasureAxisStackPanel, MeasureTargetStackPanel,
                    FeedPitchTextBox, SplitTextBox, RollLengthTextBox,
                    ValueDataGrid, WorkInfoControl);

                ControlHelper.SetEnabled(false,
                    ValueDataGrid);

                _viewMode = false;
            }
        }

        /// <summary>
        /// 値取込ボタンのクリックイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Acquisition_Click(object sender, RoutedEventArgs e)
        {
            // Only sounds a beep based on the last parsed reading; the values themselves were
            // already placed in the X and Y boxes by the receive handler.
            if (_commRec.ConvertSuccess)
            {
                if (_configInfo.System.BeepAcquire)
                {
                    Console.Beep(BeepFrequency_Acquire, BeepDuration_Acquire);
                }
            }
            else
            {
                if (_configInfo.System.BeepError)
                {
                    Console.Beep(BeepFrequency_Error, BeepDuration_Error);
                }
            }
        }

        /// <summary>
        /// モデルの内容をUIに反映する
        /// </summary>
        private void UpdateUiFromModel()
        {
            // None values are skipped so a partly filled model leaves the matching controls as
            // they are.
            if (_userInput.InputMode != InputMode.None)
            {
                if (_userInput.InputMode == InputMode.Levelnic)
                {
                    LevelnicRadioButton.IsChecked = true;
                }
                else
                {
                    KeyboardRadioButton.IsChecked = true;
                }
            }

            if (_userInput.ValueType != ValueType.None)
            {
                if (_userInput.ValueType == ValueType.Level)
                {
                    LevelRadioButton.IsChecked = true;
                }
                else if(_userInput.InputMode == InputMode.Levelnic)
                {
                    _userInput.ValueType = ValueType.Level;
                    LevelRadioButton.IsChecked = true;
                }
                else
                {
                    DisplacementRadioButton.IsChecked = true;
                }
            }

            if (_userInput.MeasureAxis != Axis.None)
            {
                if (_userInput.MeasureAxis == Axis.X)
                {
                    XAxisRadioButton.IsChecked = true;
                }
                else if (_userInput.MeasureAxis == Axis.Y || _userInput.MeasureAxis == Axis.Z)
                {
                    AnotherAxisRadioButton.IsChecked = true;
                }
            }

            if (_userInput.MeasureTarget != MachineToolStructure.None)
            {
                if (_userInput.MeasureTarget == MachineToolStructure.Column)
                {
                    ColumnRadioButton.IsChecked = true;
                }
                else if (_userInput.MeasureTarget == MachineToolStructure.Bed)
                {
                    BedRadioButton.IsChecked = true;
                }
            }

            // Writing these texts runs the TextChanged validators, which store the values back
            // into the model or replace them with -1.
            FeedPitchTextBox.Text = _userInput.FeedPitch.ToString();
            SplitTextBox.Text = _userInput.Split.ToString();
            RollLengthTextBox.Text = _userInput.RollLength.ToString();
            PitchLengthTextBox.Text = _userInput.PitchLegnth.ToString();

            _workInfoVm.WorkName = _userInput.WorkInfo.WorkName;
            _workInfoVm.WorkNumber = _userInput.WorkInfo.WorkNumber;
            _workInfoVm.Measurer = _userInput.WorkInfo.Measurer;
            _workInfoVm.Comment = _userInput.WorkInfo.Description;
        }

        /// <summary>
        /// ピッチ長さの情報をUIに反映する
        /// </summary>
        private void ApplyPitchLength()
        {
            // A -1 in either input means it is invalid, so the last valid pitch length stays
            // shown.
            if (_userInput.FeedPitch < 0 || _userInput.Split < 0)
                return;

            // Pitch length is feed pitch times division count, for example 100 and 10 give 1000.
            var newPitchLength = _userInput.FeedPitch * _userInput.Split;
            // Returns early when the value is unchanged, so the read-only box is only written when
            // the product changes.
            if (_userInput.PitchLegnth == newPitchLength)
                return;

            _userInput.PitchLegnth = newPitchLength;
            PitchLengthTextBox.Text = _userInput.PitchLegnth.ToString();
        }

        /// <summary>
        /// 使用するLevelnicを判別して登録する
        /// </summary>
        private bool SetUseLevelnic()
        {
            // Enum.TryParse also accepts numeric text, so a number in the config can parse to a
            // family value; the check below still allows only the two two-axis models.
            if (Enum.TryParse(_configInfo.Levelnic.YourLevelnic.Replace('-', '_'), out LevelnicFamily family))
            {
                if (family == LevelnicFamily.DL_mXY ||
                    family == LevelnicFamily.DL_SXY)
                {
                    _useLevelnic = family;
                }
                else
                {
                    // A recognised but single-axis or otherwise unsupported model is logged and
                    // reported, and the measurement does not start.
                    Serilog.Log.Warning("Pitch roll wired measurement levelnic is not supported for two-axis measurement. Levelnic={Levelnic}",
                        family);
                    CustomMessageBox.ShowMessage((string)FindResource("LR_Err107"),
                        (string)FindResource("LR_ErrCat100"),
                        CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
                    return false;
                }
                return true;
            }
            else
            {
                Serilog.Log.Warning("Pitch roll wired measurement levelnic setting is invalid. Levelnic={Levelnic}",
                    _configInfo.Levelnic.YourLevelnic);
                new CustomMessageBox((string)FindResource("LR_Err106"),
                    (string)FindResource("LR_ErrCat100"),
                    CustomMessageBoxIcon.Warning, CustomMessageBoxButton.OK).ShowDialog();
                return false;
            }
        }

        /// <summary>
        /// 測定値をセットする
        /// </summary>
        /// <returns>エラーが起きない場合はtrue</returns>
        private bool SetMeasuredData()
        {
            // Rejects data with an empty cell between filled cells, which would break the sequence
            // of positions.
            if (_dataGridVm.IsContainEmptyCellAtBetweenData())
            {
                new CustomMessageBox((string)FindResource("LR_Err100"),
                    (string)FindResource("LR_ErrCat100"),
                    CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK).ShowDialog();
                return false;
            }
            // Trailing empty cells leave fewer points than the split asks for.
            if (_dataGridVm.IsContainEmptyCell())
            {
                new CustomMessageBox((string)FindResource("LR_Err102"),
                    (string)FindResource("LR_ErrCat100"),
                    CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK).ShowDialog();
                return false;
            }
            _userInput.MeasuredData = _dataGridVm.Get2DArray();
            return true;
        }

        /// <summary>
        /// シリアル通信を開始する
        /// </summary>
        /// <returns>通信エラーが起きない場合はtrue</returns>
        private bool BeginSerialCommunication(byte acqTiming)
        {
            // ここでは通信以外では例外なく進む前提

            try
            {
                // Only creation is guarded here; handler setup below is not expected to throw.
                _comm = new SerialPortStreamCommunication(new PortInfo
                {
                    PortName = _configInfo.Levelnic.ComPort,
                    BaudRate = _configInfo.Levelnic.BaudRate,
                });
                Serilog.Log.Information("Pitch roll wired measurement communication prepared. Port={PortName}, BaudRate={BaudRate}, Levelnic={Levelnic}, AcquisitionTiming={AcquisitionTiming}",
                    _configInfo.Levelnic.ComPort, _configInfo.Levelnic.BaudRate, _useLevelnic, acqTiming);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning("Pitch roll wired measurement communication setup failed. Error={ErrorMessage}",
                    ex.Message);
                _comm = null;
                _commError = true;
                new CustomMessageBox((string)FindResource("LR_Err200"),
                    (string)FindResource("LR_ErrCat200"),
                    CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK).ShowDialog();
                return false;
            }

            // LEVELNICで計測モード
            if (acqTiming == 1)
            {
                _comm.MessageReceived += (string data) =>
                {
                    (_commRec.XValue, _commRec.YValue, _commRec.ConvertSuccess) =
                        DlData.StrToData2Axis(data, _useLevelnic);

                    if (_commRec.ConvertSuccess)
                    {
                        if (_configInfo.System.BeepAcquire)
                        {
                            Console.Beep(BeepFrequency_Acquire, BeepDuration_Acquire);
                        }

                        // Conversion failures are logged with the message length only, not its
                        // content.
                        ApplyCurrentCultureDecimalSeparator();
                    }
                    else
                    {
                        if (_configInfo.System.BeepError)
                        {
                            Console.Beep(BeepFrequency_Error, BeepDuration_Error);
                        }

                        Serilog.Log.Warning("Pitch roll wired measurement data conversion failed. Levelnic={Levelnic}, AcquisitionTiming={AcquisitionTiming}, MessageLength={MessageLength}",
                            _useLevelnic, acqTiming, data.Length);
                    }
                };
            }
            // 計測モードがコンピュータ経由になっていたら
            else
            {
                // With any other timing each message updates the X and Y boxes, even after a
                // failed parse, and the Acquire button is enabled.
                _comm.MessageReceived += (string data) =>
                {
                    (_commRec.XValue, _commRec.YValue, _commRec.ConvertSuccess) =
                        DlData.StrToData2Axis(data, _useLevelnic);

                    if (_commRec.ConvertSuccess)
                    {
                        ApplyCurrentCultureDecimalSeparator();
                    }
                    else
                    {
                        Serilog.Log.Warning("Pitch roll wired measurement data conversion failed. Levelnic={Levelnic}, AcquisitionTiming={AcquisitionTiming}, MessageLength={MessageLength}",
                            _useLevelnic, acqTiming, data.Length);
                    }

                    XValueTextBox.Text = _commRec.XValue;
                    YValueTextBox.Text = _commRec.YValue;
                };

                // 値取り込みボタンを有効にする
                AcquisitionButton.IsEnabled = true;
            }

            try
            {
                // The handler is attached before opening so no message arriving right after
                // opening is missed.
                _comm.PortOpen();
                _commError = false;
                return true;
            }
            catch (Exception e)
            {
                Serilog.Log.Warning("Pitch roll wired measurement port open failed. Port={PortName}, Error={ErrorMessage}",
                    _configInfo.Levelnic.ComPort, e.Message);
                _commError = true;
                // The link is disposed and nulled on open failure, so a retry creates a new one.
                ReleaseCommunication();
                new CustomMessageBox((string)FindResource("LR_Err200"),
                    (string)FindResource("LR_ErrCat200"),
                    CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK).ShowDialog();
                return false;
            }
        }

        /// <summary>
        /// Replaces the dot in the last reading with the current culture's decimal separator, for
        /// example "1.234" becomes "1,234" under a culture that uses a comma.
        /// </summary>
        private void ApplyCurrentCultureDecimalSeparator()
        {
            var decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            // Cultures that already use a dot need no change.
            if (decimalSeparator == ".") return;

            _commRec.XValue = _commRec.XValue.Replace(".", decimalSeparator);
            _commRec.YValue = _commRec.YValue.Replace(".", decimalSeparator);
        }
    }
}
