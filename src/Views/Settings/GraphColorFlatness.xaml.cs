/*
 * Shows a sample flatness plane graph and lets the user pick each graph color from combo boxes,
 * writing each choice into the shared flatness graph configuration. The constructor reads that
 * configuration from Application.Current.Properties, fills six combo boxes through CreateItemList
 * and builds a PlaneGraph over fixed 3x3 sample values, with brushes parsed from the stored hex
 * codes. Page_Loaded draws the graph and only then sets _pageLoaded, so selections raised while
 * the lists are filled are ignored. After that, each selection updates the PlaneGraph brush and
 * the matching hex string, then redraws both planes.
 */
using Talrovel.Common;
using Talrovel.Measure.Flatness;
using Talrovel.Measure.Flatness.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Talrovel.Common.Helpers;
using static Talrovel.Common.Models.ConfigInfo;

namespace Talrovel.Views.Settings;

public partial class GraphColorFlatness : Page
{
    /// <summary>
    /// Configuration object read from Application.Current.Properties; selection changes write hex
    /// color strings into it.
    /// </summary>
    private readonly CiFlatnessGraph _flGraph;

    /// <summary>
    /// Named colors offered in every combo box, in display order. The match index in CreateItemList
    /// counts positions in this array, so reordering it changes which item a stored color selects.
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
    /// Fixed sample heights for the preview. _planeValuesStr holds the same numbers as text:
    /// MarkMinMax works on the text form and the graph draws from the doubles.
    /// </summary>
    private readonly double[,] _planeValues = new double[,]
    {
        { 0.0, 0.0, 0.0 }, { 0.0, -5.0, 0.0 }, { 0.0, 3.0, 6.0 }
    };

    private readonly string[,] _planeValuesStr = new string[,]
    {
        { "0", "0", "0" }, { "0", "-5", "0" }, { "0", "3", "6" }
    };

    private readonly bool _fadeinAnime;
    private PlaneGraph _planeGraph;
    private bool _pageLoaded;

