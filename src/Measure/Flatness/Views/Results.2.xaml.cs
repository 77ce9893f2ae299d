/*
 * Shows a finished flatness measurement in a WPF page: grids of computed heights per grid point
 * and per diagonal point, a summary text with the flatness or maximum deviation, and a plane
 * graph. Radio buttons choose among the precomputed result sets in ResultsModel, and a check box
 * picks each set's CenterZero variant. Every option change goes through UpdateResult, which
 * selects the matching set, fills the DataGridViewModels, colours cells by sign and extreme value,
 * and passes the values to PlaneGraph. A toggle switches the grids between results and raw base
 * data, rebuilding view models and columns each time. Nothing is filled until Page_Loaded has run.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using Talrovel.Common.Helpers;
using Talrovel.Common.Models;
using Talrovel.Common.ViewModels;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Models;
using Talrovel.Measure.Flatness.Services;
using Talrovel.Measure.Flatness.ViewModels;
using Talrovel.Views;
using ColorHelper = Talrovel.Common.Helpers.ColorHelper;
using Talrovel.Views.Settings;

namespace Talrovel.Measure.Flatness.Views;

/// <summary>
/// Results.xaml の相互作用ロジック
/// </summary>
public partial class Results : Page
{
    /// <summary>
    /// Classifies each table cell by sign and by whether it equals the maximum or minimum in use.
    /// SetStyleToDataTable turns the three Positive members into blue text and the three Negative
    /// members into red text, and makes the four Max/Min members bold. Any other member gets black,
    /// normal-weight text.
    /// </summary>
    private enum DecorativePattern
    {
        None,
        Positive,
        PositiveMax,
        PositiveMin,
        Negative,
        NegativeMax,
        NegativeMin,
        Maximum,
        Minimum,
    }

    private readonly FlInfo _flInfo;
    /// <summary>
    /// Holds every precomputed evaluation set; the page only chooses among them and never
    /// recalculates.
    /// </summary>
    private readonly ResultsModel _results;
    /// <summary>
    /// Serves as the page DataContext, receives IntegerDigitCount in SetMeasureInfo, and supplies
    /// the copy commands that SwitchData assigns to Button_CopyData.
    /// </summary>
    private readonly ViewModels.Results _resultsVm;
    /// <summary>
    /// Becomes true in Page_Loaded. UpdateResult and OnChangedResultOption return at once while it
    /// is false, so no table or graph is filled before the page has loaded.
    /// </summary>
    private bool _pageLoaded;
    /// <summary>
    /// The field is never initialised, so it holds DataGridData.Result, the enum's first member,
    /// and the page starts in the result view.
    /// </summary>
    private DataGridData _dispData;
    private PlaneGraph _planeGraph;
    private ConfigInfo _configInfo;
    /// <summary>
    /// SwitchData replaces these view models on every view change, so their shape follows the
    /// current view. In the result view A has one row per Y grid line and one cell per X grid
    /// point; in the measured view the layout depends on the measure method. _dataGridVmC stays
    /// null until a diagonal method's measured view is shown.
    /// </summary>
    private DataGridViewModel _dataGridVmA;
    private DataGridViewModel _dataGridVmB;
    private DataGridViewModel _dataGridVmC;
    /// <summary>
    /// True only for the Diagonal and LatticeAndDiagonal methods; when false, the center-zero check
    /// box is disabled here and OnChangedResultOption never enables it.
    /// </summary>
    private readonly bool _canCenterZero;

    public Results(FlInfo flInfo, ResultsModel flResultData)
    {
        // The page starts fully transparent; the fade animation queued in Page_Loaded makes it
        // visible.
        Opacity = 0;
        InitializeComponent();

        _flInfo = flInfo;
        _results = flResultData;
        _resultsVm = new ViewModels.Results(flInfo, flResultData);
        DataContext = _resultsVm;

        // The configuration must already be stored in the application properties under
        // ConfigInfo.AppPropsKey, or construction stops with InvalidOperationException. This same
        // instance supplies the graph colours again after the colour dialog closes.
        _configInfo = Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");
        PageContainer.Current.SetHeaderColor(2);

        // Runs before the page loads, so the summary text and result box reflect the option states
        // set in XAML before UpdateResult refreshes them.
        SetMeasureInfo();

        App.RequestLicense();

        // Each brush comes from a hex string in the configuration. The casts throw
        // InvalidCastException if GetBrushFromHex returns anything other than a SolidColorBrush.
        _planeGraph = new PlaneGraph(Canvas_Graph, _flInfo)
        {
            DifferenceLinePlus = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.DisplacementPlus),
            DifferenceLineMinus = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.DisplacementMinus),
            MeasuredLine = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.MeasuredLine),
            ReferenceLine = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.ReferenceLine),
            ReferencePlane = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.ReferencePlane),
            Background = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.Background),
        };

        // A direction cut into Split segments has Split+1 points. For example, Y.Split 3 and
        // X.Split 4 give 4 rows of 5 cells. Columns are counted from Items[0], so the view model
        // needs at least one row.
        _dataGridVmA = new DataGridViewModel(_flInfo.DirectionInfoY.Split + 1, _flInfo.DirectionInfoX.Split + 1, Direction.Vertical, "");
        DataGrid_A.DataContext = _dataGridVmA;
        GenerateColumns(DataGrid_A, _dataGridVmA.Items[0].Cells.Count);
        DataGrid_A.ItemsSource = _dataGridVmA.Items;
        if (_flInfo.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
        {
            // The diagonal result table has two rows of D.Split+1 cells and exists only for the
            // two diagonal methods.
            _dataGridVmB = new DataGridViewModel(2, _flInfo.DirectionInfoD.Split + 1, Direction.Diagonal, "");
            DataGrid_B.DataContext = _dataGridVmB;
            GenerateColumns(DataGrid_B, _dataGridVmB.Items[0].Cells.Count);
            DataGrid_B.ItemsSource = _dataGridVmB.Items;
            _canCenterZero = true;
        }
        else
        {
            // Without diagonals, table B is hidden and table C is taken out of its panel. The C
            // field still refers to the control, so SwitchData can still set its Visibility.
            DataGrid_B.Visibility = Visibility.Collapsed;
            Grid_MeasTable.Children.Remove(DataGrid_C);
            _canCenterZero = false;
        }

        if (!_canCenterZero)
        {
            CheckBox_CenterZero.IsEnabled = false;
        }

        // In the Basic edition the print button is disabled, so OnClickPrintButton cannot be
        // reached from it.
        if (App.Edition == Edition.Basic)
        {
            Button_Print.IsEnabled = false;
        }

        PageContainer.Current.canPageSwitch = false;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // The fade-in is queued at ApplicationIdle priority, so it starts after the work pending
        // on the dispatcher. The tables and graph are filled synchronously by UpdateResult below.
        base.Dispatcher.BeginInvoke(() =>
        {
            BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
        }, DispatcherPriority.ApplicationIdle);

        // The flag must be set before UpdateResult, because UpdateResult does nothing while it is
        // false.
        _pageLoaded = true;
        UpdateResult();
    }

    private void UpdateResult()
    {
        // Option handlers can run before the page has loaded; they then change no tables or graph,
        // and the first real fill happens from Page_Loaded.
        if (!_pageLoaded)
        {
            return;
        }

        SetMeasureInfo();

        //解析結果データ（格子）
        string[,] markedDataXY;
        string[,] markedDataD;
        // Both bounds start as NaN, and the same two variables go by ref into both MarkMinMax
        // calls of a branch. Whatever the XY call leaves in them is what the D call receives.
        double maxValue = double.NaN;
        double minValue = double.NaN;

        // In the minimum-zone and equal-diagonal branches, only IsChecked == false selects the
        // plain set, so a checked or indeterminate (null) check box selects the CenterZero set. If
        // no radio button is checked, both arrays are empty.
        if (RadioButton_CornerZeroReference.IsChecked == true)
        {
            markedDataXY = FlatnessCalculation.MarkMinMax(_results.ThreePointZero.DataXY_String, ref maxValue, ref minValue);
            markedDataD = FlatnessCalculation.MarkMinMax(_results.ThreePointZero.DataD_String, ref maxValue, ref minValue);
        }
        else if (RadioButton_MinimumZone.IsChecked == true)
        {
            if (CheckBox_CenterZero.IsChecked == false)
            {
                markedDataXY = FlatnessCalculation.MarkMinMax(_results.MinimumZone.DataXY_String, ref maxValue, ref minValue);
                markedDataD = FlatnessCalculation.MarkMinMax(_results.MinimumZone.DataD_String, ref maxValue, ref minValue);
            }
            else
            {
                markedDataXY = FlatnessCalculation.MarkMinMax(_results.MinimumZone_CenterZero.DataXY_String, ref maxValue, ref minValue);
                markedDataD = FlatnessCalculation.MarkMinMax(_results.MinimumZone_CenterZero.DataD_String, ref maxValue, ref minValue);
            }
        }
        else if (RadioButton_EqualDiagonal.IsChecked == true)
        {
            if (CheckBox_CenterZero.IsChecked == false)
            {
                markedDataXY = FlatnessCalculation.MarkMinMax(_results.EqualDiagonal.DataXY_String, ref maxValue, ref minValue);
                markedDataD = FlatnessCalculation.MarkMinMax(_results.EqualDiagonal.DataD_String, ref maxValue, ref minValue);
            }
            else
            {
                markedDataXY = FlatnessCalculation.MarkMinMax(_results.EqualDiagonal_CenterZero.DataXY_String, ref maxValue, ref minValue);
                markedDataD = FlatnessCalculation.MarkMinMax(_results.EqualDiagonal_CenterZero.DataD_String, ref maxValue, ref minValue);
            }
        }
        else
        {
            markedDataXY = new string[0, 0];
            markedDataD = new string[0, 0];
        }

        // Table B is written only for diagonal methods, because only those have a result-shaped B
        // view model from the constructor or SwitchData.
        SetValueToTable(_dataGridVmA, markedDataXY);
        if (_flInfo.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
        {
            SetValueToTable(_dataGridVmB, markedDataD);
        }
        // Styling runs after the values are written. DecorateResult reads the result sets again
        // itself rather than using the marked arrays above.
        DecorateResult();

        // The marked string arrays go to the graph. The diagonal array is passed only when a
        // diagonal method is in use, so otherwise MarkedValuesD keeps whatever value it already
        // had.
        _planeGraph.MarkedValuesXY = markedDataXY;
        if (_flInfo.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
        {
            _planeGraph.MarkedValuesD = markedDataD;
        }
        // The reference plane and the reference line both follow the one reference-plane check
        // box. The `!= false` test treats an indeterminate box as checked. The plane is drawn
        // before the numeric values below are assigned.
        _planeGraph.IsDrawReferencePlane = CheckBox_ReferencePlane.IsChecked != false;
        _planeGraph.IsDrawReferenceLine = CheckBox_ReferencePlane.IsChecked != false;
        _planeGraph.DrawReferencePlane();

        _planeGraph.IsDrawDifferenceLine = CheckBox_HeightBar.IsChecked != false;
        _planeGraph.IsDrawMeasuredLine = CheckBox_MeasuredLine.IsChecked != false;

        // The numeric arrays are chosen with exactly the same radio and check-box rules as the
        // string arrays above, so the graph and the tables come from the same result set.
        double[,] originalValuesXY;
        double[,] originalValuesD;
        if (RadioButton_CornerZeroReference.IsChecked == true)
        {
            originalValuesXY = _results.ThreePointZero.DataXY;
            originalValuesD = _results.ThreePointZero.DataD;
        }
        else if (RadioButton_MinimumZone.IsChecked == true)
        {
            if (CheckBox_CenterZero.IsChecked == false)
            {
                originalValuesXY = _results.MinimumZone.DataXY;
                originalValuesD = _results.MinimumZone.DataD;
            }
            else
            {
                originalValuesXY = _results.MinimumZone_CenterZero.DataXY;
                originalValuesD = _results.MinimumZone_CenterZero.DataD;
            }
        }
        else if (RadioButton_EqualDiagonal.IsChecked == true)
        {
            if (CheckBox_CenterZero.IsChecked == false)
            {
                originalValuesXY = _results.EqualDiagonal.DataXY;
                originalValuesD = _results.EqualDiagonal.DataD;
            }
            else
            {
                originalValuesXY = _results.EqualDiagonal_CenterZero.DataXY;
                originalValuesD = _results.EqualDiagonal_CenterZero.DataD;
            }
        }
        else
        {
            originalValuesXY = new double[0, 0];
            originalValuesD = new double[0, 0];
        }

        _planeGraph.OriginalValuesXY = originalValuesXY;
        _planeGraph.OriginalValuesD = originalValuesD;
        _planeGraph.DrawMeasuredPlane();

        // After drawing, one configured brush is assigned to both the canvas and its wrapping
        // border so their backgrounds match.
        Border_CanvasWrapper.Background = Canvas_Graph.Background = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.Background);
    }

    /// <summary>
    /// Both bounds start at sentinels. The XY call therefore finds its own maximum and minimum and
    /// writes them back by ref, and the D call then treats them as given bounds. For example, if XY
    /// ranges from -1.5 to 3.2, a diagonal cell holding 3.2 becomes PositiveMax, while one holding
    /// 4.0 stays plain Positive.
    /// </summary>
    private void DecorateResult()
    {
        // The 1x0 placeholder leaves no cells to style when no radio button is checked, because
        // SetStyleToDataTable then loops over zero columns.
        var decoPatt = new DecorativePattern[1, 0];
        double maxValue = double.MinValue;
        double minValue = double.MaxValue;

        if (RadioButton_CornerZeroReference.IsChecked == true)
        {
            decoPatt = SetDecorativePattern(_results.ThreePointZero.DataXY_String, ref maxValue, ref minValue);
        }
        else if (RadioButton_MinimumZone.IsChecked == true)
        {
            decoPatt = SetDecorativePattern(_results.MinimumZone.DataXY_String, ref maxValue, ref minValue);
        }
        else if (RadioButton_EqualDiagonal.IsChecked == true)
        {
            decoPatt = SetDecorativePattern(_results.EqualDiagonal.DataXY_String, ref maxValue, ref minValue);
        }

        SetStyleToDataTable(decoPatt, DataGrid_A);

        // Diagonal cells are styled only for diagonal methods. If the XY table had no parseable
        // value, both sentinels survive and the D call finds its own bounds.
        if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
        {
            var decoPattD = new DecorativePattern[1, 0];
            if (RadioButton_CornerZeroReference.IsChecked == true)
            {
                decoPattD = SetDecorativePattern(_results.ThreePointZero.DataD_String, ref maxValue, ref minValue);
            }
            else if (RadioButton_MinimumZone.IsChecked == true)
            {
                decoPattD = SetDecorativePattern(_results.MinimumZone.DataD_String, ref maxValue, ref minValue);
            }
            else if (RadioButton_EqualDiagonal.IsChecked == true)
            {
                decoPattD = SetDecorativePattern(_results.EqualDiagonal.DataD_String, ref maxValue, ref minValue);
            }

            SetStyleToDataTable(decoPattD, DataGrid_B);
        }
    }

    /// <summary>
    /// Each value is rounded to three decimals and formatted with the current culture; for example,
    /// 1.23456 becomes "1.235" where the decimal separator is a point. The loops follow the view
    /// model's own rows and cells, so the data must be at least that large in both dimensions, and
    /// any extra entries are ignored.
    /// </summary>
    private static void SetValueToTable(DataGridViewModel viewModel, double[,] data)
    {
        for (int i = 0; i < viewModel.Items.Count; i++)
        {
            for (int j = 0; j < viewModel.Items[i].Cells.Count; j++)
            {
                viewModel.Items[i].Cells[j] = Math.Round(data[i, j], 3).ToString();
            }
        }
    }

    /// <summary>
    /// The strings are copied as they are. As in the numeric overload, the view model's dimensions
    /// drive the loops, so a smaller array throws IndexOutOfRangeException.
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

    private void OnClickBackToMeasTable(object sender, RoutedEventArgs e)
    {
        // Returns to the previous page in the navigation journal.
        NavigationService.GoBack();
    }

    /// <summary>
    /// Rebuilds the summary text from scratch on every call, because its first assignment replaces
    /// any earlier text. The header lines give each direction's total length, then the pitch times
    /// the split count, for example "= 400[mm] (50[mm] * 8)".
    /// </summary>
    private void SetMeasureInfo()
    {
        // An indeterminate check box counts as unchecked here.
        bool isCenterZero = CheckBox_CenterZero.IsChecked ?? false;

        TextBlock_MeasureInfo.Text = $"{FindResource("LR_Meas_TotalHorizontalLength")} = {_flInfo.DirectionInfoX.Length}[mm] ({_flInfo.DirectionInfoX.Pitch}[mm] * {_flInfo.DirectionInfoX.Split})";
        TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Meas_TotalVerticalLength")} = {_flInfo.DirectionInfoY.Length}[mm] ({_flInfo.DirectionInfoY.Pitch}[mm] * {_flInfo.DirectionInfoY.Split})";

        if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
        {
            TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Meas_TotalDiagonalLength")} = {_flInfo.DirectionInfoD.Length}[mm] ({_flInfo.DirectionInfoD.Pitch}[mm] * {_flInfo.DirectionInfoD.Split})";
        }

        // The reported value uses the set's IntegerDigitCount: three or fewer integer digits give
        // two decimals, exactly four give one, and more give none. For example, 12.345 with count
        // 2 prints "12.35", and 1234.56 with count 4 prints "1234.6".
        string result, centerX, centerY, diagonalCrossed;
        if (RadioButton_MinimumZone.IsChecked == true)
        {
            if (isCenterZero)
            {
                // The digit count is also copied to the view model, so bound displays use the same
                // precision as this text.
                _resultsVm.IntegerDigitCount = _results.MinimumZone_CenterZero.IntegerDigitCount;
                if (_results.MinimumZone_CenterZero.IntegerDigitCount <= 3)
                {
                    result = _results.MinimumZone_CenterZero.Flatness.ToString("F2");
                }
                else if (_results.MinimumZone_CenterZero.IntegerDigitCount == 4)
                {
                    result = _results.MinimumZone_CenterZero.Flatness.ToString("F1");
                }
                else
                {
                    result = _results.MinimumZone_CenterZero.Flatness.ToString("F0");
                }
            }
            else
            {
                _resultsVm.IntegerDigitCount = _results.MinimumZone.IntegerDigitCount;
                if (_results.MinimumZone.IntegerDigitCount <= 3)
                {
                    result = _results.MinimumZone.Flatness.ToString("F2");
                }
                else if (_results.MinimumZone.IntegerDigitCount == 4)
                {
                    result = _results.MinimumZone.Flatness.ToString("F1");
                }
                else
                {
                    result = _results.MinimumZone.Flatness.ToString("F0");
                }
            }

            // Only the minimum-zone branch reports Flatness. The corner-zero and equal-diagonal
            // branches report TallestDifference under the maximum-deviation label.
            TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_Flatness")} = {result}[um]";

            // Null center strings become empty, so the measurement-error block appears when any
            // one of the three is non-empty and is left out when all three are null or empty.
            centerX = (isCenterZero ? _results.MinimumZone_CenterZero.CenterX_String : _results.MinimumZone.CenterX_String) ?? "";
            centerY = (isCenterZero ? _results.MinimumZone_CenterZero.CenterY_String : _results.MinimumZone.CenterY_String) ?? "";
            diagonalCrossed = (isCenterZero ? _results.MinimumZone_CenterZero.CenterD_String : _results.MinimumZone.CenterD_String) ?? "";

            if (diagonalCrossed != "" || centerX != "" || centerY != "")
            {
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{Environment.NewLine}{FindResource("LR_Fl_MeasError")}";
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_DiagonalIntersection")} = {diagonalCrossed}[um]";
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_VerticalCenterMeas")} = {centerY}[um]";
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_HorizontalCenterMeas")} = {centerX}[um]";
            }

            Label_ResultName.Content = (string)FindResource("LR_Fl_Flatness");
        }
        else if (RadioButton_CornerZeroReference.IsChecked == true)
        {
            // This corner-zero branch has no center-zero variant and always reads ThreePointZero.
            _resultsVm.IntegerDigitCount = _results.ThreePointZero.IntegerDigitCount;
            if (_results.ThreePointZero.IntegerDigitCount <= 3)
            {
                result = _results.ThreePointZero.TallestDifference.ToString("F2");
            }
            else if (_results.ThreePointZero.IntegerDigitCount == 4)
            {
                result = _results.ThreePointZero.TallestDifference.ToString("F1");
            }
            else
            {
                result = _results.ThreePointZero.TallestDifference.ToString("F0");
            }

            TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_St_MaxDeviation")} = {result}[um]";

            // This block depends only on CenterD_String being non-null. The vertical and
            // horizontal center values are printed as they are, and a null value prints nothing
            // before "[um]".
            if (_results.ThreePointZero.CenterD_String != null)
            {
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{Environment.NewLine}{FindResource("LR_Fl_MeasError")}";
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_DiagonalIntersection")} = {_results.ThreePointZero.CenterD_String}[um]";
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_VerticalCenterMeas")} = {_results.ThreePointZero.CenterY_String}[um]";
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_HorizontalCenterMeas")} = {_results.ThreePointZero.CenterX_String}[um]";
            }

            Label_ResultName.Content = (string)FindResource("LR_St_MaxDeviation");
        }
        else
        {
            // Any state other than minimum zone or corner zero ends up in this branch, including
            // when no radio button is checked, so the equal-diagonal set is reported then.
            if (isCenterZero)
            {
                _resultsVm.IntegerDigitCount = _results.EqualDiagonal_CenterZero.IntegerDigitCount;
                if (_results.EqualDiagonal_CenterZero.IntegerDigitCount <= 3)
                {
                    result = _results.EqualDiagonal_CenterZero.TallestDifference.ToString("F2");
                }
                else if (_results.EqualDiagonal_CenterZero.IntegerDigitCount == 4)
                {
                    result = _results.EqualDiagonal_CenterZero.TallestDifference.ToString("F1");
                }
                else
                {
                    result = _results.EqualDiagonal_CenterZero.TallestDifference.ToString("F0");
                }
            }
            else
            {
                _resultsVm.IntegerDigitCount = _results.EqualDiagonal.IntegerDigitCount;
                if (_results.EqualDiagonal.IntegerDigitCount <= 3)
                {
                    result = _results.EqualDiagonal.TallestDifference.ToString("F2");
                }
                else if (_results.EqualDiagonal.IntegerDigitCount == 4)
                {
                    result = _results.EqualDiagonal.TallestDifference.ToString("F1");
                }
                else
                {
                    result = _results.EqualDiagonal.TallestDifference.ToString("F0");
                }
            }

            TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_St_MaxDeviation")} = {result}[um]";

            centerX = (isCenterZero ? _results.EqualDiagonal_CenterZero.CenterX_String : _results.EqualDiagonal.CenterX_String) ?? "";
            centerY = (isCenterZero ? _results.EqualDiagonal_CenterZero.CenterY_String : _results.EqualDiagonal.CenterY_String) ?? "";
            diagonalCrossed = (isCenterZero ? _results.EqualDiagonal_CenterZero.CenterD_String : _results.EqualDiagonal.CenterD_String) ?? "";

            // The block's presence depends on the plain EqualDiagonal.CenterD_String, while the
            // values printed come from whichever set isCenterZero selected.
            if (_results.EqualDiagonal.CenterD_String != null)
            {
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{Environment.NewLine}{FindResource("LR_Fl_MeasError")}";
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_DiagonalIntersection")} = {diagonalCrossed}[um]";
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_VerticalCenterMeas")} = {centerY}[um]";
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_HorizontalCenterMeas")} = {centerX}[um]";
            }

            Label_ResultName.Content = (string)FindResource("LR_St_MaxDeviation");
        }

        // The result box holds the bare number without its unit; OnClickCopyValueButton copies
        // exactly this text.
        TextBox_Result.Text = result;
    }

    /// <summary>
    /// Existing columns are cleared first, so repeated calls never pile up columns. Headers are
    /// one-based and padded to two digits, and each column binds to its cell by index. For example,
    /// i = 0 gives header "01" bound to "Cells[0]", and i = 11 gives "12"; a hundredth column would
    /// show "100".
    /// </summary>
    private static void GenerateColumns(DataGrid targetTable, int colCount)
    {
        targetTable.Columns.Clear();
        for (int i = 0; i < colCount; i++)
        {
            var col = new DataGridTextColumn
            {
                Header = $"{i + 1:00}",
                Binding = new Binding($"Cells[{i}]")
            };
            targetTable.Columns.Add(col);
        }
    }

    /// <summary>
    /// The colours are read again from the _configInfo object held since construction, so only
    /// changes that the dialog makes to that same instance appear. Both planes are then redrawn and
    /// the background is applied again.
    /// </summary>
    private void OnClickColorSettingButton(object sender, RoutedEventArgs e)
    {
        SettingsContainer.OpenDialog(SettingsContainer.ConfigSource.GraphColorFT);

        _planeGraph.DifferenceLinePlus = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.DisplacementPlus);
        _planeGraph.DifferenceLineMinus = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.DisplacementMinus);
        _planeGraph.MeasuredLine = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.MeasuredLine);
        _planeGraph.ReferenceLine = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.ReferenceLine);
        _planeGraph.ReferencePlane = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.ReferencePlane);
        _planeGraph.Background = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.Background);

        _planeGraph.DrawReferencePlane();
        _planeGraph.DrawMeasuredPlane();

        Border_CanvasWrapper.Background = Canvas_Graph.Background = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.Background);
    }

    /// <summary>
    /// Works in two passes: the first finds the array's maximum and minimum, the second classifies
    /// each cell by sign and then by equality with those bounds. For example, {2, -1, 0.5} gives
    /// PositiveMax, NegativeMin and Positive. For all-negative data such as {-1, -3}, -1 becomes
    /// NegativeMax. An empty array returns an empty pattern.
    /// </summary>
    private DecorativePattern[,] SetDecorativePattern(double[,] target)
    {
        var decoPattern = new DecorativePattern[target.GetLength(0), target.GetLength(1)];
        double maxValue = double.MinValue;
        double minValue = double.MaxValue;
        for (int i = 0; i < target.GetLength(0); i++)
        {
            for (int j = 0; j < target.GetLength(1); j++)
            {
                double value = target[i, j];
                if (value > maxValue)
                {
                    maxValue = value;
                }
                if (value < minValue)
                {
                    minValue = value;
                }
            }
        }

        for (int i = 0; i < target.GetLength(0); i++)
        {
            for (int j = 0; j < target.GetLength(1); j++)
            {
                var value = target[i, j];
                // Zero counts as positive. Because the maximum is tested before the minimum, a
                // table whose values are all equal marks every cell as a Max variant.
                if (value >= 0)
                {
                    if (value == maxValue)
                    {
                        decoPattern[i, j] = DecorativePattern.PositiveMax;
                    }
                    else if (value == minValue)
                    {
                        decoPattern[i, j] = DecorativePattern.PositiveMin;
                    }
                    else
                    {
                        decoPattern[i, j] = DecorativePattern.Positive;
                    }
                }
                else
                {
                    if (value == maxValue)
                    {
                        decoPattern[i, j] = DecorativePattern.NegativeMax;
                    }
                    else if (value == minValue)
                    {
                        decoPattern[i, j] = DecorativePattern.NegativeMin;
                    }
                    else
                    {
                        decoPattern[i, j] = DecorativePattern.Negative;
                    }
                }
            }
        }

        return decoPattern;
    }

    /// <summary>
    /// Called with the bounds at their double.MinValue/double.MaxValue sentinels, it finds the
    /// bounds from the parseable cells and writes them back to the caller. Called with bounds
    /// already moved off the sentinels, it uses those bounds unchanged.
    /// </summary>
    private DecorativePattern[,] SetDecorativePattern(string[,] data, ref double maxValue, ref double minValue)
    {
        int rows = data.GetLength(0);
        int cols = data.GetLength(1);
        var decoPattern = new DecorativePattern[rows, cols];

        // Both values must have left their sentinels to count as given bounds. DecorateResult
        // relies on this: its first call computes the bounds, and its second call reuses them.
        bool hasExternalBounds = maxValue != double.MinValue && minValue != double.MaxValue;
        bool hasBounds = false;

        // If no external bounds provided, calculate min/max from data
        if (!hasExternalBounds)
        {
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    // Parsing uses the current culture. Cells that are not numbers, or that are
                    // NaN or infinite, are skipped, so text cells do not affect the bounds.
                    if (double.TryParse(data[i, j], out double value) && !double.IsNaN(value) && !double.IsInfinity(value))
                    {
                        if (!hasBounds)
                        {
                            // 最初の有効値でmax/minを初期化
                            maxValue = minValue = value;
                            // The first valid value seeds both bounds, so a single numeric cell is
                            // both maximum and minimum and is marked as a Max variant.
                            hasBounds = true;
                        }
                        else
                        {
                            if (value > maxValue) maxValue = value;
                            if (value < minValue) minValue = value;
                        }
                    }
                }
            }
        }
        else
        {
            // Given bounds are trusted as they are; cells equal to them are marked, even if no
            // cell in this array reaches them.
            hasBounds = true;
        }

        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                // Cells that fail to parse become null and are later marked plain Positive, so
                // they are drawn in blue at normal weight.
                var value = double.TryParse(data[i, j], out double parsedValue) && !double.IsNaN(parsedValue) && !double.IsInfinity(parsedValue) ? parsedValue : (double?)null;
                if (value.HasValue)
                {
                    // When no cell parsed and no bounds were given, hasBounds stays false and no
                    // cell is marked as a maximum or minimum.
                    bool isMax = hasBounds && value.Value == maxValue;
                    bool isMin = hasBounds && value.Value == minValue;

                    if (value >= 0)
                    {
                        if (isMax)
                        {
                            decoPattern[i, j] = DecorativePattern.PositiveMax;
                        }
                        else if (isMin)
                        {
                            decoPattern[i, j] = DecorativePattern.PositiveMin;
                        }
                        else
                        {
                            decoPattern[i, j] = DecorativePattern.Positive;
                        }
                    }
                    else
                    {
                        if (isMax)
                        {
                            decoPattern[i, j] = DecorativePattern.NegativeMax;
                        }
                        else if (isMin)
                        {
                            decoPattern[i, j] = DecorativePattern.NegativeMin;
                        }
                        else
                        {
                            decoPattern[i, j] = DecorativePattern.Negative;
                        }
                    }
                }
                else
                {
                    // 値がない場合
                    decoPattern[i, j] = DecorativePattern.Positive;
                }
            }
        }

        return decoPattern;
    }

    /// <summary>
    /// Rows come from the pattern's first dimension and columns from its second. The pattern must
    /// not be wider than the grid's column count, because Columns[colIndex] is indexed directly in
    /// GetTextBlock. Cells whose text block cannot be found keep their previous look.
    /// </summary>
    private void SetStyleToDataTable(DecorativePattern[,] decoPatt, DataGrid dataGrid)
    {
        for (int i = 0; i < decoPatt.GetLength(0); i++)
        {
            for (int j = 0; j < decoPatt.GetLength(1); j++)
            {
                if (GetTextBlock(dataGrid, i, j) is { } textBlock)
                {
                    textBlock.Foreground = decoPatt[i, j] is DecorativePattern.Positive or DecorativePattern.PositiveMax or DecorativePattern.PositiveMin ? Brushes.Blue :
                                           decoPatt[i, j] is DecorativePattern.Negative or DecorativePattern.NegativeMax or DecorativePattern.NegativeMin ? Brushes.Red : Brushes.Black;
                    textBlock.FontWeight = decoPatt[i, j] is DecorativePattern.PositiveMax or DecorativePattern.PositiveMin or DecorativePattern.NegativeMax or DecorativePattern.NegativeMin ? FontWeights.Bold : FontWeights.Normal;
                    // The cell background is reset to transparent each time the cell is styled.
                    textBlock.Background = Brushes.Transparent;
                }
            }
        }
    }

    /// <summary>
    /// Needed because the DataGrid may virtualize rows: an off-screen row has no container, so its
    /// cell cannot be styled. Looking up a missing row scrolls the grid to it, and the row index
    /// must be within dataGrid.Items.
    /// </summary>
    private static TextBlock? GetTextBlock(DataGrid dataGrid, int rowIndex, int colIndex)
    {
        // 与えられた行インデックスが、現時点で表示されている行の範囲内にあるかを確認
        var rowContainer = dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;

        // 対象行が現時点で表示されていない場合は、表示されるようにスクロール
        if (rowContainer == null)
        {
            dataGrid.ScrollIntoView(dataGrid.Items[rowIndex]);
            rowContainer = dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;

            // それでもnullの場合、行がまだ生成されていない可能性がある
            if (rowContainer == null)
            {
                return null;
            }
        }

        // 指定行からTextBlockオブジェクトを取得する
        return dataGrid.Columns[colIndex].GetCellContent(rowContainer) as TextBlock;
    }

    /// <summary>
    /// Runs when a radio button or the check box changes. Before the page has loaded it returns at
    /// once, leaving the controls as they are.
    /// </summary>
    private void OnChangedResultOption(object sender, RoutedEventArgs e)
    {
        if (!_pageLoaded)
        {
            return;
        }

        if (_canCenterZero)
        {
            // A CheckBox sender fails this type test, so toggling center zero never changes the
            // check box's enabled state.
            if (sender is RadioButton rb)
            {
                // The control is identified by its name string, so renaming it in XAML would
                // silently stop the corner-zero branch from clearing and disabling center zero.
                if (rb.Name == "RadioButton_CornerZeroReference")
                {
                    CheckBox_CenterZero.IsChecked = false;
                    CheckBox_CenterZero.IsEnabled = false;
                }
                else
                {
                    CheckBox_CenterZero.IsEnabled = true;
                }
            }
        }

        // If raw data is showing, the tables go back to the result view first. This restores the
        // result-shaped view models and columns before UpdateResult writes result values into
        // them.
        if (_dispData == DataGridData.Measured)
        {
            _dispData = DataGridData.Result;
            SwitchData(_dispData);
        }
        UpdateResult();
    }

    /// <summary>
    /// Toggles between the two table views. The switch lists both enum members, so every press
    /// flips the view.
    /// </summary>
    private void OnClickSwitchDataButton(object sender, RoutedEventArgs e)
    {
        switch (_dispData)
        {
            case DataGridData.Result:
                {
                    _dispData = DataGridData.Measured;
                    break;
                }
            case DataGridData.Measured:
                {
                    _dispData = DataGridData.Result;
                    break;
                }
        }

        SwitchData(_dispData);

        // GenerateColumns replaces the columns, so the result cells come back unstyled and must be
        // decorated again; the raw-data view is left unstyled.
        if (_dispData == DataGridData.Result)
        {
            DecorateResult();
        }
    }

    /// <summary>
    /// Replaces the view models and columns for the requested view and points the copy button at
    /// the matching command. In the result view, table C is hidden; in the raw-data view, table C
    /// is shown only for diagonal methods.
    /// </summary>
    private void SwitchData(DataGridData displayData)
    {
        if (displayData == DataGridData.Result)
        {
            Button_CopyData.Command = _resultsVm.ResultsCopy;
            _dataGridVmA = new DataGridViewModel(_flInfo.DirectionInfoY.Split + 1, _flInfo.DirectionInfoX.Split + 1, Direction.Vertical, "");
            GenerateColumns(DataGrid_A, _dataGridVmA.Items[0].Cells.Count);
            if (_flInfo.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
            {
                _dataGridVmB = new DataGridViewModel(2, _flInfo.DirectionInfoD.Split + 1, Direction.Diagonal, "");
                GenerateColumns(DataGrid_B, _dataGridVmB.Items[0].Cells.Count);
                DataGrid_B.ItemsSource = _dataGridVmB.Items;
            }
            else
            {
                DataGrid_B.Visibility = Visibility.Collapsed;
            }

            // The unmarked string arrays of the selected set are shown here, chosen with the same
            // check-box rule as UpdateResult: only an explicit false selects the plain set.
            if (RadioButton_CornerZeroReference.IsChecked == true)
            {
                SetValueToTable(_dataGridVmA, _results.ThreePointZero.DataXY_String);
                if (_flInfo.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
                {
                    SetValueToTable(_dataGridVmB, _results.ThreePointZero.DataD_String);
                }
            }
            else if (RadioButton_MinimumZone.IsChecked == true)
            {
                SetValueToTable(_dataGridVmA, CheckBox_CenterZero.IsChecked == false ? _results.MinimumZone.DataXY_String : _results.MinimumZone_CenterZero.DataXY_String);
                if (_flInfo.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
                {
                    SetValueToTable(_dataGridVmB, CheckBox_CenterZero.IsChecked == false ? _results.MinimumZone.DataD_String : _results.MinimumZone_CenterZero.DataD_String);
                }
            }
            else if (RadioButton_EqualDiagonal.IsChecked == true)
            {
                SetValueToTable(_dataGridVmA, CheckBox_CenterZero.IsChecked == false ? _results.EqualDiagonal.DataXY_String : _results.EqualDiagonal_CenterZero.DataXY_String);
                if (_flInfo.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
                {
                    SetValueToTable(_dataGridVmB, CheckBox_CenterZero.IsChecked == false ? _results.EqualDiagonal.DataD_String : _results.EqualDiagonal_CenterZero.DataD_String);
                }
            }

            DataGrid_A.ItemsSource = _dataGridVmA.Items;
            // Table C only holds raw diagonal data, so it is hidden whenever results are shown.
            DataGrid_C.Visibility = Visibility.Collapsed;
            // Row containers are generated now so that the cells can be styled right away.
            DataGrid_A.UpdateLayout();
            DataGrid_B.UpdateLayout();
        }
        else
        {
            Button_CopyData.Command = _resultsVm.OriginalsCopy;
            // The raw-data layout depends on the method. Lattice uses Y.Split+1 rows of X.Split
            // cells for A and two rows for B; ThreePointing uses one row for B. The diagonal
            // methods build A, B and C with two or three rows each.
            switch (_flInfo.MeasureMethod)
            {
                case MeasureMethod.Lattice:
                    _dataGridVmA = new DataGridViewModel(_flInfo.DirectionInfoY.Split + 1, _flInfo.DirectionInfoX.Split, Direction.Horizontal, "");
                    _dataGridVmB = new DataGridViewModel(2, _flInfo.DirectionInfoY.Split, Direction.Vertical, "");
                    break;
                case MeasureMethod.ThreePointing:
                    _dataGridVmA = new DataGridViewModel(_flInfo.DirectionInfoY.Split + 1, _flInfo.DirectionInfoX.Split, Direction.Horizontal, "");
                    _dataGridVmB = new DataGridViewModel(1, _flInfo.DirectionInfoY.Split, Direction.Vertical, "");
                    break;
                case MeasureMethod.Diagonal:
                    // Distance-type values have one entry per segment, other types one per point.
                    // For example, X.Split 10 gives 10 cells per row for distance values and 11
                    // otherwise.
                    if (_flInfo.ValueType == DirectionValueType.distance)
                    {
                        _dataGridVmA = new DataGridViewModel(2, _flInfo.DirectionInfoX.Split, Direction.Horizontal, "");
                        _dataGridVmB = new DataGridViewModel(2, _flInfo.DirectionInfoY.Split, Direction.Vertical, "");
                        _dataGridVmC = new DataGridViewModel(2, _flInfo.DirectionInfoD.Split, Direction.Diagonal, "");
                    }
                    else
                    {
                        _dataGridVmA = new DataGridViewModel(2, _flInfo.DirectionInfoX.Split + 1, Direction.Horizontal, "");
                        _dataGridVmB = new DataGridViewModel(2, _flInfo.DirectionInfoY.Split + 1, Direction.Vertical, "");
                        _dataGridVmC = new DataGridViewModel(2, _flInfo.DirectionInfoD.Split + 1, Direction.Diagonal, "");
                    }
                    break;
                case MeasureMethod.LatticeAndDiagonal:
                    if (_flInfo.ValueType == DirectionValueType.distance)
                    {
                        _dataGridVmA = new DataGridViewModel(3, _flInfo.DirectionInfoX.Split, Direction.Horizontal, "");
                        _dataGridVmB = new DataGridViewModel(3, _flInfo.DirectionInfoY.Split, Direction.Vertical, "");
                        _dataGridVmC = new DataGridViewModel(2, _flInfo.DirectionInfoD.Split, Direction.Diagonal, "");
                    }
                    else
                    {
                        _dataGridVmA = new DataGridViewModel(3, _flInfo.DirectionInfoX.Split + 1, Direction.Horizontal, "");
                        _dataGridVmB = new DataGridViewModel(3, _flInfo.DirectionInfoY.Split + 1, Direction.Vertical, "");
                        _dataGridVmC = new DataGridViewModel(2, _flInfo.DirectionInfoD.Split + 1, Direction.Diagonal, "");
                    }
                    break;
            }

            GenerateColumns(DataGrid_A, _dataGridVmA.Items[0].Cells.Count);
            GenerateColumns(DataGrid_B, _dataGridVmB.Items[0].Cells.Count);
            // Table C exists only for diagonal methods. For the other methods, table B is made
            // visible again, because the result view hides it for them.
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                GenerateColumns(DataGrid_C, _dataGridVmC.Items[0].Cells.Count);
                DataGrid_C.ItemsSource = _dataGridVmC.Items;
                DataGrid_C.Visibility = Visibility.Visible;
                SetValueToTable(_dataGridVmC, _results.BaseDataD);
            }
            else
            {
                DataGrid_B.Visibility = Visibility.Visible;
            }

            // Raw base data fills A and B whatever the method. Their ItemsSource is assigned after
            // the values are written.
            SetValueToTable(_dataGridVmA, _results.BaseDataX);
            SetValueToTable(_dataGridVmB, _results.BaseDataY);

            DataGrid_A.ItemsSource = _dataGridVmA.Items;
            DataGrid_B.ItemsSource = _dataGridVmB.Items;
        }
    }

    /// <summary>
    /// A negative scale is ignored, while zero is passed on. Changing the scale redraws both planes
    /// and applies the background again, as UpdateResult does.
    /// </summary>
    private void ChangeScale(int scale)
    {
        if (scale < 0)
        {
            return;
        }

        _planeGraph.Scale = scale;
        _planeGraph.DrawReferencePlane();
        _planeGraph.DrawMeasuredPlane();
        Border_CanvasWrapper.Background = Canvas_Graph.Background = (SolidColorBrush)ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.Background);
    }

    private void OnClickPrintButton(object sender, RoutedEventArgs e)
    {
        // The print job is built from the full result model. Only the chosen radio button is
        // passed on, and it is set after the dialog is confirmed; if no radio button is checked,
        // DisplayOption keeps FlPrint's own value.
        FlPrint flPrint = new FlPrint(_flInfo, _results);

        if (flPrint.OpenDialog())
        {
            if (RadioButton_CornerZeroReference.IsChecked == true)
            {
                flPrint.DisplayOption = FlGraphDisplayOption.CornerZeroReference;
            }
            else if (RadioButton_EqualDiagonal.IsChecked == true)
            {
                flPrint.DisplayOption = FlGraphDisplayOption.EqualDiagonal;
            }
            else if (RadioButton_MinimumZone.IsChecked == true)
            {
                flPrint.DisplayOption = FlGraphDisplayOption.MinimumZone;
            }

            flPrint.PrintStart();
        }
    }

    private void OnClickNewDataButton(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation first; only OK moves to a new ConditionsEntry page in the main
        // frame, and Cancel leaves the current results in place.
        var dialog = new CustomMessageBox((string)FindResource("LR_Msg000"), (string)FindResource("LR_MsgCat000"), CustomMessageBoxIcon.Question, CustomMessageBoxButton.OKCancel);
        dialog.ShowDialog();
        if (dialog.Result == CustomMessageBoxResult.OK)
        {
            PageContainer.Current.Frame_Main.Navigate(new ConditionsEntry());
        }
    }

    private void OnClickChangeScaleButton(object sender, RoutedEventArgs e)
    {
        // Text that is not an integer is silently ignored, and the graph keeps its current scale.
        if (int.TryParse(TextBox_Scale.Text, out int scale))
        {
            ChangeScale(scale);
        }
    }

    private void OnClickCopyValueButton(object sender, RoutedEventArgs e)
    {
        // Copies the same formatted result that SetMeasureInfo placed in the result box.
        Clipboard.SetText(TextBox_Result.Text);
    }

    private void OnPreviewKeyDownScaleTextBox(object sender, KeyEventArgs e)
    {
        // Pressing Enter with an integer in the scale box applies the scale, just like the scale
        // button; other keys pass through untouched.
        if (e.Key == Key.Enter && int.TryParse(TextBox_Scale.Text, out int scale))
        {
            ChangeScale(scale);
        }
    }

    /// <summary>
    /// Chooses what the tables show: computed result values, or the raw measured base data.
    /// </summary>
    private enum DataGridData
    {
        Result,
        Measured
    }
}
