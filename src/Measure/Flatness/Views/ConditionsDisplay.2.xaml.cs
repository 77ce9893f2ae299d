/*
 * Shows a read-only summary of the flatness measurement conditions held in an FlInfo. The
 * constructor builds all of the localized text up front. The next button can save those conditions
 * as a template before it sets DialogResult. The window fades and slides in once it has rendered,
 * centered on the parent geometry the caller supplies. The first close request is cancelled so a
 * fade-out can play, and the window then closes for real when the storyboard completes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using Talrovel.Common.Services;
using Talrovel.Measure.Flatness.Models;

namespace Talrovel.Measure.Flatness.Views
{
    /// <summary>
    /// ConditionsDisplay.xaml の相互作用ロジック
    /// </summary>
    public partial class ConditionsDisplay : Window
    {
        /// <summary>
        /// The parent's size and position are read only in Window_ContentRendered to center this
        /// window, so the caller must set them before showing it; if left at zero, the window is
        /// centered on the screen origin instead.
        /// </summary>
        public double ParentWindowWidth { set; get; }
        public double ParentWindowHeight { set; get; }
        public double ParentWindowTop { set; get; }
        public double ParentWindowLeft { set; get; }

        /// <summary>
        /// Holds the DialogResult captured when the first close is intercepted, so the storyboard's
        /// Completed handler can set it again before the real close.
        /// </summary>
        private bool? _dialogResult = false;
        private readonly FlInfo _flInfo;
        /// <summary>
        /// Set to true on the first Closing event and never cleared, so only the first close
        /// request is cancelled and animated.
        /// </summary>
        private bool _isClosing = false;

        public ConditionsDisplay(FlInfo flInfo)
        {
            string splitComment = string.Empty;

            _flInfo = flInfo;

            InitializeComponent();

            // Keeps the window invisible until the fade-in in Window_ContentRendered, which starts
            // from opacity 0.
            this.Opacity = 0;

            //入力方法.
            if (_flInfo.InputMode == InputInstrument.LevelNic) TextBlock_InputMode.Text = "LEVELNIC";
            else TextBlock_InputMode.Text = (string)FindResource("LR_Sys_Keyboard");

            //測定方法.
            switch (_flInfo.MeasureMethod)
            {
                // splitComment carries the allowed-range hint for the chosen method and is reused
                // on every divisions line, including the diagonal one. A method with no matching
                // case leaves it empty.
                case MeasureMethod.Lattice:
                    TextBlock_MeasureMethod.Text = (string)FindResource("LR_Fl_GridMethod");
                    splitComment = "(1～50) : ";
                    break;
                case MeasureMethod.ThreePointing:
                    TextBlock_MeasureMethod.Text = (string)FindResource("LR_Fl_ThreePointMethod");
                    splitComment = "(2～50) : ";
                    break;
                case MeasureMethod.Diagonal:
                    TextBlock_MeasureMethod.Text = (string)FindResource("LR_Fl_DiagonalMethod");
                    splitComment = "(2～50, " + (string)FindResource("LR_Meas_EvenNumber") + ") : ";
                    break;
                case MeasureMethod.LatticeAndDiagonal:
                    TextBlock_MeasureMethod.Text = (string)FindResource("LR_Fl_GridDiagonalMethod");
                    splitComment = "(1～50) : ";
                    break;
            }

            //測定条件.
            TextBlock_MeasureSettings.Text = $"{(string)FindResource("LR_Meas_HorizontalDivisions")}{splitComment}{_flInfo.DirectionInfoX.Split}{Environment.NewLine}";
            // Unlike the divisions hint, the pitch range text is the same for every method, and
            // the diagonal pitch line shows no range.
            TextBlock_MeasureSettings.Text += $"{(string)FindResource("LR_Meas_HorizontalPitch")}(10～1000) : {_flInfo.DirectionInfoX.Pitch}mm{Environment.NewLine}";
            TextBlock_MeasureSettings.Text += $"{(string)FindResource("LR_Meas_TotalHorizontalLength")} : {_flInfo.DirectionInfoX.Length}mm{Environment.NewLine}{Environment.NewLine}";
            TextBlock_MeasureSettings.Text += $"{(string)FindResource("LR_Meas_VerticalDivisions")}{splitComment}{_flInfo.DirectionInfoY.Split}{Environment.NewLine}";
            TextBlock_MeasureSettings.Text += $"{(string)FindResource("LR_Meas_VerticalPitch")}(10～1000) : {_flInfo.DirectionInfoY.Pitch}mm{Environment.NewLine}";
            TextBlock_MeasureSettings.Text += $"{(string)FindResource("LR_Meas_TotalVerticalLength")} : {_flInfo.DirectionInfoY.Length}mm";

            // Only diagonal-based methods list diagonal settings. The block starts with two line
            // breaks because the vertical total-length line above ends without one.
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                TextBlock_MeasureSettings.Text += $"{Environment.NewLine}{Environment.NewLine}{(string)FindResource("LR_Meas_DiagonalDivisions")}{splitComment}{_flInfo.DirectionInfoD.Split}{Environment.NewLine}";
                TextBlock_MeasureSettings.Text += $"{(string)FindResource("LR_Meas_DiagonalPitch")} : {_flInfo.DirectionInfoD.Pitch}mm{Environment.NewLine}";
                TextBlock_MeasureSettings.Text += $"{(string)FindResource("LR_Meas_TotalDiagonalLength")} : {_flInfo.DirectionInfoD.Length}mm";
            }

            //登録する？
            if (_flInfo.RegisterTemplate)
            {
                TextBlock_TemplateInfo.Text = $"{(string)FindResource("LR_Gen_FeatureAvailable")} / {_flInfo.TemplateName}";
            }
            else
            {
                TextBlock_TemplateInfo.Text = $"{(string)FindResource("LR_Gen_FeatureNone")}";
            }
        }

        /// <summary>
        /// result starts as true, so without template registration the dialog reports true. With
        /// registration it reports whatever SaveData returns. Assigning DialogResult starts the
        /// close, which runs through Window_Closing.
        /// </summary>
        private void OnClickNextPageButton(object sender, RoutedEventArgs e)
        {
            var result = true;

            if (_flInfo.RegisterTemplate)
            {
                // Copies the conditions into a template record, converting the enum values to
                // strings. Only the X and Y pitches are copied, while the split count is copied
                // for all three directions.
                var mgr = new MeasureDataManager(MeasureDataManager.Measurement.FlatnessTemplate);
                FlatnessTemplateDataGroup data = new FlatnessTemplateDataGroup();

                data.Version = App.GetVersionString("");
                data.ManagerVersion = MeasureDataManager.ManagerVersion;

                data.InputMode = _flInfo.InputMode.ToString();
                data.ValueType = _flInfo.ValueType.ToString();
                data.Method = _flInfo.MeasureMethod.ToString();
                data.SplitX = _flInfo.DirectionInfoX.Split;
                data.SplitY = _flInfo.DirectionInfoY.Split;
                data.SplitD = _flInfo.DirectionInfoD.Split;
                data.PitchX = _flInfo.DirectionInfoX.Pitch;
                data.PitchY = _flInfo.DirectionInfoY.Pitch;

                data.Name = _flInfo.TemplateName;
                // The save time is the local clock formatted as year/month/day with 24-hour time.
                data.SaveDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                mgr.FlatnessTemplateData = data;
                result = mgr.SaveData();
            }

            this.DialogResult = result;
        }

        /// <summary>
        /// ウィンドウ描画直後のイベント.
        /// アニメーションさせる.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            //ウィンドウ表示時の座標(親ウィンドウの中央).
            this.Top = ParentWindowTop + ((ParentWindowHeight - this.Height) / 2);
            // Centers on the parent. For example, with a parent Left of 100 and Width of 800 and a
            // dialog Width of 400, Left becomes 100 + (800 - 400) / 2 = 300.
            this.Left = ParentWindowLeft + ((ParentWindowWidth - this.Width) / 2);

            // The window starts 20 units below its centered Top and eases up into place while
            // fading in over the same 250 ms.
            var translateYAnimation = new DoubleAnimation()
            {
                From = this.Top + 20,
                To = this.Top,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            var opacityAnimation = new DoubleAnimation()
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(250)
            };

            // Both animations target the window itself, one on Top and one on Opacity, so one
            // storyboard runs them together.
            var storyboard = new Storyboard();
            storyboard.Children.Add(translateYAnimation);
            storyboard.Children.Add(opacityAnimation);
            Storyboard.SetTarget(translateYAnimation, this);
            Storyboard.SetTargetProperty(translateYAnimation, new PropertyPath(Window.TopProperty));
            Storyboard.SetTarget(opacityAnimation, this);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(Window.OpacityProperty));

            storyboard.Begin();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // On the first pass the close is cancelled and a fade-out plays instead. The mirrored
            // animation moves the window 20 units down while opacity drops from 1 to 0.
            if (!_isClosing)
            {
                e.Cancel = true;       // 閉じるのをキャンセル
                _isClosing = true;     // そして閉じていることにする.
                // Saves the value so the Completed handler can set it again before closing.
                _dialogResult = this.DialogResult;

                var translateYAnimation = new DoubleAnimation()
                {
                    From = this.Top,
                    To = this.Top + 20,
                    Duration = TimeSpan.FromMilliseconds(250),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                var opacityAnimation = new DoubleAnimation()
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(250)
                };

                var storyboard = new Storyboard();
                storyboard.Children.Add(translateYAnimation);
                storyboard.Children.Add(opacityAnimation);
                Storyboard.SetTarget(translateYAnimation, this);
                Storyboard.SetTargetProperty(translateYAnimation, new PropertyPath(Window.TopProperty));
                Storyboard.SetTarget(opacityAnimation, this);
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(Window.OpacityProperty));

                //アニメーション画終了したら閉じる.
                storyboard.Completed += (_, __) =>
                {
                    // This second close reaches Window_Closing with _isClosing already true, so it
                    // is not cancelled and the window really closes.
                    this.DialogResult = _dialogResult;
                    this.Close();
                };

                storyboard.Begin();
            }
        }
    }
}
