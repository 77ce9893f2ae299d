/*
 * Builds a results page from a UserInputModel and a ResultsModel: the constructor fills a
 * deviation grid, a straightness grid and a summary text, then hands the two-dimensional
 * TwoAxisZero array to a TwoAxisStraightness3D chart that is wired to the page's line, axis and
 * label visuals. The raw-reading grid is not built up front; it is created the first time the user
 * switches to it, and _initMeasValueTable records that. Chart option handlers do nothing until
 * Page_Loaded sets _pageLoaded, so toggle events raised before loading, such as during
 * InitializeComponent, never reach the chart. Printing passes the chart's point lists and scales
 * as they are at the moment of the click.
 */
using HelixToolkit.Wpf;
using Talrovel.Common.Helpers;
using Talrovel.Common.Services;
using Talrovel.Common.ViewModels;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Measure.Straightness.Graphics;
using Talrovel.Measure.Straightness.Models;
using Talrovel.Measure.Straightness.Outputs;
using Talrovel.Views;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Talrovel.Measure.Straightness.Views
{
    /// <summary>
    /// ResultsTwoAxis.xaml の相互作用ロジック
    /// </summary>
    public partial class ResultsTwoAxis : Page
    {
        public ResultsTwoAxis(UserInputModel userInput, ResultsModel results)
        {
            // The page starts fully transparent and stays that way until the fade-in queued in
            // Page_Loaded runs.
            Opacity = 0.0;

            InitializeComponent();

            _userInput = userInput;
            _results = results;

            PageContainer.Current.SetHeaderColor(1); // グレー
            // The chart gets its camera, visuals and pitch from these assignments, all of which
            // come before DrawChart is called at the end of the constructor.
            _straightness3D = new TwoAxisStraightness3D(chartView);
            _straightness3D.SetupCamera(null, null, null);
            _straightness3D.RefLine = refLine;
            _straightness3D.AxisLineX = xAxisLine;
            _straightness3D.AxisLineY = yAxisLine;
            _straightness3D.AxisRefX = xAxisRef;
            _straightness3D.AxisRefZ = zAxisRef;
            _straightness3D.AxisLabelX = xAxisLabel;
            _straightness3D.AxisLabelZ = zAxisLabel;
            _straightness3D.PitchX = _userInput.Pitch;

            // There are three rows, one per row of TwoAxisZero, and one column per entry of its
            // second dimension; for example, a 3×11 array gives a 3×11 grid. TwoAxisZero must have
            // at least three rows, or the copy loop below indexes out of range.
            _resultGridXYVm = new DataGridViewModel(3, results.TwoAxisZero.GetLength(1));
            _resultGridXYVm.SetRowHeader("", ["Upper Y", "X", "Lower Y"]);
            DataGridHelper.GenerateColumns(DataGrid_XY, _resultGridXYVm.ColumnCount, 3, -1);
            DataGrid_XY.DataContext = _resultGridXYVm;
            DataGrid_XY.ItemsSource = _resultGridXYVm.Items;
            for (int i = 0; i < _resultGridXYVm.RowCount; i++)
            {
                for (int j = 0; j < _resultGridXYVm.ColumnCount; j++)
                {
                    // Each cell copies TwoAxisZero[i, j] with three decimals, so 1.23456 shows as
                    // "1.235". Row 0 is Upper Y, row 1 is X and row 2 is Lower Y, following the
                    // header order above.
                    _resultGridXYVm.Items[i].Cells[j].Value = results.TwoAxisZero[i, j].ToString("F3");
                }
            }

            // This grid uses the same column count as the deviation grid. TotalHeight_String,
            // SideZero_String and MinimumZone_String are indexed by column, so each needs at least
            // that many entries.
            _resultGridVm = new DataGridViewModel(3, results.TwoAxisZero.GetLength(1));
            _resultGridVm.SetRowHeader("",
                [(string)this.FindResource("LR_St_CumulativeHeight") + " [um]",
                (string)this.FindResource("LR_St_StartEndZero") + " [um]",
                (string)this.FindResource("LR_St_MinZoneMethod") + " [um]"]);
            DataGridHelper.GenerateColumns(DataGrid_Result, _resultGridVm.ColumnCount, 3, -1);
            DataGrid_Result.DataContext = _resultGridVm;
            DataGrid_Result.ItemsSource = _resultGridVm.Items;
            for (int i = 0; i < _resultGridVm.RowCount; i++)
            {
                for (int j = 0; j < _resultGridVm.ColumnCount; j++)
                {
                    // 変位入力の場合、Totalの高さは表示しない
                    _resultGridVm.Items[i].Cells[j].Value = "";
                    // The row index picks the source array in the same order as the row headers:
                    // cumulative height, then start/end zero, then minimum zone.
                    switch (i)
                    {
                        case 0:
                            if (userInput.ValueType == Talrovel.Enums.ValueType.Displacement)
                            {
                                _resultGridVm.Items[i].Cells[j].Value = "***";
                            }
                            else
                            {
                                _resultGridVm.Items[i].Cells[j].Value = results.TotalHeight_String[j];
                            }
                            break;
                        case 1:
                            _resultGridVm.Items[i].Cells[j].Value = results.SideZero_String[j];
                            break;
                        case 2:
                            _resultGridVm.Items[i].Cells[j].Value = results.MinimumZone_String[j];
                            break;
                    }
                }
            }

            // The summary is built line by line, with each line ending in Environment.NewLine.
            // Straightness and maximum deviation use two decimals, and the slopes use three.
            TextBlock_MeasureInfo.Text = $"{(string)this.FindResource("LR_St_Straightness")}" +
                $"[um] = {results.Straightness:F2}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{(string)this.FindResource("LR_St_MaxDeviation")}" +
                $"[um] = {results.MinToMax:F2}{Environment.NewLine}";
            // Total length is DataCount × Pitch with default formatting; for example, 20 points at
            // 50 mm pitch gives 1000.
            TextBlock_MeasureInfo.Text += $"{(string)this.FindResource("LR_Meas_TotalMeasLength")}" +
                $"[mm] = {_userInput.DataCount * _userInput.Pitch}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{(string)this.FindResource("LR_St_MinZoneSlope")}" +
                $"[mm/M] = {results.StraightnessSlope:F3}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{(string)this.FindResource("LR_St_StartEndZeroSlope")}" +
                $"[mm/M] = {results.SideZeroSlope:F3}{Environment.NewLine}";

            _straightness3D.DrawChart(results.TwoAxisZero);

            // This is set only at the end of the constructor, after the grids, the summary and the
            // chart are filled.
            PageContainer.Current.canPageSwitch = true;
        }

        private readonly UserInputModel _userInput;
        private readonly ResultsModel _results;
        private readonly TwoAxisStraightness3D _straightness3D;
        private readonly DataGridViewModel _resultGridVm;
        private readonly DataGridViewModel _resultGridXYVm;
        /// <summary>
        /// Stays null until the first switch to raw readings builds it.
        /// </summary>
        private DataGridViewModel _resultGridMeasVm;
        /// <summary>
        /// Gates the chart option handlers; it is set in Page_Loaded.
        /// </summary>
        private bool _pageLoaded = false;
        /// <summary>
        /// True once the raw-reading grid has been built, so later switches reuse that grid instead
        /// of rebuilding it.
        /// </summary>
        private bool _initMeasValueTable = false;

        #region ページ操作

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // UIスレッド（アイドル優先度）でアニメーション開始を予約
            // これにより、HelixViewport3Dの初期化などが優先され、カクつきを防ぐ
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.BeginAnimation(UIElement.OpacityProperty, MainWindow.TransitionFadeIn);
            }), DispatcherPriority.ApplicationIdle);

            // Set right away rather than after the fade, so chart options work while the page is
            // still fading in.
            _pageLoaded = true;
        }

        private GeometryModel3D CreateQuadBatchModel(
            IEnumerable<(Point3D, Point3D, Point3D, Point3D)> quads, // 各面の4頂点
            Color color,
            byte alpha = 100,
            bool doubleSided = true)
        {
            var positions = new Point3DCollection();
            var indices = new Int32Collection();
            var normals = new Vector3DCollection();

            int vCount = 0;
            foreach (var (p0, p1, p2, p3) in quads)
            {
                positions.Add(p0);
                positions.Add(p1);
                positions.Add(p2);
                positions.Add(p3);
                indices.Add(vCount);
                indices.Add(vCount + 1);
                indices.Add(vCount + 2);
                indices.Add(vCount);
                indices.Add(vCount + 2);
                indices.Add(vCount + 3);

                Vector3D n = Vector3D.CrossProduct(p1 - p0, p2 - p0);
                if (n.LengthSquared > 1e-12)
                    n.Normalize();
                else
                    n = new Vector3D(0, 0, 1); // 念のためのフォールバック

                normals.Add(n);
                normals.Add(n);
                normals.Add(n);
                normals.Add(n);

                vCount += 4;
            }

            var mesh = new MeshGeometry3D
            {
                Positions = positions,
                TriangleIndices = indices,
                Normals = normals
            };

            var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
            brush.Freeze();
            var mat = new DiffuseMaterial(brush);
            mat.Freeze();

            return new GeometryModel3D
            {
                Geometry = mesh,
                Material = mat,
                BackMaterial = doubleSided ? mat : null
            };
        }

        private async void OnClickPageBack(object sender, RoutedEventArgs e)
        {
            // Awaiting the fade lets the animation finish before the navigation leaves the page.
            await PageTransition.FadeOutAsync(this);
            NavigationService.GoBack();
        }

        private void OnClickCopyDataButton(object sender, RoutedEventArgs e)
        {
            // Copies only while the raw-reading grid is visible; when the result grids are
            // showing, the click does nothing.
            if (DataGrid_Meas.Opacity != 0)
            {
                var data = _resultGridMeasVm.Get2DArray();
                var copier = new ClipboardCopier([data])
                {
                    CustomRowHeader = (string)this.FindResource("LR_Meas_MeasuredValue") + " [mm/M]",
                    ColumnHeaderFormat = "D3",
                    ColumnNumberOffset = 1
                };
                copier.SetOriginalsData_St(true);
            }
        }

        private void OnClickSwitchDataButton(object sender, RoutedEventArgs e)
        {
            // XY値 <-> 実測値に切り替え
            if (DataGrid_XY.Opacity == 0)
            {
                DataGrid_XY.Opacity = 1;
                // The grids are hidden with Opacity rather than Visibility, so all three keep
                // their place in the layout.
                DataGrid_Result.Opacity = 1;
                DataGrid_Meas.Opacity = 0;
                Label_DataSwitch.Content = this.FindResource("LR_Sys_DisplayInputData");
            }
            else
            {
                // The first switch to raw readings builds the grid once and fills it; later
                // switches only change opacities.
                if (!_initMeasValueTable)
                {
                    // The column count comes from MeasuredData, and MeasuredDataY is read with the
                    // same index, so it must be at least as long.
                    _resultGridMeasVm = new DataGridViewModel(2, _userInput.MeasuredData.Length);
                    _resultGridMeasVm.SetRowHeader("",
                        ["X [mm/M]", "Y [mm/M]"]);
                    DataGridHelper.GenerateColumns(DataGrid_Meas, _resultGridMeasVm.ColumnCount, 2, 0);
                    DataGrid_Meas.DataContext = _resultGridMeasVm;
                    DataGrid_Meas.ItemsSource = _resultGridMeasVm.Items;
                    for (int i = 0; i < _resultGridMeasVm.ColumnCount; i++)
                    {
                        _resultGridMeasVm.Items[0].Cells[i].Value = _userInput.MeasuredData[i].ToString("F3");
                        _resultGridMeasVm.Items[1].Cells[i].Value = _userInput.MeasuredDataY[i].ToString("F3");
                    }
                    _initMeasValueTable = true;
                }
                DataGrid_XY.Opacity = 0;
                DataGrid_Result.Opacity = 0;
                DataGrid_Meas.Opacity = 1;
                // Scrolls the shared scroll viewer back to its top.
                ScrollViewer_DataGrid.ScrollToTop();
                Label_DataSwitch.Content = this.FindResource("LR_Sys_DisplayResultData");
            }
        }

        private void OnClickColorSettingButton(object sender, RoutedEventArgs e)
        {

        }

        #endregion ページ操作

        #region グラフオプション変更

        private void OnCheckedGraphDirectionButton(object sender, RoutedEventArgs e)
        {
            // Ignores Checked and Unchecked events that arrive before the page has loaded.
            if (!_pageLoaded)
                return;

            _straightness3D.ChartReverse();
        }

        private void OnCheckedRenderOptionCheckBox(object sender, RoutedEventArgs e)
        {
            if (!_pageLoaded)
                return;

            // The CheckBox's Tag string selects which chart element to toggle; a tag matching no
            // case has no effect.
            var CB = sender as CheckBox;
            var tag = CB.Tag as string;

            switch (tag)
            {
                case "CoordinateAxes":
                    _straightness3D.AxisRefX.Visible = (bool)CB.IsChecked;
                    _straightness3D.AxisRefZ.Visible = (bool)CB.IsChecked;
                    // When unchecked, the axis labels are blanked rather than hidden, and checking
                    // the box restores fixed unit text.
                    if (CB.IsChecked == false)
                    {
                        _straightness3D.AxisLabelX.Text = "";
                        _straightness3D.AxisLabelZ.Text = "";
                    }
                    else
                    {
                        _straightness3D.AxisLabelX.Text = "X [mm]";
                        _straightness3D.AxisLabelZ.Text = "Z [um]";
                    }
                    break;
                case "Scale":
                    // An indeterminate (null) IsChecked counts as shown, through ?? true.
                    _straightness3D.IsVisibleAxisScaleX = CB.IsChecked ?? true;
                    _straightness3D.IsVisibleAxisScaleZ = CB.IsChecked ?? true;
                    break;
                case "MeasuredX":
                    _straightness3D.IsVisibleAxisLineX = CB.IsChecked ?? true;
                    break;
                case "MeasuredY":
                    _straightness3D.IsVisibleAxisLineY = CB.IsChecked ?? true;
                    break; ;
                case "ReferenceLine":
                    _straightness3D.IsVisibleRefLine = CB.IsChecked ?? true;
                    break;
            }
        }

        private void OnPreviewKeyDownScaleTextBox(object sender, System.Windows.Input.KeyEventArgs e)
        {

        }

        private void OnClickChangeScaleButton(object sender, RoutedEventArgs e)
        {
            _straightness3D.ScalingPoint3D();
        }
        #endregion グラフオプション変更

        #region 出力系

        private async void OnClickPrintingButton(object sender, RoutedEventArgs e)
        {
            // The chart's current line points and scales are copied into the printer object, so
            // the report matches what is drawn now.
            var fixedDoc = await new Printing(_userInput, _results)
            {
                PointsX = _straightness3D.AxisLineX.Points,
                PointsY = _straightness3D.AxisLineY.Points,
                PointsRef = _straightness3D.RefLine.Points,
                ScaleX = _straightness3D.ScaleX,
                ScaleZ = _straightness3D.ScaleZ
            }.CreateFixedDocumentAsync(true);

            // Making the page's window the owner keeps the modal preview above it.
            var previewWindow = new PrintPreviewWindow(fixedDoc)
            {
                Owner = Window.GetWindow(this)
            };
            previewWindow.ShowDialog();
        }

        #endregion 出力系

        #region マウスイベント

        private async void OnClickNewDataButton(object sender, RoutedEventArgs e)
        {
            var msgBox = new CustomMessageBox(
                (string)this.FindResource("LR_Msg000"),
                (string)this.FindResource("LR_MsgCat000"),
                CustomMessageBoxIcon.Question,
                CustomMessageBoxButton.OKCancel);
            msgBox.ShowDialog();
            // Only OK leaves the page; Cancel or closing the box keeps the results shown.
            if (msgBox.Result == CustomMessageBoxResult.OK)
            {
                await PageTransition.FadeOutAsync(this);
                // Goes to a fresh DataEntry page through the main frame instead of going back in
                // history.
                PageContainer.Current.Frame_Main.Navigate(new DataEntry());
            }
        }

        #endregion マウスイベント

        private void OnPreviewMouseWheelDataGrid(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // The wheel event is marked handled and raised again on ScrollViewer_DataGrid, so the
            // outer viewer scrolls instead of the grid that received the event.
            e.Handled = true;
            var newEvent = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            newEvent.RoutedEvent = UIElement.MouseWheelEvent;
            newEvent.Source = sender;
            ScrollViewer_DataGrid.RaiseEvent(newEvent);
        }
    }
}
