/*
 * Shows a straightness result: a chart of the side-zero and minimum-zone profiles, a table of
 * values with each row's extremes marked, and a text summary. The constructor builds everything
 * from the user input and results models: it loads colours from the shared ConfigInfo, seeds the
 * chart, picks an automatic symmetric Y range, fills the table and writes the summary. After
 * Page_Loaded sets _pageLoaded, the checkbox and radio handlers redraw the chart from the flags
 * _sideZeroChart and _straightnessChart and the current direction. The table switches between
 * computed results and raw measured values, and the copy, print, scale and colour actions read
 * that same state.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Talrovel.Common.Helpers;
using Talrovel.Common.Services;
using Talrovel.Common.ViewModels;
using Talrovel.Common.Views;
using Talrovel.Common.Models;
using Talrovel.Enums;
using Talrovel.Measure.Straightness.Models;
using Talrovel.Measure.Straightness.Outputs;
using Talrovel.Views;
using Talrovel.Views.Settings;

namespace Talrovel.Measure.Straightness.Views
{
    /// <summary>
    /// Results.xaml の相互作用ロジック
    /// </summary>
    public partial class Results : Page
    {
        private readonly ResultsModel? _results = null;
        private DataGridViewModel? _vmDataGridResult = null;
        private readonly UserInputModel? _userInput = null;
        private LineChartViewModel? _lineChartViewModel = null;


        /// <summary>
        /// Read from Application.Current.Properties in the constructor, and read again in
        /// RefreshGraphColorSettings so colours come from whatever instance is stored there at that
        /// time.
        /// </summary>
        private ConfigInfo _configInfo;

        /// <summary>
        /// These mirror CheckBox_SideZeroGraph and CheckBox_StraightnessGraph, so a redraw started
        /// by the direction or colour controls keeps hidden series hidden.
        /// </summary>
        private bool _sideZeroChart = true;
        private bool _straightnessChart = true;

        /// <summary>
        /// Set in Page_Loaded. The Checked handlers return early until then, because
        /// IsChecked="True" in the XAML raises Checked during InitializeComponent, before
        /// _lineChartViewModel exists.
        /// </summary>
        private bool _pageLoaded = false;

        /// <summary>
        /// The automatic half-range of the Y axis worked out in the constructor. Entering 0 as the
        /// scale restores it.
        /// </summary>
        private int _chartScale;

        private SKColor _colorSideZero;
        private SKColor _colorStraightness;
        private SKColor _colorReferenceLine;
        private SKColor _colorGridLine;
        private Brush _colorBackground;


        private enum CombineDirection
        {
            Row,
            Column
        }


        // 結果テーブルの表示データ
        private enum DataGridData
        {
            Result,         // 計算結果
            Measured        // 受信したデータ
        }
        /// <summary>
        /// Controls what the table shows, what Switch toggles to and which copy format
        /// OnClickCopyDataButton uses.
        /// </summary>
        private DataGridData _dispData = DataGridData.Result;


        public Results(UserInputModel userInput, ResultsModel results)
        {
            // The page starts transparent and Page_Loaded fades it in.
            Opacity = 0;
            InitializeComponent();
            _userInput = userInput;
            _results = results;

            // 構成ファイルの情報取得
            _configInfo = Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo ??
                throw new InvalidOperationException(
                    "構成ファイルの情報が見つかりませんでした。");

            // シグナルタワー色変更
            PageContainer.Current.SetHeaderColor(1);

            App.RequestLicense();

            // Must run before the brushes and series below, which read the colour fields it fills.
            LoadGraphColorSettings();

            Border_Chart.Background = _colorBackground;
            Line_SeriesSideZero.Stroke = new SolidColorBrush(
                Color.FromRgb(_colorSideZero.Red, _colorSideZero.Green, _colorSideZero.Blue));
            Line_SeriesStraightness.Stroke =
                new SolidColorBrush(Color.FromRgb(_colorStraightness.Red, _colorStraightness.Green, _colorStraightness.Blue));

            _lineChartViewModel = new LineChartViewModel();
            // Series are passed as (array, colour) pairs in the order minimum-zone, then
            // side-zero. The other redraws in this class pass them in the same order.
            _lineChartViewModel.SetSeries
            (
                (results.MinimumZone, _colorStraightness),
                (results.SideZero, _colorSideZero)
            );
            _lineChartViewModel.GridLineColor = _colorGridLine;

            // スケールを自動で決める
            (double sideZeroMin, double sideZeroMax) = FindMinMax(results.SideZero);
            (double minZoneMin, double minZoneMax) = FindMinMax(results.MinimumZone);

            // 現在のデータから最大値と最小値を取得
            (double min, double max) = FindMinMax([sideZeroMin, sideZeroMax, minZoneMin, minZoneMax]);

            // 最大値と最小値の絶対値が大きいほうを取得
            double value = Math.Max(Math.Abs(min), Math.Abs(max));

            // Y軸の範囲を5刻みで切り上げ
            int increment = RoundUpToNearest(value, 5);
            // RoundUpToNearest already returns at least 1 for a multiple of 5, so this floor only
            // matters if that helper changes.
            if (increment < 1) {
                increment = 1;
            }

            // Worked example: profiles spanning -3.2 to 7.8 give a largest magnitude of 7.8, which
            // rounds up to 10, so the axis runs from -10 to 10. FindMinMax throws if SideZero or
            // MinimumZone is empty.
            _lineChartViewModel.SetYAxisRange(-increment, increment);

            // レンダリング時に使う値を保存しておく
            _chartScale = increment;

            CartesianChart_St.DataContext = _lineChartViewModel;

            // Three rows, for cumulative height, side-zero and minimum zone, and DataCount + 1
            // columns, one per point including the start point. The raw-data layout in SwitchData
            // has DataCount columns.
            _vmDataGridResult = new DataGridViewModel(3, userInput.DataCount + 1);
            _vmDataGridResult.SetRowHeader("", [
                (string)FindResource("LR_St_CumulativeHeight") + " [um]",
                (string)FindResource("LR_St_StartEndZero") + " [um]",
                (string)FindResource("LR_St_MinZoneMethod") + " [um]"]);
            DataGridHelper.GenerateColumns(DataGrid_Result, _vmDataGridResult.ColumnCount, 3, -1);

            DataGrid_Result.DataContext = _vmDataGridResult;
            DataGrid_Result.ItemsSource = _vmDataGridResult.Items;
            // Cells hold strings with '@' or '*' prefixes. DecorateResult bolds those cells later,
            // once rows exist.
            SetResultValuesToTable(_vmDataGridResult);


            TextBlock_MeasureInfo.Text = $"{(string)FindResource("LR_St_Straightness")}[um] = {results.Straightness:F2}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{(string)FindResource("LR_St_MaxDeviation")}[um] = {results.MinToMax:F2}{Environment.NewLine}";
            // Total measured length is the point count times the pitch, printed without a format
            // specifier.
            TextBlock_MeasureInfo.Text += $"{(string)FindResource("LR_Meas_TotalMeasLength")}[mm] = {userInput.DataCount * userInput.Pitch}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{(string)FindResource("LR_St_MinZoneSlope")}[mm/M] = {results.StraightnessSlope:F3}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{(string)FindResource("LR_St_StartEndZeroSlope")}[mm/M] = {results.SideZeroSlope:F3}{Environment.NewLine}";

            // 印刷機能が無効なら印刷ボタンを無効に
            if (App.Edition == Edition.Free_License)
            {
                Button_Print.IsEnabled = false;
            }

            PageContainer.Current.canPageSwitch = false;
        }


        // フェードインアニメーションを実行しながらグラフを描画
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued at ApplicationIdle so the DataGrid has generated its rows before
            // DecorateResult looks for cell TextBlocks.
            Dispatcher.BeginInvoke(() =>
            {
                this.BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
                DecorateResult();   // 計測結果テーブルの見た目を調整
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            _pageLoaded = true;
        }


        /// <summary>
        /// Copies data[i, j] into row i, cell j. The array must be at least as large as the view
        /// model's rows and cells, or indexing throws.
        /// </summary>
        private static void SetValueToTable(DataGridViewModel viewModel, string[,] data)
        {
            for (int i = 0; i < viewModel.Items.Count; i++)
            {
                for (int j = 0; j < viewModel.Items[i].Cells.Count; j++)
                {
                    viewModel.Items[i].Cells[j].Value = data[i, j];
                }
            }
        }


        /// <summary>
        /// Builds one string array per table row and stacks them row-wise, in the same order as the
        /// row headers.
        /// </summary>
        private void SetResultValuesToTable(DataGridViewModel viewModel)
        {
            // 全高さのヘッダは計測データによる割り出しではなくデータを取得しないことを明示
            string[] h = _userInput.ValueType == Enums.ValueType.Displacement ? Enumerable.Repeat("***", _userInput.DataCount + 1).ToArray() : MarkMinMax(_results.TotalHeight_String);

            SetValueToTable(
                viewModel, // ソースデータ
                ArrayHelper.CombineTo2D(ArrayHelper.Direction.Row, h, MarkMinMax(_results.SideZero_String), MarkMinMax(_results.MinimumZone_String))
            );
        }


        /// <summary>
        /// 最大・最小値に特定文字付加
        /// </summary>
        private static string[] MarkMinMax(string[] strArray)
        {
            // 配列がnullまたは空である場合は、空配列を返す
            if (strArray == null || strArray.Length == 0) return [];

            // 初期化
            double minValue = double.MaxValue;
            // Starting at the extremes of double means the first parsed value always replaces both
            // bounds.
            double maxValue = double.MinValue;
            bool containsValidNumber = false;

            // 最大値と最小値を取得
            foreach (var s in strArray)
            {
                if (double.TryParse(s, out double value))
                {
                    minValue = Math.Min(minValue, value);
                    maxValue = Math.Max(maxValue, value);
                    containsValidNumber = true;
                }
            }

            // 有効な数値が含まれていない場合は、元の配列を返す
            if (!containsValidNumber) return strArray.ToArray();

            // 最大値・最小値に"*"を付けた配列作成
            string[] markedArray = new string[strArray.Length];
            for (int i = 0; i < strArray.Length; i++)
            {
                string text = strArray[i];
                if (double.TryParse(text, out double value))
                {
                    // A value that parses to zero but is written with a minus sign, such as
                    // "-0.00", loses the sign. Zero then reads the same wherever it appears.
                    if (value == 0 && text.StartsWith("-")) text = text[1..];
                    if (value == minValue)
                    {
                        // 最小値にアットマークを付加
                        markedArray[i] = "@" + text;
                    }
                    else if (value == maxValue)
                    {
                        // 最大値にアスタリスクを付加
                        markedArray[i] = "*" + text;
                    }
                    else
                    {
                        markedArray[i] = text;
                    }
                }
                else
                {
                    markedArray[i] = text;
                }
            }

            return markedArray;
        }


        // 計測結果テーブルの見た目を調整
        private void DecorateResult()
        {
            // Forces layout so the row containers exist before GetTextBlock asks the
            // ItemContainerGenerator for them.
            DataGrid_Result.UpdateLayout();

            for (int j = 0; j < DataGrid_Result.Items.Count; j++)
            {
                for (int c = 0; c < DataGrid_Result.Columns.Count; c++)
                {
                    TextBlock? cell = GetTextBlock(DataGrid_Result, j, c);
                    if (cell != null)
                    {
                        // Bold is set on every cell, marked or not, so after a table switch no
                        // cell keeps weight from earlier content.
                        cell.FontWeight = IsMarkedMinMax(cell.Text) ? FontWeights.Bold : FontWeights.Normal;
                    }
                }
            }
        }


        // 最大値・最小値にマークした文字列か判定
        private static bool IsMarkedMinMax(string text)
        {
            // Text counts as marked only if it starts with '*' or '@' and the rest parses as a
            // number. A lone "*" or text such as the "***" placeholder stays normal weight.
            if (string.IsNullOrEmpty(text)) return false;
            if (text[0] != '*' && text[0] != '@') return false;

            string subString = text[..];
            return double.TryParse(subString[1..], out _);
        }


        // DataGrid のセルから TextBlock を取得するメソッド
        private static TextBlock? GetTextBlock(DataGrid dataGrid, int rowIndex, int colIndex)
        {
            // DataGridRow のインスタンスを取得
            DataGridRow? row = (DataGridRow?)dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex);
            if (row == null)
            {
                // 行が表示されていない場合は、行を表示可能にするために ScrollIntoView を使う
                dataGrid.ScrollIntoView(dataGrid.Items[rowIndex]);
                row = (DataGridRow?)dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex);
                if (row == null)
                {
                    return null; // DataGridRow が見つからない場合
                }
            }

            // DataGridCell を取得するために、行からセルを取得する
            return dataGrid.Columns[colIndex].GetCellContent(row) as TextBlock;
        }



        /// <summary>
        /// Each call builds a fresh view model, regenerates the columns for its size and reassigns
        /// ItemsSource, so rows and columns from the other layout are replaced.
        /// </summary>
        private void SwitchData(DataGridData displayData)
        {
            if (displayData == DataGridData.Result)
            {
                _vmDataGridResult = new(3, _userInput.DataCount + 1);
                _vmDataGridResult.SetRowHeader("", [
                    (string)FindResource("LR_St_CumulativeHeight") + " [um]",
                    (string)FindResource("LR_St_StartEndZero") + " [um]",
                    (string)FindResource("LR_St_MinZoneMethod") + " [um]"]);
                DataGridHelper.GenerateColumns(DataGrid_Result, _vmDataGridResult.ColumnCount, 3, -1);

                SetResultValuesToTable(_vmDataGridResult);
            }
            else if (displayData == DataGridData.Measured)
            {
                // Raw mode is one row of DataCount measured values, numbered by point, with no '@'
                // or '*' marks.
                _vmDataGridResult = new(1, _userInput.DataCount);
                _vmDataGridResult.SetRowHeader("", [
                    (string)FindResource("LR_Meas_MeasuredValue") + " [mm/M]"]);
                DataGridHelper.GenerateColumns(DataGrid_Result, _vmDataGridResult.ColumnCount, 3, 0);

                SetValueToTable(
                _vmDataGridResult, // ソースデータ
                ArrayHelper.CombineTo2D(ArrayHelper.Direction.Row, _userInput.MeasuredData.Select(_ => _.ToString()).ToArray())
            );
            }

            DataGrid_Result.ItemsSource = _vmDataGridResult.Items;

            // テーブルを再描画したので外観補正処理を再度実行
            Dispatcher.BeginInvoke(() =>
            {
                DecorateResult();
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }


        /// <summary>
        /// Linear scan that returns (min, max). A null or empty array throws ArgumentException, so
        /// callers need at least one value.
        /// </summary>
        private static (double min, double max) FindMinMax(double[] array)
        {
            if (array == null || array.Length == 0)
                throw new ArgumentException("Array is empty.");

            double min = array[0];
            double max = array[0];

            foreach (var value in array)
            {
                if (value < min)
                    min = value;
                if (value > max)
                    max = value;
            }

            return (min, max);
        }


        // 数値を指定した倍数に切り上げ
        private static int RoundUpToNearest(double value, int multiple)
        {
            // 0除算を避ける
            if (multiple == 0)
                return (int)Math.Ceiling(value);

            if (value <= 1)
                return 1;

            int result = (int)(Math.Ceiling(value / multiple) * multiple);
            return result;
        }

        private async void OnClickPageBack(object sender, RoutedEventArgs e)
        {
            await PageTransition.FadeOutAsync(this);
            NavigationService.GoBack();
        }

        private async void OnClickPrintingButton(object sender, RoutedEventArgs e)
        {
            // The scale is read straight from the textbox, so the report uses the typed value even
            // if Apply was not pressed. Text that does not parse, and values of zero or below,
            // both send 0.
            int.TryParse(TextBox_Scale.Text, out int scale);
            // The report copies every current display option (direction, visible series, unit
            // label and legend) from the controls, not from the page's flags.
            Printing printing = new(_userInput, _results)
            {
                IsRightToLeft = RadioButton_RtoL.IsChecked.GetValueOrDefault(),
                IsDrawSideZeroChart = CheckBox_SideZeroGraph.IsChecked.GetValueOrDefault(),
                IsDrawStraightnessChart = CheckBox_StraightnessGraph.IsChecked.GetValueOrDefault(),
                IsDrawUnit = CheckBox_Unit.IsChecked.GetValueOrDefault(),
                IsDrawLegend = CheckBox_Legend.IsChecked.GetValueOrDefault(),
                ChartScale = scale > 0 ? scale : 0
            };

            PrintPreviewWindow p = new(await printing.CreateFixedDocumentAsync(false))
            {
                Owner = Window.GetWindow(this),
            };

            p.ShowDialog();
        }


        private async void OnClickNewDataButton(object sender, RoutedEventArgs e)
        {
            CustomMessageBox messageBox = new(
                (string)FindResource("LR_Msg000"),
                (string)FindResource("LR_MsgCat000"),
                CustomMessageBoxIcon.Question,
                CustomMessageBoxButton.OKCancel);
            messageBox.ShowDialog();

            // The page is left only after OK. Any other result keeps the current results.
            if (messageBox.Result == CustomMessageBoxResult.OK)
            {
                await PageTransition.FadeOutAsync(this);
                PageContainer.Current.Frame_Main.Navigate(new DataEntry());
            }

        }


        // 順方向、逆方向のX軸に描画しているデータを切り替える
        private void OnCheckedGraphDirectionButton(object sender, RoutedEventArgs e)
        {
            if (!_pageLoaded) return;

            RadioButton rb = (RadioButton)sender;

            // The direction is taken from the sender's name. Because both radio buttons share a
            // group, this handler runs once for the newly checked button.
            if (rb.Name == "RadioButton_RtoL")
            {
                // The series are reversed into new arrays with ToArray, so _results keeps its
                // order for the table, the copy and the other redraws.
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


        // 描画オプションを切り替えたとき
        private void OnCheckedRenderOptionCheckBox(object sender, RoutedEventArgs e)
        {
            if (!_pageLoaded) return;

            CheckBox cb = (CheckBox)sender;

            switch (cb.Name)
            {
                case "CheckBox_SideZeroGraph":
                    // Comparing to true and false explicitly leaves the null (indeterminate) state
                    // without effect.
                    if (cb.IsChecked == true)
                    {
                        _sideZeroChart = true;
                        StackPanel_SeriesSideZero.Visibility = Visibility.Visible;
                        // Enabling one series rebuilds both, and the other series is kept only if
                        // its flag is set. The arrays follow the selected direction.
                        _lineChartViewModel.SetSeries(
                        (_straightnessChart ? OrderByDirection(_results.MinimumZone) : null, _colorStraightness),
                            (OrderByDirection(_results.SideZero), _colorSideZero)
                        );
                    }
                    else if (cb.IsChecked == false)
                    {
                        _sideZeroChart = false;
                        StackPanel_SeriesSideZero.Visibility = Visibility.Collapsed;
                        _lineChartViewModel.SetSeries(
                            (_straightnessChart ? OrderByDirection(_results.MinimumZone) : null, _colorStraightness),
                            (null, _colorSideZero)
                        );
                    }
                    break;
                case "CheckBox_StraightnessGraph":
                    if (cb.IsChecked == true)
                    {
                        _straightnessChart = true;
                        StackPanel_SeriesStraightness.Visibility = Visibility.Visible;
                        _lineChartViewModel.SetSeries(
                            (OrderByDirection(_results.MinimumZone), _colorStraightness),
                            (_sideZeroChart ? OrderByDirection(_results.SideZero) : null, _colorSideZero)
                        );
                    }
                    else if (cb.IsChecked == false)
                    {
                        _straightnessChart = false;
                        StackPanel_SeriesStraightness.Visibility = Visibility.Collapsed;
                        _lineChartViewModel.SetSeries(
                            (null, _colorStraightness),
                            (_sideZeroChart ? OrderByDirection(_results.SideZero) : null, _colorSideZero)
                        );
                    }
                    break;
                case "CheckBox_Unit":
                    if (cb.IsChecked == true)
                    {
                        // Only the axis title changes. The Y range stays as it is.
                        _lineChartViewModel.SetYAxisName("[um]");
                    }
                    else if (cb.IsChecked == false)
                    {
                        _lineChartViewModel.SetYAxisName("");
                    }
                    break;
                case "CheckBox_Legend":
                    if (cb.IsChecked == true)
                    {
                        Grid_Legend.Visibility = Visibility.Visible;
                    }
                    else if (cb.IsChecked == false)
                    {
                        Grid_Legend.Visibility = Visibility.Collapsed;
                    }
                    break;
            }
        }


        private double[] OrderByDirection(double[] values)
        {
            return RadioButton_RtoL.IsChecked.GetValueOrDefault() ? values.Reverse().ToArray() : values;
        }


        // 結果テーブル表示切替ボタン
        private void OnClickSwitchDataButton(object sender, RoutedEventArgs e)
        {
            // Toggles between the two layouts. SwitchData then rebuilds the table for the new
            // mode.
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

        // グラフスケール適用ボタン
        private void OnClickChangeScaleButton(object sender, RoutedEventArgs e)
        {
            // テキストボックスが数字のみであることを確認
            if (int.TryParse(TextBox_Scale.Text, out int scale))
            {
                // 範囲を検証（0以上であるか）
                if (scale >= 0)
                {
                    if (scale == 0)
                    {
                        _lineChartViewModel.SetYAxisRange(-_chartScale, _chartScale);
                    }
                    else
                    {
                        _lineChartViewModel.SetYAxisRange(-scale, scale);
                    }
                }
            }
        }

        // クリップボードにデータコピー
        private void OnClickCopyDataButton(object sender, RoutedEventArgs e)
        {
            // Result mode copies the numeric arrays from _results, not the marked strings shown in
            // the grid, with each one expanded to a single-row 2D array.
            if (_dispData == DataGridData.Result)
            {
                ClipboardCopier copier =
                    new([
                        ArrayHelper.ExpandTo2D(_results.TotalHeight, 1),
                        ArrayHelper.ExpandTo2D(_results.SideZero, 1),
                        ArrayHelper.ExpandTo2D(_results.MinimumZone, 1)
                        ])
                    {
                        ColumnHeaderFormat = "D3"
                    };
                copier.SetResultsData_St();
            }
            else
            {
                // Raw mode copies the grid's current contents. ColumnNumberOffset 1 makes the
                // column numbers start at 1.
                ClipboardCopier copier =
                    new([_vmDataGridResult.Get2DArray()])
                    {
                        CustomRowHeader = $"{(string)FindResource("LR_Meas_MeasuredValue")} [mm/M]",
                        ColumnHeaderFormat = "D3",
                        ColumnNumberOffset = 1  // 開始点
                    };
                copier.SetOriginalsData_St(false);
            }
        }

        // カラー設定ボタン
        private void OnClickColorSettingButton(object sender, RoutedEventArgs e)
        {
            SettingsContainer.OpenDialog(SettingsContainer.ConfigSource.StraightnessMeasurementSettings);

            // Runs after OpenDialog returns, so any colours saved in the dialog are reloaded and
            // applied.
            RefreshGraphColorSettings();
        }


        // グラフのカラー設定の反映
        public void RefreshGraphColorSettings()
        {
            // The config is fetched again instead of using the cached _configInfo, and it throws
            // if no ConfigInfo is stored under the key.
            _configInfo = Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo ??
                throw new InvalidOperationException(
                    "構成ファイルの情報が見つかりませんでした。");
            LoadGraphColorSettings();
            // Unlike the constructor, this also sets the reference-line and zero-line colours on
            // the chart.
            _lineChartViewModel.GridLineColor = _colorGridLine;
            _lineChartViewModel.ReferenceLineColor = _colorReferenceLine;
            Line_SeriesSideZero.Stroke = new SolidColorBrush(
                Color.FromRgb(_colorSideZero.Red, _colorSideZero.Green, _colorSideZero.Blue));
            Line_SeriesStraightness.Stroke =
                new SolidColorBrush(Color.FromRgb(_colorStraightness.Red, _colorStraightness.Green, _colorStraightness.Blue));

            // 現在の描画方向でチャートを再描画する
            if (RadioButton_LtoR.IsChecked.GetValueOrDefault())
            {
                _lineChartViewModel.SetSeries(
                    (_straightnessChart ? _results.MinimumZone : null, _colorStraightness),
                    (_sideZeroChart ? _results.SideZero : null, _colorSideZero)
                );
            }
            else if (RadioButton_RtoL.IsChecked.GetValueOrDefault())
            {
                _lineChartViewModel.SetSeries(
                    (_straightnessChart ? _results.MinimumZone.Reverse().ToArray() : null, _colorStraightness),
                    (_sideZeroChart ? _results.SideZero.Reverse().ToArray() : null, _colorSideZero)
                );
            }
            _lineChartViewModel.SetZeroLineColor(_colorReferenceLine);
            Border_Chart.Background = _colorBackground;
        }


        // 構成ファイル内のグラフカラーを読み込む
        private void LoadGraphColorSettings()
        {
            // Each colour falls back on its own to a fixed SKColor when its config string does not
            // parse, so one bad entry does not affect the others.
            if (!SKColor.TryParse(_configInfo.StraightnessGraph.SideZero, out _colorSideZero))
            {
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

            // The background falls back to a fixed hex brush when GetBrushFromHex returns null.
            _colorBackground = ColorHelper.GetBrushFromHex(_configInfo.StraightnessGraph.Background) ?? (Brush)new BrushConverter().ConvertFromString("#fff1f0")!;
        }


        /// <summary>
        /// Pressing Enter in the scale box applies the same rules as the Apply button: 0 restores
        /// the automatic range, a positive value sets ±value, and anything else is ignored.
        /// </summary>
        private void OnPreviewKeyDownScaleTextBox(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // テキストボックスが数字のみであることを確認
                if (int.TryParse(TextBox_Scale.Text, out int scale))
                {
                    // 範囲を検証（0以上であるか）
                    if (scale >= 0)
                    {
                        if (scale == 0)
                        {
                            _lineChartViewModel.SetYAxisRange(-_chartScale, _chartScale);
                        }
                        else
                        {
                            _lineChartViewModel.SetYAxisRange(-scale, scale);
                        }
                    }
                }
            }
        }
    }
}
