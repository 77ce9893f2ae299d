/*
 * Shows a straightness measurement's results on a WPF page as a line chart of the minimum-zone and
 * start/end-zero series, a per-point table and summary figures. The constructor reads graph
 * colours from the shared ConfigInfo, falling back to fixed defaults. It derives a symmetric Y
 * range from the data, fills a three-row table and writes the summary text. Event handlers then
 * redraw the series when direction, visibility or colours change, switch the table between results
 * and raw measured values, set the Y scale and copy the shown table. They share the two series
 * flags, and _pageLoaded keeps the chart handlers idle until Page_Loaded has run.
 */
using Talrovel.Common.Helpers;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Common.ViewModels;
using Talrovel.Common.Views;
using Talrovel.Measure.Straightness.Models;
using Talrovel.Measure.Straightness.Services;
using Talrovel.Views;
using Talrovel.Views.Settings;
using SkiaSharp;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using ColorHelper = Talrovel.Common.Helpers.ColorHelper;

namespace Talrovel.Measure.Straightness.Views;

public partial class Results : Page
{
    /// <summary>
    /// Holds the per-point arrays (TotalHeight, SideZero, MinimumZone) and the summary figures;
    /// every chart and table rebuild reads from here.
    /// </summary>
    private readonly ResultsModel _results;
    /// <summary>
    /// Replaced on every SwitchData call, so the copy handler always reads whichever table is
    /// currently shown.
    /// </summary>
    private DataGridViewModel _vmDataGridResult;
    private readonly StInfo _stInfo;
    private LineChartViewModel _lineChartViewModel;
    private readonly ConfigInfo _configInfo;
    /// <summary>
    /// Set in Page_Loaded. Checked events raised while the page is still being built, including any
    /// raised from XAML during InitializeComponent, return early and touch nothing.
    /// </summary>
    private bool _pageLoaded;
    /// <summary>
    /// The automatic half-range of the Y axis, always a multiple of 5 and at least 5; entering 0 in
    /// the scale box restores it.
    /// </summary>
    private int _chartScale;
    /// <summary>
    /// Visibility flags for the two series, read on every series rebuild so that toggling one
    /// series or the direction never brings back the other one.
    /// </summary>
    private bool _sideZeroChart = true;
    private bool _straightnessChart = true;
    private SKColor _colorSideZero;
    private SKColor _colorStraightness;
    private SKColor _colorReferenceLine;
    private SKColor _colorGridLine;
    private Brush _colorBackground;
    /// <summary>
    /// Which table the grid shows; its default is Result, the enum's zero value.
    /// </summary>
    private DataGridData _dispData;

