/*
 * Edits the shared CiSystem settings object kept in the application properties. The constructor
 * throws if that object is missing. Page_Loaded copies each setting into its control and only then
 * sets `_pageLoaded`. Every change handler returns early until that flag is set, so filling the
 * controls neither writes back nor reapplies the font size. After loading, each handler writes the
 * new value straight into the shared object.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using static Talrovel.Common.Models.ConfigInfo;

namespace Talrovel.Views.Settings
{
    /// <summary>
    /// AppSystem.xaml の相互作用ロジック
    /// </summary>
    public partial class AppSystem : Page
    {
        /// <summary>
        /// Obtained by reference through `as`, so changes made here are seen by everything else
        /// holding the same CiSystem.
        /// </summary>
        private readonly CiSystem _system;
        private readonly bool _fadeinAnime;
        private bool _pageLoaded = false;

        public AppSystem(bool fadeinAnime = true)
        {
            if (fadeinAnime)
            {
                Opacity = 0;
            }
            _fadeinAnime = fadeinAnime;
            InitializeComponent();
            // Failing at construction keeps every handler free of null checks on `_system`.
            _system = Application.Current.Properties[CiSystem.AppPropsKey] as CiSystem ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_fadeinAnime)
                {
                    BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
                }
            }, System.Windows.Threading.DispatcherPriority.Render);

            // This raises OnValueChangedFontSize, which returns early because `_pageLoaded` is
            // still false, so the preview is updated explicitly on the next line.
            Slider_FontSize.Value = _system.FontSize;
            SetPreviewTextSize(_system.FontSize);

            // Selects the item whose Tag text equals the stored StartPage; if no Tag matches, the
            // selection is left as it is.
            foreach (var item in ComboBox_StartPage.Items)
            {
                if (item is ComboBoxItem comboBoxItem && (comboBoxItem.Tag).ToString() == _system.StartPage)
                {
                    comboBoxItem.IsSelected = true;
                }
            }
            CheckBox_BeepError.IsChecked = _system.BeepError;
            CheckBox_BeepAcquire.IsChecked = _system.BeepAcquire;
            // Only "." and "," are mapped; any other stored value leaves the combo box at its
            // initial selection.
            switch (_system.DeciamlSeparator)
            {
                case ".":
                    ComboBox_DecimalSeparator.SelectedIndex = 0;
                    break;
                case ",":
                    ComboBox_DecimalSeparator.SelectedIndex = 1;
                    break;
            }
            CheckBox_MenuBar.IsChecked = _system.MenuBar;
            CheckBox_StartGuidance.IsChecked = _system.StartGuidance;

            // Set last, so none of the programmatic changes above reach the change handlers.
            _pageLoaded = true;
        }

        /// <summary>
        /// Maps slider steps 1–5 to preview sizes 10, 11, 12, 14 and 16 with a matching label; any
        /// other value leaves the preview unchanged.
        /// </summary>
        private void SetPreviewTextSize(int sliderVal)
        {
            switch (sliderVal)
            {
                case 1:
                    Label_FontSize.FontSize = 10;
                    Label_FontSize.Content = FindResource("LR_Gen_Small");
                    break;
                case 2:
                    Label_FontSize.FontSize = 11;
                    Label_FontSize.Content = FindResource("LR_Gen_SlightlySmall");
                    break;
                case 3:
                    Label_FontSize.FontSize = 12;
                    Label_FontSize.Content = FindResource("LR_Gen_Standard");
                    break;
                case 4:
                    Label_FontSize.FontSize = 14;
                    Label_FontSize.Content = FindResource("LR_Gen_SlightlyLarge");
                    break;
                case 5:
                    Label_FontSize.FontSize = 16;
                    Label_FontSize.Content = FindResource("LR_Gen_Large");
                    break;
            }
        }

        private void OnValueChangedFontSize(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_pageLoaded)
            {
                return;
            }
            // Math.Round rounds half to even, so 3.6 gives 4 but 2.5 gives 2; the rounded value is
            // applied app-wide and stored as a byte.
            int val = (int)Math.Round(e.NewValue);
            App.SetCommonFontSize(val);
            SetPreviewTextSize((int)e.NewValue);
            _system.FontSize = (byte)val;
        }

        private void OnCheckedBeepCheckBox(object sender, RoutedEventArgs e)
        {
            if (!_pageLoaded)
            {
                return;
            }
            CheckBox chk = (CheckBox)sender;
            // One handler serves both beep boxes, told apart by their x:Name.
            if (chk.Name == "CheckBox_BeepAcquire")
            {
                _system.BeepAcquire = chk.IsChecked.Value;
            }
            else if (chk.Name == "CheckBox_BeepError")
            {
                _system.BeepError = chk.IsChecked.Value;
            }
        }

        private void OnSelectionChangedDecimalSeparatorComboBox(object sender, SelectionChangedEventArgs e)
        {
            if (!_pageLoaded)
            {
                return;
            }
            ComboBox comboBox = (ComboBox)sender;
            // Index 0 maps to "." and index 1 to ",", the same order Page_Loaded uses when
            // selecting from the stored value.
            if (comboBox.SelectedIndex == 0)
            {
                _system.DeciamlSeparator = ".";
            }
            else if (comboBox.SelectedIndex == 1)
            {
                _system.DeciamlSeparator = ",";
            }
        }

        private void OnSelectionChangedStartPageComboBox(object sender, SelectionChangedEventArgs e)
        {
            if (!_pageLoaded)
            {
                return;
            }
            ComboBox comboBox = (ComboBox)sender;
            ComboBoxItem item = (ComboBoxItem)comboBox.SelectedItem;
            // Stores the selected item's Tag as text, falling back to "StartPage" if ToString
            // returns null.
            _system.StartPage = ((item.Tag).ToString()) ?? "StartPage";
        }
    }
}
