/*
 * Shows the outcome of a flatness measurement on a WPF page. The page has a text summary, DataGrid
 * tables of values, and a plane graph drawn either by a 2D PlaneGraph on a canvas or by a
 * PlaneGraph3D in a Helix viewport. The ResultsModel holds one result set per evaluation method
 * (ThreePointZero, MinimumZone, EqualDiagonal, the latter two also in centre-zero form). The radio
 * buttons and check boxes all route through OnChangedResultOption into UpdateResult, which picks
 * one set and pushes it into the tables, the summary and both graph objects. Nothing is drawn
 * until Page_Loaded sets _pageLoaded. A toggle swaps the tables between computed results and raw
 * readings from BaseDataX/Y/D, and printing reads the same control state.
 */
using Talrovel.Common.Helpers;
using Talrovel.Common.Models;
using Talrovel.Common.ViewModels;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Graphics;
using Talrovel.Measure.Flatness.Logics;
using Talrovel.Measure.Flatness.Models;
using Talrovel.Measure.Flatness.Outputs;
using Talrovel.Measure.Flatness.ViewModels;
using Talrovel.Views;
using Talrovel.Views.Settings;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Talrovel.Measure.Flatness.Views
{
    /// <summary>
    /// Results.xaml の相互作用ロジック
    /// </summary>
    public partial class Results : Page
    {
        /// <summary>
        /// Measurement conditions: split counts and pitches per direction, measure method and value
        /// type. They size the tables and decide whether diagonal tables exist.
        /// </summary>
        private readonly UserInputModel _userInput = null!;
        /// <summary>
        /// Holds one result set per evaluation method plus the raw BaseDataX/Y/D arrays. Each set
        /// carries numeric DataXY/DataD and text DataXY_String/DataD_String arrays.
        /// </summary>
        private readonly ResultsModel _results = null!;
        /// <summary>
        /// Page view model and DataContext. It also receives the integer digit count of the shown
        /// result and supplies the two copy commands that are swapped onto Button_CopyData.
        /// </summary>
        private readonly ViewModels.Results _resultsVm = null!;
        /// <summary>
        /// Set only in Page_Loaded. UpdateResult and OnChangedResultOption return early while it is
        /// false, so Checked/Unchecked events raised before loading do nothing.
        /// </summary>
        private bool _pageLoaded = false;
        /// <summary>
        /// Tells whether the tables hold computed results or raw readings. It starts as Result to
        /// match the tables built in the constructor.
        /// </summary>
        private DataGridData _dispData = DataGridData.Result;
        /// <summary>
        /// True only for the Diagonal and LatticeAndDiagonal methods. When it is false, the
        /// centre-zero check box stays disabled for the life of the page.
        /// </summary>
        private readonly bool _canCenterZero;
        /// <summary>
        /// 2D graph drawn onto Canvas_Graph. It receives the same data, flags and colours as the 3D
        /// graph, so the two stay in step.
        /// </summary>
        private PlaneGraph _planeGraph = null!;
        /// <summary>
        /// 3D graph hosted in Helix_Graph. It gets every value the 2D graph gets.
        /// </summary>
        private PlaneGraph3D _planeGraph3D = null!;
        /// <summary>
        /// Configuration read from App.Current.Properties. It is replaced in
        /// RefreshGraphColorSettings so that colours changed in the settings dialog are picked up.
        /// </summary>
        private ConfigInfo _configInfo = null!;
        /// <summary>
        /// Chooses which graph RedrawGraph draws and which host is visible. It starts in 2D.
        /// </summary>
        private GraphRenderMode _graphRenderMode = GraphRenderMode.TwoDimensional;
        /// <summary>
        /// Backs DataGrid_A: the XY result grid, or the horizontal raw readings. SwitchData
        /// replaces the view model rather than editing it.
        /// </summary>
        private DataGridViewModel _dataGridVmA = null!;
        /// <summary>
        /// Backs DataGrid_B: the diagonal results, or the vertical raw readings. For non-diagonal
        /// methods it stays null until raw readings are first shown.
        /// </summary>
        private DataGridViewModel _dataGridVmB = null!;
        /// <summary>
        /// Backs DataGrid_C, which only the diagonal raw readings use. It is assigned only in
        /// SwitchData for the two diagonal methods.
        /// </summary>
        private DataGridViewModel _dataGridVmC = null!;

        /// <summary>
        /// Builds the result tables and both graph objects. The caller must have stored a
        /// ConfigInfo under ConfigInfo.AppPropsKey in the application properties; otherwise the
        /// constructor throws InvalidOperationException.
        /// </summary>
        public Results(UserInputModel userInput, ResultsModel flResultData)
        {
            // Starts invisible; Page_Loaded fades the page in from here.
            Opacity = 0;
            InitializeComponent();
            _userInput = userInput;
            _results = flResultData;
            _resultsVm = new ViewModels.Results(userInput, flResultData);
            DataContext = _resultsVm;

            _configInfo = App.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");

            PageContainer.Current.SetHeaderColor(2);
            // The XAML checks the minimum-zone radio, so SetMeasureInfo shows its figures here.
            // UpdateResult rebuilds the text after loading.
            SetMeasureInfo();
            App.RequestLicense();
            
            // Colours are parsed from hex strings in the FlatnessGraph section.
            // ApplyGraphColorSettings below assigns the same colours again to both graphs.
            _planeGraph = new PlaneGraph(Canvas_Graph, _userInput)
            {
                DifferenceLinePlus = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.DisplacementPlus),
                DifferenceLineMinus = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.DisplacementMinus),
                MeasuredLine = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.MeasuredLine),
                ReferenceLine = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.ReferenceLine),
                ReferencePlane = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.ReferencePlane),
                Background = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.Background)
            };

            _planeGraph3D = new PlaneGraph3D(Helix_Graph, _userInput);
            // Must run after both graph objects exist, because it writes to each of them.
            ApplyGraphColorSettings();

            // ビューモデルの初期化
            _dataGridVmA = new DataGridViewModel(_userInput.DirectionInfoY.Split + 1, _userInput.DirectionInfoX.Split + 1);
            // The result grid just built has DirectionInfoY.Split + 1 rows and
            // DirectionInfoX.Split + 1 columns. For example, a Y split of 3 and an X split of 4
            // give 4 rows of 5 cells.
            _dataGridVmA.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
            DataGrid_A.DataContext = _dataGridVmA;
            // AutoGenerateColumns is off in the XAML, so columns are generated for the column
            // count before ItemsSource is set.
            DataGridHelper.GenerateColumns(DataGrid_A, _dataGridVmA.ColumnCount);
            DataGrid_A.ItemsSource = _dataGridVmA.Items;

            if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                // The diagonal result table has two rows, each DirectionInfoD.Split + 1 cells
                // wide.
                _dataGridVmB = new DataGridViewModel(2, _userInput.DirectionInfoD.Split + 1);
                _dataGridVmB.SetRowHeader(App.GetResource("LR_Fig_ShortDiagonal"));
                DataGrid_B.DataContext = _dataGridVmB;
                DataGridHelper.GenerateColumns(DataGrid_B, _dataGridVmB.ColumnCount);
                DataGrid_B.ItemsSource = _dataGridVmB.Items;

                _canCenterZero = true;
            }
            else
            {
                // Without diagonals, the second table is hidden and DataGrid_C is taken out of
                // Grid_MeasTable, and the centre-zero result sets are not offered.
                DataGrid_B.Visibility = Visibility.Hidden;
                Grid_MeasTable.Children.Remove(DataGrid_C);
                _canCenterZero = false;
            }

            if (!_canCenterZero)
            {
                CheckBox_CenterZero.IsEnabled = false;
            }

            // The free licence edition cannot print.
            if (App.Edition == Edition.Free_License)
            {
                Button_Print.IsEnabled = false;
            }

            PageContainer.Current.canPageSwitch = false;
        }

        /// <summary>
        /// Runs once the page is in the visual tree. This is the first point at which UpdateResult
        /// does any work.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // フェードインを開始
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at ApplicationIdle, so the fade starts only after pending layout and
                // rendering work has been processed.
                BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            // Must be set before UpdateResult, which returns at once while the flag is false.
            _pageLoaded = true;
            UpdateResult();
        }

        /// <summary>
        /// Pushes the selected result set into the tables and both graphs. The choice is made in
        /// two passes over the same radio and check box state. The first pass takes the text arrays
        /// through Calculation.MarkMinMax for the tables and the graphs' marked values. The second
        /// takes the numeric arrays for the graphs' original values. A change to the choice logic
        /// must be made in both passes and in DecorateResult.
        /// </summary>
        private void UpdateResult()
        {
            if (!_pageLoaded) { return; }
            // The summary is rebuilt first so that it matches the new selection.
            SetMeasureInfo();

            // Diagonal arrays exist only for these two methods. For other methods, dataD and
            // dataNotMarkedD stay null and the graphs receive null diagonal data.
            bool calcDiagonal = _userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal;
            var dataX = new string[0, 0];
            string[,]? dataD = null;
            // Start values are NaN. The same pair is passed by ref to the XY call and then to the
            // D call, so the D call sees whatever the XY call left in them.
            double maxValue = double.NaN;
            double minValue = double.NaN;

            // 表に書かれている値で最大・最小を置き換える
            if (RadioButton_CornerZeroReference.IsChecked == true)
            {
                dataX = Calculation.MarkMinMax(_results.ThreePointZero.DataXY_String, ref maxValue, ref minValue);
                if (calcDiagonal)
                {
                    dataD = Calculation.MarkMinMax(_results.ThreePointZero.DataD_String, ref maxValue, ref minValue);
                }
            }
            else if (RadioButton_MinimumZone.IsChecked == true)
            {
                // IsChecked == false is false for an indeterminate (null) state, so a null check
                // box selects the centre-zero set here.
                if (CheckBox_CenterZero.IsChecked == false)
                {
                    dataX = Calculation.MarkMinMax(_results.MinimumZone.DataXY_String, ref maxValue, ref minValue);
                    if (calcDiagonal)
                    {
                        dataD = Calculation.MarkMinMax(_results.MinimumZone.DataD_String, ref maxValue, ref minValue);
                    }
                }
                else
                {
                    dataX = Calculation.MarkMinMax(_results.MinimumZone_CenterZero.DataXY_String, ref maxValue, ref minValue);
                    if (calcDiagonal)
                    {
                        dataD = Calculation.MarkMinMax(_results.MinimumZone_CenterZero.DataD_String, ref maxValue, ref minValue);
                    }
                }
            }
            else if (RadioButton_EqualDiagonal.IsChecked == true)
            {
                if (CheckBox_CenterZero.IsChecked == false)
                {
                    dataX = Calculation.MarkMinMax(_results.EqualDiagonal.DataXY_String, ref maxValue, ref minValue);
                    if (calcDiagonal)
                    {
                        dataD = Calculation.MarkMinMax(_results.EqualDiagonal.DataD_String, ref maxValue, ref minValue);
                    }
                }
                else
                {
                    dataX = Calculation.MarkMinMax(_results.EqualDiagonal_CenterZero.DataXY_String, ref maxValue, ref minValue);
                    if (calcDiagonal)
                    {
                        dataD = Calculation.MarkMinMax(_results.EqualDiagonal_CenterZero.DataD_String, ref maxValue, ref minValue);
                    }
                }
            }
            else
            {
                // With no method selected, the table gets an empty array and dataD stays null.
                dataX = new string[0, 0];
            }

            // SetValueToTable loops over the view model's size, so the array must have at least
            // that many rows and columns.
            SetValueToTable(_dataGridVmA, dataX);
            if (calcDiagonal)
            {
                SetValueToTable(_dataGridVmB, dataD!);
            }

            // 着色
            DecorateResult();

            // The graphs get both forms of the chosen set: the text arrays from MarkMinMax as
            // MarkedValues here, and the numeric arrays as OriginalValues further down.
            _planeGraph.MarkedValuesXY = dataX;
            _planeGraph.MarkedValuesD = dataD;
            _planeGraph3D.MarkedValuesXY = dataX;
            _planeGraph3D.MarkedValuesD = dataD;
            // != false treats an indeterminate check box as on. One check box drives both the
            // reference plane and the reference line.
            _planeGraph.IsDrawReferencePlane = CheckBox_ReferencePlane.IsChecked != false;
            _planeGraph.IsDrawReferenceLine = CheckBox_ReferencePlane.IsChecked != false;
            _planeGraph3D.IsDrawReferencePlane = CheckBox_ReferencePlane.IsChecked != false;
            _planeGraph3D.IsDrawReferenceLine = CheckBox_ReferencePlane.IsChecked != false;

            double[,] dataNotMarkedXY;
            double[,]? dataNotMarkedD = null;
            _planeGraph.IsDrawDifferenceLine = CheckBox_HeightBar.IsChecked != false;
            _planeGraph.IsDrawMeasuredLine = CheckBox_MeasuredLine.IsChecked != false;
            _planeGraph3D.IsDrawDifferenceLine = CheckBox_HeightBar.IsChecked != false;
            _planeGraph3D.IsDrawMeasuredLine = CheckBox_MeasuredLine.IsChecked != false;

            // Mirrors the selection above, but takes the numeric DataXY/DataD arrays.
            if (RadioButton_CornerZeroReference.IsChecked == true)
            {
                dataNotMarkedXY = _results.ThreePointZero.DataXY;
                if (calcDiagonal)
                {
                    dataNotMarkedD = _results.ThreePointZero.DataD;
                }
            }
            else if (RadioButton_MinimumZone.IsChecked == true)
            {
                if (CheckBox_CenterZero.IsChecked == false)
                {
                    dataNotMarkedXY = _results.MinimumZone.DataXY;
                    if (calcDiagonal)
                    {
                        dataNotMarkedD = _results.MinimumZone.DataD;
                    }
                }
                else
                {
                    dataNotMarkedXY = _results.MinimumZone_CenterZero.DataXY;
                    if (calcDiagonal)
                    {
                        dataNotMarkedD = _results.MinimumZone_CenterZero.DataD;
                    }
                }
            }
            else if (RadioButton_EqualDiagonal.IsChecked == true)
            {
                if (CheckBox_CenterZero.IsChecked == false)
                {
                    dataNotMarkedXY = _results.EqualDiagonal.DataXY;
                    if (calcDiagonal)
                    {
                        dataNotMarkedD = _results.EqualDiagonal.DataD;
                    }
                }
                else
                {
                    dataNotMarkedXY = _results.EqualDiagonal_CenterZero.DataXY;
                    if (calcDiagonal)
                    {
                        dataNotMarkedD = _results.EqualDiagonal_CenterZero.DataD;
                    }
                }
            }
            else
            {
                dataNotMarkedXY = new double[0, 0];
            }

            _planeGraph.OriginalValuesXY = dataNotMarkedXY;
            _planeGraph.OriginalValuesD = dataNotMarkedD;
            _planeGraph3D.OriginalValuesXY = dataNotMarkedXY;
            _planeGraph3D.OriginalValuesD = dataNotMarkedD;
            // All graph inputs are set before this single redraw.
            RedrawGraph();
        }

        /// <summary>
        /// 演算結果の表を着色する
        /// </summary>
        private void DecorateResult()
        {
            // If no method is checked, this 1×0 array is kept, and SetStyleToDataTable changes no
            // cell.
            var patternXY = new DecorativePattern[1, 0];
            // Sentinels meaning "no extremes yet". SetDecorativePattern scans a table for its own
            // maximum and minimum only while both are still at these values.
            double maxValue = double.MinValue;
            double minValue = double.MaxValue;
            if (RadioButton_CornerZeroReference.IsChecked == true)
            {
                patternXY = SetDecorativePattern(_results.ThreePointZero.DataXY_String, ref maxValue, ref minValue);
            }
            else if (RadioButton_MinimumZone.IsChecked == true)
            {
                patternXY = SetDecorativePattern(CheckBox_CenterZero.IsChecked == false ? _results.MinimumZone.DataXY_String : _results.MinimumZone_CenterZero.DataXY_String, ref maxValue, ref minValue);
            }
            else if (RadioButton_EqualDiagonal.IsChecked == true)
            {
                patternXY = SetDecorativePattern(CheckBox_CenterZero.IsChecked == false ? _results.EqualDiagonal.DataXY_String : _results.EqualDiagonal_CenterZero.DataXY_String, ref maxValue, ref minValue);
            }
            // The XY call leaves the extremes it found in maxValue and minValue.
            SetStyleToDataTable(patternXY, DataGrid_A);

            if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                var patternD = new DecorativePattern[1, 0];
                if (RadioButton_CornerZeroReference.IsChecked == true)
                {
                    // maxValue and minValue still hold the XY table's extremes here, so a diagonal
                    // cell is highlighted only where it equals one of those values. If the XY
                    // table had no numeric cell, the sentinels survive and the diagonal table
                    // finds its own extremes.
                    patternD = SetDecorativePattern(_results.ThreePointZero.DataD_String, ref maxValue, ref minValue);
                }
                else if (RadioButton_MinimumZone.IsChecked == true)
                {
                    patternD = SetDecorativePattern(CheckBox_CenterZero.IsChecked == false ? _results.MinimumZone.DataD_String : _results.MinimumZone_CenterZero.DataD_String, ref maxValue, ref minValue);
                }
                else if (RadioButton_EqualDiagonal.IsChecked == true)
                {
                    patternD = SetDecorativePattern(CheckBox_CenterZero.IsChecked == false ? _results.EqualDiagonal.DataD_String : _results.EqualDiagonal_CenterZero.DataD_String, ref maxValue, ref minValue);
                }
                SetStyleToDataTable(patternD, DataGrid_B);
            }
        }

        /// <summary>
        /// 測定値をテーブルに表示する
        /// </summary>
        private static void SetValueToTable(
            DataGridViewModel viewModel,
            double[,] data)
        {
            // Numeric overload, used for the raw readings. Rows and columns come from the view
            // model, so data must be at least as large in both dimensions or indexing throws
            // IndexOutOfRangeException.
            for (int i = 0; i < viewModel.Items.Count; i++)
            {
                for (int j = 0; j < viewModel.Items[i].Cells.Count; j++)
                {
                    // Rounded to 3 decimals and then formatted with the current culture. For
                    // example, 0.12345 shows as 0.123.
                    viewModel.Items[i].Cells[j].Value = Math.Round(data[i, j], 3).ToString();
                }
            }
        }

        private static void SetValueToTable(
            DataGridViewModel viewModel,
            string[,] data)
        {
            // Text overload, used for result tables. It copies each string unchanged and has the
            // same size rule as the numeric overload.
            for (int i = 0; i < viewModel.Items.Count; i++)
            {
                for (int j = 0; j < viewModel.Items[i].Cells.Count; j++)
                {
                    viewModel.Items[i].Cells[j].Value = data[i, j];
                }
            }
        }

        /// <summary>
        /// 「測定表に戻る」ボタンのイベントハンドラ。測定表ページに戻る
        /// </summary>
        private async void OnClickBackToMeasTable(object sender, RoutedEventArgs e)
        {
            // フェードアウトしてから画面遷移
            await PageTransition.FadeOutAsync(this);
            // The fade is awaited first, so navigation happens only after the page has faded out.
            NavigationService.GoBack();
        }

        /// <summary>
        /// Rebuilds TextBlock_MeasureInfo, sets Label_ResultName and puts the headline value into
        /// TextBox_Result. The branch order matters: MinimumZone is tested first, then
        /// CornerZeroReference. Any other state, including no radio checked, falls to
        /// EqualDiagonal.
        /// </summary>
        private void SetMeasureInfo()
        {
            bool isCenterZero = CheckBox_CenterZero.IsChecked == true;
            // This first assignment replaces the old text, so repeated calls rebuild the summary
            // rather than append to it. The line format is length (pitch * split), e.g. 400[mm]
            // (100[mm] * 4).
            TextBlock_MeasureInfo.Text = $"{FindResource("LR_Meas_TotalHorizontalLength")} = {_userInput.DirectionInfoX.Length}[mm] ({_userInput.DirectionInfoX.Pitch}[mm] * {_userInput.DirectionInfoX.Split})";
            TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Meas_TotalVerticalLength")} = {_userInput.DirectionInfoY.Length}[mm] ({_userInput.DirectionInfoY.Pitch}[mm] * {_userInput.DirectionInfoY.Split})";
            if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Meas_TotalDiagonalLength")} = {_userInput.DirectionInfoD.Length}[mm] ({_userInput.DirectionInfoD.Pitch}[mm] * {_userInput.DirectionInfoD.Split})";
            }
            string measErrorX, measErrorY, measErrorD, maxDifference;
            // Decimals shrink as the integer part grows. A digit count of 3 or less gives two
            // decimals, exactly 4 gives one, and anything larger gives none.
            if (RadioButton_MinimumZone.IsChecked == true)
            {
                if (isCenterZero)
                {
                    _resultsVm.IntegerDigitCount = _results.MinimumZone_CenterZero.IntegerDigitCount;
                    // For example, a flatness of 12.3456 with a count of 2 shows as 12.35, and
                    // 1234.56 with a count of 4 shows as 1234.6.
                    if (_results.MinimumZone_CenterZero.IntegerDigitCount <= 3)
                    {
                        maxDifference = _results.MinimumZone_CenterZero.Flatness.ToString("F2");
                    }
                    else if (_results.MinimumZone_CenterZero.IntegerDigitCount == 4)
                    {
                        maxDifference = _results.MinimumZone_CenterZero.Flatness.ToString("F1");
                    }
                    else
                    {
                        maxDifference = _results.MinimumZone_CenterZero.Flatness.ToString("F0");
                    }
                }
                else
                {
                    _resultsVm.IntegerDigitCount = _results.MinimumZone.IntegerDigitCount;
                    if (_results.MinimumZone.IntegerDigitCount <= 3)
                    {
                        maxDifference = _results.MinimumZone.Flatness.ToString("F2");
                    }
                    else if (_results.MinimumZone.IntegerDigitCount == 4)
                    {
                        maxDifference = _results.MinimumZone.Flatness.ToString("F1");
                    }
                    else
                    {
                        maxDifference = _results.MinimumZone.Flatness.ToString("F0");
                    }
                }

                // Only the minimum-zone method labels its value as flatness; the other methods use
                // the maximum deviation resource.
                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_Flatness")} = {maxDifference}[um]";

                // Null strings become empty here, so the check below treats missing and empty
                // values alike.
                measErrorX = isCenterZero ? _results.MinimumZone_CenterZero.CenterX_String ?? "" : _results.MinimumZone.CenterX_String ?? "";
                measErrorY = isCenterZero ? _results.MinimumZone_CenterZero.CenterY_String ?? "" : _results.MinimumZone.CenterY_String ?? "";
                measErrorD = isCenterZero ? _results.MinimumZone_CenterZero.CenterD_String ?? "" : _results.MinimumZone.CenterD_String ?? "";
                // The error block appears if any one of the three values is non-empty. A value
                // that is missing prints as nothing before [um].
                if (measErrorD != "" || measErrorX != "" || measErrorY != "")
                {
                    TextBlock_MeasureInfo.Text += Environment.NewLine + Environment.NewLine + FindResource("LR_Fl_MeasError");
                    TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_DiagonalIntersection")} = {measErrorD}[um]";
                    TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_VerticalCenterMeas")} = {measErrorY}[um]";
                    TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_HorizontalCenterMeas")} = {measErrorX}[um]";
                }

                Label_ResultName.Content = FindResource("LR_Fl_Flatness");
            }
            else if (RadioButton_CornerZeroReference.IsChecked == true)
            {
                // CornerZeroReference has no centre-zero variant, so the check box is not
                // consulted in this branch.
                _resultsVm.IntegerDigitCount = _results.ThreePointZero.IntegerDigitCount;
                if (_results.ThreePointZero.IntegerDigitCount <= 3)
                {
                    maxDifference = _results.ThreePointZero.TallestDifference.ToString("F2");
                }
                else if (_results.ThreePointZero.IntegerDigitCount == 4)
                {
                    maxDifference = _results.ThreePointZero.TallestDifference.ToString("F1");
                }
                else
                {
                    maxDifference = _results.ThreePointZero.TallestDifference.ToString("F0");
                }

                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_St_MaxDeviation")} = {maxDifference}[um]";

                // The block is shown when the diagonal-intersection string exists. The vertical
                // and horizontal values are interpolated directly, so a null one prints as
                // nothing.
                if (_results.ThreePointZero.CenterD_String is not null)
                {
                    TextBlock_MeasureInfo.Text += Environment.NewLine + Environment.NewLine + FindResource("LR_Fl_MeasError");
                    TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_DiagonalIntersection")} = {_results.ThreePointZero.CenterD_String}[um]";
                    TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_VerticalCenterMeas")} = {_results.ThreePointZero.CenterY_String}[um]";
                    TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_HorizontalCenterMeas")} = {_results.ThreePointZero.CenterX_String}[um]";
                }

                Label_ResultName.Content = FindResource("LR_St_MaxDeviation");
            }
            else
            {
                // Reached for EqualDiagonal, and also when no method radio is checked.
                if (isCenterZero)
                {
                    _resultsVm.IntegerDigitCount = _results.EqualDiagonal_CenterZero.IntegerDigitCount;
                    if (_results.EqualDiagonal_CenterZero.IntegerDigitCount <= 3)
                    {
                        maxDifference = _results.EqualDiagonal_CenterZero.TallestDifference.ToString("F2");
                    }
                    else if (_results.EqualDiagonal_CenterZero.IntegerDigitCount == 4)
                    {
                        maxDifference = _results.EqualDiagonal_CenterZero.TallestDifference.ToString("F1");
                    }
                    else
                    {
                        maxDifference = _results.EqualDiagonal_CenterZero.TallestDifference.ToString("F0");
                    }
                }
                else
                {
                    _resultsVm.IntegerDigitCount = _results.EqualDiagonal.IntegerDigitCount;
                    if (_results.EqualDiagonal.IntegerDigitCount <= 3)
                    {
                        maxDifference = _results.EqualDiagonal.TallestDifference.ToString("F2");
                    }
                    else if (_results.EqualDiagonal.IntegerDigitCount == 4)
                    {
                        maxDifference = _results.EqualDiagonal.TallestDifference.ToString("F1");
                    }
                    else
                    {
                        maxDifference = _results.EqualDiagonal.TallestDifference.ToString("F0");
                    }
                }

                TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_St_MaxDeviation")} = {maxDifference}[um]";

                // Same null-to-empty handling as in the minimum-zone branch.
                measErrorX = isCenterZero ? _results.EqualDiagonal_CenterZero.CenterX_String ?? "" : _results.EqualDiagonal.CenterX_String ?? "";
                measErrorY = isCenterZero ? _results.EqualDiagonal_CenterZero.CenterY_String ?? "" : _results.EqualDiagonal.CenterY_String ?? "";
                measErrorD = isCenterZero ? _results.EqualDiagonal_CenterZero.CenterD_String ?? "" : _results.EqualDiagonal.CenterD_String ?? "";
                if ((isCenterZero ? _results.EqualDiagonal_CenterZero.CenterD_String : _results.EqualDiagonal.CenterD_String) is not null)
                {
                    TextBlock_MeasureInfo.Text += Environment.NewLine + Environment.NewLine + FindResource("LR_Fl_MeasError");
                    TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_DiagonalIntersection")} = {measErrorD}[um]";
                    TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_VerticalCenterMeas")} = {measErrorY}[um]";
                    TextBlock_MeasureInfo.Text += $"{Environment.NewLine}{FindResource("LR_Fl_HorizontalCenterMeas")} = {measErrorX}[um]";
                }

                Label_ResultName.Content = FindResource("LR_St_MaxDeviation");
            }

            // Every branch assigns maxDifference, so the read-only result box, and its copy
            // button, hold the formatted headline value.
            TextBox_Result.Text = maxDifference;
        }

        /// <summary>
        /// 「グラフの色を変更する」ボタンのイベントハンドラ。色設定ダイアログを開く
        /// </summary>
        private void OnClickColorSettingButton(object? sender, RoutedEventArgs e)
        {
            // RefreshGraphColorSettings runs after OpenDialog returns and rereads the
            // configuration, so colours saved in the dialog reach both graphs.
            SettingsContainer.OpenDialog(SettingsContainer.ConfigSource.FlatnessMeasurementSettings);
            RefreshGraphColorSettings();
        }

        /// <summary>
        /// 2D/3D グラフの色を設定から再読み込みする
        /// </summary>
        public void RefreshGraphColorSettings()
        {
            // Public, so other code can push new colours. Throws InvalidOperationException if the
            // configuration entry is no longer in the application properties.
            _configInfo = App.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");
            ApplyGraphColorSettings();
            RedrawGraph();
        }

        /// <summary>
        /// Each brush is created once, and the same instance is given to both graph objects. The
        /// change shows on the next draw; this method does not redraw.
        /// </summary>
        private void ApplyGraphColorSettings()
        {
            var differenceLinePlus = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.DisplacementPlus);
            var differenceLineMinus = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.DisplacementMinus);
            var measuredLine = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.MeasuredLine);
            var referenceLine = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.ReferenceLine);
            var referencePlane = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.ReferencePlane);
            var graphBackground = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.Background);

            _planeGraph.DifferenceLinePlus = differenceLinePlus;
            _planeGraph.DifferenceLineMinus = differenceLineMinus;
            _planeGraph.MeasuredLine = measuredLine;
            _planeGraph.ReferenceLine = referenceLine;
            _planeGraph.ReferencePlane = referencePlane;
            _planeGraph.Background = graphBackground;

            _planeGraph3D.DifferenceLinePlus = differenceLinePlus;
            _planeGraph3D.DifferenceLineMinus = differenceLineMinus;
            _planeGraph3D.MeasuredLine = measuredLine;
            _planeGraph3D.ReferenceLine = referenceLine;
            _planeGraph3D.ReferencePlane = referencePlane;
            _planeGraph3D.Background = graphBackground;
        }

        /// <summary>
        /// Applies the background to the canvas wrapper, the canvas and the 3D viewport first, so
        /// the colour is right whichever view ends up visible.
        /// </summary>
        private void RedrawGraph()
        {
            var graphBackground = ColorHelper.GetBrushFromHex(_configInfo.FlatnessGraph.Background);
            Border_CanvasWrapper.Background = Canvas_Graph.Background = graphBackground;
            Helix_Graph.Background = graphBackground;

            // Only one host is visible at a time. The 3D path collapses the 2D Viewbox and returns
            // before any 2D drawing.
            if (_graphRenderMode == GraphRenderMode.ThreeDimensional)
            {
                Viewbox_Graph2D.Visibility = Visibility.Collapsed;
                Helix_Graph.Visibility = Visibility.Visible;
                _planeGraph3D.Draw();
                return;
            }

            Helix_Graph.Visibility = Visibility.Collapsed;
            Viewbox_Graph2D.Visibility = Visibility.Visible;
            // The 2D graph is drawn in two calls: reference plane first, then measured plane.
            _planeGraph.DrawReferencePlane();
            _planeGraph.DrawMeasuredPlane();
        }

        /// <summary>
        /// 測定値をもとに、背景装飾の配列を作成する（現状使用なし）
        /// </summary>
        private DecorativePattern[,] SetDecorativePattern(double[,] target)
        {
            var decoPatt = new DecorativePattern[target.GetLength(0), target.GetLength(1)];

            // 最大値・最小値の決定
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
                    double value = target[i, j];
                    if (value >= 0)
                    {
                        if (value == maxValue)
                        {
                            decoPatt[i, j] = DecorativePattern.PositiveMax;
                        }
                        else if (value == minValue)
                        {
                            decoPatt[i, j] = DecorativePattern.PositiveMin;
                        }
                        else
                        {
                            decoPatt[i, j] = DecorativePattern.Positive;
                        }
                    }
                    else
                    {
                        if (value == maxValue)
                        {
                            decoPatt[i, j] = DecorativePattern.NegativeMax;
                        }
                        else if (value == minValue)
                        {
                            decoPatt[i, j] = DecorativePattern.NegativeMin;
                        }
                        else
                        {
                            decoPatt[i, j] = DecorativePattern.Negative;
                        }
                    }
                }
            }
            return decoPatt;
        }

        /// <summary>
        /// Classifies each text cell for colouring. The sign decides Positive or Negative, and
        /// equality with the extremes adds Max or Min. maxValue and minValue are in/out: left at
        /// the double.MinValue/double.MaxValue sentinels, they trigger a scan of this table;
        /// otherwise they are used as given. For example, cells 1.2, -0.5, abc and 0.0 give
        /// extremes 1.2 and -0.5 and the patterns PositiveMax, NegativeMin, Positive, Positive.
        /// </summary>
        private DecorativePattern[,] SetDecorativePattern(string[,] data, ref double maxValue, ref double minValue)
        {
            int rowCount = data.GetLength(0);
            int colCount = data.GetLength(1);
            var pattern = new DecorativePattern[rowCount, colCount];

            // Both values must differ from their sentinels. If only one was changed, the pair
            // counts as unset and this table is scanned.
            bool hasMarkedValue = maxValue != double.MinValue && minValue != double.MaxValue;
            bool canDecorate = false;

            if (!hasMarkedValue)
            {
                for (int row = 0; row < rowCount; row++)
                {
                    for (int col = 0; col < colCount; col++)
                    {
                        // Text that does not parse, NaN and infinities are left out of the
                        // extremes.
                        if (!double.TryParse(data[row, col], out double parsed)) { continue; }
                        if (double.IsNaN(parsed) || double.IsInfinity(parsed)) { continue; }

                        if (!canDecorate)
                        {
                            // The first usable value seeds both extremes, so a table with one
                            // numeric cell has its maximum equal to its minimum.
                            maxValue = minValue = parsed;
                            canDecorate = true;
                        }
                        else
                        {
                            if (parsed > maxValue) { maxValue = parsed; }
                            if (parsed < minValue) { minValue = parsed; }
                        }
                    }
                }
            }
            else
            {
                // Extremes passed in are used unchanged, and this table is not scanned.
                canDecorate = true;
            }

            for (int row = 0; row < rowCount; row++)
            {
                for (int col = 0; col < colCount; col++)
                {
                    // Unparsable and non-finite cells get the plain Positive pattern, so every
                    // cell receives a pattern.
                    if (!double.TryParse(data[row, col], out double value))
                    {
                        pattern[row, col] = DecorativePattern.Positive;
                        continue;
                    }

                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        pattern[row, col] = DecorativePattern.Positive;
                        continue;
                    }

                    // Uses exact equality with the extremes. Identical text parses to identical
                    // doubles, so an extreme value that repeats is highlighted in every cell where
                    // it appears. When the maximum equals the minimum, Max wins because it is
                    // tested first.
                    bool isMax = canDecorate && value == maxValue;
                    bool isMin = canDecorate && value == minValue;
                    // Zero counts as positive, so 0.0 becomes Positive, PositiveMax or
                    // PositiveMin.
                    bool isPositive = value >= 0.0;

                    if (isPositive)
                    {
                        if (isMax)
                        {
                            pattern[row, col] = DecorativePattern.PositiveMax;
                        }
                        else if (isMin)
                        {
                            pattern[row, col] = DecorativePattern.PositiveMin;
                        }
                        else
                        {
                            pattern[row, col] = DecorativePattern.Positive;
                        }
                    }
                    else
                    {
                        if (isMax)
                        {
                            pattern[row, col] = DecorativePattern.NegativeMax;
                        }
                        else if (isMin)
                        {
                            pattern[row, col] = DecorativePattern.NegativeMin;
                        }
                        else
                        {
                            pattern[row, col] = DecorativePattern.Negative;
                        }
                    }
                }
            }

            return pattern;
        }

        /// <summary>
        /// DataGridのセルに装飾を付ける
        /// </summary>
        private void SetStyleToDataTable(DecorativePattern[,] decoPatt, DataGrid dataGrid)
        {
            // Walks the pattern array, not the grid, so a 1×0 pattern changes nothing. Cells whose
            // TextBlock cannot be found are skipped.
            for (int i = 0; i < decoPatt.GetLength(0); i++)
            {
                for (int j = 0; j < decoPatt.GetLength(1); j++)
                {
                    var textBlock = GetTextBlock(dataGrid, i, j);
                    if (textBlock is not null)
                    {
                        // Positive variants are blue and negative variants red; any other pattern
                        // value falls to black.
                        textBlock.Foreground = decoPatt[i, j] switch
                        {
                            DecorativePattern.Positive or DecorativePattern.PositiveMax or DecorativePattern.PositiveMin => Brushes.Blue,
                            DecorativePattern.Negative or DecorativePattern.NegativeMax or DecorativePattern.NegativeMin => Brushes.Red,
                            _ => Brushes.Black,
                        };

                        // Only the four extreme variants are bold. Setting Normal explicitly
                        // clears bold left by an earlier selection on the same TextBlock.
                        if (decoPatt[i, j] == DecorativePattern.PositiveMax ||
                            decoPatt[i, j] == DecorativePattern.PositiveMin ||
                            decoPatt[i, j] == DecorativePattern.NegativeMax ||
                            decoPatt[i, j] == DecorativePattern.NegativeMin)
                        {
                            textBlock.FontWeight = FontWeights.Bold;
                        }
                        else
                        {
                            textBlock.FontWeight = FontWeights.Normal;
                        }
                        // The background is reset to transparent on every cell that is found.
                        textBlock.Background = Brushes.Transparent;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the TextBlock shown in a cell. A row with no generated container is scrolled into
        /// view and looked up again. If the container is still missing, or the column's content is
        /// not a TextBlock, null is returned.
        /// </summary>
        private static TextBlock? GetTextBlock(DataGrid dataGrid, int rowIndex, int colIndex)
        {
            // DataGridRowを取得
            var row = (DataGridRow?)dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex);
            if (row is null)
            {
                dataGrid.ScrollIntoView(dataGrid.Items[rowIndex]);
                row = (DataGridRow?)dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex);
                if (row is null)
                {
                    return null;
                }
            }

            // DataGridCellを取得
            var cellContent = dataGrid.Columns[colIndex].GetCellContent(row) as TextBlock;
            if (cellContent is null)
            {
                return null;
            }

            return cellContent;
        }

        /// <summary>
        /// 「3点零補正」「最小領域法」「対角差値法」のイベントハンドラ
        /// </summary>
        private void OnChangedResultOption(object? sender, RoutedEventArgs e)
        {
            // Events raised before Page_Loaded are ignored.
            if (!_pageLoaded) { return; }

            // Centre-zero handling applies only when the measurement has diagonals. Otherwise the
            // check box stays disabled from the constructor.
            if (_canCenterZero)
            {
                if (sender is RadioButton radioButton)
                {
                    // Selecting CornerZeroReference clears and disables centre zero. If the box
                    // was checked, clearing it raises Unchecked, which re-enters this handler, so
                    // UpdateResult can run once more before this call finishes.
                    if (radioButton.Name == nameof(RadioButton_CornerZeroReference))
                    {
                        CheckBox_CenterZero.IsChecked = false;
                        CheckBox_CenterZero.IsEnabled = false;
                    }
                    else
                    {
                        // Any other radio re-enables the check box. Check box events have no
                        // RadioButton sender and leave it as it is.
                        CheckBox_CenterZero.IsEnabled = true;
                    }
                }
            }

            // UpdateResult writes result values into the current view models, so raw-reading
            // tables are first rebuilt as result tables.
            if (_dispData == DataGridData.Measured)
            {
                _dispData = DataGridData.Result;
                SwitchData(_dispData);
            }
            UpdateResult();
        }

        /// <summary>
        /// 「出力データ／測定データの切り替え」のイベントハンドラ。
        /// 演算結果と測定値を切り替える
        /// </summary>
        private void OnClickSwitchDataButton(object sender, RoutedEventArgs e)
        {
            // Toggles between the two members; the default arm leaves any other value unchanged.
            _dispData = _dispData switch
            {
                DataGridData.Result => DataGridData.Measured,
                DataGridData.Measured => DataGridData.Result,
                _ => _dispData
            };
            SwitchData(_dispData);

            // SwitchData fills the result tables but does not colour them, so the colouring is
            // applied here after the switch.
            if (_dispData == DataGridData.Result)
            {
                DecorateResult();
            }
        }

        /// <summary>
        /// 演算結果とアラインメント結果を切り替える
        /// </summary>
        private void SwitchData(DataGridData displayData)
        {
            // Rebuilds the tables for the chosen content. New view models are created on each call
            // and their columns are generated before ItemsSource is set, and the copy button's
            // command is swapped to match.
            if (displayData == DataGridData.Result)
            {
                // データ表の再構築
                Button_CopyData.Command = _resultsVm.ResultsCopy;
                // Same sizes as in the constructor.
                _dataGridVmA = new DataGridViewModel(_userInput.DirectionInfoY.Split + 1, _userInput.DirectionInfoX.Split + 1);
                _dataGridVmA.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                DataGridHelper.GenerateColumns(DataGrid_A, _dataGridVmA.ColumnCount);

                if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                {
                    _dataGridVmB = new DataGridViewModel(2, _userInput.DirectionInfoD.Split + 1);
                    _dataGridVmB.SetRowHeader(App.GetResource("LR_Fig_ShortDiagonal"));
                    DataGridHelper.GenerateColumns(DataGrid_B, _dataGridVmB.ColumnCount);
                    DataGrid_B.ItemsSource = _dataGridVmB.Items;
                }
                else
                {
                    DataGrid_B.Visibility = Visibility.Hidden;
                }

                // Fills the tables from the text arrays of the selected method.
                if (RadioButton_CornerZeroReference.IsChecked == true)
                {
                    SetValueToTable(_dataGridVmA, _results.ThreePointZero.DataXY_String);
                    if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                    {
                        SetValueToTable(_dataGridVmB!, _results.ThreePointZero.DataD_String);
                    }
                }
                else if (RadioButton_MinimumZone.IsChecked == true)
                {
                    SetValueToTable(_dataGridVmA, CheckBox_CenterZero.IsChecked == false ? _results.MinimumZone.DataXY_String : _results.MinimumZone_CenterZero.DataXY_String);
                    if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                    {
                        SetValueToTable(_dataGridVmB!, CheckBox_CenterZero.IsChecked == false ? _results.MinimumZone.DataD_String : _results.MinimumZone_CenterZero.DataD_String);
                    }
                }
                else if (RadioButton_EqualDiagonal.IsChecked == true)
                {
                    SetValueToTable(_dataGridVmA, CheckBox_CenterZero.IsChecked == false ? _results.EqualDiagonal.DataXY_String : _results.EqualDiagonal_CenterZero.DataXY_String);
                    if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                    {
                        SetValueToTable(_dataGridVmB!, CheckBox_CenterZero.IsChecked == false ? _results.EqualDiagonal.DataD_String : _results.EqualDiagonal_CenterZero.DataD_String);
                    }
                }

                // DataGrid_A gets the new view model only after it is filled. DataGrid_C, used for
                // raw diagonal readings, is hidden again.
                DataGrid_A.ItemsSource = _dataGridVmA.Items;
                DataGrid_C.Visibility = Visibility.Hidden;
            }
            else
            {
                // データ表の再構築
                Button_CopyData.Command = _resultsVm.OriginalsCopy;

                // 対角線測定で OR or CP の場合も線の名前は lattice の時と同じでよい。
                switch (_userInput.MeasureMethod)
                {
                    // Horizontal raw-reading rows are DirectionInfoX.Split cells wide instead of
                    // Split + 1. Lattice has Split + 1 horizontal rows and two vertical rows. For
                    // example, an X split of 4 and a Y split of 3 make A 4×4 and B 2×3.
                    case MeasureMethod.Lattice:
                        _dataGridVmA = new DataGridViewModel(_userInput.DirectionInfoY.Split + 1, _userInput.DirectionInfoX.Split);
                        _dataGridVmA.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
                        _dataGridVmB = new DataGridViewModel(2, _userInput.DirectionInfoY.Split);
                        _dataGridVmB.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                        break;
                    // ThreePointing differs from Lattice only in having one vertical row.
                    case MeasureMethod.ThreePointing:
                        _dataGridVmA = new DataGridViewModel(_userInput.DirectionInfoY.Split + 1, _userInput.DirectionInfoX.Split);
                        _dataGridVmA.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
                        _dataGridVmB = new DataGridViewModel(1, _userInput.DirectionInfoY.Split);
                        _dataGridVmB.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                        break;
                    case MeasureMethod.Diagonal:
                        // For ValueType.Level, each row is Split cells wide; for other value types
                        // it is Split + 1. For example, an X split of 4 gives 4 or 5 cells.
                        if (_userInput.ValueType == Talrovel.Enums.ValueType.Level)
                        {
                            _dataGridVmA = new DataGridViewModel(2, _userInput.DirectionInfoX.Split);
                            _dataGridVmA.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
                            _dataGridVmB = new DataGridViewModel(2, _userInput.DirectionInfoY.Split);
                            _dataGridVmB.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                            _dataGridVmC = new DataGridViewModel(2, _userInput.DirectionInfoD.Split);
                            _dataGridVmC.SetRowHeader(App.GetResource("LR_Fig_ShortDiagonal"));
                        }
                        else
                        {
                            _dataGridVmA = new DataGridViewModel(2, _userInput.DirectionInfoX.Split + 1);
                            _dataGridVmA.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
                            _dataGridVmB = new DataGridViewModel(2, _userInput.DirectionInfoY.Split + 1);
                            _dataGridVmB.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                            _dataGridVmC = new DataGridViewModel(2, _userInput.DirectionInfoD.Split + 1);
                            _dataGridVmC.SetRowHeader(App.GetResource("LR_Fig_ShortDiagonal"));
                        }
                        break;
                    // LatticeAndDiagonal uses three horizontal and three vertical rows plus two
                    // diagonal rows, with the same Level rule for widths.
                    case MeasureMethod.LatticeAndDiagonal:
                        if (_userInput.ValueType == Talrovel.Enums.ValueType.Level)
                        {
                            _dataGridVmA = new DataGridViewModel(3, _userInput.DirectionInfoX.Split);
                            _dataGridVmA.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
                            _dataGridVmB = new DataGridViewModel(3, _userInput.DirectionInfoY.Split);
                            _dataGridVmB.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                            _dataGridVmC = new DataGridViewModel(2, _userInput.DirectionInfoD.Split);
                            _dataGridVmC.SetRowHeader(App.GetResource("LR_Fig_ShortDiagonal"));
                        }
                        else
                        {
                            _dataGridVmA = new DataGridViewModel(3, _userInput.DirectionInfoX.Split + 1);
                            _dataGridVmA.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
                            _dataGridVmB = new DataGridViewModel(3, _userInput.DirectionInfoY.Split + 1);
                            _dataGridVmB.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                            _dataGridVmC = new DataGridViewModel(2, _userInput.DirectionInfoD.Split + 1);
                            _dataGridVmC.SetRowHeader(App.GetResource("LR_Fig_ShortDiagonal"));
                        }
                        break;
                }

                DataGridHelper.GenerateColumns(DataGrid_A, _dataGridVmA.ColumnCount);
                DataGridHelper.GenerateColumns(DataGrid_B, _dataGridVmB.ColumnCount);
                // Diagonal methods spread their raw readings over three tables. The diagonal
                // readings go to DataGrid_C, which stays in Grid_MeasTable for these methods.
                if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                {
                    DataGridHelper.GenerateColumns(DataGrid_C, _dataGridVmC!.ColumnCount);
                    DataGrid_C.ItemsSource = _dataGridVmC.Items;
                    DataGrid_C.Visibility = Visibility.Visible;
                    SetValueToTable(_dataGridVmC, _results.BaseDataD);
                }
                else
                {
                    // Without diagonals, DataGrid_B, which is hidden while results are shown, is
                    // made visible for the vertical readings.
                    DataGrid_B.Visibility = Visibility.Visible;
                }
                // BaseDataX/Y/D are numeric, so they go through the rounding overload.
                SetValueToTable(_dataGridVmA, _results.BaseDataX);
                SetValueToTable(_dataGridVmB, _results.BaseDataY);

                DataGrid_A.ItemsSource = _dataGridVmA.Items;
                DataGrid_B.ItemsSource = _dataGridVmB.Items;
            }
        }

        /// <summary>
        /// 倍率を変更する
        /// </summary>
        private void ChangeScale(int scale)
        {
            // Negative scales are ignored and zero is passed on. Both graphs get the same scale
            // and are redrawn at once.
            if (scale < 0) { return; }
            _planeGraph.Scale = scale;
            _planeGraph3D.Scale = scale;
            RedrawGraph();

        }

        /// <summary>
        /// 「印刷」メニューのメニュークリックイベント。印刷ダイアログを開く
        /// </summary>
        private void OnClickPrintingButton(object sender, RoutedEventArgs e)
        {
            // Printing receives the measurement and results plus the display options set below,
            // then builds a FixedDocument for the preview window.
            var printing = new Printing(_userInput, _results);
            if (RadioButton_CornerZeroReference.IsChecked == true)
            {
                // If no radio is checked, DisplayOption keeps the default that Printing gives it.
                printing.DisplayOption = FlGraphDisplayOption.CornerZeroReference;
            }
            else if (RadioButton_EqualDiagonal.IsChecked == true)
            {
                printing.DisplayOption = FlGraphDisplayOption.EqualDiagonal;
            }
            else if (RadioButton_MinimumZone.IsChecked == true)
            {
                printing.DisplayOption = FlGraphDisplayOption.MinimumZone;
            }
            // == true counts an indeterminate check box as off, whereas UpdateResult treats only
            // false as off.
            printing.IsDrawHeightBar = CheckBox_HeightBar.IsChecked == true;
            printing.IsDrawMeasuredLine = CheckBox_MeasuredLine.IsChecked == true;
            printing.IsReferencePlane = CheckBox_ReferencePlane.IsChecked == true;
            printing.IsDrawAsCenterZero = CheckBox_CenterZero.IsChecked == true;
            // Text that is not a positive integer sends a scale of 0; "abc", "-2" and "0" all give
            // 0.
            printing.Scale = int.TryParse(TextBox_Scale.Text, out int scale) && scale > 0 ? scale : 0;

            var fixedDoc = printing.CreateFixedDocument();
            // The preview is modal and owned by the window hosting this page.
            var printPreviewWindow = new PrintPreviewWindow(fixedDoc)
            {
                Owner = Window.GetWindow(this)
            };
            printPreviewWindow.ShowDialog();
        }

        /// <summary>
        /// 「新規測定」メニューのイベントハンドラ。測定条件入力ページへ移動する
        /// </summary>
        private async void OnClickNewDataButton(object sender, RoutedEventArgs e)
        {
            // メッセージ表示
            var dialog = new CustomMessageBox(FindResource("LR_Msg000").ToString()!, FindResource("LR_MsgCat000").ToString()!, CustomMessageBoxIcon.Question, CustomMessageBoxButton.OKCancel);
            // Modal confirmation. Only OK leaves the page; any other result keeps the current
            // results.
            dialog.ShowDialog();
            if (dialog.Result == CustomMessageBoxResult.OK)
            {
                // フェードアウトしてから画面遷移
                await PageTransition.FadeOutAsync(this);
                // Navigates through the shared PageContainer frame to a new ConditionsEntry page,
                // rather than going back through history.
                PageContainer.Current.Frame_Main.Navigate(new ConditionsEntry());
            }
        }

        /// <summary>
        /// 倍率変更ボタンのイベントハンドラ
        /// </summary>
        private void OnClickChangeScaleButton(object? sender, RoutedEventArgs e)
        {
            // Non-integer text is ignored without feedback; ChangeScale then filters out
            // negatives.
            if (int.TryParse(TextBox_Scale.Text, out int scale))
            {
                ChangeScale(scale);
            }
        }

        /// <summary>
        /// 「値をコピーする」ボタンのイベントハンドラ
        /// </summary>
        private void OnClickCopyValueButton(object sender, RoutedEventArgs e)
        {
            // Copies the formatted headline value exactly as displayed, without a unit.
            Clipboard.SetText(TextBox_Result.Text);
        }

        /// <summary>
        /// 倍率のエンターキープレス時のイベントハンドラ
        /// </summary>
        private void OnPreviewKeyDownScaleTextBox(object sender, KeyEventArgs e)
        {
            // Enter applies the scale the same way as the button does; other keys are left alone.
            if (e.Key == Key.Enter)
            {
                if (int.TryParse(TextBox_Scale.Text, out int scale))
                {
                    ChangeScale(scale);
                }
            }
        }

        /// <summary>
        /// DataGridマウスホイールスクロール時のイベントハンドラ
        /// </summary>
        private void OnPreviewMouseWheelDataGrid(object sender, MouseWheelEventArgs e)
        {
            // Marks the wheel event handled so the DataGrid does not scroll itself, then re-raises
            // it on the outer ScrollViewer so the wheel scrolls the whole stack of tables.
            e.Handled = true;
            var wheelArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            };
            ScrollViewer_DataGrid.RaiseEvent(wheelArg);
        }

        /// <summary>
        /// What the tables currently show. OnClickSwitchDataButton toggles it, and
        /// OnChangedResultOption resets it to Result.
        /// </summary>
        private enum DataGridData
        {
            Result,
            Measured,
        }

        /// <summary>
        /// Cell styles for the result tables: sign, plus whether the cell equals the maximum or
        /// minimum. SetDecorativePattern produces only the six signed members, and
        /// SetStyleToDataTable colours any other member black.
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

        /// <summary>
        /// Selects which graph host RedrawGraph shows and draws.
        /// </summary>
        private enum GraphRenderMode
        {
            TwoDimensional,
            ThreeDimensional,
        }
    }
}
