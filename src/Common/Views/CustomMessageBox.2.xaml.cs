/*
 * Shows a modal message window and reports which button closed it. The constructor fills in the
 * title, message, icon and button layout. ShowMessage then blocks in ShowDialog until a click
 * handler stores a result and calls Close, and returns that result. Closing from the custom
 * title-bar close button reports No. A window closed any other way keeps Result at its default
 * value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using Talrovel.Enums;

namespace Talrovel.Common.Views
{
    /// <summary>
    /// CustomMessageBox.xaml の相互作用ロジック
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        public CustomMessageBoxResult Result { get; private set; }

        public CustomMessageBox(string message, string title = "Message", CustomMessageBoxIcon icon = CustomMessageBoxIcon.None, CustomMessageBoxButton button = CustomMessageBoxButton.OK)
        {
            InitializeComponent();

            Title = title;
            // TextBlock_Message, Image_Icon and the buttons are fields created from the window's
            // markup by InitializeComponent, so they are only usable after that call.
            TextBlock_Message.Text = message;
            SetIcon(icon);
            SetButton(button);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Button_Yes.Focus();
        }

        private void OnClickYesButton(object sender, RoutedEventArgs e)
        {
            Result = CustomMessageBoxResult.Yes;
            Close();
        }

        private void OnClickNoButton(object sender, RoutedEventArgs e)
        {
            Result = CustomMessageBoxResult.No;
            Close();
        }

        private void OnClickOkButton(object sender, RoutedEventArgs e)
        {
            Result = CustomMessageBoxResult.OK;
            Close();
        }

        private void OnClickCancelButton(object sender, RoutedEventArgs e)
        {
            Result = CustomMessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// ShowDialog does not return until the window has closed, so Result is already final when
        /// it is read.
        /// </summary>
        public static CustomMessageBoxResult ShowMessage(string message, string title = "Message", CustomMessageBoxIcon icon = CustomMessageBoxIcon.None, CustomMessageBoxButton button = CustomMessageBoxButton.OK)
        {
            var mwin = new CustomMessageBox(message, title, icon, button);
            mwin.ShowDialog();
            return mwin.Result;
        }

        private void SetIcon(CustomMessageBoxIcon icon)
        {
            // None, and any value not listed, maps to null, and the icon image is then collapsed.
            var path = icon switch
            {
                CustomMessageBoxIcon.Info => @"../../Assets/Images/msgbox_information.png",
                CustomMessageBoxIcon.Warning => @"../../Assets/Images/msgbox_warning.png",
                CustomMessageBoxIcon.Error => @"../../Assets/Images/msgbox_error.png",
                CustomMessageBoxIcon.Question => @"../../Assets/Images/msgbox_question.png",
                _ => null
            };

            if (!string.IsNullOrEmpty(path))
            {
                // The relative URI is resolved against the application's base location when the
                // image loads.
                Image_Icon.Source = new BitmapImage(new Uri(path, UriKind.Relative));
                Image_Icon.Visibility = Visibility.Visible;
            }
            else
            {
                Image_Icon.Visibility = Visibility.Collapsed;
            }
        }

        private void SetButton(CustomMessageBoxButton button)
        {
            // This only makes buttons visible or sets their roles and never hides any. IsDefault
            // makes Enter click that button and IsCancel makes Esc click it, so Esc yields OK in
            // the OK layout, No in YesNo and Cancel in OKCancel or YesNoCancel.
            switch (button)
            {
                case CustomMessageBoxButton.OK:
                    Button_OK.Visibility = Visibility.Visible;
                    Button_OK.IsDefault = true;
                    Button_OK.IsCancel = true;
                    break;
                case CustomMessageBoxButton.OKCancel:
                    Button_OK.Visibility = Visibility.Visible;
                    Button_Cancel.Visibility = Visibility.Visible;
                    Button_OK.IsDefault = true;
                    Button_Cancel.IsCancel = true;
                    break;
                case CustomMessageBoxButton.YesNo:
                    Button_Yes.Visibility = Visibility.Visible;
                    Button_No.Visibility = Visibility.Visible;
                    Button_Yes.IsDefault = true;
                    Button_No.IsCancel = true;
                    break;
                case CustomMessageBoxButton.YesNoCancel:
                    Button_Yes.Visibility = Visibility.Visible;
                    Button_No.Visibility = Visibility.Visible;
                    Button_Cancel.Visibility = Visibility.Visible;
                    Button_Yes.IsDefault = true;
                    Button_Cancel.IsCancel = true;
                    break;
            }
        }

        private void OnClickMinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnClickMaximizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
        }

        private void OnClickCloseWindow(object sender, RoutedEventArgs e)
        {
            // The close button reports No whatever layout is shown, so callers of an OK or
            // OKCancel box can receive No.
            Result = CustomMessageBoxResult.No;
            Close();
        }
    }
}
