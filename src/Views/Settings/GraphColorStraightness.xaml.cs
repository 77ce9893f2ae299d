/*
 * Shows a sample straightness line chart and lets the user pick its colors from combo boxes,
 * recording each choice as a hex string in the shared straightness graph configuration. The
 * constructor reads that configuration from Application.Current.Properties, fills five combo boxes
 * with CreateItemList and sets up a LineChartViewModel that the chart reads through DataContext.
 * The chart holds two fixed eight-point sample series. Page_Loaded only starts the fade-in and
 * sets _pageLoaded, which makes OnSelectionChangedColorComboBox ignore selections raised while the
 * lists are filled. Page_Unloaded stores the configuration object back under its key unless
 * SaveOnUnload is false.
 */
using Talrovel.Common;
using System.Windows;
using System.Windows.Controls;
using Talrovel.Common.Helpers;
using static Talrovel.Common.Models.ConfigInfo;
using Talrovel.Common.ViewModels;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using SkiaSharp;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.WPF;

namespace Talrovel.Views.Settings;

public partial class GraphColorStraightness : Page
{
    private LineChartViewModel _lineChartViewModel;
    /// <summary>
    /// Sample values for the side-zero series. Together with _straightness they span -1.5 to 3.5,
    /// inside the fixed Y range of -5 to 5.
    /// </summary>
    private readonly double[] _sideZero =
    [
        0.0,
        1.5,
        0.5,
        -1.0,
        -0.5,
        3.0,
        3.5,
        0.0
    ];

    /// <summary>
    /// Sample values for the straightness series, drawn in the color held in _stGraph.Straightness.
    /// </summary>
    private readonly double[] _straightness =
    [
        0.0,
        1.25,
        -1.5,
        -1.25,
        2.0,
        2.25,
        2.75,
        -1.5
    ];

    /// <summary>
    /// Same named colors and order as the list builder expects; the match index counts positions
    /// here.
    /// </summary>
    private readonly string[] _colorNameList =
    [
        "Blue",
        "Red",
        "MediumAquamarine",
        "Orange",
        "DarkGray",
        "Ivory",
        "MediumBlue",
        "DarkRed",
        "LimeGreen",
        "Beige",
        "White",
        "Black"
    ];

    /// <summary>
    /// Its hex strings follow the current selections, and Page_Unloaded writes it back to
    /// Application.Current.Properties.
    /// </summary>
    private readonly CiStraightnessGraph _stGraph;

    private readonly bool _fadeinAnime;
    private bool _pageLoaded;

    /// <summary>
    /// False keeps Page_Unloaded from storing the page's object back, as in Levelnic.
    /// </summary>
    internal bool SaveOnUnload { get; set; } = true;

