/*
 * Drives the flatness setup page. User edits to radio buttons and numeric text boxes are written
 * straight into one UserInputModel, which is validated and handed to DataEntry when the user
 * continues. Conditions can also come from a saved measurement file through the load control, or
 * from a template chosen in the combo box. Both paths copy values into the model and then push
 * them back into the controls with UpdateUiFromModel, which raises the same change handlers again.
 * Each accepted numeric entry re-runs AutoCorrectConditions, while _pageLoaded makes the handlers
 * ignore events raised during initial setup and the Lite edition narrows ranges and disables file
 * and template features.
 */
using Talrovel.Common;
using Talrovel.Common.Helpers;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Models;
using Talrovel.Resources.UserControls.ViewModels;
using Talrovel.Views;
using Talrovel.Views.Settings;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using ValueType = Talrovel.Enums.ValueType;
using InputMode = Talrovel.Enums.InputMode;

namespace Talrovel.Measure.Flatness.Views
{
    public partial class ConditionsEntry : Page
    {
        #region フィールド

        /// <summary>
        /// The model every handler writes into and that is passed to ConditionsDisplay and
        /// DataEntry; ClearData_Click replaces it with a fresh instance, so nothing should keep a
        /// reference to an older one.
        /// </summary>
        private UserInputModel _userInput;
        /// <summary>
        /// Bound to LoadDataControl; its FilePath decides what LoadDataControl_LoadFileClicked
        /// reads, and its LoadButtonEnabled is switched by the edition check and by the path text
        /// check.
        /// </summary>
        private readonly LoadMeasureDataViewModel _measDataVm = new();
        /// <summary>
        /// Caption and image touched by the last mouse-enter on a measurement method button, kept
        /// so MouseLeave and MeasureMethod_Checked animate the same elements back.
        /// </summary>
        private Label? _measMethodLabel;
        private Image? _measMethodImage;
        /// <summary>
        /// Background pair used by Condition_TextChanged and ValidateTemplateName: DefaultColor for
        /// accepted input, HighlightColor for rejected input.
        /// </summary>
        private static readonly Brush DefaultColor = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8")!;
        private static readonly Brush HighlightColor = (Brush)new BrushConverter().ConvertFromString("#80ff8178")!;
        /// <summary>
        /// Snapshot of the static MeasureDataManager.FlatnessData taken right after a successful
        /// file load; FlDataToUserInput reads only this field.
        /// </summary>
        private FlatnessDataGroup? _flData;
        /// <summary>
        /// Null-forgiven because the constructor assigns it on both of its paths, from application
        /// properties or as a new ConfigInfo after an error.
        /// </summary>
        private ConfigInfo _configInfo = null!;
        private bool _isFocusCheckRunning;
        /// <summary>
        /// False while Page_Loaded sets up defaults; the Checked, SelectionChanged, load and delete
        /// handlers return early until it is true, so programmatic selections during setup neither
        /// overwrite the model nor apply a template.
        /// </summary>
        private bool _pageLoaded = false;
        /// <summary>
        /// When false, hover and selection animations on the method buttons are skipped; it is
        /// cleared while loaded or templated values are pushed to the controls, and only
        /// ClearData_Click and the template path set it back to true.
        /// </summary>
        private bool _methodButtonAnimation = true;

        #endregion

        #region コンストラクタ

