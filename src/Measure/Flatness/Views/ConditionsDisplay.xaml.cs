/*
 * Confirmation dialog for flatness measurement settings. The constructor writes the chosen
 * settings into text blocks using localized resource strings; the start button optionally saves
 * them as a template and sets the dialog result from whether that save succeeded. In a modal
 * window setting the result starts a close, which Window_Closing cancels once to play a
 * slide-and-fade-out before closing for real, mirroring the slide-and-fade-in that
 * Window_ContentRendered plays after centering over the parent. The ParentWindow properties must
 * be set by the caller before the window is shown.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using Talrovel.Measure.Flatness.Models;
using Talrovel.Common.Services;
using Talrovel.Enums;
using System.ComponentModel;

namespace Talrovel.Measure.Flatness.Views
{

    public partial class ConditionsDisplay : Window
    {
        // 入力データ
        private readonly UserInputModel _userInput = default!;

        // 親ウィンドウの表示位置とサイズ
        public double ParentWindowWidth { get; set; }
        public double ParentWindowHeight { get; set; }
        public double ParentWindowTop { get; set; }
        public double ParentWindowLeft { get; set; }

        // 終了中か
        private bool _isClosing = default!;
        // ダイアログの結果
        private bool? _dialogResult = false;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ConditionsDisplay(UserInputModel userInput)
        {
            // Range text shown after the split counts; the same text is reused for horizontal,
            // vertical and diagonal counts, and stays empty for a method not listed in the switch.
            var measureIntervalInfo = string.Empty;

            _userInput = userInput;

            InitializeComponent();

            // ウィンドウを一旦不可視にしておく
            Opacity = 0;

            // 入力モード
            if (_userInput.InputMode == InputMode.Levelnic)
            {
                TextBlock_InputMode.Text = "LEVELNIC";
            }
            else
            {
                // Any mode other than Levelnic is shown as keyboard input; FindResource throws if
                // the key is missing from the resources.
                TextBlock_InputMode.Text = FindResource("LR_Sys_Keyboard").ToString();
            }

            // 測定方法
            switch (_userInput.MeasureMethod)
            {
                case MeasureMethod.Lattice:
                    TextBlock_MeasureMethod.Text = FindResource("LR_Fl_GridMethod").ToString();
                    // The range is display text only; this dialog does not check the counts
                    // against it.
                    measureIntervalInfo = "(1～50) : ";
                    break;
                case MeasureMethod.ThreePointing:
                    TextBlock_MeasureMethod.Text = FindResource("LR_Fl_ThreePointMethod").ToString();
                    measureIntervalInfo = "(2～50) : ";
                    break;
                case MeasureMethod.Diagonal:
                    TextBlock_MeasureMethod.Text = FindResource("LR_Fl_DiagonalMethod").ToString();
                    measureIntervalInfo = "(2～50, " + FindResource("LR_Meas_EvenNumber").ToString() + ") : ";
                    break;
                case MeasureMethod.LatticeAndDiagonal:
                    TextBlock_MeasureMethod.Text = FindResource("LR_Fl_GridDiagonalMethod").ToString();
                    measureIntervalInfo = "(1～50) : ";
                    break;
                default:
                    break;
            }

            // 情報表示
            TextBlock_MeasureSettings.Text = $"{FindResource("LR_Meas_HorizontalDivisions")}{measureIntervalInfo}{_userInput.DirectionInfoX.Split}{Environment.NewLine}";
            TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_HorizontalPitch")}(10～1000) : {_userInput.DirectionInfoX.Pitch}mm{Environment.NewLine}";
            TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_TotalHorizontalLength")} : {_userInput.DirectionInfoX.Length}mm{Environment.NewLine}{Environment.NewLine}";
            TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_VerticalDivisions")}{measureIntervalInfo}{_userInput.DirectionInfoY.Split}{Environment.NewLine}";
            TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_VerticalPitch")}(10～1000) : {_userInput.DirectionInfoY.Pitch}mm{Environment.NewLine}";
            TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_TotalVerticalLength")} : {_userInput.DirectionInfoY.Length}mm";
            // Diagonal counts, pitch and length are listed only for the two methods that measure
            // diagonals.
            if ((_userInput.MeasureMethod == MeasureMethod.Diagonal) || (_userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal))
            {
                TextBlock_MeasureSettings.Text += $"{Environment.NewLine}{Environment.NewLine}{FindResource("LR_Meas_DiagonalDivisions")}{measureIntervalInfo}{_userInput.DirectionInfoD.Split}{Environment.NewLine}";
                TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_DiagonalPitch")} : {_userInput.DirectionInfoD.Pitch}mm{Environment.NewLine}";
                TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_TotalDiagonalLength")} : {_userInput.DirectionInfoD.Length}mm";
            }

            // 測定条件テンプレートの情報の表示
            if (_userInput.RegisterTemplate)
            {
                // With a template requested, shows the availability label and the template name
                // separated by a slash.
                TextBlock_TemplateInfo.Text = FindResource("LR_Gen_FeatureAvailable").ToString() + " / " + _userInput.TemplateName;
            }
            else
            {
                TextBlock_TemplateInfo.Text = FindResource("LR_Gen_FeatureNone").ToString()!;
            }
        }

        /// <summary>
        /// スタートボタンイベント
        /// </summary>
        private void OnClickNextPageButton(object sender, RoutedEventArgs e)
        {
            // Stays true when no template is requested, so the dialog then reports success.
            var isSucsess = true;

            // テンプレートの保存
            if (_userInput.RegisterTemplate)
            {
                // 測定条件テンプレートの保存
                var manager = new MeasureDataManager(MeasureDataManager.Measurement.FlatnessTemplate);
                // Stores mode, value type and method as enum names, split counts for all three
                // directions and pitches for X and Y, stamped with the local save time in 24-hour
                // form.
                var group = new FlatnessTemplateDataGroup()
                {
                    Version = App.GetVersionString(),
                    ManagerVersion = MeasureDataManager.ManagerVersion,
                    InputMode = _userInput.InputMode.ToString(),
                    ValueType = _userInput.ValueType.ToString(),
                    Method = _userInput.MeasureMethod.ToString(),
                    SplitX = _userInput.DirectionInfoX.Split,
                    SplitY = _userInput.DirectionInfoY.Split,
                    SplitD = _userInput.DirectionInfoD.Split,
                    PitchX = _userInput.DirectionInfoX.Pitch,
                    PitchY = _userInput.DirectionInfoY.Pitch,
                    Name = _userInput.TemplateName,
                    SaveDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),
                };
                manager.FlatnessTemplateData = group;
                // A failed save makes the dialog result false.
                isSucsess = manager.SaveData();
            }

            // ダイアログ設定
            DialogResult = isSucsess;
        }

        /// <summary>
        /// ウィンドウ描画完了イベント
        /// </summary>
        private void Window_ContentRendered(object? sender, EventArgs? e)
        {
            // 位置を調整
            Top = ParentWindowTop + ((ParentWindowHeight - Height) / 2);
            // Centers on the parent, as Top does above: parent Left 100, parent Width 800 and
            // dialog Width 400 give Left = 100 + 200 = 300. Zero parent values would place the
            // window near the screen's top-left corner instead.
            Left = ParentWindowLeft + ((ParentWindowWidth - Width) / 2);

            // 垂直アニメーションの定義
            var topAnimation = new DoubleAnimation
            {
                From = Top + 20,
                To = Top,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            // 不透明度アニメーションの定義
            var opacityAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(250),
            };

            // アニメーションの実行
            var storyboard = new Storyboard();
            // The window starts 20 pixels low and eases up while opacity goes from 0 to 1, both
            // over 250 ms, undoing the zero opacity set in the constructor.
            storyboard.Children.Add(topAnimation);
            storyboard.Children.Add(opacityAnimation);
            Storyboard.SetTarget(topAnimation, this);
            Storyboard.SetTargetProperty(topAnimation, new PropertyPath(TopProperty));
            Storyboard.SetTarget(opacityAnimation, this);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(OpacityProperty));
            storyboard.Begin();
        }

        /// <summary>
        /// 閉じる際のイベント
        /// </summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // The first close request is cancelled so the fade-out can play; the Close in the
            // Completed handler comes back here with _isClosing set and is let through.
            if (!_isClosing)
            {
                // ウィンドウを閉じずキャンセル
                e.Cancel = true;

                _isClosing = true;
                // Captured before cancelling so the Completed handler can reapply the result set
                // by the button, or whatever value is in place when the window is closed another
                // way.
                _dialogResult = DialogResult;

                // アニメーションの定義
                var topAnimation = new DoubleAnimation
                {
                    From = Top,
                    To = Top + 20,
                    Duration = TimeSpan.FromMilliseconds(250),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                var opacityAnimation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(250),
                };

                // アニメーションの実行
                var storyboard = new Storyboard();
                storyboard.Children.Add(topAnimation);
                storyboard.Children.Add(opacityAnimation);
                Storyboard.SetTarget(topAnimation, this);
                Storyboard.SetTargetProperty(topAnimation, new PropertyPath(TopProperty));
                Storyboard.SetTarget(opacityAnimation, this);
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(OpacityProperty));
                // Runs once both 250 ms animations finish, then closes with the captured result.
                storyboard.Completed += (_, _) =>
                {
                    // アニメーションが終了してからウィンドウを閉じる
                    DialogResult = _dialogResult;
                    Close();
                };
                storyboard.Begin();
            }
        }
    }
}
