/*
 * Lets the user pick the six colours of a preview flatness graph and shows the result on a fixed
 * 3-by-3 sample plane. The constructor reads the shared graph settings from application
 * properties. It fills each colour combo box with the stored colour selected and builds a
 * PlaneGraph whose brushes come from the stored hex codes. Page_Loaded draws the preview and then
 * sets _pageLoaded; until then the selection handler ignores every event. After that, each pick
 * updates both the graph brush and the hex in the shared settings, then redraws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Talrovel.Common.Helpers;
using static Talrovel.Common.Models.ConfigInfo;
using Talrovel.Measure.Flatness;
using Talrovel.Measure.Flatness.Graphics;
using Talrovel.Measure.Flatness.Logics;
using Talrovel.Measure.Flatness.Models;

namespace Talrovel.Views.Settings;

/// <summary>
/// FlatnessMeasurementSettings.xaml の相互作用ロジック
/// </summary>
public partial class FlatnessMeasurementSettings : Page
{
    /// <summary>
    /// Same instance as the one under CiFlatnessGraph.AppPropsKey in
    /// Application.Current.Properties, so every colour the handler writes is seen by other code
    /// reading that key.
    /// </summary>
    private readonly CiFlatnessGraph _flGraph;       // Graph attribute information (read and update from config file)

    /// <summary>
    /// Copied from the constructor argument and read only in Page_Loaded to decide whether to start
    /// the fade-in.
    /// </summary>
    private readonly bool _fadeinAnime;

    private PlaneGraph _planeGraph;
    /// <summary>
    /// False until the first draw in Page_Loaded, so selection events raised while the combo boxes
    /// are being filled are ignored.
    /// </summary>
    private bool _pageLoaded;

    /*******************************************************************************************/
    // 定数宣言
    /*******************************************************************************************/
    private readonly string[] _colorNameList =
    [
        "Blue", "Red", "MediumAquamarine", "Orange", "DarkGray", "Ivory", 
        "MediumBlue", "DarkRed", "LimeGreen", "Beige", "White", "Black"
    ];

    /*******************************************************************************************/
    // 変数宣言
    /*******************************************************************************************/
    private readonly double[,] _planeValues =
    {
        { 0, 0, 0 },
        { 0, -5, 0 },
        { 0, 3, 6 },
    };

    /// <summary>
    /// The same sample numbers as text, given to Calculation.MarkMinMax to build MarkedValuesXY.
    /// </summary>
    private readonly string[,] _planeValuesStr =
    {
        { "0", "0", "0" },
        { "0", "-5", "0" },
        { "0", "3", "6" },
    };

    public FlatnessMeasurementSettings(bool fadeinAnime = true)
    {
        if (fadeinAnime)
        {
            // Starts invisible so the fade-in queued in Page_Loaded reveals the page from zero
            // opacity.
            this.Opacity = 0.0;
        }

        this.InitializeComponent();

        // Make the connection to the program instance for the acquired configuration file objects and constant
        _flGraph = Application.Current.Properties[CiFlatnessGraph.AppPropsKey] as CiFlatnessGraph ?? throw new InvalidOperationException("The information for \"CiFlatnessGraph\" is not present in the configuration file.");

        /* Calculation */
        UserInputModel userInput = new()
        {
            MeasureMethod = MeasureMethod.Lattice,
            DirectionInfoX = new DirectionInfo { Split = 2, Pitch = 10 },
            DirectionInfoY = new DirectionInfo { Split = 2, Pitch = 10 },
        };

        /* ComboBox */
        this.CreateItemList(this.DisplacementPlusComboBox, _flGraph.DisplacementPlus);
        // Filled before _planeGraph is created; any SelectionChanged raised by setting
        // SelectedIndex here stops at the _pageLoaded guard, so the handler never reaches the
        // still-null graph.
        this.CreateItemList(this.DisplacementMinusComboBox, _flGraph.DisplacementMinus);
        this.CreateItemList(this.MeasuredLineComboBox, _flGraph.MeasuredLine);
        this.CreateItemList(this.ReferenceLineComboBox, _flGraph.ReferenceLine);
        this.CreateItemList(this.ReferencePlaneComboBox, _flGraph.ReferencePlane);
        this.CreateItemList(this.BackgroundComboBox, _flGraph.Background);

        /* Canvas drawing settings */
        var max = double.NaN;
        // Both start as NaN and are passed by ref to MarkMinMax, which can write back into them.
        var min = double.NaN;

        // Draws onto Canvas_Graph using a lattice with Split = 2 and Pitch = 10 in X and Y,
        // alongside the 3-by-3 sample arrays. Each brush is built from the matching stored hex
        // code.
        this._planeGraph = new PlaneGraph(this.Canvas_Graph, userInput)
        {
            OriginalValuesXY = _planeValues,
            OriginalValuesD = null,
            MarkedValuesXY = Calculation.MarkMinMax(_planeValuesStr, ref max, ref min),
            DifferenceLinePlus = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.DisplacementPlus),
            DifferenceLineMinus = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.DisplacementMinus),
            MeasuredLine = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.MeasuredLine),
            ReferenceLine = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.ReferenceLine),
            ReferencePlane = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.ReferencePlane),
            Background = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.Background)
        };

        // Stored after the graph is built; nothing reads it until Page_Loaded.
        this._fadeinAnime = fadeinAnime;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Fade-in animation
        this.Dispatcher.BeginInvoke(() =>
        {
            // Queued at Render priority through BeginInvoke, so the animation starts only after
            // this Loaded handler has returned.
            if (this._fadeinAnime)
            {
                this.BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
            }
        }, System.Windows.Threading.DispatcherPriority.Render);

        // Same two draw calls, in the same order, that the selection handler uses after each
        // colour change.
        _planeGraph.DrawReferencePlane();
        _planeGraph.DrawMeasuredPlane();

        // The wrapper around the canvas takes the stored background too, so the area around the
        // plot matches the graph background.
        Border_CanvasWrapper.Background = (SolidColorBrush)ColorHelper.GetBrushFromHex(_flGraph.Background);

        // Set last so that user selections are acted on only after the first full draw.
        this._pageLoaded = true;
    }

    /// <summary>
    /// Event that occurs when the color group ComboBox is selected event
    /// </summary>
    private void OnSelectionChangedColorComboBox(object sender, SelectionChangedEventArgs e)
    {
        if (!_pageLoaded) return;

        ComboBox comboBox = (ComboBox)sender;
        // Relies on every item having the StackPanel layout from CreateItemList and on
        // SelectedItem being non-null.
        StackPanel panel = (StackPanel)((ComboBoxItem)comboBox.SelectedItem).Content;
        // Stays Transparent if the panel has no Rectangle; otherwise the loop keeps the Fill of
        // the last Rectangle it meets, which is the only one in items built here.
        SolidColorBrush solidColorBrush = Brushes.Transparent;
        foreach (var element in panel.Children)
        {
            if (element is Rectangle rect) solidColorBrush = (SolidColorBrush)rect.Fill;
        }

        // Chooses the target by the control's Name, so these strings must match the names in XAML.
        // An unmatched name stores nothing, but the graph is still redrawn.
        switch (comboBox.Name)
        {
            case "DisplacementPlusComboBox":
                _planeGraph.DifferenceLinePlus = solidColorBrush;
                // The hex text written back is what the constructor turns into a brush the next
                // time the page is built.
                _flGraph.DisplacementPlus = ColorHelper.GetHexFromBrush(solidColorBrush, true);
                break;

            case "DisplacementMinusComboBox":
                _planeGraph.DifferenceLineMinus = solidColorBrush;
                _flGraph.DisplacementMinus = ColorHelper.GetHexFromBrush(solidColorBrush, true);
                break;

            case "MeasuredLineComboBox":
                _planeGraph.MeasuredLine = solidColorBrush;
                _flGraph.MeasuredLine = ColorHelper.GetHexFromBrush(solidColorBrush, true);
                break;

            case "ReferenceLineComboBox":
                _planeGraph.ReferenceLine = solidColorBrush;
                _flGraph.ReferenceLine = ColorHelper.GetHexFromBrush(solidColorBrush, true);
                break;

            case "ReferencePlaneComboBox":
                _planeGraph.ReferencePlane = solidColorBrush;
                _flGraph.ReferencePlane = ColorHelper.GetHexFromBrush(solidColorBrush, true);
                break;

            case "BackgroundComboBox":
                _planeGraph.Background = solidColorBrush;
                // Background is the only colour that is also applied outside the graph, to the
                // canvas wrapper.
                this.Border_CanvasWrapper.Background = solidColorBrush;
                _flGraph.Background = ColorHelper.GetHexFromBrush(solidColorBrush, true);
                break;
        }

        // Redraws both planes so the preview uses the brush that was just set.
        _planeGraph.DrawReferencePlane();
        _planeGraph.DrawMeasuredPlane();
    }

    /// <summary>
    /// Creating the ComboBox item list
    /// </summary>
    private void CreateItemList(ComboBox comboBox, string hexColorCode = "")
    {
        // Stays -1 when the stored hex gives no colour, which leaves the combo box with nothing
        // selected.
        var selectedIndex = -1;
        var existenceFlag = false;

        // Processing for selecting and inserting the client's color information at the beginning of the combo box item
        Color? customColor = ColorHelper.GetColorFromHex(hexColorCode);
        
        if (customColor != null)
        {
            // Process to search for existing registrants
            foreach (var colorName in _colorNameList)
            {
                Color? settingColor = ColorHelper.GetColorFromName(colorName);
                // Incremented before the comparison so it equals the position of the matching
                // name. For example, a stored red matches "Red" when the index is 1, and the loop
                // breaks there. With no match it ends at 11 and is later overwritten with 0.
                selectedIndex++;

                if (ColorHelper.IsRgbEqual(customColor.Value, settingColor.Value))
                {
                    existenceFlag = true;
                    break;
                }
            }

            // Code for inserting custom color info at the beginning of list if no existing registrants are found
            if (!existenceFlag)
            {
                // Built with the same StackPanel layout (Rectangle, then Label) as the named
                // items, so the selection handler and SelectItemByContentName can read it the same
                // way.
                ComboBoxItem item = new();
                StackPanel colorRectWithText = new() { Orientation = Orientation.Horizontal };
                Rectangle colorRect = new()
                {
                    Fill = ColorHelper.GetBrushFromHex(hexColorCode),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Label label = new()
                {
                    Content = ColorHelper.GetColorNameFromHex(hexColorCode) ?? hexColorCode,
                    Margin = new Thickness(0, 0, 0, 0),
                };

                colorRectWithText.Children.Add(colorRect);
                colorRectWithText.Children.Add(label);

                item.Content = colorRectWithText;
                comboBox.Items.Add(item);

                // The custom item is added first, so it sits at index 0 and pushes each named
                // colour one place down.
                selectedIndex = 0;
            }
        }

        // Insert the color information acquired from the list
        foreach (var colorName in _colorNameList)
        {
            // Named colours are appended after any custom item, in _colorNameList order.
            ComboBoxItem item = new();
            StackPanel colorRectWithText = new() { Orientation = Orientation.Horizontal };
            Rectangle colorRect = new()
            {
                Fill = ColorHelper.GetBrushFromName(colorName),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Label label = new()
            {
                Content = colorName,
                Margin = new Thickness(0, 0, 0, 0),
            };

            colorRectWithText.Children.Add(colorRect);
            colorRectWithText.Children.Add(label);

            item.Content = colorRectWithText;
            comboBox.Items.Add(item);
        }

        // Selects the inserted combo box item
        comboBox.SelectedIndex = selectedIndex;
    }

    /// <summary>
    /// Selects a ComboBoxItem by passing the comboBox and the content name of the ComboBoxItem stored in the comboBox.
    /// </summary>
    private static void SelectItemByContentName(ComboBox comboBox, string contentName)
    {
        // Matches on the Label text (the second child). For a custom item that text may be the hex
        // code instead of a name. The first match wins, and with no match the selection is left
        // unchanged.
        foreach (ComboBoxItem item in comboBox.Items)
        {
            if (((Label)((StackPanel)item.Content).Children[1]).Content.ToString() == contentName)
            {
                comboBox.SelectedItem = item;
                break;
            }
        }
    }
}