    /// <summary>
    /// Starting at opacity 0 keeps the page hidden until Page_Loaded runs the fade-in. With
    /// fadeinAnime false the page shows at full opacity at once.
    /// </summary>
    public GraphColorFlatness(bool fadeinAnime = true)
    {
        if (fadeinAnime)
            Opacity = 0;

        InitializeComponent();

        // Throws InvalidOperationException when no CiFlatnessGraph is stored under its key, so the
        // configuration must be in place before the page is built.
        _flGraph = Application.Current.Properties[CiFlatnessGraph.AppPropsKey] as CiFlatnessGraph
                   ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");

        // Lattice layout description, with the same split and pitch in X and Y, that PlaneGraph
        // uses to lay out the sample values.
        var flInfo = new UserInputModel
        {
            MeasureMethod = MeasureMethod.Lattice,
            DirectionInfoX = new DirectionInfo { Split = 2, Pitch = 10 },
            DirectionInfoY = new DirectionInfo { Split = 2, Pitch = 10 }
        };

        // Filling a list sets SelectedIndex, which raises SelectionChanged.
        // OnSelectionChangedColorComboBox ignores those events because _pageLoaded is still false.
        CreateItemList(ComboBox_DisplacementPlus, _flGraph.DisplacementPlus);
        CreateItemList(ComboBox_DisplacementMinus, _flGraph.DisplacementMinus);
        CreateItemList(ComboBox_MeasuredLine, _flGraph.MeasuredLine);
        CreateItemList(ComboBox_ReferenceLine, _flGraph.ReferenceLine);
        CreateItemList(ComboBox_ReferencePlane, _flGraph.ReferencePlane);
        CreateItemList(ComboBox_Background, _flGraph.Background);

        // MarkMinMax takes the minimum and maximum by ref. NaN seeds both, and the results are not
        // read again here.
        var tmpMin = double.NaN;
        var tmpMax = double.NaN;
        _planeGraph = new PlaneGraph(Canvas_Graph, flInfo)
        {
            OriginalValuesXY = _planeValues,
            OriginalValuesD = null,
            MarkedValuesXY = Talrovel.Measure.Flatness.Logics.Calculation.MarkMinMax(_planeValuesStr, ref tmpMin, ref tmpMax),
            DifferenceLinePlus = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.DisplacementPlus),
            DifferenceLineMinus = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.DisplacementMinus),
            MeasuredLine = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.MeasuredLine),
            ReferenceLine = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.ReferenceLine),
            ReferencePlane = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.ReferencePlane),
            Background = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.Background)
        };

        _fadeinAnime = fadeinAnime;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // The fade-in is queued at ApplicationIdle priority, so it runs once the dispatcher has no
        // higher-priority work, such as the first layout and render, pending.
        Dispatcher.BeginInvoke(() =>
        {
            if (_fadeinAnime)
                BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // The graph is drawn here rather than in the constructor, once the page and Canvas_Graph
        // are loaded. The reference plane is drawn first, then the measured plane.
        _planeGraph.DrawReferencePlane();
        _planeGraph.DrawMeasuredPlane();
        // The wrapper Border takes the same background as the graph, so the area around the canvas
        // matches it.
        Border_CanvasWrapper.Background = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.Background);

        // Set last so that, from here on, selection changes update and redraw the graph.
        _pageLoaded = true;
    }

    private void OnSelectionChangedColorComboBox(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageLoaded) return;

        // CreateItemList builds every item as a StackPanel holding one Rectangle swatch and one
        // Label. The loop therefore ends with that Rectangle's fill, and Transparent remains only
        // if no Rectangle is found.
        var cb = (ComboBox)sender;
        var stackPanel = (StackPanel)((ComboBoxItem)cb.SelectedItem).Content;
        var solidColorBrush = Brushes.Transparent;

        foreach (var ctrl in stackPanel.Children)
        {
            var rectangle = ctrl as Rectangle;
            if (rectangle != null) solidColorBrush = (SolidColorBrush)rectangle.Fill;
        }

        // Dispatches on the combo box's Name. A name not listed leaves all colors unchanged, but
        // the graph is still redrawn.
        switch (cb.Name)
        {
            case "ComboBox_DisplacementPlus":
                _planeGraph.DifferenceLinePlus = solidColorBrush;
                _flGraph.DisplacementPlus = solidColorBrush.GetHexFromBrush(true);
                break;
            case "ComboBox_DisplacementMinus":
                _planeGraph.DifferenceLineMinus = solidColorBrush;
                _flGraph.DisplacementMinus = solidColorBrush.GetHexFromBrush(true);
                break;
            case "ComboBox_MeasuredLine":
                _planeGraph.MeasuredLine = solidColorBrush;
                _flGraph.MeasuredLine = solidColorBrush.GetHexFromBrush(true);
                break;
            case "ComboBox_ReferenceLine":
                _planeGraph.ReferenceLine = solidColorBrush;
                _flGraph.ReferenceLine = solidColorBrush.GetHexFromBrush(true);
                break;
            case "ComboBox_ReferencePlane":
                _planeGraph.ReferencePlane = solidColorBrush;
                _flGraph.ReferencePlane = solidColorBrush.GetHexFromBrush(true);
                break;
            // The background also repaints the wrapper Border, keeping it in step with the graph
            // as Page_Loaded set it.
            case "ComboBox_Background":
                _planeGraph.Background = solidColorBrush;
                Border_CanvasWrapper.Background = solidColorBrush;
                _flGraph.Background = solidColorBrush.GetHexFromBrush(true);
                break;
        }

        // Both planes are redrawn after every selection so the preview shows the new brush.
        _planeGraph.DrawReferencePlane();
        _planeGraph.DrawMeasuredPlane();
    }

    /// <summary>
    /// Builds the color list for one combo box and selects the entry for hexColorCode. For example,
    /// a stored red code matches at position 1, after Blue at 0, so item 1 is selected. A readable
    /// code that matches no name gets an extra item inserted first, labeled with its color name or
    /// the raw hex, and index 0 is selected. A code that GetColorFromHex cannot read leaves index
    /// at -1, so nothing is selected.
    /// </summary>
    private void CreateItemList(ComboBox comboBox, string hexColorCode = "")
    {
        var index = -1;
        var isMatch = false;

        // 色リストを作成

        // 読み込んだ設定がリストに無い場合
        var colorFromHex = ColorHelper.GetColorFromHex(hexColorCode);
        if (colorFromHex != null)
        {
            foreach (var colorName in _colorNameList)
            {
                var hexColorFromName = ColorHelper.GetColorFromName(colorName);
                // index advances before the comparison, so on a match it equals that name's
                // position in _colorNameList.
                index++;

                // IsRgbEqual alone decides a match. .Value requires every entry of _colorNameList
                // to resolve through GetColorFromName.
                if (!ColorHelper.IsRgbEqual(colorFromHex.Value, hexColorFromName.Value)) continue;

                isMatch = true;
                break;
            }

            if (!isMatch)
            {
                var cbi = new ComboBoxItem();

                var stackPanel = new StackPanel()
                {
                    Orientation = Orientation.Horizontal
                };

                var brush = new Rectangle()
                {
                    Fill = ColorHelper.GetBrushFromHex(hexColorCode),
                    VerticalAlignment = VerticalAlignment.Center
                };

                var lable = new Label()
                {
                    Content = ColorHelper.GetColorNameFromHex(hexColorCode) ?? hexColorCode,
                    Margin = new Thickness(0.000)
                };

                stackPanel.Children.Add(brush);
                stackPanel.Children.Add(lable);
                cbi.Content = stackPanel;
                comboBox.Items.Add(cbi);

                // The custom item is added before any named item, so it sits at index 0 and the
                // named positions shift by one.
                index = 0;
            }
        }

        // Named colors are appended in every case, so a list holds 12 items, or 13 with a custom
        // one.
        foreach (var colorName in _colorNameList)
        {
            var cbi = new ComboBoxItem();

            var stackPanel = new StackPanel()
            {
                Orientation = Orientation.Horizontal
            };

            var brush = new Rectangle()
            {
                Fill = ColorHelper.GetBrushFromName(colorName),
                VerticalAlignment = VerticalAlignment.Center
            };

            var lable = new Label()
            {
                Content = colorName,
                Margin = new Thickness(0.000)
            };

            stackPanel.Children.Add(brush);
            stackPanel.Children.Add(lable);
            cbi.Content = stackPanel;
            comboBox.Items.Add(cbi);
        }

        comboBox.SelectedIndex = index;
    }

    /// <summary>
    /// Selects the first item whose Label text equals contentName. This relies on the
    /// CreateItemList layout, with the Label as the StackPanel's second child. With no match, the
    /// selection stays as it was.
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