    /// <summary>
    /// _fadeinAnime is assigned before InitializeComponent, and only Page_Loaded reads it.
    /// </summary>
    public GraphColorStraightness(bool fadeinAnime = true)
    {
        if (fadeinAnime)
            Opacity = 0;

        _fadeinAnime = fadeinAnime;

        InitializeComponent();

        // Throws InvalidOperationException when no CiStraightnessGraph is stored under its key.
        _stGraph = Application.Current.Properties[CiStraightnessGraph.AppPropsKey] as CiStraightnessGraph
                   ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");

        // Setting SelectedIndex here raises SelectionChanged, which the handler ignores until
        // _pageLoaded is true.
        CreateItemList(ComboBox_BothEndsZero, _stGraph.SideZero);
        CreateItemList(ComboBox_Straightness, _stGraph.Straightness);
        CreateItemList(ComboBox_ReferenceLine, _stGraph.ReferenceLine);
        CreateItemList(ComboBox_GridLine, _stGraph.GridLine);
        CreateItemList(ComboBox_Background, _stGraph.Background);

        _lineChartViewModel = new LineChartViewModel();
        // Series are passed as (values, color) pairs, straightness first. SKColor.Parse turns each
        // stored hex string into a Skia color, so the configuration must hold strings it accepts.
        _lineChartViewModel.SetSeries(
        [
            (_straightness, SKColor.Parse(_stGraph.Straightness)),
            (_sideZero, SKColor.Parse(_stGraph.SideZero))
        ]);
        _lineChartViewModel.GridLineColor = SKColor.Parse(_stGraph.GridLine);
        _lineChartViewModel.ReferenceLineColor = SKColor.Parse(_stGraph.ReferenceLine);
        // The zero line takes the reference line color, and the selection handler keeps the two in
        // step.
        _lineChartViewModel.SetZeroLineColor(_lineChartViewModel.ReferenceLineColor);
        // The background goes to the wrapper Border, not to the view model.
        Border_CanvasWrapper.Background = _stGraph.Background.GetBrushFromHex();
        _lineChartViewModel.SetYAxisName("");
        // A fixed range of -5 to 5 keeps the axis steady and holds every sample value.
        _lineChartViewModel.SetYAxisRange(-5, 5);
        // The chart takes its data from the view model through DataContext. The selection handler
        // only changes the view model and never redraws directly.
        CartesianChart_St.DataContext = _lineChartViewModel;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_fadeinAnime)
                BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // No drawing step is needed here; the flag makes the selection handler start applying
        // choices.
        _pageLoaded = true;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // With SaveOnUnload false, the object in Application.Current.Properties is left untouched.
        if (!SaveOnUnload) return;
        Application.Current.Properties[CiStraightnessGraph.AppPropsKey] = _stGraph;
    }

    private void OnSelectionChangedColorComboBox(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageLoaded) return;

        var cb = (ComboBox)sender;
        // The chosen color is the fill of the Rectangle swatch that CreateItemList put in each
        // item; Transparent remains if none is found.
        var stackPanel = (StackPanel)((ComboBoxItem)cb.SelectedItem).Content;
        var solidColorBrush = Brushes.Transparent;

        // 選択されたコンボボックスから色情報を取得
        foreach (var ctrl in stackPanel.Children)
        {
            var rectangle = ctrl as Rectangle;
            if (rectangle != null)
                solidColorBrush = (SolidColorBrush)rectangle.Fill;
        }

        // 各項目に取得した色情報を設定
        switch (cb.Name)
        {
            // Both series are rebuilt in one SetSeries call, and the other series takes its
            // current color from _stGraph. _stGraph must therefore be updated on every series
            // change, or the next rebuild would restore an old color.
            case nameof(ComboBox_BothEndsZero):
                _lineChartViewModel.SetSeries(
                [
                    (_straightness, SKColor.Parse(_stGraph.Straightness)),
                    (_sideZero, SKColor.Parse(solidColorBrush.GetHexFromBrush(true)))
                ]);
                _stGraph.SideZero = solidColorBrush.GetHexFromBrush(true);
                break;
            // Mirror of the side-zero case with the two series swapped; the pair order stays
            // straightness first.
            case nameof(ComboBox_Straightness):
                _lineChartViewModel.SetSeries(
                [
                    (_straightness, SKColor.Parse(solidColorBrush.GetHexFromBrush(true))),
                    (_sideZero, SKColor.Parse(_stGraph.SideZero))
                ]);
                _stGraph.Straightness = solidColorBrush.GetHexFromBrush(true);
                break;
            // The zero line is recolored together with the reference line, as in the constructor.
            case nameof(ComboBox_ReferenceLine):
                _lineChartViewModel.ReferenceLineColor = SKColor.Parse(solidColorBrush.GetHexFromBrush(true));
                _lineChartViewModel.SetZeroLineColor(_lineChartViewModel.ReferenceLineColor);
                _stGraph.ReferenceLine = solidColorBrush.GetHexFromBrush(true);
                break;
            // After the grid color is set, SetYAxisName is called again with an empty name, as in
            // the constructor.
            case nameof(ComboBox_GridLine):
                _lineChartViewModel.GridLineColor = SKColor.Parse(solidColorBrush.GetHexFromBrush(true));
                _lineChartViewModel.SetYAxisName("");
                _stGraph.GridLine = solidColorBrush.GetHexFromBrush(true);
                break;
            // Only the wrapper Border changes here; no background is passed to the view model on
            // this page.
            case nameof(ComboBox_Background):
                Border_CanvasWrapper.Background = solidColorBrush;
                _stGraph.Background = solidColorBrush.GetHexFromBrush(true);
                break;
        }
    }

    /// <summary>
    /// Fills one combo box and selects the stored color. For example, a stored black code matches
    /// at position 11, the last name. A readable code that matches no name gets a custom item at
    /// index 0, and an unreadable one leaves the selection at -1.
    /// </summary>
    private void CreateItemList(ComboBox comboBox, string hexColorCode = "")
    {
        var index = -1;
        var isMatch = false;

        // 色リストを作成

        // 読み込んだ設定がリストに無い場合
        var colorFromHex = hexColorCode.GetColorFromHex();
        if (colorFromHex != null)
        {
            foreach (var colorName in _colorNameList)
            {
                var hexColorFromName = colorName.GetColorFromName();
                // Incremented before the comparison, so on a match index equals that name's
                // position.
                index++;

                if (!colorFromHex.Value.IsRgbEqual(hexColorFromName.Value)) continue;

                isMatch = true;
                break;
            }

            // The custom item uses the color's name when GetColorNameFromHex finds one, otherwise
            // the raw hex text.
            if (!isMatch)
            {
                var cbi = new ComboBoxItem();

                var stackPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };

                var brush = new Rectangle
                {
                    Fill = hexColorCode.GetBrushFromHex(),
                    VerticalAlignment = VerticalAlignment.Center
                };

                var lable = new Label
                {
                    Content = hexColorCode.GetColorNameFromHex() ?? hexColorCode,
                    Margin = new Thickness(0.000)
                };

                stackPanel.Children.Add(brush);
                stackPanel.Children.Add(lable);
                cbi.Content = stackPanel;
                comboBox.Items.Add(cbi);

                // The custom item is first in the list, so index 0 selects it.
                index = 0;
            }
        }

        // Named colors are appended in every case, giving 12 items, or 13 with a custom one.
        foreach (var colorName in _colorNameList)
        {
            var cbi = new ComboBoxItem();

            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            var brush = new Rectangle
            {
                Fill = colorName.GetBrushFromName(),
                VerticalAlignment = VerticalAlignment.Center
            };

            var lable = new Label
            {
                Content = colorName,
                Margin = new Thickness(0.000)
            };

            stackPanel.Children.Add(brush);
            stackPanel.Children.Add(lable);
            cbi.Content = stackPanel;
            comboBox.Items.Add(cbi);
        }

        // Setting the index raises SelectionChanged, which the handler skips before Page_Loaded.
        comboBox.SelectedIndex = index;
    }

    /// <summary>
    /// Selects the first item whose Label, the second StackPanel child, reads contentName. With no
    /// match, the selection is unchanged.
    /// </summary>
    private static void SelectItemByContentName(ComboBox comboBox, string contentName)
    {
        foreach (ComboBoxItem item in comboBox.Items)
        {
            if (((Label)((StackPanel)item.Content).Children[1]).Content.ToString() == contentName)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }
}