    public Results(StInfo stInfo, ResultsModel results)
    {
        // Starts invisible; Page_Loaded fades the page in.
        Opacity = 0;

        InitializeComponent();

        _stInfo = stInfo;
        _results = results;

        // The configuration must already be stored in the application properties under
        // AppPropsKey, otherwise construction fails with InvalidOperationException.
        _configInfo =
            Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo ??
            throw new System.InvalidOperationException("構成ファイルの情報が見つかりませんでした。");

        PageContainer.Current.SetHeaderColor(1);

        App.RequestLicense();

        // グラフカラー
        if (!SKColor.TryParse(_configInfo.StraightnessGraph.SideZero, out _colorSideZero))
        {
            // A missing or unparsable colour string keeps the built-in default; the next three
            // colours follow the same pattern.
            _colorSideZero = SKColors.MediumAquamarine;
        }

        if (!SKColor.TryParse(_configInfo.StraightnessGraph.Straightness, out _colorStraightness))
        {
            _colorStraightness = SKColors.Orange;
        }

        if (!SKColor.TryParse(_configInfo.StraightnessGraph.ReferenceLine, out _colorReferenceLine))
        {
            _colorReferenceLine = SKColors.DarkGray;
        }

        if (!SKColor.TryParse(_configInfo.StraightnessGraph.GridLine, out _colorGridLine))
        {
            _colorGridLine = SKColors.DarkGray;
        }

        // BrushConverter can throw on a bad string or return something that is not a Brush; in
        // both cases the same fixed pink background is used.
        try
        {
            _colorBackground =
                new BrushConverter().ConvertFromString(_configInfo.StraightnessGraph.Background) as Brush ??
                (Brush)new BrushConverter().ConvertFromString("#fff1f0"); // MeltyPinkColoer
        }
        catch
        {
            _colorBackground = (Brush)new BrushConverter().ConvertFromString("#fff1f0"); // MeltyPinkColoer
        }

        Border_Chart.Background = _colorBackground;
        // The legend strokes take only the RGB channels of the SKColor, so any alpha in the
        // configured colour is ignored here.
        Line_SeriesSideZero.Stroke = new SolidColorBrush(Color.FromRgb(_colorSideZero.Red, _colorSideZero.Green, _colorSideZero.Blue));
        Line_SeriesStraightness.Stroke = new SolidColorBrush(Color.FromRgb(_colorStraightness.Red, _colorStraightness.Green, _colorStraightness.Blue));

        // グラフの描画設定
        _lineChartViewModel = new LineChartViewModel();
        // Series order is minimum zone first, then start/end zero; every later SetSeries call
        // keeps this order and colour pairing.
        _lineChartViewModel.SetSeries(
            (results.MinimumZone, _colorStraightness),
            (results.SideZero, _colorSideZero)
        );
        _lineChartViewModel.GridLineColor = _colorGridLine;
        _lineChartViewModel.ReferenceLineColor = _colorReferenceLine;
        _lineChartViewModel.SetZeroLineColor(_colorReferenceLine);

        // 自動でスケール調整
        (double minA, double maxA) = FindMinMax(results.SideZero);
        (double minB, double maxB) = FindMinMax(results.MinimumZone);
        (double min, double max) = FindMinMax([minA, maxA, minB, maxB]);

        // The range is symmetric about zero, using whichever extreme has the larger magnitude. For
        // example, data spanning -7.3 to 4.1 gives ceil(7.3) = 8, rounded up to 10, so the axis
        // runs -10..10. Data spanning 0.2 to 1.4 gives 2, rounded to 5.
        if (System.Math.Abs(min) > System.Math.Abs(max))
        {
            int scale = RoundUpToNearest((int)System.Math.Ceiling(System.Math.Abs(min)), 5);

            // The floor of 5 also covers all-zero data, where the rounding step returns 0.
            if (scale < 5)
            {
                scale = 5;
            }

            _lineChartViewModel.SetYAxisRange(-scale, scale);
            _chartScale = scale;
        }
        else
        {
            int scale = RoundUpToNearest((int)System.Math.Ceiling(System.Math.Abs(max)), 5);

            if (scale < 5)
            {
                scale = 5;
            }

            _lineChartViewModel.SetYAxisRange(-scale, scale);
            _chartScale = scale;
        }

        CartesianChart_St.DataContext = _lineChartViewModel;

        // テーブルの初期化
        _vmDataGridResult = new DataGridViewModel(3, stInfo.DataCount, Enums.Direction.Diagonal);

        _vmDataGridResult.SetRowHeader(3, stInfo.DataCount + 1, "",
        [
            $"{FindResource("LR_St_CumulativeHeight")} [um]",
            $"{FindResource("LR_St_StartEndZero")} [um]",
            $"{FindResource("LR_St_MinZoneMethod")} [um]"
        ]);

        DataGrid_Result.DataContext = _vmDataGridResult;

        // Builds one column per cell of the first row, with headers starting at 000.
        GenerateColumns(DataGrid_Result, _vmDataGridResult.Items[0].Cells.Count);
        DataGrid_Result.ItemsSource = _vmDataGridResult.Items;

        // Row i takes its values from the matching results array, indexed by column, so each array
        // needs at least as many entries as there are cells. Math.Round followed by ToString drops
        // trailing zeros, so 1.50 shows as 1.5, while SwitchData formats with F2.
        for (int i = 0; i < _vmDataGridResult.Items.Count; i++)
        {
            for (int j = 0; j < _vmDataGridResult.Items[i].Cells.Count; j++)
            {
                switch (i)
                {
                    case 0:
                        // 変位モードはグラフ描画のために累積値を保持しているだけなので表示しない
                        if (_stInfo.ValueType == Enums.ValueType.Displacement)
                        {
                            _vmDataGridResult.Items[i].Cells[j] = "***";
                        }
                        else
                        {
                            _vmDataGridResult.Items[i].Cells[j] = System.Math.Round(results.TotalHeight[j], 2).ToString();
                        }

                        break;
                    case 1:
                        _vmDataGridResult.Items[i].Cells[j] = System.Math.Round(results.SideZero[j], 2).ToString();
                        break;
                    case 2:
                        _vmDataGridResult.Items[i].Cells[j] = System.Math.Round(results.MinimumZone[j], 2).ToString();
                        break;
                }
            }
        }

        // 真直度等の直線幅
        TextBlock_MeasureInfo.Text = $"{FindResource("LR_St_Straightness")}[um] = {results.Straightness:F2}{System.Environment.NewLine}";
        TextBlock_MeasureInfo.Text += $"{FindResource("LR_St_MaxDeviation")}[um] = {results.MinToMax:F2}{System.Environment.NewLine}";
        // The total length is the point count times the pitch, printed without fixed formatting.
        TextBlock_MeasureInfo.Text += $"{FindResource("LR_Meas_TotalMeasLength")}[mm] = {stInfo.DataCount * stInfo.Pitch}{System.Environment.NewLine}";
        TextBlock_MeasureInfo.Text += $"{FindResource("LR_St_MinZoneSlope")}[mm/M] = {results.StraightnessSlope:F3}{System.Environment.NewLine}";
        TextBlock_MeasureInfo.Text += $"{FindResource("LR_St_StartEndZeroSlope")}[mm/M] = {results.SideZeroSlope:F3}{System.Environment.NewLine}";

        // The Free edition keeps the page but cannot print.
        if (App.Edition == Enums.Edition.Free)
        {
            Button_Print.IsEnabled = false;
        }

        PageContainer.Current.canPageSwitch = false;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Queued at ApplicationIdle so the fade starts only after the dispatcher has finished
        // higher-priority work such as layout. _pageLoaded is set immediately, not when the fade
        // ends.
        Dispatcher.BeginInvoke(() =>
        {
            BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        _pageLoaded = true;
    }

    /// <summary>
    /// Clears and rebuilds every column. Column i binds to Cells[i] of each row item, and its
    /// header is the zero-padded index, so column 4 reads "004", or "005" when startByOne is set
    /// for measured values.
    /// </summary>
    private static void GenerateColumns(DataGrid targetTable, int colCount, bool startByOne = false)
    {
        targetTable.Columns.Clear();

        for (int i = 0; i < colCount; i++)
        {
            DataGridTextColumn col = new()
            {
                Binding = new Binding($"Cells[{i}]")
            };

            if (startByOne)
            {
                col.Header = $"{(i + 1):D3}";
            }
            else
            {
                col.Header = $"{i:D3}";
            }

            targetTable.Columns.Add(col);
        }
    }

    /// <summary>
    /// Copies data[i, j] into each cell. data must be at least as large as the view model's rows by
    /// cells, or indexing throws.
    /// </summary>
    private static void SetValueToTable(DataGridViewModel viewModel, string[,] data)
    {
        for (int i = 0; i < viewModel.Items.Count; i++)
        {
            for (int j = 0; j < viewModel.Items[i].Cells.Count; j++)
            {
                viewModel.Items[i].Cells[j] = data[i, j];
            }
        }
    }

    /// <summary>
    /// Builds a fresh view model each time instead of reusing the old one, then regenerates the
    /// columns and repoints ItemsSource. DataGrid_Result.DataContext is not changed here.
    /// </summary>
    private void SwitchData(DataGridData displayData)
    {
        switch (displayData)
        {
            case DataGridData.Result:
                {
                    _vmDataGridResult = new DataGridViewModel(3, _stInfo.DataCount, Enums.Direction.Diagonal);

                    _vmDataGridResult.SetRowHeader(3, _stInfo.DataCount + 1, "",
                    [
                        $"{FindResource("LR_St_CumulativeHeight")} [um]",
                        $"{FindResource("LR_St_StartEndZero")} [um]",
                        $"{FindResource("LR_St_MinZoneMethod")} [um]"
                    ]);

                    GenerateColumns(DataGrid_Result, _vmDataGridResult.Items[0].Cells.Count);
                    // The three string arrays are passed in table row order. TotalHeight is masked
                    // with "***" in displacement mode, matching the constructor, and the other
                    // rows use F2.
                    SetValueToTable(_vmDataGridResult, ArrayHelper.CombineTo2D(ArrayHelper.Direction.Row,
                        _results.TotalHeight.Select(v => _stInfo.ValueType == Enums.ValueType.Displacement ? "***" : v.ToString("F2")).ToArray(),
                        _results.SideZero.Select(v => v.ToString("F2")).ToArray(),
                        _results.MinimumZone.Select(v => v.ToString("F2")).ToArray()
                    ));

                    break;
                }
            // A single row of raw measured values, formatted with the default ToString, with
            // column headers starting at 001.
            case DataGridData.Measured:
                {
                    _vmDataGridResult = new DataGridViewModel(1, _stInfo.DataCount, Enums.Direction.Horizontal);

                    _vmDataGridResult.SetRowHeader(1, _stInfo.DataCount, "",
                    [
                        $"{FindResource("LR_Meas_MeasuredValue")} [mm/M]",
                    ]);

                    GenerateColumns(DataGrid_Result, _vmDataGridResult.Items[0].Cells.Count, true);
                    SetValueToTable(_vmDataGridResult, ArrayHelper.CombineTo2D(ArrayHelper.Direction.Row,
                        _stInfo.MeasuredData.Select(v => v.ToString()).ToArray()
                    ));

                    break;
                }
        }

        DataGrid_Result.ItemsSource = _vmDataGridResult.Items;
    }

    /// <summary>
    /// Single linear pass that seeds min and max with the first element. Null or empty input throws
    /// ArgumentException. The constructor runs it on each series and then on the four extremes
    /// together to get the overall span.
    /// </summary>
    private static (double min, double max) FindMinMax(double[] array)
    {
        if (array == null || array.Length == 0)
        {
            throw new System.ArgumentException("Array is empty.");
        }

        double min = array[0];
        double max = array[0];

        foreach (double value in array)
        {
            if (value < min)
            {
                min = value;
            }

            if (value > max)
            {
                max = value;
            }
        }

        return (min, max);
    }

    /// <summary>
    /// Rounds a value up to the next multiple: 8 with multiple 5 leaves remainder 3, giving 8 + 5 -
    /// 3 = 10. An exact multiple, or a multiple of 0, returns the value unchanged. The constructor
    /// only passes non-negative ceilings.
    /// </summary>
    private static int RoundUpToNearest(int value, int multiple)
    {
        if (multiple == 0)
        {
            return value; // 0での除算を避ける
        }

        int remainder = value % multiple;

        if (remainder == 0)
        {
            return value; // すでに倍数の場合
        }

        return value + multiple - remainder;
    }

    #region イベントハンドラ

    private void OnClickPageBack(object sender, RoutedEventArgs e)
    {
        NavigationService.GoBack();
    }

    private void OnClickPrintButton(object sender, RoutedEventArgs e)
    {
        // Printing starts only when the print dialog returns true.
        StPrint print = new StPrint(_stInfo, _results);
        bool dialogResult = print.OpenDialog();

        if (dialogResult)
        {
            print.PrintStart();
        }
    }

    private void OnClickNewDataButton(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation first; only OK navigates the container's frame to a new DataEntry
        // page, and Cancel leaves the results in place.
        CustomMessageBox msgBox = new((string)FindResource("LR_Msg000"), (string)FindResource("LR_MsgCat000"), Enums.CustomMessageBoxIcon.Question, Enums.CustomMessageBoxButton.OKCancel);
        msgBox.ShowDialog();

        if (msgBox.Result == Enums.CustomMessageBoxResult.OK)
        {
            PageContainer.Current.Frame_Main.Navigate(new DataEntry());
        }
    }

    /// <summary>
    /// Shared by both direction radio buttons: any sender other than RadioButton_RtoL means left to
    /// right. Right to left draws reversed copies of the series, so the arrays in _results stay in
    /// their original order. Hidden series are passed as null.
    /// </summary>
    private void OnCheckedGraphDirectionButton(object sender, RoutedEventArgs e)
    {
        if (!_pageLoaded) return;

        if (((RadioButton)sender).Name == "RadioButton_RtoL")
        {
            _lineChartViewModel.SetSeries(
                (_straightnessChart ? _results.MinimumZone.Reverse().ToArray() : null, _colorStraightness),
                (_sideZeroChart ? _results.SideZero.Reverse().ToArray() : null, _colorSideZero)
            );
        }
        else
        {
            _lineChartViewModel.SetSeries(
                (_straightnessChart ? _results.MinimumZone : null, _colorStraightness),
                (_sideZeroChart ? _results.SideZero : null, _colorSideZero)
            );
        }
    }

    /// <summary>
    /// Handles all four option checkboxes by name. An indeterminate (null) IsChecked changes
    /// nothing. Series rebuilt here are always in left-to-right order.
    /// </summary>
    private void OnCheckedRenderOptionCheckBox(object sender, RoutedEventArgs e)
    {
        if (!_pageLoaded) return;

        CheckBox checkBox = (CheckBox)sender;

        switch (checkBox.Name)
        {
            case "CheckBox_SideZeroGraph":
                if (checkBox.IsChecked == true)
                {
                    _sideZeroChart = true;
                    StackPanel_SeriesSideZero.Visibility = Visibility.Visible;
                    _lineChartViewModel.SetSeries(
                        (_straightnessChart ? _results.MinimumZone : null, _colorStraightness),
                        (_results.SideZero, _colorSideZero)
                    );
                }
                else if (checkBox.IsChecked == false)
                {
                    _sideZeroChart = false;
                    StackPanel_SeriesSideZero.Visibility = Visibility.Collapsed;
                    _lineChartViewModel.SetSeries(
                        (_straightnessChart ? _results.MinimumZone : null, _colorStraightness),
                        (null, _colorSideZero)
                    );
                }

                break;
            case "CheckBox_StraightnessGraph":
                if (checkBox.IsChecked == true)
                {
                    _straightnessChart = true;
                    StackPanel_SeriesStraightness.Visibility = Visibility.Visible;
                    _lineChartViewModel.SetSeries(
                        (_results.MinimumZone, _colorStraightness),
                        (_sideZeroChart ? _results.SideZero : null, _colorSideZero)
                    );
                }
                else if (checkBox.IsChecked == false)
                {
                    _straightnessChart = false;
                    StackPanel_SeriesStraightness.Visibility = Visibility.Collapsed;
                    _lineChartViewModel.SetSeries(
                        (null, _colorStraightness),
                        (_sideZeroChart ? _results.SideZero : null, _colorSideZero)
                    );
                }

                break;
            // Only the Y axis title changes; the values stay in micrometres.
            case "CheckBox_Unit":
                if (checkBox.IsChecked == true)
                {
                    _lineChartViewModel.SetYAxisName("[um]");
                }
                else if (checkBox.IsChecked == false)
                {
                    _lineChartViewModel.SetYAxisName("");
                }

                break;
            case "CheckBox_Legend":
                if (checkBox.IsChecked == true)
                {
                    Grid_Legend.Visibility = Visibility.Visible;
                }
                else if (checkBox.IsChecked == false)
                {
                    Grid_Legend.Visibility = Visibility.Collapsed;
                }

                break;
        }

        // The series set above are in original order, so when right to left is selected the
        // direction handler rebuilds them reversed with the flags just updated.
        if ((checkBox.Name == "CheckBox_SideZeroGraph" || checkBox.Name == "CheckBox_StraightnessGraph") && RadioButton_RtoL.IsChecked == true)
        {
            OnCheckedGraphDirectionButton(RadioButton_RtoL, e);
        }
    }

    private void OnClickSwitchDataButton(object sender, RoutedEventArgs e)
    {
        // Toggles between the two tables; the new value also decides what the copy button exports.
        switch (_dispData)
        {
            case DataGridData.Result:
                _dispData = DataGridData.Measured;
                break;
            case DataGridData.Measured:
                _dispData = DataGridData.Result;
                break;
        }

        SwitchData(_dispData);
    }

    private void OnClickChangeScaleButton(object sender, RoutedEventArgs e)
    {
        // Text that is not an integer, and negative numbers, are ignored. 0 restores the automatic
        // scale, and any other n sets the axis to -n..n. The Enter key handler below applies the
        // same rules.
        if (int.TryParse(TextBox_Scale.Text, out int newScale))
        {
            if (newScale < 0) return;

            if (newScale == 0)
            {
                _lineChartViewModel.SetYAxisRange(-_chartScale, _chartScale);
                return;
            }

            _lineChartViewModel.SetYAxisRange(-newScale, newScale);
        }
    }

    private void OnClickCopyDataButton(object sender, RoutedEventArgs e)
    {
        // For the results table, each of the three rows is taken from the grid as numbers,
        // expanded to 2D and passed separately.
        if (_dispData == DataGridData.Result)
        {
            double[,] results = _vmDataGridResult.Get2DArray();

            ClipboardCopier copier = new(
                ArrayHelper.ExpandTo2D(ArrayHelper.GetRow(results, 0), 1),
                ArrayHelper.ExpandTo2D(ArrayHelper.GetRow(results, 1), 1),
                ArrayHelper.ExpandTo2D(ArrayHelper.GetRow(results, 2), 1)
            )
            {
                ColumnHeaderFormat = "D3"
            };
            copier.SetResultsData_St();
        }
        else
        {
            // The measured table goes over whole, with its own row header and a column offset of 1
            // to match the 001-based headers in the grid.
            ClipboardCopier copier = new(
                _vmDataGridResult.Get2DArray()
            )
            {
                CustomRowHeader = $"{FindResource("LR_Meas_MeasuredValue")} [mm/M]",
                ColumnHeaderFormat = "D3",
                ColumnNumberOffset = 1
            };
            copier.SetOriginalsData_St();
        }
    }

    private void OnClickColorSettingButton(object sender, RoutedEventArgs e)
    {
        // After the settings dialog call returns, the colours are read back from the shared
        // ConfigInfo with SKColor.Parse. Unlike the constructor, this path has no fallback to the
        // default colours.
        SettingsContainer.OpenDialog(SettingsContainer.ConfigSource.GraphColorST);

        _colorSideZero = SKColor.Parse(_configInfo.StraightnessGraph.SideZero);
        _colorStraightness = SKColor.Parse(_configInfo.StraightnessGraph.Straightness);
        _colorGridLine = SKColor.Parse(_configInfo.StraightnessGraph.GridLine);
        _colorReferenceLine = SKColor.Parse(_configInfo.StraightnessGraph.ReferenceLine);
        _colorBackground = ColorHelper.GetBrushFromHex(_configInfo.StraightnessGraph.Background);

        _lineChartViewModel.GridLineColor = _colorGridLine;
        _lineChartViewModel.ReferenceLineColor = _colorReferenceLine;

        // Redraws the series with the new colours, keeping the current direction and visibility
        // flags; if neither radio button is checked, the series keep their old colours.
        if (RadioButton_LtoR.IsChecked == true)
        {
            _lineChartViewModel.SetSeries(
                (_straightnessChart ? _results.MinimumZone : null, _colorStraightness),
                (_sideZeroChart ? _results.SideZero : null, _colorSideZero)
            );
        }
        else if (RadioButton_RtoL.IsChecked == true)
        {
            _lineChartViewModel.SetSeries(
                (_straightnessChart ? _results.MinimumZone.Reverse().ToArray() : null, _colorStraightness),
                (_sideZeroChart ? _results.SideZero.Reverse().ToArray() : null, _colorSideZero)
            );
        }

        _lineChartViewModel.SetZeroLineColor(_colorReferenceLine);
        Border_Chart.Background = _colorBackground;
        Line_SeriesSideZero.Stroke = new SolidColorBrush(Color.FromRgb(_colorSideZero.Red, _colorSideZero.Green, _colorSideZero.Blue));
        Line_SeriesStraightness.Stroke = new SolidColorBrush(Color.FromRgb(_colorStraightness.Red, _colorStraightness.Green, _colorStraightness.Blue));
    }

    /// <summary>
    /// Enter in the scale box applies the same rules as the scale button; all other keys pass
    /// through untouched.
    /// </summary>
    private void OnPreviewKeyDownScaleTextBox(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            if (int.TryParse(TextBox_Scale.Text, out int newScale))
            {
                if (newScale < 0) return;

                if (newScale == 0)
                {
                    _lineChartViewModel.SetYAxisRange(-_chartScale, _chartScale);
                    return;
                }

                _lineChartViewModel.SetYAxisRange(-newScale, newScale);
            }
        }
    }

    #endregion イベントハンドラ

    private enum CombineDirection
    {
        Row = 0,
        Column = 1,
    }

    /// <summary>
    /// Selects which table the grid shows: the three computed result rows or the single row of
    /// measured input.
    /// </summary>
    private enum DataGridData
    {
        Result = 0,
        Measured = 1,
    }
}
