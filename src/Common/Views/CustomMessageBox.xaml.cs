/*
 * Shows a borderless modal message window whose icon and button set come from constructor
 * arguments, and reports the chosen button through Result. ShowMessage builds the window, blocks
 * in ShowDialog and returns Result afterwards. Each close request goes through Window_Closing,
 * which cancels the first attempt, fades the window out and then closes it again once the
 * animation completes. On load the window fades in and focuses the button picked by SetButton.
 */
using Talrovel.Enums;
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Talrovel.Common.Views
{
    public partial class CustomMessageBox : Window
    {
        private const int FadeInMs = 150;
        private const int FadeOutMs = 150;

        /// <summary>
        /// Together these make the fade-out run once: the started flag ignores repeated close
        /// requests during the animation, and the completed flag lets the final Close through.
        /// </summary>
        private bool _isFadeOutStarted;
        private bool _isFadeOutCompleted;
        /// <summary>
        /// Set by SetButton and focused in Window_Loaded; stays null for an unrecognised button
        /// value, so focus is left alone.
        /// </summary>
        private System.Windows.Controls.Button? _initialFocusButton;

        /// <summary>
        /// Holds default(CustomMessageBoxResult) until a button handler assigns it.
        /// </summary>
        public CustomMessageBoxResult Result { get; private set; }

        
        /// <param name="message">표시할 메시지</param>
        /// <param name="title">창 제목 (기본값: "Message")</param>
        /// <param name="icon">표시할 아이콘 (기본값: None)</param>
        /// <param name="button">표시할 버튼 (기본값: OK)</param>
        public CustomMessageBox(string message, 
                                string title = "Message",
                                CustomMessageBoxIcon icon = CustomMessageBoxIcon.None,
                                CustomMessageBoxButton button = CustomMessageBoxButton.OK)
        {
            InitializeComponent();
            
            this.Title = title;
            this.TextBlock_Message.Text = message;

            SetIcon(icon);
            SetButton(button);
            
        }

        /// <summary>
        /// Fades from 0 to 1 over 150 ms, then moves focus so Enter and Escape act from the chosen
        /// button.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AnimateOpacity(0.0, 1.0, FadeInMs);
            _initialFocusButton?.Focus();
        }

        /// <summary>
        /// The completion callback calls Close again, which re-enters this handler and passes the
        /// first check because the completed flag is now set.
        /// </summary>
        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isFadeOutCompleted)
            {
                return;
            }

            // Every close is cancelled until the fade has finished; disabling the window blocks
            // further clicks while it fades.
            e.Cancel = true;
            if (_isFadeOutStarted)
            {
                return;
            }

            _isFadeOutStarted = true;
            IsEnabled = false;
            // The fade starts from the current Opacity, so closing during the fade-in continues
            // from the partly visible state rather than jumping.
            AnimateOpacity(Opacity, 0.0, FadeOutMs, () =>
            {
                _isFadeOutCompleted = true;
                Close();
            });
        }

        private void OnClickYesButton(object sender, RoutedEventArgs e)
        {
            this.Result = CustomMessageBoxResult.Yes;
            this.Close();
        }

        private void OnClickNoButton(object sender, RoutedEventArgs e)
        {
            this.Result = CustomMessageBoxResult.No;
            this.Close();
        }

        private void OnClickOkButton(object sender, RoutedEventArgs e)
        {
            this.Result = CustomMessageBoxResult.OK;
            this.Close();
        }

        private void OnClickCancelButton(object sender, RoutedEventArgs e)
        {
            this.Result = CustomMessageBoxResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Returns only after the window has faded out and closed, so Result already holds the
        /// clicked button.
        /// </summary>
        public static CustomMessageBoxResult ShowMessage(string message, 
                                                         string title = "Message",
                                                         CustomMessageBoxIcon icon = CustomMessageBoxIcon.None,
                                                         CustomMessageBoxButton button = CustomMessageBoxButton.OK)

        {
            
            var msgBox = new CustomMessageBox(message, title, icon, button);
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        private void SetIcon(CustomMessageBoxIcon icon)
        {
            // None and any other unlisted value map to null, which collapses the image so the
            // message uses the space.
            var path = icon switch
            {
                CustomMessageBoxIcon.Info => "../../Assets/Images/msgbox_information.png",
                CustomMessageBoxIcon.Warning => "../../Assets/Images/msgbox_warning.png",
                CustomMessageBoxIcon.Error => "../../Assets/Images/msgbox_error.png",
                CustomMessageBoxIcon.Question => "../../Assets/Images/msgbox_question.png",
                _ => null
            };

            if (!string.IsNullOrEmpty(path))
            {
                this.Image_Icon.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(path, System.UriKind.Relative));
                this.Image_Icon.Visibility = Visibility.Visible;
            }
            else
            {
                this.Image_Icon.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// IsDefault ties Enter and IsCancel ties Escape to a button. With OK alone both keys press
        /// OK. OKCancel and YesNo focus the negative choice first, while YesNoCancel focuses Yes.
        /// </summary>
        private void SetButton(CustomMessageBoxButton button)
        {
            switch (button)
            {
                case CustomMessageBoxButton.OK:
                    this.Button_OK.Visibility = Visibility.Visible;
                    this.Button_OK.IsDefault = true;
                    this.Button_OK.IsCancel = true;
                    _initialFocusButton = this.Button_OK;
                    break;

                case CustomMessageBoxButton.OKCancel:
                    this.Button_OK.Visibility = Visibility.Visible;
                    this.Button_Cancel.Visibility = Visibility.Visible;
                    this.Button_OK.IsDefault = true;
                    this.Button_Cancel.IsCancel = true;
                    _initialFocusButton = this.Button_Cancel;
                    break;

                case CustomMessageBoxButton.YesNo:
                    this.Button_Yes.Visibility = Visibility.Visible;
                    this.Button_No.Visibility = Visibility.Visible;
                    this.Button_Yes.IsDefault = true;
                    this.Button_No.IsCancel = true;
                    _initialFocusButton = this.Button_No;
                    break;

                case CustomMessageBoxButton.YesNoCancel:
                    this.Button_Yes.Visibility = Visibility.Visible;
                    this.Button_No.Visibility = Visibility.Visible;
                    this.Button_Cancel.Visibility = Visibility.Visible;
                    this.Button_Yes.IsDefault = true;
                    this.Button_Cancel.IsCancel = true;
                    _initialFocusButton = this.Button_Yes;
                    break;

                default:
                    break;
            }
        }

        private void OnClickMinimizeWindow(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void OnClickMaximizeWindow(object sender, RoutedEventArgs e)
        {
            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// The title-bar X reports No whatever buttons are shown, then goes through the same
        /// fade-out.
        /// </summary>
        private void OnClickCloseWindow(object sender, RoutedEventArgs e)
        {
            this.Result = CustomMessageBoxResult.No;
            this.Close();
        }

        /// <summary>
        /// When a callback is given it runs on the animation's Completed event. FillBehavior.Stop
        /// returns Opacity to its non-animated value once the animation ends.
        /// </summary>
        private void AnimateOpacity(double from, double to, int durationMs, Action? completed = null)
        {
            var animation = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                FillBehavior = FillBehavior.Stop
            };

            if (completed != null)
            {
                animation.Completed += (_, _) => completed();
            }

            BeginAnimation(OpacityProperty, animation);
        }
        
    }

}
