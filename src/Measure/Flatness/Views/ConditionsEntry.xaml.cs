/*
 * Drives the page where a flatness measurement is set up before data entry. Input mode, value
 * type, measurement method and each direction's split count and pitch are gathered into one FlInfo
 * model, which is finally handed to DataEntry. Each condition box is validated on LostFocus (Enter
 * moves focus to trigger it) and gets a highlight brush when invalid. Only a valid box writes to
 * the model, after which AutoCorrectConditions derives the lengths and the diagonal pitch.
 * Conditions can also come from a saved data file or a named template; both overwrite the model
 * and then refresh the controls through UpdateUiFromModel. The _pageLoaded flag keeps the file and
 * template handlers idle during Page_Loaded, and _methodButtonAnimation switches off the
 * method-button animations while state is set from code or after a file load.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Talrovel;
using Talrovel.Common;
using Talrovel.Common.Helpers;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Models;
using Talrovel.Views;
using Talrovel.Views.Settings;
using Microsoft.Win32;
using InputMode = Talrovel.Enums.InputMode;

namespace Talrovel.Measure.Flatness.Views
{
    public partial class ConditionsEntry : Page
    {
        /// <summary>
        /// When false, the hover and checked handlers of the method buttons skip their animations.
        /// It is cleared around code-driven UI updates and after a file load, and set back by
        /// template selection and the clear button.
        /// </summary>
        private bool _methodButtonAnimation = true;
        /// <summary>
        /// Working model of the conditions. Every handler writes into this one instance, and it is
        /// passed as it stands to ConditionsDisplay and DataEntry. Only the clear button replaces
        /// it with a fresh instance.
        /// </summary>
        private FlInfo _flInfo;
        /// <summary>
        /// Caption label of the method button hovered last. MouseEnter sets it, and MouseLeave and
        /// Checked reuse it so they animate the same elements.
        /// </summary>
        private Label _measMethodLabel;
        /// <summary>
        /// The colour variant image currently faded in for that button. The Checked handler swaps
        /// it to the other variant.
        /// </summary>
        private Image _measMethodImage;
        /// <summary>
        /// Data loaded from a measurement file. FlDataToFlInfo copies it into _flInfo and returns
        /// false while it is null.
        /// </summary>
        private FlatnessDataGroup _flData;
        /// <summary>
        /// Application settings taken from Application.Current.Properties. The constructor falls
        /// back to defaults when the entry is missing or of another type.
        /// </summary>
        private ConfigInfo _configInfo;
        private bool _isFocusCheckRunning = false; // フォーカスチェック処理にて、フォーカスイベントが発行されるのを防止するフラグ
        /// <summary>
        /// False while Page_Loaded fills the template list and selects index 0, so the
        /// SelectionChanged this causes, and the other file handlers, return early.
        /// </summary>
        private bool _pageLoaded = false;

        /// <summary>
        /// These brushes double as validation state. CheckInvalidConditions compares a box's
        /// Background by reference against HighlightColor, so boxes must be coloured with these
        /// exact static instances and never with equal new brushes.
        /// </summary>
        private static readonly System.Windows.Media.Brush DefaultColor = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
        private static readonly Brush HighlightColor = (Brush)new BrushConverter().ConvertFromString("#80ff8178");

        public ConditionsEntry()
        {
            // Starts invisible; Page_Loaded fades the page in.
            Opacity = 0.0;
            InitializeComponent();

            //アプリ設定を読み込み。
            try
            {
                // The throw expression turns a missing key into an exception, so one catch handles
                // both a missing entry and an entry of another type.
                _configInfo = System.Windows.Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo ??
                              throw new NullReferenceException("指定したキーはプロパティコレクションに存在しませんでした。");
            }
            catch (Exception ex)
            {
                // Continues with default settings so the page still works, and shows the error
                // text together with the exception message.
                _configInfo = new ConfigInfo();
                new CustomMessageBox((string)FindResource("LR_Err000") + Environment.NewLine + ex.Message, (string)FindResource("LR_ErrCat000"), CustomMessageBoxIcon.Error).ShowDialog();
            }

            _flInfo = new FlInfo();
            App.RequestLicense();

            // Limited版で読込＆テンプレート系のボタンを無効化
            if (App.Edition == LicenseEdition.Limited)
            {
                // The Limited edition cannot load files or use templates. The split hints show its
                // narrower 1–3 and 2–3 ranges, which ConditionValidation enforces.
                Button_LoadFile.IsEnabled = false;
                ComboBox_Template.IsEnabled = false;
                Button_TemplateDelete.IsEnabled = false;
                TextBox_TemplateName.IsEnabled = false;
                CheckBox_TemplateSave.IsEnabled = false;
                Label_SplitX.Content = "(1～3)";
                Label_SplitY.Content = "(1～3)";
                Label_SplitD.Content = "(2～3)";
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Resets the guard so handlers triggered while the controls are filled below do
            // nothing.
            _pageLoaded = false;
            // Queued at ApplicationIdle so the fade-in starts only once the dispatcher has
            // finished layout and rendering work for the page.
            Dispatcher.BeginInvoke(() =>
            {
                BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
                return;
            }, DispatcherPriority.ApplicationIdle);
            
            PageContainer.Current.ResetHeaderContents();
            PageContainer.Current.SetHeaderContents("Flatness");
            // Selecting index 0 (the NEW entry) raises SelectionChanged, which returns early
            // because _pageLoaded is still false.
            SetTemplateToComboBox(ComboBox_Template);
            ComboBox_Template.SelectedIndex = 0;
            
            // Shows the port as its number only, so COM3 becomes 3. An AcquisitionTiming of 1
            // selects the LR_Meas_InstructionFromLevelnic text; any other value selects
            // LR_Meas_InstructionFromComputer.
            TextBlock_ComPort.Text = _configInfo.Levelnic.ComPort.Replace("COM", "");
            TextBlock_Levelnic.Text = _configInfo.Levelnic.YourLevelnic;
            TextBlock_AcqTiming.Text = _configInfo.Levelnic.AcquisitionTiming == 1 ?
                (string)FindResource("LR_Meas_InstructionFromLevelnic") : (string)FindResource("LR_Meas_InstructionFromComputer");

            // From here on, the file, template and delete handlers respond to user actions.
            _pageLoaded = true;
        }

        /// <summary>
        /// Pushes _flInfo into the radio buttons and the split and pitch boxes, and corrects
        /// combinations the page does not allow: Levelnic input forces the Level value type, and
        /// Displacement with Lattice or ThreePointing switches to Diagonal. Setting IsChecked
        /// raises Checked and Unchecked but not Click, so the Click handlers do not run from here.
        /// Both callers clear _methodButtonAnimation first.
        /// </summary>
        private void UpdateUiFromModel()
        {
            // 入力モードと表示モードの設定
            if(_flInfo.InputMode == InputMode.Levelnic)
            {
                RadioButton_LevelnicInput.IsChecked = true;
            }
            else if(_flInfo.InputMode == InputMode.Key)
            {
                RadioButton_KeyInput.IsChecked = true;
            }
            
            if(_flInfo.ValueType == Talrovel.Enums.ValueType.Level)
            {
                RadioButton_LevelValue.IsChecked = true;
            }
            else if(_flInfo.ValueType == Talrovel.Enums.ValueType.Displacement)
            {
                // Displacement is kept only with key input. The model itself is corrected, not
                // just the radio button.
                if(_flInfo.InputMode == InputMode.Levelnic)
                {
                    //キー入力以外で表示モードが変位量軸になっていた場合は傾斜角軸に戻す。
                    _flInfo.ValueType = Talrovel.Enums.ValueType.Level;
                    RadioButton_LevelValue.IsChecked = true;
                }
                else
                {
                    RadioButton_DisplacementValue.IsChecked = true;
                }
            }

            // 計測方法設定 + 分割条件設定
            switch (_flInfo.MeasureMethod)
            {
                // Order matters: the value type was corrected above, so this check sees the
                // corrected value. For example, Key plus Displacement plus Lattice ends as
                // Diagonal.
                case MeasureMethod.Lattice:
                    if (_flInfo.ValueType == Talrovel.Enums.ValueType.Displacement)
                    {
                        _flInfo.MeasureMethod = MeasureMethod.Diagonal;
                        RadioButton_Diagonal.IsChecked = true;
                    }
                    else
                    {
                        RadioButton_Lattice.IsChecked = true;
                    }
                    break;

                case MeasureMethod.ThreePointing:
                    if (_flInfo.ValueType == Talrovel.Enums.ValueType.Displacement)
                    {
                        _flInfo.MeasureMethod = MeasureMethod.Diagonal;
                        RadioButton_Diagonal.IsChecked = true;
                    }
                    else
                    {
                        RadioButton_ThreePointing.IsChecked = true;
                    }
                    break;

                case MeasureMethod.Diagonal:
                    RadioButton_Diagonal.IsChecked = true;
                    break;

                case MeasureMethod.LatticeAndDiagonal:
                    RadioButton_LatticeAndDiagonal.IsChecked = true;
                    break;
            }

            // Length boxes and the D pitch are not filled here; both callers run
            // AutoCorrectConditions right after, which computes and shows them. A split or pitch
            // still at the ushort.MaxValue sentinel would show as 65535.
            TextBox_SplitX.Text = _flInfo.DirectionInfoX.Split.ToString();
            TextBox_SplitY.Text = _flInfo.DirectionInfoY.Split.ToString();
            TextBox_PitchX.Text = _flInfo.DirectionInfoX.Pitch.ToString();
            TextBox_PitchY.Text = _flInfo.DirectionInfoY.Pitch.ToString();

            // The D split applies only to the diagonal methods. For the other methods the D box
            // keeps whatever text it had.
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                TextBox_SplitD.Text = _flInfo.DirectionInfoD.Split.ToString();
            }
        }

        #region 内部メソッド

        /// <summary>
        /// 次ページボタンを押したときの処理
        /// </summary>
        private void OnClickNextPageButton(object sender, RoutedEventArgs e)
        {
            // 入力エラーがあったら次へ進まない。
            if (CheckInvalidConditions())
            {
                // Only boxes that CheckConditions already highlighted count as invalid. This step
                // does not re-run validation on the current text.
                CustomMessageBox message = new CustomMessageBox((string)FindResource("LR_Err104"), (string)FindResource("LR_ErrCat100"), CustomMessageBoxIcon.Error);
                message.ShowDialog();
                return;
            }

            //分割条件確認ダイアログを呼び出す
            var parent = (MainWindow)System.Windows.Application.Current.MainWindow;
            // The confirmation dialog gets the same model instance, so DataEntry receives that
            // instance as it stands after the dialog closes.
            ConditionsDisplay ConditionsDisplay = new ConditionsDisplay(_flInfo)
            {
                Owner = parent
            }; 

            // A maximized window's Width, Height, Top and Left do not describe the visible area,
            // so the work-area size and a 0,0 origin are passed instead.
            ConditionsDisplay.ParentWindowWidth = parent.WindowState == WindowState.Maximized ?
                SystemParameters.WorkArea.Width : parent.Width;
            ConditionsDisplay.ParentWindowHeight = parent.WindowState == WindowState.Maximized ?
                SystemParameters.WorkArea.Height : parent.Height;
            ConditionsDisplay.ParentWindowTop = parent.WindowState == WindowState.Maximized ? 0 : parent.Top;
            ConditionsDisplay.ParentWindowLeft = parent.WindowState == WindowState.Maximized ? 0 : parent.Left;

            //parentのフェードイン、アウトアニメーション
            parent.FadeAnimationByOpacity(1, 0.6, 100);
            // ShowDialog blocks, so the parent stays dimmed to 0.6 for exactly as long as the
            // dialog is open and is restored before any navigation.
            ConditionsDisplay.ShowDialog();
            parent.FadeAnimationByOpacity(0.6, 1, 100);

            if (ConditionsDisplay.DialogResult == true)
            {
                // Only a confirmed dialog (DialogResult true) moves on. Cancelling or closing
                // leaves this page as it is.
                NavigationService.Navigate(new DataEntry(_flInfo));
            }
        }
        /// <summary>
        /// ファイル指定ボタンを押したときの処理
        /// </summary>
        private void OnClickSelectFileButton(object sender, RoutedEventArgs e)
        {
            // Lists .json and .FID files. The chosen path only goes into the text box, and that
            // box's TextChanged handler decides whether loading is enabled.
            var dialog = new OpenFileDialog
            {
                Filter = (string)FindResource("LR_File_DataFile") + " (*.json;*.FID) | *.json;*.FID",
                Title = (string)FindResource("LR_File_SelectDataFile_Dialog")
            };
            bool? result = dialog.ShowDialog();
            // Cancelling clears the path, which in turn disables the load button through
            // TextChanged.
            string filePath = result == true ? dialog.FileName : "";
            TextBox_DataFilePath.Text = filePath;
        }
        /// <summary>
        /// 計測方法のボタンを押したときの処理
        /// </summary>
        private void OnClickMeasMethodButton(object sender, RoutedEventArgs e)
        {
            // Dispatches on the control's Name. The split-range hints shown here match the limits
            // ConditionValidation applies for the same method and edition.
            RadioButton button = (RadioButton)sender;
            switch (button.Name)
            {
                // Switching method changes only the hints and the model. Boxes are not revalidated
                // until they lose focus again, so existing highlights still reflect the earlier
                // method.
                case "RadioButton_Lattice":
                case "RadioButton_ThreePointing":

                    //格子状の計測の場合、各辺および対角線の分割数．
                    Label_SplitX.Content = App.Edition == LicenseEdition.Limited ? "(1～3)" : "(1～50)";
                    Label_SplitY.Content = App.Edition == LicenseEdition.Limited ? "(1～3)" : "(1～50)";
                    TextBox_SplitD.IsEnabled = false;
                    // Lattice and ThreePointing have no diagonal. The D values go back to the
                    // MaxValue sentinel, so AutoCorrectConditions skips D, and the D boxes are
                    // emptied.
                    _flInfo.DirectionInfoD.Split = (ushort)ushort.MaxValue;
                    _flInfo.DirectionInfoD.Pitch = (ushort)ushort.MaxValue;
                    _flInfo.DirectionInfoD.Length = uint.MaxValue;
                    TextBox_SplitD.Text = "";
                    TextBox_PitchD.Text = "";
                    TextBox_LengthD.Text = "";

                    // 計測方法
                    _flInfo.MeasureMethod = button.Name == "RadioButton_Lattice" ? MeasureMethod.Lattice : MeasureMethod.ThreePointing;
                    break;

                case "RadioButton_Diagonal":

                    // Diagonal needs at least 2 splits per side.
                    Label_SplitX.Content = (App.Edition == LicenseEdition.Limited) ? "(2～3)" : "(2～50)";
                    Label_SplitY.Content = (App.Edition == LicenseEdition.Limited) ? "(2～3)" : "(2～50)";
                    TextBox_SplitD.IsEnabled = true;

                    // 計測方法
                    _flInfo.MeasureMethod = MeasureMethod.Diagonal;

                    break;

                case "RadioButton_LatticeAndDiagonal":

                    //格子対角線の最大分割数は５０
                    Label_SplitX.Content = App.Edition == LicenseEdition.Limited ? "(2)" : "(2～50, 偶数)";
                    // LatticeAndDiagonal also requires even side splits, so the Limited edition's
                    // 2–3 range leaves only 2.
                    Label_SplitY.Content = App.Edition == LicenseEdition.Limited ? "(2)" : "(2～50, 偶数)";
                    TextBox_SplitD.IsEnabled = true;

                    // 計測方法
                    _flInfo.MeasureMethod = MeasureMethod.LatticeAndDiagonal;
                    break;

                default:
                    return;
            }
        }
        /// <summary>
        /// 「入力モード」のボタンをクリックしたときの処理
        /// </summary>
        private void OnClickInputModeButton(object sender, RoutedEventArgs e)
        {
            // Levelnic input is used only with the Level value type, so that choice is forced and
            // both value-type buttons are locked. Key input unlocks them without changing the
            // selection.
            RadioButton button = (RadioButton)sender;
            switch (button.Name)
            {
                case "RadioButton_LevelnicInput":

                    RadioButton_LevelValue.IsChecked = true;
                    RadioButton_LevelValue.IsEnabled = false;
                    RadioButton_DisplacementValue.IsEnabled = false;
                    _flInfo.InputMode = InputMode.Levelnic;
                    break;

                case "RadioButton_KeyInput":

                    RadioButton_LevelValue.IsEnabled = true;
                    RadioButton_DisplacementValue.IsEnabled = true;
                    _flInfo.InputMode = InputMode.Key;
                    break;

                default:
                    return;
            }
        }
        /// <summary>
        /// 「表示モード」のボタンをクリックしたときの処理
        /// </summary>
        private void OnClickValueTypeButton(object sender, RoutedEventArgs e)
        {
            // Any sender other than the displacement button, including an unexpected name, falls
            // back to Level.
            RadioButton button = (RadioButton)sender;
            switch (button.Name)
            {
                case "RadioButton_DisplacementValue":
                    _flInfo.ValueType = Talrovel.Enums.ValueType.Displacement;
                    break;

                default: // "RadioButton_LevelValue":
                    _flInfo.ValueType = Talrovel.Enums.ValueType.Level;
                    break;
            }
        }
        /// <summary>
        /// 条件入力ボックスに、半角数字以外を入力できないようにバリデーション
        /// </summary>
        private void OnPreviewTextInputConditionsBox(object sender, TextCompositionEventArgs e)
        {
            // Rejects a typed input if any character is not an ASCII digit 0–9. Signs, decimal
            // points and full-width digits are therefore blocked at typing time.
            Regex regex = new Regex("[^0-9]");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Validates one box and colours it, returning true when invalid. An invalid box returns
        /// before anything is written, so _flInfo keeps the last valid value. A valid box is stored
        /// through its Tag, and then the lengths and diagonal pitch are recomputed.
        /// </summary>
        private bool CheckConditions(TextBox conditionBox)
        {
            var isInvalid = ConditionValidation(conditionBox);
            if (isInvalid)
            {
                conditionBox.Background = HighlightColor;
                return isInvalid;
            }
            else
            {
                conditionBox.Background = DefaultColor;
            }
            
            SetDirectionConditionToFlInfo(conditionBox);
            AutoCorrectConditions();

            return isInvalid;
        }

        /// <summary>
        /// Derives each length as split × pitch and the diagonal pitch from the rectangle's
        /// diagonal. Any input still at the MaxValue sentinel counts as unset and skips the
        /// derivation that needs it. Text boxes are rewritten only when the model value actually
        /// changes.
        /// </summary>
        private void AutoCorrectConditions()
        {
            // X方向のピッチと長さを自動補正
            if (_flInfo.DirectionInfoX.Split != ushort.MaxValue && _flInfo.DirectionInfoX.Pitch != ushort.MaxValue)
            {
                // Both factors are widened to uint before multiplying, so even two ushort maxima
                // cannot overflow. For example, Split 4 and Pitch 100 give a length of 400.
                var xLen = (uint)_flInfo.DirectionInfoX.Split * (uint)_flInfo.DirectionInfoX.Pitch;
                if (_flInfo.DirectionInfoX.Length != xLen)
                {
                    _flInfo.DirectionInfoX.Length = xLen;
                    TextBox_LengthX.Text = _flInfo.DirectionInfoX.Length.ToString();
                }
            }
            // Y方向のピッチと長さを自動補正
            if (_flInfo.DirectionInfoY.Split != ushort.MaxValue && _flInfo.DirectionInfoY.Pitch != ushort.MaxValue)
            {
                var yLen = (uint)_flInfo.DirectionInfoY.Split * (uint)_flInfo.DirectionInfoY.Pitch;
                if (_flInfo.DirectionInfoY.Length != yLen)
                {
                    _flInfo.DirectionInfoY.Length = yLen;
                    TextBox_LengthY.Text = _flInfo.DirectionInfoY.Length.ToString();
                }
            }
            // D方向のピッチと長さを自動補正
            if (_flInfo.DirectionInfoX.Length != uint.MaxValue && _flInfo.DirectionInfoY.Length != uint.MaxValue && _flInfo.DirectionInfoD.Split != ushort.MaxValue)
            {
                // The diagonal pitch is the diagonal length divided by the D split, rounded half
                // up. The D length is rebuilt from that pitch, so it can differ slightly from the
                // true diagonal. For example, X 400 and Y 300 give a diagonal of 500: Split D 4
                // gives pitch 125 and length 500, while Split D 3 gives 166.67, rounded to 167,
                // and length 501.
                var dPitch = (int)Math.Floor(Math.Sqrt(Math.Pow(_flInfo.DirectionInfoX.Length, 2) + Math.Pow(_flInfo.DirectionInfoY.Length, 2)) / (double)_flInfo.DirectionInfoD.Split + 0.5);
                var dLen = dPitch * _flInfo.DirectionInfoD.Split;
                if (_flInfo.DirectionInfoD.Length != dLen || _flInfo.DirectionInfoD.Pitch != dPitch)
                {
                    _flInfo.DirectionInfoD.Length = (uint)dLen;
                    _flInfo.DirectionInfoD.Pitch = (ushort)dPitch;
                    TextBox_LengthD.Text = _flInfo.DirectionInfoD.Length.ToString();
                    TextBox_PitchD.Text = _flInfo.DirectionInfoD.Pitch.ToString();
                }
            }

        }

        /// <summary>
        /// Returns true when any relevant box currently has the highlight brush, or when template
        /// saving is requested without a name. The D boxes count only for the diagonal methods. The
        /// check is a reference comparison with the static HighlightColor.
        /// </summary>
        private bool CheckInvalidConditions()
        {
            if (TextBox_SplitX.Background == HighlightColor) return true;
            if (TextBox_SplitY.Background == HighlightColor) return true;
            if (TextBox_PitchX.Background == HighlightColor) return true;
            if (TextBox_PitchY.Background == HighlightColor) return true;
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                if (TextBox_SplitD.Background == HighlightColor) return true;
                if (TextBox_PitchD.Background == HighlightColor) return true;
            }
            // This is the only place the template name box gets coloured.
            if (_flInfo.RegisterTemplate && _flInfo.TemplateName == "")
            {
                TextBox_TemplateName.Background = HighlightColor;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes a validated box into the model, routed by its Tag; a Tag not listed here changes
        /// nothing. An empty box stores the MaxValue sentinel. ushort.Parse relies on
        /// CheckConditions calling this only after ConditionValidation has accepted the text.
        /// </summary>
        private void SetDirectionConditionToFlInfo(TextBox conditionBox)
        {
            var val = conditionBox.Text != "" ? ushort.Parse(conditionBox.Text) : (ushort)ushort.MaxValue;
            switch (conditionBox.Tag as string)
            {
                case "X_Split":
                    _flInfo.DirectionInfoX.Split = val;
                    break;
                case "Y_Split":
                    _flInfo.DirectionInfoY.Split = val;
                    break;
                case "X_Pitch":
                    _flInfo.DirectionInfoX.Pitch = val;
                    break;
                case "Y_Pitch":
                    _flInfo.DirectionInfoY.Pitch = val;
                    break;
                case "D_Split":
                    _flInfo.DirectionInfoD.Split = val;
                    break;
            }
        }

        /// <summary>
        /// Copies a loaded data file into _flInfo. Code 1 maps to Levelnic or Level and code 2 to
        /// Key or Displacement. Method strings "1" to "4" map to Lattice, Diagonal,
        /// LatticeAndDiagonal and ThreePointing. Any other code leaves the previous model value in
        /// place. Returns false only when no data is loaded.
        /// </summary>
        private bool FlDataToFlInfo()
        {
            if (_flData == null) return false;

            //入力モードを設定
            if (_flData.InputMode == 1) //Levelnic
            {
                _flInfo.InputMode = InputMode.Levelnic;
            }
            else if (_flData.InputMode == 2) //Key
            {
                _flInfo.InputMode = InputMode.Key;
            }

            //値モードを設定
            if (_flData.ValueType == 1) //Level
            {
                _flInfo.ValueType = Talrovel.Enums.ValueType.Level;
            }
            else if (_flData.ValueType == 2) //Displacement
            {
                _flInfo.ValueType = Talrovel.Enums.ValueType.Displacement;
            }
            //計測方法によりブロック化
            switch (_flData.Method)
            {
                case "1":
                    _flInfo.MeasureMethod = MeasureMethod.Lattice;
                    break;


                case "2":
                    _flInfo.MeasureMethod = MeasureMethod.Diagonal;
                    break;


                case "3":
                    _flInfo.MeasureMethod = MeasureMethod.LatticeAndDiagonal;
                    break;


                case "4":
                    _flInfo.MeasureMethod = MeasureMethod.ThreePointing;
                    break;

            }    //End of Method If
            _flInfo.DirectionInfoX.Split = _flData.SplitX;
            _flInfo.DirectionInfoY.Split = _flData.SplitY;
            _flInfo.DirectionInfoX.Pitch = _flData.PitchX;
            _flInfo.DirectionInfoY.Pitch = _flData.PitchY;

            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                _flInfo.DirectionInfoD.Split = _flData.SplitD;
            }

            // Measured values come along with the conditions here, whereas template loading copies
            // conditions only. The D values are copied only for the diagonal methods.
            _flInfo.ValueX = _flData.ValueX;
            _flInfo.ValueY = _flData.ValueY;

            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                _flInfo.ValueD = _flData.ValueD;
            }
            _flInfo.WorkInfo.WorkName = _flData.WorkName;           //計測ワーク名
            _flInfo.WorkInfo.WorkNumber = _flData.WorkNumber;           //計測ワーク番号
            _flInfo.WorkInfo.Measurer = _flData.Measurer;              //計測者
            return true;

        }

        /// <summary>
        /// 分割数、測定ピッチが不正な値であるか
        /// </summary>
        private bool ConditionValidation(TextBox conditionBox)
        {
            // Returns true when the box is invalid. Empty text, or text that does not parse as a
            // ushort (for example 70000), fails at once. A box is a split box when its Name
            // contains "Split". The D range is chosen by Name "SplitD", but the even-number
            // exemption uses Tag "D_Split", so the two must stay in step.
            if (conditionBox.Text == "") return true;

            if (!ushort.TryParse(conditionBox.Text, out var value)) return true;
            var isDirectionValue = conditionBox.Name.Contains("Split");
            var isInvalidValue = false;
            if (isDirectionValue)
            {
                // Split ranges by method: Lattice and ThreePointing allow 1–50 (Limited 1–3);
                // Diagonal and LatticeAndDiagonal allow 2–50 (Limited 2–3) for every split box.
                // LatticeAndDiagonal also needs even X and Y splits, so 4 passes and 5 fails.
                // Methods with no case here accept any split.
                switch (_flInfo.MeasureMethod)
                {
                    case MeasureMethod.Lattice:
                    case MeasureMethod.ThreePointing:
                        if (App.Edition == LicenseEdition.Limited)
                        {
                            if (!(value >= 1 && value <= 3))   // 格子状の計測または3線の計測は 分割値が1 ～ 3の間でないとエラー発生
                                isInvalidValue = true;
                        }
                        else
                        {
                            if (!(value >= 1 && value <= 50))  // 格子状の計測または3線の計測は 分割値が1 ～ 50の間でないとエラー発生
                                isInvalidValue = true;
                        }
                        break;
                    case MeasureMethod.Diagonal:
                    case MeasureMethod.LatticeAndDiagonal:
                        if (conditionBox.Name.Contains("SplitD"))
                        {
                            if (App.Edition == LicenseEdition.Limited)
                            {
                                if ((value < 2 || value > 3))  // 対角線計測だけでなく、格子 + 対角線の場合は 分割値が2 ～ 3の間でないとエラー発生
                                    isInvalidValue = true;
                            }
                            else
                            {
                                if ((value < 2 || value > 50))  // 対角線計測だけでなく、格子 + 対角線の場合は 分割値が2 ～ 50の間でないとエラー発生
                                    isInvalidValue = true;
                            }
                        }
                        else
                        {
                            if (App.Edition == LicenseEdition.Limited)
                            {
                                if ((value < 2 || value > 3))  // 対角線計測だけでなく、格子 + 対角線の場合は 分割値が2 ～ 3の間でないとエラー発生
                                    isInvalidValue = true;
                            }
                            else
                            {
                                if ((value < 2 || value > 50))  // 対角線計測だけでなく、格子 + 対角線の場合は 分割値が2 ～ 50の間でないとエラー発生
                                    isInvalidValue = true;
                            }
                        }
                        
                        // 格子 + 対角線の場合は 各辺の分割値が偶数でないとエラー発生
                        if (_flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal && conditionBox.Tag as string != "D_Split")
                            if (value % 2 != 0) isInvalidValue = true;
                        break;
                }
            }
            else
            {
                // Every pitch box, for all methods and editions, must be 10–1000, so 9 and 1001
                // both fail.
                if (!(value >= 10 && value <= 1000))  // 測定ピッチは10 ～ 1000 の間でないとエラー発生
                    isInvalidValue = true;
            }

            return isInvalidValue;
        }

        /// <summary>
        /// バリデーション失敗条件を網羅して、メッセージボックスを表示する
        /// </summary>
        private bool ValidateInput()
        {
            // 分割数、測定ピッチ空欄判定
            if (TextBox_SplitX.Text.Length <= 0)
            {
                // Checks the boxes for emptiness in a fixed order and reports only the first empty
                // one found, as a warning. The D split is required only for the diagonal methods.
                // Returns true when input is missing.
                var customMessageBox_2 = new CustomMessageBox("横方向分割数を入力してください。", "設定エラー", CustomMessageBoxIcon.Warning, CustomMessageBoxButton.OK);
                customMessageBox_2.ShowDialog();
                return true;
            }
            else if (TextBox_SplitY.Text.Length <= 0)
            {
                var customMessageBox_2 = new CustomMessageBox("縦方向分割数を入力してください。", "設定エラー", CustomMessageBoxIcon.Warning, CustomMessageBoxButton.OK);
                customMessageBox_2.ShowDialog();
                return true;
            }
            else if (TextBox_PitchX.Text.Length <= 0)
            {
                var customMessageBox_2 = new CustomMessageBox("横方向測定ピッチを入力してください。", "設定エラー", CustomMessageBoxIcon.Warning, CustomMessageBoxButton.OK);
                customMessageBox_2.ShowDialog();
                return true;
            }
            else if (TextBox_PitchY.Text.Length <= 0)
            {
                var customMessageBox_2 = new CustomMessageBox("縦方向測定ピッチを入力してください。", "設定エラー", CustomMessageBoxIcon.Warning, CustomMessageBoxButton.OK);
                customMessageBox_2.ShowDialog();
                return true;
            }
            else
            {
                var method = _flInfo.MeasureMethod;
                if (method == MeasureMethod.Diagonal || method == MeasureMethod.LatticeAndDiagonal)
                    if (TextBox_SplitD.Text.Length <= 0)
                    {
                        var customMessageBox_2 = new CustomMessageBox("対角線分割数を入力してください。", "設定エラー", CustomMessageBoxIcon.Warning, CustomMessageBoxButton.OK);
                        customMessageBox_2.ShowDialog();
                        return true;
                    }
            }

            return false;
        }

        private void SetTemplateToComboBox(ComboBox comboBox)
        {
            // Rebuilds the template list: a fixed NEW entry at index 0, then every non-empty
            // template name in the order returned. Clearing Items also clears the selection, so
            // callers set SelectedIndex afterwards.
            var mdm = new MeasureDataManager(MeasureDataManager.Measurement.FlatnessTemplate);
            var templatesName = mdm.GetTemplateNames();

            bool firstplus = false; // テンプレートがない場合、newが先頭である時の判定

            comboBox.Items.Clear();
            comboBox.Items.Add("--- NEW ---");

            for (int i = 0; i < templatesName.GetLength(0); i++)
            {
                // 空のテンプレートを描かない
                if (templatesName[i] == "")
                    continue;

                comboBox.Items.Add(templatesName[i]);

                //コンボボックスにものを入れる場合、一番先頭にある項目を選択する
                if (!firstplus)
                {
                    // Selects NEW once the first real template has been added. With no templates,
                    // the selection stays empty here.
                    comboBox.SelectedIndex = 0;
                    firstplus = true;
                }
            }
        }

        private void GetCurrentScreenResolution()
        {
            // MainWindow上でガイドUIを表示するにあたって、使用するモニターが何であるかを知ることが必要。
            // hwndSourceにはWindowsハンドルの情報が入っている。
            var hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            if (hwndSource == null) return;
            // Takes the monitor holding the largest part of the window, or the nearest monitor if
            // none does. Its full bounds (rcMonitor, not the work area) are shown in a message
            // box. Returns silently if the page is not yet attached to a window.
            var hMonitor = NativeMethods.MonitorFromWindow(hwndSource.Handle, NativeMethods.MONITOR_DEFAULTTONEAREST);

            var lpmi = new NativeMethods.MONITORINFO();
            if (NativeMethods.GetMonitorInfo(hMonitor, lpmi))
            {
                double logicalWidth = lpmi.rcMonitor.right - lpmi.rcMonitor.left;     // ディスプレイの横幅取得
                double logicalHeight = lpmi.rcMonitor.bottom - lpmi.rcMonitor.top;    // ディスプレイの縦幅取得
                System.Windows.MessageBox.Show($"アプリケーションが表示されているディスプレイの解像度は {logicalWidth} x {logicalHeight} です。");
            }
        }
        
        /// <summary>
        /// Depth-first, pre-order search of the visual tree below parent. A matching child wins
        /// before its own descendants, and earlier children win before later ones. Returns null
        /// when nothing matches, which includes the case where no visual children exist yet.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                {
                    return result;
                }

                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                {
                    return childOfChild;
                }
            }

            return null;
        }

        #endregion 内部メソッド

        #region その他イベント処理
        #region フォーカスチェック処理
        /// <summary>
        /// Runs validation each time a condition box loses focus, including when Enter moves focus
        /// on.
        /// </summary>
        private void OnLostFocusConditionsBox(object sender, RoutedEventArgs e)
        {
            CheckConditions((TextBox)sender);
        }
        #endregion

        #region テキストボックスのキー操作処理
        private void OnPreviewKeyDownConditionsBox(object sender, KeyEventArgs e)
        {
            // Enter is marked handled and turned into a move to the next focusable control. That
            // raises LostFocus once and so triggers validation. Other keys pass through untouched.
            if (e.Key == Key.Enter)
            {
                // このイベント内で LostFocus が起こったらそのたびに重複処理していたので、この時点で常にフォーカスを外す
                // 無効化する。
                e.Handled = true;

                // もしキーがEnter ならば、手動でそのままフォーカスを次のコントロールへと移動
                if (e.Key == Key.Enter)
                {
                    (Keyboard.FocusedElement as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }
        #endregion

        #region 計測方法ボタンのマウスホバー関数
        /// <summary>
        /// Hover effect: the caption label fades out over 100 ms and an image fades in over 200 ms.
        /// The image is the green variant when the button is unchecked and the white one when it is
        /// checked. Both elements are looked up by name using the button's Tag and kept in fields
        /// for the leave and checked handlers.
        /// </summary>
        private void OnMouseEnterMeasMethodButton(object sender, MouseEventArgs e)
        {
            // ボタンが押された時とホバーされた時で、アニメーションが不一致を起こさないように
            // すでに計測方法が選択されている場合は、何もせずにreturn
            if (!_methodButtonAnimation) return;

            var mouseOveredRadioButton = (RadioButton)sender;

            _measMethodLabel = (Label)mouseOveredRadioButton.FindName($"MethodLabel_{mouseOveredRadioButton.Tag}");
            var _labelFadeOut = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(100)
            };
            _measMethodImage = mouseOveredRadioButton.IsChecked == false ?
                (Image)mouseOveredRadioButton.FindName($"MethodImage_Green{mouseOveredRadioButton.Tag}") :
                (Image)mouseOveredRadioButton.FindName($"MethodImage_White{mouseOveredRadioButton.Tag}");
            var _imageFadeIn = new DoubleAnimation
            {
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200)
            };

            _measMethodLabel.BeginAnimation(OpacityProperty, _labelFadeOut);
            _measMethodImage.BeginAnimation(OpacityProperty, _imageFadeIn);
        }
        /// <summary>
        /// Reverses the hover effect on the elements remembered by the last MouseEnter. Does
        /// nothing if no button has been hovered yet.
        /// </summary>
        private void OnMouseLeaveMeasMethodButton(object sender, MouseEventArgs e)
        {
            // ボタンが押された時とホバーされた時で、アニメーションが不一致を起こさないように
            // すでに計測方法が選択されている場合は、何もせずにreturn
            if (!_methodButtonAnimation) return; 

            if ((_measMethodImage is not null) && (_measMethodLabel is not null))
            {
                var _labelFadeIn = new DoubleAnimation
                {
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(100)
                };
                var _imageFadeOut = new DoubleAnimation
                {
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(200)
                };

                _measMethodLabel.BeginAnimation(OpacityProperty, _labelFadeIn);
                _measMethodImage.BeginAnimation(OpacityProperty, _imageFadeOut);
            }
        }
        /// <summary>
        /// Turns the caption white. If a hover has set the fields, it then cross-fades over 150 ms
        /// from the image shown on hover to the other colour variant of the button being checked.
        /// The remembered image is replaced, so the next MouseLeave fades out the image now
        /// visible.
        /// </summary>
        private void OnCheckedMeasMethodButton(object sender, RoutedEventArgs e)
        {
            var button = (RadioButton)sender;

            // Takes the first Label found anywhere in the button's visual tree.
            var checkedLabel = FindVisualChild<Label>(button);
            if (checkedLabel != null)
            {
                checkedLabel.Foreground = Brushes.White;
            }

            //既に計測方法が選択されている時、アニメーションの競合防止のため、以下の式が半分（条件文外）で実行されないように．
            if (!_methodButtonAnimation) return;

            if (_measMethodLabel is not null && _measMethodImage is not null)
            {
                var _clickedImageToDefaultStoryboard = new Storyboard();
                var _FromClickedImageStory = new DoubleAnimation
                {
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                Storyboard.SetTarget(_FromClickedImageStory, _measMethodImage);
                Storyboard.SetTargetProperty(_FromClickedImageStory, new PropertyPath(OpacityProperty));
                _clickedImageToDefaultStoryboard.Children.Add(_FromClickedImageStory);

                // A name containing White means the hover showed the checked-state image, so the
                // green one is brought in, and the reverse.
                Image Target_DefaultImageName = _measMethodImage.Name.Contains("White") ?
                    (Image)button.FindName($"MethodImage_Green{button.Tag}") : (Image)button.FindName($"MethodImage_White{button.Tag}");
                var _toTarget_DefaultImageNameStory = new DoubleAnimation
                {
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                Storyboard.SetTarget(_toTarget_DefaultImageNameStory, Target_DefaultImageName);
                Storyboard.SetTargetProperty(_toTarget_DefaultImageNameStory, new PropertyPath(OpacityProperty));
                _clickedImageToDefaultStoryboard.Children.Add(_toTarget_DefaultImageNameStory);
                _clickedImageToDefaultStoryboard.Begin();


                _measMethodImage = Target_DefaultImageName;
            }
        }

        /// <summary>
        /// Restores the caption colour of the button that lost the selection. The images are left
        /// to the hover handlers.
        /// </summary>
        private void OnUnCheckedMeasMethodButton(object sender, RoutedEventArgs e)
        {
            var button = (RadioButton)sender;

            var uncheckedLabel = FindVisualChild<Label>(button);
            if (uncheckedLabel != null)
            {
                uncheckedLabel.Foreground = Brushes.Black;
            }
        }
        #endregion
        #region レベルニック設定時のボタン
        /// <summary>
        /// After the settings dialog, refreshes the header text from the same fields and with the
        /// same rules as Page_Loaded.
        /// </summary>
        private void OnClickLevelnicSettingButton(object sender, RoutedEventArgs e)
        {
            SettingsContainer.OpenDialog(SettingsContainer.ConfigSource.Levelnic);
            TextBlock_ComPort.Text = _configInfo.Levelnic.ComPort.Replace("COM", "");
            TextBlock_Levelnic.Text = _configInfo.Levelnic.YourLevelnic;
            TextBlock_AcqTiming.Text = _configInfo.Levelnic.AcquisitionTiming == 1 ?
                (string)FindResource("LR_Meas_InstructionFromLevelnic") : (string)FindResource("LR_Meas_InstructionFromComputer");
        }
        #endregion
        #region 設定ファイルロード時の入出力
        /// <summary>
        /// Loads the file named in the path box into the model, then locks the whole conditions
        /// area so the loaded conditions are used as they are until the clear button unlocks them.
        /// Does nothing for an empty path or when LoadData reports failure.
        /// </summary>
        private void OnClickLoadSettingsData(object sender, RoutedEventArgs e)
        {
            if (!_pageLoaded) return;
            
            // ライセンスが Limited 版なら読み込み禁止。
            if (App.Edition == LicenseEdition.Limited)
            {
                CustomMessageBox.ShowMessage((string)FindResource("LR_Err001"), (string)FindResource("LR_ErrCat000"), CustomMessageBoxIcon.Error);
                return;
            }

            var dataName = TextBox_DataFilePath.Text;

            if (!string.Equals(dataName, string.Empty))
            {
                var mdm = new MeasureDataManager(MeasureDataManager.Measurement.Flatness);
                mdm.FilePath = dataName;

                if (mdm.LoadData())
                {
                    _flData = mdm.FlatnessData;
                    // Animations stay off after a load, unlike template selection, which turns
                    // them back on. Only the clear button restores them here.
                    _methodButtonAnimation = false;
                    if (FlDataToFlInfo()) {
                        UpdateUiFromModel();
                    }
                    // Recomputes the lengths and the diagonal pitch, because UpdateUiFromModel
                    // fills neither the length boxes nor the D pitch.
                    AutoCorrectConditions();

                    ControlHelper.SetEnabled(false, StackPanel_InputMode, Button_LevelnicSettings, StackPanel_ValueType,
                        ComboBox_Template, Button_TemplateDelete, Grid_MeasureMethod, Grid_DirectionSettings, CheckBox_TemplateSave);
                    // Unchecks template saving; the checkbox was disabled just above.
                    CheckBox_TemplateSave.IsChecked = false;
                }
            }
        }
        #endregion 設定ファイルロード時の入出力

        #region テンプレートセーブ時の入出力
        private void OnClickTemplateCheckBox(object sender, RoutedEventArgs e)
        {
            var checkbox = (CheckBox)sender;
            // An indeterminate (null) state counts as not registering.
            _flInfo.RegisterTemplate = checkbox.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Stores the name on every LostFocus, empty or not, and warns when saving is requested
        /// without a name. The model still takes the empty name.
        /// </summary>
        private void OnLostFocusTemplateNameTextBox(object sender, RoutedEventArgs e)
        {
            var textbox = (TextBox)sender;
            _flInfo.TemplateName = textbox.Text;

            if (_flInfo.RegisterTemplate && _flInfo.TemplateName == "")
            {
                CustomMessageBox templateMessageBox = new CustomMessageBox((string)FindResource("LR_Err300"), (string)FindResource("LR_ErrCat300"), CustomMessageBoxIcon.Error);
                templateMessageBox.ShowDialog();
                return;
            }
        }
        
        #endregion テンプレートセーブ時の入出力

        #region テンプレートロード時の入出力

        /// <summary>
        /// Finds the selected template by loading each file in the template folder in turn and
        /// comparing its stored Name with the selected text. The first match is applied and the
        /// search stops. The NEW entry, or a name no file carries, changes nothing.
        /// </summary>
        private void OnSelectionChangedTemplateComboBox(object sender, SelectionChangedEventArgs e)
        {
            if (!_pageLoaded) return;
            
            // ライセンスが Limited 版なら読み込み禁止。
            if (App.Edition == LicenseEdition.Limited)
            {
                CustomMessageBox.ShowMessage((string)FindResource("LR_Err001"), (string)FindResource("LR_ErrCat000"), CustomMessageBoxIcon.Error);
                return;
            }

            ComboBox comboBox = (ComboBox)sender;
            var mdm = new MeasureDataManager(MeasureDataManager.Measurement.FlatnessTemplate);

            foreach (var file in Directory.GetFiles(MeasureDataManager.TemplateFolderName))
            {
                mdm.FilePath = file;
                mdm.LoadData();

                if ((string)comboBox.SelectedItem == mdm.FlatnessTemplateData.Name)
                {
                    // Any InputMode text other than Key means Levelnic, and any ValueType text
                    // other than Displacement means Level. An unknown method string throws.
                    _flInfo.InputMode = (mdm.FlatnessTemplateData.InputMode == "Key") ? InputMode.Key : InputMode.Levelnic;
                    _flInfo.ValueType = (mdm.FlatnessTemplateData.ValueType == "Displacement") ? Talrovel.Enums.ValueType.Displacement : Talrovel.Enums.ValueType.Level;

                    _flInfo.MeasureMethod = mdm.FlatnessTemplateData.Method switch
                    {
                        "Lattice" => MeasureMethod.Lattice,
                        "ThreePointing" => MeasureMethod.ThreePointing,
                        "Diagonal" => MeasureMethod.Diagonal,
                        "LatticeAndDiagonal" => MeasureMethod.LatticeAndDiagonal,
                        _ => throw new NotImplementedException("計測方法が設定されていません。"),
                    };
                    _flInfo.DirectionInfoX.Split = mdm.FlatnessTemplateData.SplitX;
                    _flInfo.DirectionInfoY.Split = mdm.FlatnessTemplateData.SplitY;
                    _flInfo.DirectionInfoX.Pitch = mdm.FlatnessTemplateData.PitchX;
                    _flInfo.DirectionInfoY.Pitch = mdm.FlatnessTemplateData.PitchY;

                    if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                    {
                        _flInfo.DirectionInfoD.Split = mdm.FlatnessTemplateData.SplitD;
                    }

                    // UI更新（コード制御からの変更のため、，Button関係のイベントは発生しないように「_methodButtonAnimation」のフラグをfalseに、アニメーション復帰）
                    _methodButtonAnimation = false;
                    // Animations are suspended only for this refresh, so the Checked handlers do
                    // not animate, and are then turned back on.
                    UpdateUiFromModel();
                    _methodButtonAnimation = true;
                    // Templates store splits and pitches only, so the lengths and the D pitch are
                    // derived here.
                    AutoCorrectConditions();
                    return;
                }
            }
        }
        


        /// <summary>
        /// Asks for confirmation and deletes the file whose stored Name matches the selected item,
        /// then rebuilds the list and reselects NEW. Cancelling keeps scanning the remaining files,
        /// so another file with the same name would be offered too.
        /// </summary>
        private void OnClickDeleteTemplateButton(object sender, RoutedEventArgs e)
        {
            if (!_pageLoaded) return;
            
            var mdm = new MeasureDataManager(MeasureDataManager.Measurement.FlatnessTemplate);

            foreach (var file in Directory.GetFiles(MeasureDataManager.TemplateFolderName))
            {
                mdm.FilePath = file;
                mdm.LoadData();

                if ((string)ComboBox_Template.SelectedItem == mdm.FlatnessTemplateData.Name)
                {
                    // 「テンプレートを削除しますか？」のメッセージボックス
                    var deleteMessage = new CustomMessageBox((string)FindResource("LR_Msg002"), (string)FindResource("LR_MsgCat000"),
                        CustomMessageBoxIcon.Question, CustomMessageBoxButton.OKCancel);
                    deleteMessage.ShowDialog();

                    if (deleteMessage.Result == CustomMessageBoxResult.OK)
                    {
                        // テンプレートを削除
                        File.Delete(file);
                        // Rebuilding and selecting NEW raises SelectionChanged, which finds no
                        // template for the NEW entry unless a template carries that name.
                        SetTemplateToComboBox(ComboBox_Template);
                        ComboBox_Template.SelectedIndex = 0;
                        return;
                    }
                }
            }
        }

        #endregion テンプレートロード時の入出力

        #region ドラッグアンドドロップ時の入出力処理
        /// <summary>
        /// Accepts only file drops, shown as a copy. Handled is set so the TextBox's own drag
        /// handling does not override the effect.
        /// </summary>
        private void OnPreviewDragOverFilePathTextBox(object sender, DragEventArgs e)
        {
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

        private void OnDropFilePathTextBox(object sender, DragEventArgs e)
        {

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped file is used; the TextChanged handler then checks it.
                var droppedFiles = ((string[])e.Data.GetData(DataFormats.FileDrop)).ToList();

                if (droppedFiles.Any())
                    TextBox_DataFilePath.Text = droppedFiles[0];

            }
        }
        #endregion ドラッグアンドドロップ時の入出力処理

        /// <summary>
        /// Enables loading only for an existing file whose extension is .FID or .JSON in any letter
        /// case. For example, data.json and DATA.Fid enable it, while an empty or missing path
        /// disables it.
        /// </summary>
        private void OnTextChangedFilePathTextBox(object sender, TextChangedEventArgs e)
        {
            var textBox = (TextBox)sender;

            if ((!string.Equals(Path.GetExtension(textBox.Text).ToUpper(), ".FID")
                  && !string.Equals(Path.GetExtension(textBox.Text).ToUpper(), ".JSON")) || !File.Exists(textBox.Text))
            {
                Button_LoadFile.IsEnabled = false;
                return;
            }
            Button_LoadFile.IsEnabled = true;
        }

        // クリアボタン押下のイベント
        private void OnClickClearDataButton(object sender, RoutedEventArgs e)
        {
            // On Yes, resets every condition box and radio button, replaces the model with a new
            // FlInfo, unlocks the controls a file load disabled, and turns animations back on. The
            // new model starts from FlInfo's own defaults, not from the cleared UI.
            if (CustomMessageBoxResult.Yes == CustomMessageBox.ShowMessage((string)FindResource("LR_Msg001"), (string)FindResource("LR_MsgCat000"),
                CustomMessageBoxIcon.Question, CustomMessageBoxButton.YesNo))
            {
                // すべてのUIを初期化
                TextBox_DataFilePath.Text = "";
                // Setting IsChecked does not raise Click, so the input-mode and value-type
                // handlers do not run. The fresh FlInfo below supplies the model state.
                RadioButton_LevelnicInput.IsChecked = true;
                RadioButton_LevelValue.IsChecked = true;
                TextBox_SplitX.Text = "";
                TextBox_SplitY.Text = "";
                TextBox_SplitD.Text = "";
                TextBox_PitchX.Text = "";
                TextBox_PitchY.Text = "";
                TextBox_PitchD.Text = "";
                TextBox_LengthX.Text = "";
                TextBox_LengthY.Text = "";
                TextBox_LengthD.Text = "";
                _flInfo = new FlInfo();

                // コントロールを有効化
                ControlHelper.SetEnabled(true, StackPanel_InputMode, Button_LevelnicSettings, StackPanel_ValueType, ComboBox_Template,
                    Button_TemplateDelete, Grid_MeasureMethod, Grid_DirectionSettings, CheckBox_TemplateSave);
                _methodButtonAnimation = true;
                
            }
        }

        #endregion その他
    }
}
