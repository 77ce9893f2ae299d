/*
 * Shows the pitch and roll settings page, where the machine orientation chosen in a combo box is
 * written straight into the shared CiPitchRoll object kept in application properties. The
 * constructor fetches that object and hooks the combo box width sizing. Page_Loaded queues the
 * optional fade-in at idle priority and then sets the loaded flag. Selection events raised before
 * that flag is set are ignored.
 */
using Talrovel.Common.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Talrovel.Views.Settings
{
    /// <summary>
    /// PitchRoll.xaml の相互作用ロジック
    /// </summary>
    public partial class PitchRoll : Page
    {
        /// <summary>
        /// Same object that is stored under CiPitchRoll.AppPropsKey, so writing MachineShape here
        /// changes what every other reader of that key sees.
        /// </summary>
        private readonly ConfigInfo.CiPitchRoll _ciPitchRoll;
        private readonly bool _fadeinAnime;
        /// <summary>
        /// Stays false until Page_Loaded, so MachineShape_SelectionChanged skips selection changes
        /// raised while XAML is still building the page.
        /// </summary>
        private bool _pageLoaded = false;

        public PitchRoll(bool fadeinAnime = true)
        {
            if (fadeinAnime)
            {
                // Set before InitializeComponent so the page is already invisible on its first
                // render and only appears through the fade-in.
                Opacity = 0;      // アニメ前に透明にしておく（見せたくないため）
            }

            InitializeComponent();

            // `as` yields null both when the key is missing and when it holds another type, so
            // either case throws here.
            _ciPitchRoll = Application.Current.Properties[ConfigInfo.CiPitchRoll.AppPropsKey] as ConfigInfo.CiPitchRoll
                           ?? throw new InvalidOperationException("The information for \"CiPitchRoll\" is not present in the configuration file.");

            // 項目の読み込みが終わった時点でコンボボックスの横幅を調整する
            MachineShapeComboBox.Loaded += (s, e) => SetComboBoxWidth(MachineShapeComboBox);

            _fadeinAnime = fadeinAnime;
        }

        /// <summary>
        /// Page読み込み後、すべてのbusy状態が解除されたときに呼び出される
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued at ApplicationIdle so the fade starts only after pending layout and rendering
            // work has drained.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_fadeinAnime)
                {
                    BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            var shapeTag = _ciPitchRoll.MachineShape switch
            {
                1 => "Vertical",
                2 => "Horizontal",
                _ => null,
            };
            foreach (var item in MachineShapeComboBox.Items)
            {
                if (shapeTag != null && item is ComboBoxItem shapeItem && shapeItem.Tag as string == shapeTag)
                {
                    MachineShapeComboBox.SelectedItem = shapeItem;
                    break;
                }
            }

            // Set synchronously, before the queued fade runs, so from here on selection changes
            // are stored.
            _pageLoaded = true;
        }

        /// <summary>
        /// 機械形態のコンボボックス選択時
        /// </summary>
        private void MachineShape_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(!_pageLoaded)
            {
                return;
            }

            // Selections that are not a ComboBoxItem are ignored. A Tag other than exactly
            // "Vertical" or "Horizontal" throws. For example, Tag "Horizontal" stores 2.
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem comboBoxItem)
            {
                _ciPitchRoll.MachineShape = comboBoxItem.Tag switch
                {
                    "Vertical" => 1,
                    "Horizontal" => 2,
                    _ => throw new InvalidOperationException("Invalid operation."),
                };
            }
        }

        /// <summary>
        /// 項目の中で、一番横幅が長い項目にComoboxの横幅を合わせる
        /// </summary>
        private static void SetComboBoxWidth(ComboBox comboBox)
        {
            double maxWidth = 0;

            // Each item's text is measured with the combo box's own font and the current DPI.
            // Content that is null counts as an empty string of width 0.
            foreach (var item in comboBox.Items)
            {
                var text = (item is ComboBoxItem comboItem ? comboItem.Content?.ToString() : item?.ToString()) ?? "";

                var formattedText = new System.Windows.Media.FormattedText(
                    text,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface(comboBox.FontFamily, comboBox.FontStyle, comboBox.FontWeight, comboBox.FontStretch),
                    comboBox.FontSize,
                    System.Windows.Media.Brushes.Black,
                    System.Windows.Media.VisualTreeHelper.GetDpi(comboBox).PixelsPerDip
                );

                // With items measuring 120 and 85, maxWidth ends at 120, so the width becomes 150.
                maxWidth = Math.Max(maxWidth, formattedText.Width);
            }

            // 項目幅 ＋ ComboBoxItemのPadding、ボーダーラインの余裕
            comboBox.Width = maxWidth + 30;
        }
    }
}