        public ConditionsEntry()
        {
            // Starts invisible; Page_Loaded fades the page in once the dispatcher is idle.
            Opacity = 0;
            InitializeComponent();

            try
            {
                // The configuration is expected in Application.Current.Properties; when it is
                // missing, the thrown exception lands in the catch below, which shows the error
                // and continues with a default ConfigInfo.
                _configInfo = System.Windows.Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo ?? throw new NullReferenceException("指定したキーはプロパティコレクションに存在しませんでした。");

            }
            catch (Exception ex)
            {
                _configInfo = new ConfigInfo();
                var msg = new CustomMessageBox((string)FindResource("LR_Err000") + Environment.NewLine + ex.Message, (string)FindResource("LR_ErrCat000"), CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
                msg.ShowDialog();
            }

            _userInput = new UserInputModel();

            LoadDataControl.DataContext = _measDataVm;
            LoadDataControl.LoadFileClicked += LoadDataControl_LoadFileClicked;

            // The view model and the control both receive the accepted extensions;
            // OnTextChangedFilePathTextBox separately checks .FID and .JSON without regard to
            // letter case.
            _measDataVm.Ext = "fid, json";
            LoadDataControl.ExtFilter = "*.json;*.FID";
            App.RequestLicense();
            // Lite Editionの場合の処理
            if (App.Edition == Edition.Lite)
            {
                // Lite disables file loading and every template control and narrows the split
                // hints; Condition_TextChanged applies the matching LimitedMin and LimitedMax from
                // the text box tags.
                _measDataVm.LoadButtonEnabled = false;

                TemplateComboBox.IsEnabled = false;
                DeleteTemplateButton.IsEnabled = false;
                SaveTemplateCheckBox.IsEnabled = false;

                SplitXText.Text = "(1～3)";
                SplitYText.Text = "(1～3)";
                SplitDText.Text = "(2～3)";
            }

        }

        public ConditionsEntry(string loadFilePath) : this()
        {
            // Loaded handlers run in the order they were added. Page_Loaded is wired by
            // InitializeComponent inside this(), so it runs first, sets _pageLoaded to true and
            // lets the load below pass its guard.
            _measDataVm.FilePath = loadFilePath;
            // 登録ファイル一覧画面から直接開いた場合用
            Loaded += (_, _) => LoadDataControl_LoadFileClicked(this, _measDataVm);
        }

        #endregion

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Reset because Loaded can fire again when the page is shown again, so the selection
            // and checked events raised by the setup below are ignored by their handlers.
            _pageLoaded = false;
            // アニメーションを実行する
            Dispatcher.BeginInvoke(() =>
            {
                // Queued at ApplicationIdle so the fade-in starts after the page has been laid
                // out, taking it from the Opacity of 0 set in the constructor.
                BeginAnimation(Window.OpacityProperty, MainWindow.TransitionFadeIn);
            },
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // タイトルバーの表示内容をリセット・上書き
            PageContainer.Current.ResetHeaderContents();
            PageContainer.Current.SetHeaderContents("Flatness");
            // データ全体を保持しておくプロパティを初期化する
            MeasureDataManager.FlatnessData = new FlatnessDataGroup();
            // テンプレート一覧を表示してプルダウンメニューの一番上の要素を選択状態にする
            SetTemplateToComboBox(TemplateComboBox);
            // Index 0 is the "--- NEW ---" entry; the SelectionChanged this raises returns early
            // because _pageLoaded is still false, so no template is applied.
            TemplateComboBox.SelectedIndex = 0;
            // レベルニックの設定を保持するプロパティのデータを更新する
            RefreshLevelnicSettings();

            // From here on, user changes to the controls update _userInput.
            _pageLoaded = true;
            return;
        }

        /// <summary>
        /// データファイルを読込む
        /// </summary>
        private void LoadDataControl_LoadFileClicked(object? sender, LoadMeasureDataViewModel e)
        {
            // Guards the constructor's Loaded hook and any click before setup finishes. The Lite
            // check repeats the disabled button because the path-taking constructor calls this
            // method directly.
            if (!_pageLoaded) return;
            if (App.Edition == Edition.Lite)
            {
                CustomMessageBox.ShowMessage((string)FindResource("LR_Err001"), (string)FindResource("LR_ErrCat000"), CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
                return;
            }
            // 読込ファイルが指定されていれば読込を実行する
            if (_measDataVm.FilePath != string.Empty)
            {
                //データを読込む
                var dataManager = new MeasureDataManager(MeasureDataManager.Measurement.Flatness);
                dataManager.FilePath = _measDataVm.FilePath;
                // LoadData reports success as a bool; on failure the manager's LoadErrorMessage is
                // shown through ShowLoadDataError.
                if (dataManager.LoadData())
                {
                    _flData = MeasureDataManager.FlatnessData;
                    // データを読込み、ユーザー入力データにセットする
                    _methodButtonAnimation = false;
                    if (FlDataToUserInput())
                    {
                        // FlDataToUserInput fails only when _flData is null, so the controls are
                        // refreshed whenever the static data is set.
                        UpdateUiFromModel();
                    }
                    // 計測条件が不整合の場合は自動で補正する
                    AutoCorrectConditions();

                    // 入力補助を無効にする
                    ControlHelper.SetEnabled(false, InputModePanel, Button_LevelnicSettings, ValueTypePanel, TemplateComboBox, DeleteTemplateButton, MeasureMethodGrid, Grid_DirectionSettings, SaveTemplateCheckBox);
                    // テンプレート登録チェックボックスを初期化する
                    SaveTemplateCheckBox.IsChecked = false;
                    // Loaded data is shown read-only. The input controls are disabled above, and
                    // ViewMode makes OnClickNextPageButton go straight to DataEntry without the
                    // confirmation dialog; ClearData_Click is the way back to editing.
                    _userInput.ViewMode = true;
                    // 過去ファイルに読込んだファイル履歴を登録する
                    LoadDataControl.RecordLoadedFile(MeasureDataManager.Measurement.Flatness, _userInput.WorkInfo);
                }
                else
                {
                    ShowLoadDataError(dataManager);
                }
            }
        }

        private void ShowLoadDataError(MeasureDataManager dataManager)
        {
            // Prefers the manager's own message and falls back to a generic resource text when
            // that message is null or empty.
            CustomMessageBox.ShowMessage(string.IsNullOrEmpty(dataManager.LoadErrorMessage) ? (string)FindResource("LR_Err303") : dataManager.LoadErrorMessage, (string)FindResource("LR_ErrCat300"), CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
        }

        /// <summary>
        /// Setting IsChecked and Text raises the same Checked and TextChanged handlers that user
        /// input does, so the model is rewritten and revalidated on the way. Incompatible
        /// combinations are corrected in the model first: Levelnic input keeps only Level, and
        /// displacement excludes Lattice and ThreePointing, which fall back to Diagonal.
        /// </summary>
        private void UpdateUiFromModel()
        {
            // 入力方法
            if (_userInput.InputMode == InputMode.Levelnic)
            {
                LevelnicRadioButton.IsChecked = true;
            }
            else if (_userInput.InputMode == InputMode.Key)
            {
                KeyboardRadioButton.IsChecked = true;
            }
            // 取得値
            if (_userInput.ValueType == ValueType.Level)
            {
                LevelRadioButton.IsChecked = true;
            }
            else if (_userInput.ValueType == ValueType.Displacement)
            {
                if (_userInput.InputMode == InputMode.Levelnic)
                {
                    // レベルニックで取得した場合レベルしか取得できない
                    _userInput.ValueType = ValueType.Level;
                    LevelRadioButton.IsChecked = true;
                }
                else
                {
                    DisplacementRadioButton.IsChecked = true;
                }
            }
            // 計測方法
            switch (_userInput.MeasureMethod)
            {
                case MeasureMethod.Lattice:
                    // Example: a file with keyboard input, displacement and Lattice ends up as
                    // Diagonal with the Diagonal button checked.
                    if (_userInput.ValueType == ValueType.Displacement)
                    {
                        _userInput.MeasureMethod = MeasureMethod.Diagonal;
                        DiagonalRadioButton.IsChecked = true;
                    }
                    else
                    {
                        LatticeRadioButton.IsChecked = true;
                        break;
                    }
                    break;
                case MeasureMethod.ThreePointing:
                    if (_userInput.ValueType == ValueType.Displacement)
                    {
                        _userInput.MeasureMethod = MeasureMethod.Diagonal;
                        DiagonalRadioButton.IsChecked = true;
                    }
                    else
                    {
                        ThreePointingRadioButton.IsChecked = true;
                        break;
                    }
                    break;
                case MeasureMethod.Diagonal:
                    DiagonalRadioButton.IsChecked = true;
                    break;
                case MeasureMethod.LatticeAndDiagonal:
                    LatticeAndDiagonalRadioButton.IsChecked = true;
                    break;
            }
            // Brings the enabled state of Lattice and ThreePointing in line with the value type
            // just set.
            UpdateMeasureMethodAvailability();
            // 計測条件（方向別)
            SplitXTextBox.Text = _userInput.DirectionInfoX.Split.ToString();
            SplitYTextBox.Text = _userInput.DirectionInfoY.Split.ToString();
            PitchXTextBox.Text = _userInput.DirectionInfoX.Pitch.ToString();
            PitchYTextBox.Text = _userInput.DirectionInfoY.Pitch.ToString();
            // The diagonal split box is filled only for methods that measure diagonals; for the
            // others MeasureMethod_Checked keeps it disabled and empty.
            if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                SplitDTextBox.Text = _userInput.DirectionInfoD.Split.ToString();
            }
        }

        /// <summary>
        /// Checks the model against the edition's limits first. In view mode the page goes straight
        /// to DataEntry; otherwise the conditions are shown in a modal ConditionsDisplay placed
        /// over the main window, and navigation happens only if that dialog returns true.
        /// </summary>
        private async void OnClickNextPageButton(object sender, RoutedEventArgs e)
        {
            // 入力項目を検証
            if (!_userInput.Validate(App.Edition))
            {
                var w = new CustomMessageBox((string)FindResource("LR_Err104"), (string)FindResource("LR_ErrCat100"), CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
                w.ShowDialog();
                return;
            }

            if (_userInput.ViewMode)
            {
                await PageTransition.FadeOutAsync(this);
                NavigationService.Navigate(new DataEntry(_userInput));
            }
            else
            {
                // A maximized window's Width, Height, Top and Left keep its restore bounds, so the
                // work area size and a 0,0 origin are passed instead.
                var currentWindow = (MainWindow)Application.Current.MainWindow;
                var w = new ConditionsDisplay(_userInput)
                {
                    Owner = currentWindow,
                    ParentWindowWidth = currentWindow.WindowState == WindowState.Maximized ? SystemParameters.WorkArea.Width : currentWindow.Width,
                    ParentWindowHeight = currentWindow.WindowState == WindowState.Maximized ? SystemParameters.WorkArea.Height : currentWindow.Height,
                    ParentWindowTop = currentWindow.WindowState == WindowState.Maximized ? 0 : currentWindow.Top,
                    ParentWindowLeft = currentWindow.WindowState == WindowState.Maximized ? 0 : currentWindow.Left,
                };
                // Dims the main window from 1.0 to 0.6 opacity over 100 ms while the modal dialog
                // is open, and restores it after ShowDialog returns.
                currentWindow.FadeAnimationByOpacity(1.0, 0.6, 100);
                w.ShowDialog();
                currentWindow.FadeAnimationByOpacity(0.6, 1.0, 100);
                // DialogResult is a nullable bool; closing without a result (null) or cancelling
                // (false) keeps the user on this page.
                if (w.DialogResult == true)
                {
                    await PageTransition.FadeOutAsync(this);
                    NavigationService.Navigate(new DataEntry(_userInput));
                }
            }
        }

        /// <summary>
        /// ラジオボタン「計測条件」入力方法
        /// </summary>
        private void InputMode_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored during setup, so the XAML default IsChecked does not reach the model.
            // Selecting Levelnic forces Level and locks the value type panel; checking
            // LevelRadioButton raises ValueType_Checked, which also refreshes the method
            // availability.
            if (!_pageLoaded) return;
            // レベルニック
            if (sender is RadioButton rb)
            {
                if (ReferenceEquals(sender, LevelnicRadioButton))
                {
                    _userInput.InputMode = InputMode.Levelnic;
                    ValueTypePanel.IsEnabled = false;
                    LevelRadioButton.IsChecked = true;
                }
                // キーボード入力
                else if (ReferenceEquals(sender, KeyboardRadioButton))
                {
                    _userInput.InputMode = InputMode.Key;
                    ValueTypePanel.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// ラジオボタン「計測条件」取得値
        /// </summary>
        private void ValueType_Checked(object sender, RoutedEventArgs e)
        {
            // Each change also re-evaluates which measurement methods are allowed, which may
            // switch the method to Diagonal.
            if (!_pageLoaded) return;
            // レベル
            if (sender is RadioButton rb)
            {
                if (ReferenceEquals(sender, LevelRadioButton))
                {
                    _userInput.ValueType = ValueType.Level;
                }
                // 移動量
                else if (ReferenceEquals(sender, DisplacementRadioButton))
                {
                    _userInput.ValueType = ValueType.Displacement;
                }
            }

            UpdateMeasureMethodAvailability(); // 計測方法の利用可否を再判定
        }

        /// <summary>
        /// 計測方法の利用可否を判定して、UIへ反映する
        /// </summary>
        private void UpdateMeasureMethodAvailability()
        {
            // Displacement rules out Lattice and ThreePointing. If one of them is current,
            // checking DiagonalRadioButton raises MeasureMethod_Checked, which sets the model's
            // method to Diagonal and enables the diagonal split box. Switching back to Level only
            // re-enables the buttons and leaves Diagonal selected.
            bool disableIntersection = _userInput.ValueType == ValueType.Displacement;
            LatticeRadioButton.IsEnabled = !disableIntersection;
            ThreePointingRadioButton.IsEnabled = !disableIntersection;

            if (disableIntersection)
            {
                if (_userInput.MeasureMethod == MeasureMethod.Lattice
                    || _userInput.MeasureMethod == MeasureMethod.ThreePointing)
                {
                    DiagonalRadioButton.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Keeps derived lengths consistent with split and pitch. -1 marks a value rejected by
        /// Condition_TextChanged, and a direction holding it is left untouched. Example: SplitX 4
        /// and PitchX 100 give LengthX 400.
        /// </summary>
        private void AutoCorrectConditions()
        {
            // 分割数に対して区間長が不整合の場合、区間長を自動補正する
            if (_userInput.DirectionInfoX.Split != -1 && _userInput.DirectionInfoX.Pitch != -1
             && _userInput.DirectionInfoX.Length != _userInput.DirectionInfoX.Split * _userInput.DirectionInfoX.Pitch)
            {
                _userInput.DirectionInfoX.Length = _userInput.DirectionInfoX.Split * _userInput.DirectionInfoX.Pitch;
                LengthXTextBox.Text = _userInput.DirectionInfoX.Length.ToString();
            }
            if (_userInput.DirectionInfoY.Split != -1 && _userInput.DirectionInfoY.Pitch != -1
             && _userInput.DirectionInfoY.Length != _userInput.DirectionInfoY.Split * _userInput.DirectionInfoY.Pitch)
            {
                _userInput.DirectionInfoY.Length = _userInput.DirectionInfoY.Split * _userInput.DirectionInfoY.Pitch;
                LengthYTextBox.Text = _userInput.DirectionInfoY.Length.ToString();
            }
            // 対角線計測の場合、対角線長さを自動補正する
            if (_userInput.DirectionInfoX.Length != -1 && _userInput.DirectionInfoY.Length != -1
             && _userInput.DirectionInfoD.Split != -1)
            {
                // Diagonal pitch is the diagonal of the X by Y rectangle divided by the diagonal
                // split, rounded half up through Floor(x + 0.5). Length is pitch times split, so
                // it can differ slightly from the true diagonal. Example: X 300, Y 200, SplitD 3
                // gives sqrt(130000) ≈ 360.56, 120.19 per division, pitch 120 and length 360; X
                // 400, Y 300, SplitD 4 gives exactly 125 and 500.
                var pitchD = (int)Math.Floor(Math.Sqrt(Math.Pow(_userInput.DirectionInfoX.Length, 2) + Math.Pow(_userInput.DirectionInfoY.Length, 2)) / _userInput.DirectionInfoD.Split + 0.5);
                var lengthD = pitchD * _userInput.DirectionInfoD.Split;
                // The boxes are written only when pitch or length actually changes.
                if (_userInput.DirectionInfoD.Length != lengthD || _userInput.DirectionInfoD.Pitch != pitchD)
                {
                    _userInput.DirectionInfoD.Length = lengthD;
                    _userInput.DirectionInfoD.Pitch = pitchD;
                    LengthDTextBox.Text = _userInput.DirectionInfoD.Length.ToString();
                    PitchDTextBox.Text = _userInput.DirectionInfoD.Pitch.ToString();
                }
            }
        }

        /// <summary>
        /// データファイル読込時に保持した平坦度データをユーザー入力データに登録する
        /// </summary>
        /// <returns>true: 成功、false: 失敗</returns>
        private bool FlDataToUserInput()
        {
            // Maps the file's codes onto the model: input mode 1 Levelnic and 2 keyboard; value
            // type 1 level and 2 displacement; method "1" Lattice, "2" Diagonal, "3"
            // LatticeAndDiagonal, "4" ThreePointing. A code outside these leaves the model's
            // current value in place. Returns false only when no data was loaded.
            if (_flData == null) return false;
            // 入力方法
            if (_flData.InputMode == 1)
            {
                _userInput.InputMode = InputMode.Levelnic;
            }
            else if (_flData.InputMode == 2)
            {
                _userInput.InputMode = InputMode.Key;
            }
            // 取得値
            if (_flData.ValueType == 1)
            {
                _userInput.ValueType = ValueType.Level;
            }
            else if (_flData.ValueType == 2)
            {
                _userInput.ValueType = ValueType.Displacement;
            }
            // 計測方法
            switch (_flData.Method)
            {
                case "1":
                    _userInput.MeasureMethod = MeasureMethod.Lattice;
                    break;
                case "2":
                    _userInput.MeasureMethod = MeasureMethod.Diagonal;
                    break;
                case "3":
                    _userInput.MeasureMethod = MeasureMethod.LatticeAndDiagonal;
                    break;
                case "4":
                    _userInput.MeasureMethod = MeasureMethod.ThreePointing;
                    break;
            }
            // 計測条件
            _userInput.DirectionInfoX.Split = _flData.SplitX;
            _userInput.DirectionInfoY.Split = _flData.SplitY;
            _userInput.DirectionInfoX.Pitch = _flData.PitchX;
            _userInput.DirectionInfoY.Pitch = _flData.PitchY;
            // Diagonal split and diagonal values are copied only for methods that measure
            // diagonals; otherwise DirectionInfoD and ValueD keep their previous contents.
            if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                _userInput.DirectionInfoD.Split = _flData.SplitD;
            }
            _userInput.ValueX = _flData.ValueX;
            _userInput.ValueY = _flData.ValueY;
            if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                _userInput.ValueD = _flData.ValueD;
            }
            // ワーク情報
            _userInput.WorkInfo.WorkName = _flData.WorkName;
            _userInput.WorkInfo.WorkNumber = _flData.WorkNumber;
            _userInput.WorkInfo.Measurer = _flData.Measurer;
            _userInput.WorkInfo.Description = _flData.Description;

            return true;
        }

        /// <summary>
        /// テンプレートファイルから取得した情報からプルダウンに表示するリストを作成する
        /// </summary>
        private void SetTemplateToComboBox(ComboBox comboBox)
        {
            // The combo box starts with the "--- NEW ---" entry at index 0, followed by each
            // non-empty template name in the order GetTemplateNames returns them. When at least
            // one name is added, the selection is put on index 0.
            var dataManager = new MeasureDataManager(MeasureDataManager.Measurement.FlatnessTemplate);
            var fileNames = dataManager.GetTemplateNames();
            var isFirst = false;

            comboBox.Items.Clear();
            comboBox.Items.Add("--- NEW ---");
            for (var i = 0; i < fileNames.GetLength(0); i++)
            {
                if (fileNames[i] != "")
                {
                    comboBox.Items.Add($"{fileNames[i]}");
                    if (!isFirst)
                    {
                        comboBox.SelectedIndex = 0;  // 最初の項目を選択
                        isFirst = true;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the size of the whole monitor nearest to the window through the Win32 monitor APIs
        /// and shows it in a message box; nothing happens while the page has no window handle.
        /// Example: a monitor rectangle from left 0 to right 1920 gives a width of 1920.
        /// </summary>
        private void GetCurrentScreenResolution()
        {
            var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            if (source != null)
            {
                var hMonitor = NativeMethods.MonitorFromWindow(source.Handle, NativeMethods.MONITOR_DEFAULTTONEAREST);
                var info = new NativeMethods.MONITORINFO();
                if (NativeMethods.GetMonitorInfo(hMonitor, info))
                {
                    double width = info.rcMonitor.right - info.rcMonitor.left;
                    double height = info.rcMonitor.bottom - info.rcMonitor.top;
                    MessageBox.Show(string.Format((string)FindResource("LR_Msg_DisplayResolution"), width, height));
                }
            }
        }

        /// <summary>
        /// Depth-first: each child is checked, then its whole subtree, before the next sibling. The
        /// first match in that order is returned, or null when none exists. MeasureMethod_Checked
        /// and MeasureMethod_Unchecked use it to find the caption label inside a method button.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T tChild)
                    return tChild;

                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// 入力テキストが変更された
        /// </summary>
        private void Condition_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Handles every editable condition box. The first six characters of the control name
            // select the model field, e.g. SplitXTextBox gives SplitX and PitchYTextBox gives
            // PitchY, so box names must keep that prefix. The Tag holds the ConditionMinMax limits
            // from the XAML.
            var tb = (TextBox)sender;
            var name = tb.Name[..6];
            var range = (ConditionMinMax)tb.Tag;
            // Empty or non-integer text, for example after deleting every digit, stores -1 and
            // highlights the box; AutoCorrectConditions then skips that direction.
            if (int.TryParse(tb.Text, out var val))
            {
                // Lite checks against LimitedMin and LimitedMax, other editions against Min and
                // Max. LimitEdnOrMin raises the X and Y split minimum for diagonal methods, and
                // ValidateEdition rejects odd X and Y splits for LatticeAndDiagonal. Examples: in
                // Lite, SplitX 4 exceeds LimitedMax 3; elsewhere SplitX 51 exceeds Max 50; under
                // LatticeAndDiagonal SplitY 5 is rejected and 6 accepted.
                if (App.Edition == Edition.Lite)
                {
                    if (val < LimitEdnOrMin(name, range.LimitedMin) || val > range.LimitedMax || ValidateEdition(name, val))
                    {
                        SetUserInputData(name, -1);
                        tb.Background = HighlightColor;
                    }
                    else
                    {
                        // Only accepted values trigger the length and diagonal correction.
                        SetUserInputData(name, val);
                        tb.Background = DefaultColor;
                        AutoCorrectConditions();
                    }
                }
                else
                {
                    if (val < LimitEdnOrMin(name, range.Min) || val > range.Max || ValidateEdition(name, val))
                    {
                        SetUserInputData(name, -1);
                        tb.Background = HighlightColor;
                    }
                    else
                    {
                        SetUserInputData(name, val);
                        tb.Background = DefaultColor;
                        AutoCorrectConditions();
                    }
                }
            }
            else
            {
                SetUserInputData(name, -1);
                tb.Background = HighlightColor;
            }
        }

        private void OnMouseEnterMeasMethodButton(object sender, MouseEventArgs e)
        {
            if (!_methodButtonAnimation) return;
            var rb = (RadioButton)sender;
            // Caption and image are found by names built from the button's Tag, e.g. Tag Diagonal
            // gives MethodLabel_Diagonal and MethodImage_WhiteDiagonal or
            // MethodImage_GreenDiagonal. The XAML names must follow that pattern or FindName
            // returns null.
            _measMethodLabel = (Label?)rb.FindName($"MethodLabel_{rb.Tag}");
            var animationL = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(100) };
            DoubleAnimation animationI;
            // A checked or indeterminate button fades in its white image and an unchecked one its
            // green image, over 200 ms, while the caption fades out over 100 ms.
            if (rb.IsChecked != false)
            {
                animationI = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(200) };
                _measMethodImage = (Image?)rb.FindName($"MethodImage_White{rb.Tag}");
            }
            else
            {
                animationI = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(200) };
                _measMethodImage = (Image?)rb.FindName($"MethodImage_Green{rb.Tag}");
            }
            // The elements just looked up were stored in the fields, so MouseLeave and
            // MeasureMethod_Checked animate the same ones.
            _measMethodLabel!.BeginAnimation(UIElement.OpacityProperty, animationL);
            _measMethodImage!.BeginAnimation(UIElement.OpacityProperty, animationI);
        }

        private void OnMouseLeaveMeasMethodButton(object sender, MouseEventArgs e)
        {
            if (!_methodButtonAnimation) return;
            // Reverses only what a preceding MouseEnter started: caption back to full opacity,
            // image back to transparent.
            if (_measMethodImage != null && _measMethodLabel != null)
            {
                var animationL = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(100) };
                DoubleAnimation animationI = new() { To = 0, Duration = TimeSpan.FromMilliseconds(200) };
                _measMethodLabel.BeginAnimation(UIElement.OpacityProperty, animationL);
                _measMethodImage.BeginAnimation(UIElement.OpacityProperty, animationI);
            }
        }

        /// <summary>
        /// ラジオボタン「計測方法」
        /// </summary>
        private void MeasureMethod_Checked(object sender, RoutedEventArgs e)
        {
            // Updates range hints, the diagonal box and the model's method. Choosing Lattice or
            // ThreePointing discards the diagonal settings by replacing DirectionInfoD, clearing
            // its boxes and resetting the highlight background to its default; the Tag string
            // tells the two methods apart.
            if (!_pageLoaded) return;
            if (sender is RadioButton rb)
            {
                if (ReferenceEquals(sender, LatticeRadioButton) || ReferenceEquals(sender, ThreePointingRadioButton)) // 格子目状・三点指示
                {
                    SplitXText.Text = App.Edition == Edition.Lite ? "(1～3)" : "(1～50)";
                    SplitYText.Text = App.Edition == Edition.Lite ? "(1～3)" : "(1～50)";
                    SplitDTextBox.IsEnabled = false;
                    _userInput.DirectionInfoD = new DirectionInfo();
                    SplitDTextBox.Text = string.Empty;
                    SplitDTextBox.ClearValue(BackgroundProperty);
                    PitchDTextBox.Text = string.Empty;
                    LengthDTextBox.Text = string.Empty;
                    _userInput.MeasureMethod = (string)rb.Tag == "Lattice" ? MeasureMethod.Lattice : MeasureMethod.ThreePointing;
                }
                else if (ReferenceEquals(sender, DiagonalRadioButton))  // 対角線
                {
                    // Diagonal methods need at least two divisions per side, matching
                    // LimitEdnOrMin. Values already in the boxes are checked against the new
                    // limits only when their text next changes.
                    SplitXText.Text = App.Edition == Edition.Lite ? "(2～3)" : "(2～50)";
                    SplitYText.Text = App.Edition == Edition.Lite ? "(2～3)" : "(2～50)";
                    SplitDTextBox.IsEnabled = true;
                    _userInput.MeasureMethod = MeasureMethod.Diagonal;
                }
                else if (ReferenceEquals(sender, LatticeAndDiagonalRadioButton))    // 格子目状と対角線
                {
                    // LatticeAndDiagonal additionally requires even X and Y splits, as
                    // ValidateEdition checks; Lite allows only 2.
                    SplitXText.Text = App.Edition == Edition.Lite ? "(2)" : $"(2～50, {FindResource("LR_Meas_EvenNumber")})";
                    SplitYText.Text = App.Edition == Edition.Lite ? "(2)" : $"(2～50, {FindResource("LR_Meas_EvenNumber")})";
                    SplitDTextBox.IsEnabled = true;
                    _userInput.MeasureMethod = MeasureMethod.LatticeAndDiagonal;
                }
            }
            var rb1 = (RadioButton)sender;
            var animation = new Storyboard();
            // 計測方法のラジオボタンについてる文字の色だけは変える方向にする
            var label = FindVisualChild<Label>(rb1);
            // The caption turns white on the checked button, and MeasureMethod_Unchecked turns it
            // black again; this runs even with animations off.
            if (label != null) label.Foreground = System.Windows.Media.Brushes.White;

            if (!_methodButtonAnimation) return;
            // Cross-fades the hover images over 150 ms. The image stored by the last MouseEnter
            // fades out while its other-colour counterpart on the checked button fades in, so a
            // button clicked while hovered switches from green to white. Storing the counterpart
            // lets the next MouseLeave fade out the image now visible.
            if (_measMethodLabel != null && _measMethodImage != null)
            {
                Image? animationIW, animationIG;
                if (_measMethodImage.Name.Contains("White"))
                {
                    animationIW = (Image?)rb1.FindName($"MethodImage_Green{rb1.Tag}");
                    animationIG = _measMethodImage;
                }
                else
                {
                    animationIW = (Image?)rb1.FindName($"MethodImage_White{rb1.Tag}");
                    animationIG = _measMethodImage;
                }
                var animationOW = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(150) };
                var animationOG = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(150) };
                Storyboard.SetTarget(animationOW, animationIG);
                Storyboard.SetTargetProperty(animationOW, new PropertyPath(UIElement.OpacityProperty));
                animation.Children.Add(animationOW);
                Storyboard.SetTarget(animationOG, animationIW);
                Storyboard.SetTargetProperty(animationOG, new PropertyPath(UIElement.OpacityProperty));
                animation.Children.Add(animationOG);
                animation.Begin();
                // ※計測方法を選択した時点でのアニメーションを行わないように、１つ前に選択した計測方法のボタンイメージを退避しておく
                _measMethodImage = animationIW;
            }
        }

        /// <summary>
        /// ラジオボタン「計測方法」の選択が解除されたとき
        /// </summary>
        private void MeasureMethod_Unchecked(object sender, RoutedEventArgs e)
        {
            // Raised on the button losing selection when another method is checked; it has no
            // _pageLoaded guard, so it also runs during setup.
            var label = FindVisualChild<Label>((RadioButton)sender);
            if (label != null) label.Foreground = System.Windows.Media.Brushes.Black;
        }

        private void OnClickLevelnicSettingButton(object sender, RoutedEventArgs e)
        {
            // The settings dialog may change the Levelnic configuration, so the display is
            // refreshed after OpenDialog returns.
            SettingsContainer.OpenDialog(SettingsContainer.ConfigSource.Levelnic);

            RefreshLevelnicSettings();
        }

        /// <summary>
        /// レベルニック設定情報の表示を更新する
        /// </summary>
        public void RefreshLevelnicSettings()
        {
            // Re-reads the configuration from application properties each time instead of relying
            // on the field. A missing entry keeps the current field value, such as the
            // constructor's fallback.
            _configInfo = System.Windows.Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo ?? _configInfo;
            // レベルニック設定情報を反映する
            ComPortTextBlock.Text = _configInfo.Levelnic.ComPort.Replace("COM", "");
            // The "COM" prefix is removed because the XAML shows a fixed COM label before this
            // text, e.g. COM3 is shown as 3. AcquisitionTiming 1 selects the
            // instruction-from-Levelnic text; any other value selects instruction-from-computer.
            LevelnicTextBlock.Text = _configInfo.Levelnic.YourLevelnic;
            AcqTimingTextBlock.Text = _configInfo.Levelnic.AcquisitionTiming == 1 ? (string)FindResource("LR_Meas_InstructionFromLevelnic") : (string)FindResource("LR_Meas_InstructionFromComputer");
        }

        /// <summary>
        /// チェックボックス「テンプレートを登録する」ON
        /// </summary>
        private void SaveTemplate_Checked(object sender, RoutedEventArgs e)
        {
            // Turning registration on stores an already typed valid name at once, because
            // TemplateName_TextChanged ignores typing while registration is off.
            _userInput.RegisterTemplate = true;
            TemplateNameTextBox.IsEnabled = true;
            // 名前を入力したあとに登録をオンにした場合はすぐに名前をセットする
            if (ValidateTemplateName(TemplateNameTextBox))
            {
                _userInput.TemplateName = TemplateNameTextBox.Text;
            }
        }

        /// <summary>
        /// チェックボックス「テンプレートを登録する」OFF
        /// </summary>
        private void SaveTemplate_Unchecked(object sender, RoutedEventArgs e)
        {
            // The stored TemplateName stays in the model; only RegisterTemplate is cleared.
            _userInput.RegisterTemplate = false;
            TemplateNameTextBox.IsEnabled = false;
        }

        /// <summary>
        /// テンプレート名変更
        /// </summary>
        private void TemplateName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // テンプレート登録しない場合はバリデーションをとらない
            if (_userInput.RegisterTemplate)
            {
                // An invalid name leaves the last valid TemplateName in the model; only the
                // highlight shows the problem.
                var tb = (System.Windows.Controls.TextBox)sender;
                if (ValidateTemplateName(tb))
                {
                    _userInput.TemplateName = tb.Text;
                }
            }
        }

        /// <summary>
        /// テンプレート選択変更
        /// </summary>
        private void Template_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Templates are found by loading every template file and comparing its stored Name
            // with the selected text, so the first file whose Name matches wins. A file that fails
            // to load is skipped and its message remembered.
            if (!_pageLoaded) return;
            var cb = (ComboBox)sender;
            var m = new MeasureDataManager(MeasureDataManager.Measurement.FlatnessTemplate);
            var fileNames = MeasureDataManager.GetTemplateFilePaths();
            // NEWの場合削除ボタンを無効にして復帰
            if (cb.SelectedIndex == 0)
            {
                // The NEW entry only disables Delete and keeps the current inputs.
                DeleteTemplateButton.IsEnabled = false;
                return;
            }
            if (App.Edition == Edition.Lite)
            {
                CustomMessageBox.ShowMessage((string)FindResource("LR_Err001"), (string)FindResource("LR_ErrCat000"), CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
                return;
            }
            // 削除ボタンを有効にする
            DeleteTemplateButton.IsEnabled = true;
            var errMsg = string.Empty;
            foreach (var f in fileNames)
            {
                m.FilePath = f;
                // ファイルが読込めなかった場合は読まなかったファイルに対するエラーメッセージを保持して次のファイルを検索する
                if (!m.LoadData())
                {
                    // Only the most recent failure message survives. It is shown only when no file
                    // matched, since a match returns before the message box.
                    errMsg = m.LoadErrorMessage!;
                    continue;
                }
                // テンプレートのコンボボックスに表示されている名称と、テンプレートファイルに記載の名称が一致する場合はテンプレートの条件を画面に反映する
                if ((string)cb.SelectedItem == m.FlatnessTemplateData!.Name)
                {
                    // Any input mode string other than "Key" maps to Levelnic and any value type
                    // other than "Displacement" to Level, while an unknown method string throws
                    // NotImplementedException out of this handler.
                    _userInput.InputMode = m.FlatnessTemplateData.InputMode == "Key" ? InputMode.Key : InputMode.Levelnic;
                    _userInput.ValueType = m.FlatnessTemplateData.ValueType == "Displacement" ? ValueType.Displacement : ValueType.Level;
                    _userInput.MeasureMethod = m.FlatnessTemplateData.Method switch
                    {
                        "Lattice" => MeasureMethod.Lattice,
                        "ThreePointing" => MeasureMethod.ThreePointing,
                        "Diagonal" => MeasureMethod.Diagonal,
                        "LatticeAndDiagonal" => MeasureMethod.LatticeAndDiagonal,
                        _ => throw new NotImplementedException("計測方法が設定されていません。"),
                    };
                    _userInput.DirectionInfoX.Split = m.FlatnessTemplateData.SplitX;
                    _userInput.DirectionInfoY.Split = m.FlatnessTemplateData.SplitY;
                    _userInput.DirectionInfoX.Pitch = m.FlatnessTemplateData.PitchX;
                    _userInput.DirectionInfoY.Pitch = m.FlatnessTemplateData.PitchY;
                    // As with loaded files, the diagonal split is taken only for methods that
                    // measure diagonals.
                    if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                    {
                        _userInput.DirectionInfoD.Split = m.FlatnessTemplateData.SplitD;
                    }
                    // Animations are suppressed only while the controls are updated and then
                    // turned back on, unlike the file-load path, which leaves them off.
                    _methodButtonAnimation = false;
                    UpdateUiFromModel();
                    _methodButtonAnimation = true;
                    // Recomputes lengths and diagonal after the template's split and pitch are in
                    // place.
                    AutoCorrectConditions();
                    return;
                }
            }
            // テンプレートファイルの読込でエラーがあった場合のみメッセージを出力する
            if (!string.IsNullOrEmpty(errMsg))
            {
                CustomMessageBox.ShowMessage(errMsg, (string)FindResource("LR_ErrCat300"), CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
            }
            return;
        }

        /// <summary>
        /// テンプレートを削除する
        /// </summary>
        private void OnClickDeleteTemplateButton(object sender, RoutedEventArgs e)
        {
            // Deletes the template file whose stored Name matches the selection once the user
            // confirms, then rebuilds the list and selects NEW. If the user cancels, the loop
            // continues and asks again for any later file with the same Name.
            if (!_pageLoaded) return;
            var dataManager = new MeasureDataManager(MeasureDataManager.Measurement.FlatnessTemplate);
            var fileNames = MeasureDataManager.GetTemplateFilePaths();
            foreach (var f in fileNames)
            {
                dataManager.FilePath = f;
                if (dataManager.LoadData() && (string)TemplateComboBox.SelectedItem == dataManager.FlatnessTemplateData!.Name)
                {
                    var mb = new CustomMessageBox((string)FindResource("LR_Msg002"), (string)FindResource("LR_MsgCat000"), CustomMessageBoxIcon.Question, CustomMessageBoxButton.OKCancel);
                    mb.ShowDialog();
                    if (mb.Result == CustomMessageBoxResult.OK)
                    {
                        File.Delete(f);
                        SetTemplateToComboBox(TemplateComboBox);
                        TemplateComboBox.SelectedIndex = 0;
                        return;
                    }
                }
            }
            return;
        }

        private void OnPreviewDragOverFilePathTextBox(object sender, DragEventArgs e)
        {
            // Marking the event handled keeps the TextBox's own drag handling from overriding the
            // Copy effect, so files can be dropped onto the path box.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void OnTextChangedFilePathTextBox(object sender, TextChangedEventArgs e)
        {
            var tb = (TextBox)sender;
            // The load button is enabled only for an existing file whose extension is .FID or
            // .JSON in any letter case, e.g. data.json or DATA.Fid; other text, including a path
            // to a missing file, disables it.
            if ((Path.GetExtension(tb.Text).ToUpper() != ".FID" && Path.GetExtension(tb.Text).ToUpper() != ".JSON")
                || !File.Exists(tb.Text))
            {
                _measDataVm.LoadButtonEnabled = false;
            }
            else
            {
                _measDataVm.LoadButtonEnabled = true;
            }
        }

        private void ClearData_Click(object sender, RoutedEventArgs e)
        {
            // After confirmation, returns the page to editable defaults. Checking the default
            // radio buttons and emptying the boxes raises the usual handlers against the old
            // model, which is then replaced, so the new model keeps its own defaults instead of
            // those handler writes.
            var msg = CustomMessageBox.ShowMessage((string)FindResource("LR_Msg001"), (string)FindResource("LR_MsgCat000"), CustomMessageBoxIcon.Question, CustomMessageBoxButton.YesNo);
            if (msg == CustomMessageBoxResult.Yes)
            {
                _measDataVm.FilePath = "";

                LevelnicRadioButton.IsChecked = true;
                LevelRadioButton.IsChecked = true;
                LatticeRadioButton.IsChecked = true;

                SplitXTextBox.Text = "";
                SplitYTextBox.Text = "";
                SplitDTextBox.Text = "";
                PitchXTextBox.Text = "";
                PitchYTextBox.Text = "";
                PitchDTextBox.Text = "";
                LengthXTextBox.Text = "";
                LengthYTextBox.Text = "";
                LengthDTextBox.Text = "";

                SaveTemplateCheckBox.IsChecked = false;
                TemplateNameTextBox.Text = "";

                // Moving the selection to index 0 disables the Delete button through
                // Template_SelectionChanged.
                TemplateComboBox.SelectedIndex = 0;

                _userInput = new UserInputModel();

                // Re-enables the controls disabled after a file load, keeping the value type
                // locked for Levelnic input; Lite then switches its template controls off again.
                ControlHelper.SetEnabled(true, InputModePanel, Button_LevelnicSettings, ValueTypePanel, TemplateComboBox, MeasureMethodGrid, Grid_DirectionSettings, SaveTemplateCheckBox);
                ValueTypePanel.IsEnabled = LevelnicRadioButton.IsChecked != true;
                if (App.Edition == Edition.Lite)
                {
                    TemplateComboBox.IsEnabled = false;
                    DeleteTemplateButton.IsEnabled = false;
                    SaveTemplateCheckBox.IsEnabled = false;
                }
                _methodButtonAnimation = true;
            }
        }

        #region プライベートメソッド

        /// <summary>
        /// 計測条件を入力する項目のテキスト変更イベントで、ユーザー入力データへセットする項目を特定する
        /// </summary>
        /// <param name="target">ユーザー入力データでセットする対象の項目</param>
        /// <param name="value">セットする値</param>
        private void SetUserInputData(string target, int value)
        {
            // Only the five editable condition boxes reach this switch, and any other name is
            // ignored; lengths and the diagonal pitch are filled by AutoCorrectConditions instead.
            switch (target)
            {
                case "SplitX":
                    _userInput.DirectionInfoX.Split = value;
                    break;
                case "SplitY":
                    _userInput.DirectionInfoY.Split = value;
                    break;
                case "SplitD":
                    _userInput.DirectionInfoD.Split = value;
                    break;
                case "PitchX":
                    _userInput.DirectionInfoX.Pitch = value;
                    break;
                case "PitchY":
                    _userInput.DirectionInfoY.Pitch = value;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// A name is accepted only when it is non-empty, contains none of the characters
        /// Path.GetInvalidFileNameChars reports and has at most 40 characters. A 41-character name,
        /// or one containing '/', is rejected. The box background shows the result.
        /// </summary>
        private bool ValidateTemplateName(System.Windows.Controls.TextBox textBox)
        {
            // nullまたは空文字の場合
            if (string.IsNullOrEmpty(textBox.Text))
            {
                textBox.Background = HighlightColor;
                return false;
            }

            // 禁止文字が含まれているかチェック
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars(); // ファイル名として無効な文字をチェック
            if (textBox.Text.Any(c => invalidChars.Contains(c)))
            {
                textBox.Background = HighlightColor;
                return false;
            }

            // ファイル名の長さチェック
            if (textBox.Text.Length > 40)
            {
                textBox.Background = HighlightColor;
                return false;
            }

            textBox.Background = DefaultColor;
            return true;
        }

        #endregion

        /// <summary>
        /// 分割数に応じた最小値を設定する
        /// </summary>
        private int LimitEdnOrMin(string name, int value)
        {
            // Returns 2 for the X and Y split boxes when the method measures diagonals, otherwise
            // the minimum passed in. Example: SplitX under Lattice keeps the tag minimum 1, and
            // under Diagonal it becomes 2. Both edition limits are covered because the caller
            // passes either Min or LimitedMin.
            if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                if (name == "SplitX" || name == "SplitY")
                {
                    return 2;
                }
            }
            return value;
        }

        /// <summary>
        /// 格子目状と対角線の場合、分割数が奇数かどうかを判定する
        /// </summary>
        /// <returns>true: 奇数（不正）</returns>
        private bool ValidateEdition(string name, int value)
        {
            // Returns true, meaning rejected, only for an odd X or Y split under
            // LatticeAndDiagonal: 3 gives true and 4 gives false. Every other box or method gives
            // false.
            if (_userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                if (name == "SplitX" || name == "SplitY")
                {
                    return value % 2 != 0;
                }
            }
            return false;
        }

        #region キーボード入力

        /// <summary>
        /// 数字以外の文字を除外する
        /// </summary>
        private void Condition_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Rejects typed text containing any character outside 0-9, so signs, decimal points
            // and spaces cannot be typed; Condition_TextChanged still parses and range-checks the
            // result.
            var re = new Regex("[^0-9]");
            e.Handled = re.IsMatch(e.Text);
        }

        /// <summary>
        /// Enter押下で次のコントロールへフォーカスを移動する
        /// </summary>
        private void Condition_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter is consumed and focus moves to the next control in tab order, so the user can
            // step through the condition boxes with Enter.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (System.Windows.Input.Keyboard.FocusedElement is UIElement currentCtrl)
                {
                    currentCtrl.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }

        #endregion
    }
}
