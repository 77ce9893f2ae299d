/*
 * Builds a printed report of one straightness measurement with WPF and sends it to the printer
 * chosen in a shared PrintDialog. OpenDialog sets up and shows that dialog. PrintStart then uses
 * the dialog's printer and printable area to stack a logo, a measurement-info table and a results
 * table side by side, a chart image and one text line per measured point into a single staging
 * grid. The chart is laid out inside a hidden window, captured at four times the pixel density,
 * written to a temporary PNG and loaded back as an image. PaginateGrid then measures each staged
 * child and copies it into page-sized grids through a XAML round trip. CreatePageFromGrid places
 * each of those grids on a fixed page with an "n / total" footer, and the resulting FixedDocument
 * goes to the printer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Xml;

using SkiaSharp;

using Talrovel.Measure.Straightness.Models;
using Talrovel.Common.ViewModels;

using LiveChartsCore.SkiaSharpView.WPF;

namespace Talrovel.Measure.Straightness.Services
{
    /// <summary>
    /// Holds the data to be printed and one PrintDialog that both public methods use, so the
    /// printer and orientation picked in OpenDialog are the ones PrintStart prints to.
    /// </summary>
    internal class StPrint
    {
        /// <summary>
        /// Supplies the work details (date, name, number, measurer), the pitch, the data count and
        /// the raw readings in MeasuredData, which has one entry fewer than the number of points.
        /// </summary>
        private readonly StInfo _stInfo;
        /// <summary>
        /// Supplies the summary values and the per-point arrays MinimumZone, SideZero and
        /// TotalHeight, which are read by the same index. MinimumZone's length decides how many
        /// points are printed.
        /// </summary>
        private readonly ResultsModel _results;

        /// <summary>
        /// Created once in the constructor and kept for the object's lifetime. Its PrintTicket,
        /// printer and printable area are read again in PrintStart.
        /// </summary>
        private readonly PrintDialog _printDialog;

        // プリントデータの CANVAS の大きさ.
        private const double WidthPerPage = 816;
        /// <summary>
        /// Later page measurements are written relative to this height: 1036 (1056 - 20) is the
        /// height the page grid is measured against, 1006 (1056 - 50) is the pagination limit, and
        /// 1038.5 is where the page number is placed.
        /// </summary>
        private const double HeightPerPage = 1056;

        #region [ 公開メソッド ]
        /// <summary>
        /// Only stores the two references and creates the dialog. Nothing is read from stInfo or
        /// results until PrintStart runs.
        /// </summary>
        public StPrint(StInfo stInfo, ResultsModel results)
        {
            _stInfo = stInfo;
            _results = results;
            _printDialog = new PrintDialog();
        }

        /// <summary>
        /// Returns true only when the user confirms the dialog. ShowDialog gives a nullable bool,
        /// and GetValueOrDefault turns a null result into false.
        /// </summary>
        public bool OpenDialog()
        {
            _printDialog.PrintTicket.PageOrientation = PageOrientation.Portrait;  // ダイアログの初期は縦
            return _printDialog.ShowDialog().GetValueOrDefault(); // Open PrintDialog
        }

        /// <summary>
        /// Runs as async void, so control returns to the caller at the Task.Delay, and the capture,
        /// pagination and print call finish later on the UI thread's context. The caller gets no
        /// task to wait on and no exception from those later steps.
        /// </summary>
        public async void PrintStart()
        {
            FixedDocument fixedDocument = new FixedDocument();
            // The paginator's page size follows the selected printer's printable area, while the
            // page content itself is built at the fixed 816 by 1056 size.
            fixedDocument.DocumentPaginator.PageSize = new Size(_printDialog.PrintableAreaWidth, _printDialog.PrintableAreaHeight);

            // Staging container only: its children are later measured and copied one at a time by
            // PaginateGrid in the order they were added, so the row each child gets here affects
            // only this grid, not the printed order.
            Grid contentsGrid = new Grid
            {
                Width = WidthPerPage,
                Height = HeightPerPage,
                Margin = new Thickness(0, 20, 0, 0)
            };

            // 各グリッドの行を定義
            var row1 = new RowDefinition { Height = GridLength.Auto };
            // All rows size to their content. Children go to row indices 0, 1, 3 and 4.
            var row2 = new RowDefinition { Height = GridLength.Auto };
            var row3 = new RowDefinition { Height = GridLength.Auto };
            var row4 = new RowDefinition { Height = GridLength.Auto };
            var row5 = new RowDefinition { Height = GridLength.Auto };
            contentsGrid.RowDefinitions.Add(row1);
            contentsGrid.RowDefinitions.Add(row2);
            contentsGrid.RowDefinitions.Add(row3);
            contentsGrid.RowDefinitions.Add(row4);
            contentsGrid.RowDefinitions.Add(row5);

            // ロゴ画像の取得
            Image img1 = new Image()
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/logo_combination_mark.png")),
                Width = 364
            };
            // Row 0 holds the logo, which is loaded from the application's resources through a
            // pack URI.
            Grid.SetRow(img1, 0);
            contentsGrid.Children.Add(img1);

            // メイングリッドを作成
            Grid measureDescription = new Grid();
            // Two auto-width columns put the measurement-info table on the left and the results
            // table on the right, in the same row.
            measureDescription.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            measureDescription.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 測定情報グリッドを追加
            Grid measureInfoGrid = this.CreateMeasureInfoGrid();
            // The info table takes column 0; its own margin adds 60 units of space on the left and
            // 20 on the right.
            Grid.SetColumn(measureInfoGrid, 0);
            measureDescription.Children.Add(measureInfoGrid);

            // 測定情報グリッドを作成
            Grid measureResultGrid = this.CreateMeasureResultGrid();
            // The results table takes column 1, with 60 units of right margin that mirror the info
            // table's left margin.
            Grid.SetColumn(measureResultGrid, 1);
            measureDescription.Children.Add(measureResultGrid);
            // The combined two-table block is one child, so pagination moves it as a single unit.
            Grid.SetRow(measureDescription, 1);
            contentsGrid.Children.Add(measureDescription);

            // グラフ設置
            var liveChart = CreateLiveChart();

            // Ensure the chart is fully rendered before capturing it
            liveChart.Measure(new Size(700, 300));
            // Arranging at the origin with the same 700 by 300 size gives the chart a finished
            // layout before it is hosted.
            liveChart.Arrange(new Rect(0, 0, 700, 300));
            liveChart.UpdateLayout();

            // Create a hidden window to force rendering.
            var hiddenWindow = new Window
            {
                Width = 700,
                Height = 300,
                Visibility = Visibility.Hidden,
                Content = liveChart,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ShowInTaskbar = false,
                Background = Brushes.Transparent
            };
            // Showing the hidden, transparent, borderless window puts the chart into a live visual
            // tree without a visible window or taskbar entry.
            hiddenWindow.Show();
            // The 200 ms is a fixed wait, not a signal from the chart, so anything the chart draws
            // after it is not in the captured bitmap.
            await Task.Delay(200);  // Wait for chart rendering.

            // Re-rendering processing with high resolution (400% magnification).
            int scaleFactor = 4;
            int originalWidth = 700;
            int originalHeight = 300;
            int newWidth = originalWidth * scaleFactor;
            int newHeight = originalHeight * scaleFactor;

            // The size is set again and the layout repeated after the window has hosted the chart,
            // so the chart is arranged at exactly the 700 by 300 area that the bitmap captures
            // from the origin.
            liveChart.Width = originalWidth;
            liveChart.Height = originalHeight;
            liveChart.Measure(new Size(originalWidth, originalHeight));
            liveChart.Arrange(new Rect(0, 0, originalWidth, originalHeight));
            liveChart.UpdateLayout();

            // Rendering with RenderTargetBitmap.
            // Render to RenderTargetBitmap (record in the required DPI, 96 * 4 = 384 DPI)
            RenderTargetBitmap rtb = new RenderTargetBitmap(
                newWidth, newHeight,
                96 * scaleFactor, 96 * scaleFactor,  // DPI
                PixelFormats.Pbgra32);
            // Because the bitmap's DPI is four times 96, the chart's 700 by 300 layout fills all
            // 2800 by 1200 pixels.
            rtb.Render(liveChart);
            // The window is closed only after Render, because the chart must still be in its
            // visual tree when it is captured.
            hiddenWindow.Close(); // Close the window.

            // Save as temporary image (e.g. PNG)
            // 一時ファイルのパス（ここでは Temp フォルダに保存）
            var tempImagePath = Path.Combine(App.TempFileDirectory, "chart_temp.png");
            using (var fileStream = new FileStream(tempImagePath, FileMode.Create))
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                encoder.Save(fileStream);
            }

            // Load the image again and set it in WPF.
            BitmapImage finalImage = new BitmapImage();
            finalImage.BeginInit();
            finalImage.UriSource = new Uri(tempImagePath, UriKind.Absolute);
            finalImage.CacheOption = BitmapCacheOption.OnLoad; // 重要: ここで画像を完全に読み込む
            finalImage.EndInit();
            finalImage.Freeze(); // Freezeでスレッドセーフ化
            // The image is shown at the chart's 700 by 300 size, not its pixel size, and 20 units
            // of margin on every side make its row 340 units tall.
            var img2 = new Image()
            {
                Source = finalImage,
                 Width = originalWidth,
                Height = originalHeight,
                Margin = new Thickness(20),
            };
            // Row 3 puts the chart below the two tables.
            Grid.SetRow(img2, 3);
            contentsGrid.Children.Add(img2);

            // 4. 計測データ部分の作成（TextBlock を使用）
            var measureDataTextBlocks = CreateMeasureDataTextBlocks();
            foreach (var tb in measureDataTextBlocks)
            {
                // All the lines overlap in row 4 of the staging grid. This does not matter,
                // because PaginateGrid gives every copied child its own row in the order the
                // children were added.
                Grid.SetRow(tb, 4);
                contentsGrid.Children.Add(tb);
            }

            // 複数ページに分割
            var tmpPages = this.GeneratePages(contentsGrid);
            foreach (var page in tmpPages)
            {
                PageContent pageContent = new PageContent();
                ((IAddChild)pageContent).AddChild(page);
                fixedDocument.Pages.Add(pageContent);
            }

            // Invoke the Print dialog
            _printDialog.PrintDocument(
                fixedDocument.DocumentPaginator,
                "Printing");
        }
        #endregion

        #region [ 印刷データ作成ヘルパ get object ]
        /// <summary>
        /// Builds a bold heading in leftGrid above a five-row label/value table in rightGrid.
        /// mainGrid has two rows and no column definitions, so leftGrid and rightGrid are stacked
        /// vertically, not side by side.
        /// </summary>
        private Grid CreateMeasureInfoGrid()
        {
            // メイングリッドを作成
            Grid mainGrid = new Grid
            {
                Margin = new Thickness(60, 0, 20, 0)
            };

            // サブグリッド l と r を作成
            Grid leftGrid = new Grid();
            Grid rightGrid = new Grid();

            // Row 0 holds leftGrid (the heading) and row 1 holds rightGrid (the table).
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // サブグリッド r の行定義（5個）
            for (int i = 0; i < 5; i++)
            {
                // One row each for the save date, workpiece name, workpiece number, measurer and
                // pitch.
                rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            // Both columns size to their content, so every value starts just after the widest
            // label.
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // テキストブロックを作成
            var measureMethod = new TextBlock { Text = "= = = = = " + App.GetResource("LR_St_MeasStraightness") + " = = = = =", FontFamily = new FontFamily("MS Gothic"), FontSize = 16, FontWeight = FontWeights.Bold };
            var timestampLabel = new TextBlock { Text = App.GetResource("LR_File_DateSaved"), FontFamily = new FontFamily("MS Gothic") };
            var nameLabel = new TextBlock { Text = App.GetResource("LR_Meas_WorkpieceName"), FontFamily = new FontFamily("MS Gothic") };
            var nameIdLabel = new TextBlock { Text = App.GetResource("LR_Meas_WorkpieceNumber"), FontFamily = new FontFamily("MS Gothic") };
            var measurerLabel = new TextBlock { Text = App.GetResource("LR_Meas_Measurer"), FontFamily = new FontFamily("MS Gothic") };
            var pitchLabel = new TextBlock { Text = App.GetResource("LR_Meas_Pitch"), FontFamily = new FontFamily("MS Gothic") };
            // Each value starts with a full-width colon so that, together with the label column,
            // it reads "label：value".
            var timestampValue = new TextBlock { Text = "：" + _stInfo.WorkInfo.MeasureDate, FontFamily = new FontFamily("MS Gothic") };
            var nameValue = new TextBlock { Text = "：" + _stInfo.WorkInfo.WorkName, FontFamily = new FontFamily("MS Gothic") };
            var nameIdValue = new TextBlock { Text = "：" + _stInfo.WorkInfo.WorkNumber, FontFamily = new FontFamily("MS Gothic") };
            var measurerValue = new TextBlock { Text = "：" + _stInfo.WorkInfo.Measurer, FontFamily = new FontFamily("MS Gothic") };
            // The pitch uses its default string form, with no fixed number of decimals.
            var pitchValue = new TextBlock { Text = $"：{_stInfo.Pitch}", FontFamily = new FontFamily("MS Gothic") };

            // テキストブロックをグリッドに配置
            Grid.SetRow(measureMethod, 0);
            // This row 0 is in rightGrid, while the heading's row 0 is in leftGrid, so the two do
            // not overlap.
            Grid.SetRow(timestampLabel, 0);
            Grid.SetRow(nameLabel, 1);
            Grid.SetRow(nameIdLabel, 2);
            Grid.SetRow(measurerLabel, 3);
            Grid.SetRow(pitchLabel, 4);
            Grid.SetRow(timestampValue, 0);
            Grid.SetRow(nameValue, 1);
            Grid.SetRow(nameIdValue, 2);
            Grid.SetRow(measurerValue, 3);
            Grid.SetRow(pitchValue, 4);
            // Both sub-grids are placed in mainGrid, in rows 0 and 1.
            Grid.SetRow(leftGrid, 0);
            Grid.SetRow(rightGrid, 1);
            // The values go to column 1. The labels keep the default column 0.
            Grid.SetColumn(timestampValue, 1);
            Grid.SetColumn(nameValue, 1);
            Grid.SetColumn(nameIdValue, 1);
            Grid.SetColumn(measurerValue, 1);
            Grid.SetColumn(pitchValue, 1);

            // グリッドにテキストブロックを追加
            leftGrid.Children.Add(measureMethod);
            rightGrid.Children.Add(timestampLabel);
            rightGrid.Children.Add(nameLabel);
            rightGrid.Children.Add(nameIdLabel);
            rightGrid.Children.Add(measurerLabel);
            rightGrid.Children.Add(pitchLabel);
            rightGrid.Children.Add(timestampValue);
            rightGrid.Children.Add(nameValue);
            rightGrid.Children.Add(nameIdValue);
            rightGrid.Children.Add(measurerValue);
            rightGrid.Children.Add(pitchValue);

            // サブグリッドをメイングリッドに配置
            mainGrid.Children.Add(leftGrid);
            mainGrid.Children.Add(rightGrid);
            return mainGrid;
        }

        /// <summary>
        /// Builds the same heading-above-table shape as the info grid, but the table has three
        /// columns: a label, a right-aligned number and a unit.
        /// </summary>
        private Grid CreateMeasureResultGrid()
        {
            // メイングリッドを作成
            Grid mainGrid = new Grid
            {
                Margin = new Thickness(0, 0, 60, 0)
            };

            // サブグリッド l と r を作成
            Grid leftGrid = new Grid();
            Grid rightGrid = new Grid();

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // サブグリッド r の行定義（5個）
            for (int i = 0; i < 5; i++)
            {
                rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A fixed 100-unit value column gives the right-aligned numbers a shared right edge,
            // whatever width their text has.
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Pixel) });
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // テキストブロックを作成
            var measureMethod = new TextBlock { Text = "= = = = = " + App.GetResource("LR_Meas_CalcResult") + " = = = = =", FontFamily = new FontFamily("MS Gothic"), FontSize = 16, FontWeight = FontWeights.Bold };
            // The variable names repeat those of the info grid, but the rows hold results:
            // straightness, maximum deviation, total measured length, minimum-zone slope and
            // start/end-zero slope.
            var TimestampLabel = new TextBlock { Text = App.GetResource("LR_St_Straightness"), FontFamily = new FontFamily("MS Gothic") };
            var nameLabel = new TextBlock { Text = App.GetResource("LR_St_MaxDeviation"), FontFamily = new FontFamily("MS Gothic") };
            var nameIdLabel = new TextBlock { Text = App.GetResource("LR_Meas_TotalMeasLength"), FontFamily = new FontFamily("MS Gothic") };
            var minToMaxLabel = new TextBlock { Text = App.GetResource("LR_St_MinZoneSlope"), FontFamily = new FontFamily("MS Gothic") };
            var sideZeroLabel = new TextBlock { Text = App.GetResource("LR_St_StartEndZeroSlope"), FontFamily = new FontFamily("MS Gothic") };

            // The two deviation values are shown with two decimals (F2) and the two slopes with
            // three decimals (F3).
            var timestampValue = new TextBlock { Text = $"{_results.Straightness:F2}", HorizontalAlignment = HorizontalAlignment.Right, FontFamily = new FontFamily("MS Gothic") };
            var nameValue = new TextBlock { Text = $"{_results.MinToMax:F2}", HorizontalAlignment = HorizontalAlignment.Right, FontFamily = new FontFamily("MS Gothic") };
            // Shows the total length first and then its factors. For example, Pitch 50 and
            // DataCount 20 print as "1000 (50*20)", both without a set number of decimals.
            var nameIdValue = new TextBlock { Text = $"{_stInfo.Pitch * _stInfo.DataCount} ({_stInfo.Pitch}*{_stInfo.DataCount})", HorizontalAlignment = HorizontalAlignment.Right, FontFamily = new FontFamily("MS Gothic") };
            var minToMaxValue = new TextBlock { Text = $"{_results.StraightnessSlope:F3}", HorizontalAlignment = HorizontalAlignment.Right, FontFamily = new FontFamily("MS Gothic") };
            var sideZeroValue = new TextBlock { Text = $"{_results.SideZeroSlope:F3}", HorizontalAlignment = HorizontalAlignment.Right, FontFamily = new FontFamily("MS Gothic") };

            // The units sit in column 2, 10 units to the right of the number column. The first two
            // units also name the calculation method.
            var TimestampUnit = new TextBlock { Text = "[um] (" + App.GetResource("LR_St_MinZoneMethod") + ")", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(10, 0, 0, 0), FontFamily = new FontFamily("MS Gothic") };
            var nameUnit = new TextBlock { Text = "[um] (" + App.GetResource("LR_St_StartEndZero") + ")", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(10, 0, 0, 0), FontFamily = new FontFamily("MS Gothic") };
            var nameIdUnit = new TextBlock { Text = "[mm]", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(10, 0, 0, 0), FontFamily = new FontFamily("MS Gothic") };
            var minToMaxUnit = new TextBlock { Text = "[mm/M]", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(10, 0, 0, 0), FontFamily = new FontFamily("MS Gothic") };
            var sideZeroUnit = new TextBlock { Text = "[mm/M]", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(10, 0, 0, 0), FontFamily = new FontFamily("MS Gothic") };

            // テキストブロックをグリッドに配置
            Grid.SetRow(measureMethod, 0);
            Grid.SetRow(TimestampLabel, 0);
            Grid.SetRow(nameLabel, 1);
            Grid.SetRow(nameIdLabel, 2);
            Grid.SetRow(minToMaxLabel, 3);
            Grid.SetRow(sideZeroLabel, 4);
            Grid.SetRow(timestampValue, 0);
            Grid.SetRow(nameValue, 1);
            Grid.SetRow(nameIdValue, 2);
            Grid.SetRow(minToMaxValue, 3);
            Grid.SetRow(sideZeroValue, 4);
            Grid.SetRow(TimestampUnit, 0);
            Grid.SetRow(nameUnit, 1);
            Grid.SetRow(nameIdUnit, 2);
            Grid.SetRow(minToMaxUnit, 3);
            Grid.SetRow(sideZeroUnit, 4);
            Grid.SetRow(leftGrid, 0);
            Grid.SetRow(rightGrid, 1);
            Grid.SetColumn(timestampValue, 1);
            Grid.SetColumn(nameValue, 1);
            Grid.SetColumn(nameIdValue, 1);
            Grid.SetColumn(minToMaxValue, 1);
            Grid.SetColumn(sideZeroValue, 1);
            Grid.SetColumn(TimestampUnit, 2);
            Grid.SetColumn(nameUnit, 2);
            Grid.SetColumn(nameIdUnit, 2);
            Grid.SetColumn(minToMaxUnit, 2);
            Grid.SetColumn(sideZeroUnit, 2);

            // グリッドにテキストブロックを追加
            leftGrid.Children.Add(measureMethod);
            rightGrid.Children.Add(TimestampLabel);
            rightGrid.Children.Add(nameLabel);
            rightGrid.Children.Add(nameIdLabel);
            rightGrid.Children.Add(minToMaxLabel);
            rightGrid.Children.Add(sideZeroLabel);
            rightGrid.Children.Add(timestampValue);
            rightGrid.Children.Add(nameValue);
            rightGrid.Children.Add(nameIdValue);
            rightGrid.Children.Add(minToMaxValue);
            rightGrid.Children.Add(sideZeroValue);
            rightGrid.Children.Add(TimestampUnit);
            rightGrid.Children.Add(nameUnit);
            rightGrid.Children.Add(nameIdUnit);
            rightGrid.Children.Add(minToMaxUnit);
            rightGrid.Children.Add(sideZeroUnit);

            // サブグリッドをメイングリッドに配置
            mainGrid.Children.Add(leftGrid);
            mainGrid.Children.Add(rightGrid);
            return mainGrid;
        }

        /// <summary>
        /// Builds a chart of the minimum-zone series in orange and the start/end-zero series in
        /// medium aquamarine, with a y axis centered on zero.
        /// </summary>
        private LiveChartsCore.SkiaSharpView.WPF.CartesianChart CreateLiveChart()
        {
            var ViewModel = new LineChartViewModel();
            ViewModel.SetSeries(((IEnumerable<double>)_results.MinimumZone, SKColors.Orange),
                ((IEnumerable<double>)_results.SideZero, SKColors.MediumAquamarine));
            var min_max_sidezero = FindMinMax(_results.SideZero);
            var min_max_minimumzone = FindMinMax(_results.MinimumZone);
            // Takes the overall minimum and maximum of both series by combining their four
            // extremes. FindMinMax throws on null or empty input, so both arrays need at least one
            // value.
            var min_max = FindMinMax([min_max_sidezero.min, min_max_sidezero.max, min_max_minimumzone.min, min_max_minimumzone.max]);
            var min = min_max.min;
            var max = min_max.max;

            // Only the larger of |min| and |max| is used, so the axis is always symmetric. For
            // example, min -12.3 and max 7 give Ceiling(12.3) = 13, which rounds up to 15, so the axis
            // runs -15 to 15.
            if (Math.Abs(min) > Math.Abs(max))
            {
                // Ceiling makes any fractional magnitude count as the next whole number before it
                // is rounded up to a multiple of 5.
                int rangeAbsMax = RoundUpToNearest((int)Math.Ceiling(Math.Abs(min)), 5); // 5 の倍数に丸め込み
                // Sets a minimum span of ±5. For example, all-zero data gives Ceiling(0) = 0,
                // which rounds up to 0 and is then raised to 5.
                if (rangeAbsMax < 5)
                    rangeAbsMax = 5;
                ViewModel.SetYAxisRange((int)-rangeAbsMax, (int)rangeAbsMax); // Range.Min と Range.Max を -rangeAbsMax ～ rangeAbsMax に設定
            }
            else
            {
                // This branch also covers the case where |min| equals |max|, which gives the same
                // range either way.
                int rangeAbsMax = RoundUpToNearest((int)Math.Ceiling(Math.Abs(max)), 5); // 5 の倍数に丸め込み
                if (rangeAbsMax < 5)
                    rangeAbsMax = 5;
                ViewModel.SetYAxisRange((int)-rangeAbsMax, (int)rangeAbsMax); // Range.Min と Range.Max を -rangeAbsMax ～ rangeAbsMax に設定
            }

            // The chart control uses the view model's series, axes and sections directly,
            // including the y range set above.
            return new CartesianChart()
                {
                    Series = ViewModel.Series,
                    XAxes = ViewModel.XAxes,
                    YAxes = ViewModel.YAxes,
                    Sections = ViewModel.Sections,
                };
        }

        private Grid CreateMeasureDataGrid()
        {
            // メイングリッドを作成
            Grid mainGrid = new Grid
            {
                Margin = new Thickness(40, 0, 40, 0)
            };

            // サブグリッド l と r を作成
            Grid leftGrid = new Grid();
            Grid rightGrid = new Grid();

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // サブグリッド r の行定義（データ数 + 1 個）
            if (_results.MinimumZone != null)
            {
                for (int i = 0; i < _results.MinimumZone.GetLength(0) + 1; i++)
                {
                    rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
            }
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120, GridUnitType.Pixel) });
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120, GridUnitType.Pixel) });
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120, GridUnitType.Pixel) });
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90, GridUnitType.Pixel) });

            // テキストブロックを作成
            var measurementLabel = new TextBlock { Text = "測定点", HorizontalAlignment = HorizontalAlignment.Right };
            var measuredValueLabel = new TextBlock { Text = "測定値[mm/M]", HorizontalAlignment = HorizontalAlignment.Right };
            var totalHeightLabel = new TextBlock { Text = "累積高さ[um]", HorizontalAlignment = HorizontalAlignment.Right };
            var sideZeroLabel = new TextBlock { Text = "始点終点ゼロ[um]", HorizontalAlignment = HorizontalAlignment.Right };
            var minimumZoneLabel = new TextBlock { Text = "真直[um]", HorizontalAlignment = HorizontalAlignment.Right };
            var measurementLabelCalcMethod = new TextBlock { Text = "＊＊＊＊＊　計算データ　＊＊＊＊＊", FontSize = 16, FontWeight = FontWeights.Bold };

            // テキストブロックをグリッドに配置
            Grid.SetRow(leftGrid, 0);
            Grid.SetRow(rightGrid, 1);
            Grid.SetColumn(measurementLabel, 0);
            Grid.SetColumn(measuredValueLabel, 1);
            Grid.SetColumn(totalHeightLabel, 2);
            Grid.SetColumn(sideZeroLabel, 3);
            Grid.SetColumn(minimumZoneLabel, 4);

            // グリッドにテキストブロックを追加
            leftGrid.Children.Add(measurementLabelCalcMethod);
            rightGrid.Children.Add(measurementLabel);
            rightGrid.Children.Add(measuredValueLabel);
            rightGrid.Children.Add(totalHeightLabel);
            rightGrid.Children.Add(sideZeroLabel);
            rightGrid.Children.Add(minimumZoneLabel);

            for (int i = 0; i < _results.MinimumZone.GetLength(0); i++)
            {
                var count = new TextBlock { Text = $"[{i:D3}]", HorizontalAlignment = HorizontalAlignment.Right };

                Grid.SetRow(count, i + 1);
                rightGrid.Children.Add(count);
                if (i > 0)
                {
                    var readData = new TextBlock { Text = $"{_stInfo.MeasuredData[i - 1]}", HorizontalAlignment = HorizontalAlignment.Right };

                    Grid.SetRow(readData, i + 1);
                    Grid.SetColumn(readData, 1);
                    rightGrid.Children.Add(readData);
                }

                var totalHeightValue = new TextBlock { Text = $"{_results.TotalHeight[i]}", HorizontalAlignment = HorizontalAlignment.Right };
                var sideZeroValue = new TextBlock { Text = $"{_results.SideZero[i]}", HorizontalAlignment = HorizontalAlignment.Right };
                var minimumZoneValue = new TextBlock { Text = $"{_results.MinimumZone[i]}", HorizontalAlignment = HorizontalAlignment.Right };

                Grid.SetRow(totalHeightValue, i + 1);
                Grid.SetRow(sideZeroValue, i + 1);
                Grid.SetRow(minimumZoneValue, i + 1);
                Grid.SetColumn(totalHeightValue, 2);
                Grid.SetColumn(sideZeroValue, 3);
                Grid.SetColumn(minimumZoneValue, 4);
                rightGrid.Children.Add(totalHeightValue);
                rightGrid.Children.Add(sideZeroValue);
                rightGrid.Children.Add(minimumZoneValue);
            }

            // サブグリッドをメイングリッドに配置
            mainGrid.Children.Add(leftGrid);
            mainGrid.Children.Add(rightGrid);
            return mainGrid;
        }

        /// <summary>
        /// Returns the data-table lines in print order: a heading, a column header, and one line
        /// per point. The number of points is the length of MinimumZone, so TotalHeight and
        /// SideZero must be at least that long.
        /// </summary>
        private List<TextBlock> CreateMeasureDataTextBlocks()
        {
            var textBlocks = new List<TextBlock>();

            // The 60-unit side margins match the info and results tables.
            textBlocks.Add(new TextBlock
            {
                Text = "= = = = = " + App.GetResource("LR_Meas_CalcData")+ " = = = = =",
                FontFamily = new FontFamily("MS Gothic"),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(60, 0, 60, 0),
            });

            // The spaces in this header line up each column title over its right-aligned field in
            // the lines below, which only works with the fixed-width font used for every line.
            textBlocks.Add(new TextBlock
            {
                Text = $"  {App.GetResource("LR_Meas_MeasPoint")}    {App.GetResource("LR_Meas_MeasuredValue")}[mm/M]      {App.GetResource("LR_St_CumulativeHeight")}[um]    {App.GetResource("LR_St_StartEndZero")}[um]            {App.GetResource("LR_St_MinZoneMethod")}[um]",
                FontFamily = new FontFamily("MS Gothic"),
                Margin = new Thickness(60, 0, 60, 0),
            });

            // Point i is read from all three result arrays with the same index, and from
            // MeasuredData at i - 1, so MeasuredData needs at least one entry fewer than
            // MinimumZone.
            for (int i = 0; i < _results.MinimumZone.GetLength(0); i++)
            {
                // 1個目の測定点には測定データがない
                var readData = i > 0 ? $"{_stInfo.MeasuredData[i - 1]:F2}" : "";

                textBlocks.Add(new TextBlock
                {
                    Text = $"   [{i:D3}]{readData,16:F2}{_results.TotalHeight[i],18:F2}{_results.SideZero[i],20:F2}{_results.MinimumZone[i],14:F2}",
                    FontFamily = new FontFamily("MS Gothic"),
                    Margin = new Thickness(60, 0, 60, 0),
                });
            }

            return textBlocks;
        }
        #endregion

        #region [ 印刷データ作成ヘルパ post process ]
        /// <summary>
        /// Fills pages greedily: each child is measured, and a new page starts when adding it would
        /// take the running height past maxPageHeight. With the limit 1006 and the count starting
        /// at 10, a page that has reached 990 starts over when the next 17-unit line arrives,
        /// because 1007 &gt; 1006.
        /// </summary>
        static List<Grid> PaginateGrid(Grid contentsGrid, double maxPageHeight)
        {
            Grid CreateEmptyGrid()
            {
                var grid = new Grid
                {
                    Width = WidthPerPage,
                    Margin = new Thickness(0)
                };
                // Each page starts with a fixed 19-unit empty row 0, so content begins at row 1.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(19) });
                return grid;
            }

            var pages = new List<Grid>();
            Grid currentPage = CreateEmptyGrid();

            var firstRowHeight = 10;

            double currentPageHeight = firstRowHeight;

            foreach (UIElement element in contentsGrid.Children)
            {
                // Measured with no size limit, so the height is the element's natural height.
                // DesiredSize includes the element's margin.
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var elementHeight = element.DesiredSize.Height;

                if (currentPageHeight + elementHeight > maxPageHeight)
                {
                    pages.Add(currentPage);
                    currentPage = CreateEmptyGrid();
                    currentPageHeight = firstRowHeight;
                }

                // 元の要素を直接追加せず、XAML複製して扱う
                UIElement clone = CloneElement(element);

                // The new row's index equals the row count before it is added, so after the spacer
                // the first copy goes to row 1, the next to row 2, and so on.
                int rowIndex = currentPage.RowDefinitions.Count;
                currentPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(clone, rowIndex);
                currentPage.Children.Add(clone);

                // The running height uses the original element's measured height, not the copy's.
                currentPageHeight += element.DesiredSize.Height;
            }

            // The last page is added only if it holds at least one copied element.
            if (currentPage.Children.Count > 0)
            {
                pages.Add(currentPage);
            }

            return pages;
        }
        /// <summary>
        /// Places one page grid at the top of a full-size canvas and a centered "pageNumber /
        /// totalPages" line near the bottom, then puts the canvas on a fixed page of the same size.
        /// </summary>
        static FixedPage CreatePageFromGrid(Grid pageGrid, int pageNumber, int totalPages)
        {
            FixedPage fixedPage = new FixedPage
            {
                Width = WidthPerPage,
                Height = HeightPerPage
            };

            // 1. キャンバスを作成
            Canvas contentCanvas = new Canvas
            {
                Width = WidthPerPage,    // キャンバスの幅
                Height = HeightPerPage, // キャンバスの高さ
            };
            // The grid is measured against 1036 units, 20 less than the page height.
            double availableHeight = 1056 - 20;

            // 2. 固定サイズでGridを測定・配置（ここではHeight調整しない）
            pageGrid.Measure(new Size(WidthPerPage, availableHeight));

            // Gridの実サイズに合わせて配置（ここがポイント）
            pageGrid.Arrange(new Rect(0, 0, WidthPerPage, pageGrid.DesiredSize.Height));

            // 3. Canvasにセット位置を明示
            Canvas.SetTop(pageGrid, 0);

            contentCanvas.Children.Add(pageGrid);

            // 4. ページNoのTextBlockを新規作成
            TextBlock pageNumberText = new TextBlock
            {
                Text = $"{pageNumber} / {totalPages}",
                FontFamily = new FontFamily("MS Gothic"), // 等幅フォント
                FontSize = 12,
                Width = WidthPerPage,
                TextAlignment = TextAlignment.Center,
            };
            // At 1038.5 the page number sits below the 1006-unit content limit that PaginateGrid
            // uses.
            Canvas.SetTop(pageNumberText, 1036+2.5);

            Canvas.SetLeft(pageNumberText, 0);
            contentCanvas.Children.Add(pageNumberText);

            fixedPage.Children.Add(contentCanvas);
            return fixedPage;
        }


        /// <summary>
        /// Works in two passes because each footer needs the total page count, which is known only
        /// after PaginateGrid has split everything.
        /// </summary>
        private List<FixedPage> GeneratePages(Grid contentsGrid)
        {
            var fixedPages = new List<FixedPage>();

            // Content is limited to 1006 units, leaving the bottom 50 units of the page to the
            // page-number line.
            double maxPageHeight = 1056-50; // 固定ページ高さ

            var gridsForPages = PaginateGrid(contentsGrid, maxPageHeight);

            for (int i = 0; i < gridsForPages.Count; i++)
            {
                var fixedPage = CreatePageFromGrid(gridsForPages[i], i + 1, gridsForPages.Count);
                fixedPages.Add(fixedPage);
            }

            return fixedPages;
        }
        #endregion}
        #region [ OTHER get object ]
        /// <summary>
        /// Copies an element by writing it to XAML with XamlWriter and reading it back with
        /// XamlReader, which gives a new element with no parent. Only what XamlWriter can serialize
        /// carries over; for the images here that is the source URI, from which the copy loads its
        /// bitmap again. A null source returns null.
        /// </summary>
        static T CloneElement<T>(T source) where T : UIElement
        {
            if (source == null)
                return default;

            // XAML としてシリアライズ
            string xaml = XamlWriter.Save(source);

            // XAML からオブジェクトツリーを再構築（複製）
            var reader = XmlReader.Create(new StringReader(xaml));
            var clonedElement = (T)XamlReader.Load(reader);

            return clonedElement;
        }
        /// <summary>
        /// CanvasやGridなどのUIElementを安全にクローンする汎用メソッド。
        /// Image要素がBitmapSourceとして有効かチェックした上でクローンを試みる。
        /// </summary>
        static UIElement CloneVisualElementSafe(UIElement source)
        {
            if (source is Image sourceImage && sourceImage.Source is BitmapImage originalBitmap)
            {
                // BitmapImage をクローン（UriSourceが有効な時のみ）
                var clonedBitmap = new BitmapImage();
                clonedBitmap.BeginInit();

                clonedBitmap.CacheOption = BitmapCacheOption.OnLoad;

                if (originalBitmap.UriSource != null)
                {
                    clonedBitmap.UriSource = originalBitmap.UriSource;
                }
                else
                {
                    return null;
                }

                clonedBitmap.EndInit();
                clonedBitmap.Freeze();

                var clonedImage = new Image
                {
                    Source = clonedBitmap,
                    Width = sourceImage.Width,
                    Height = sourceImage.Height,
                    Margin = sourceImage.Margin,
                };
                return clonedImage;
            }

            // それ以外の要素（例: Canvas, Gridなど）
            string xaml = XamlWriter.Save(source);
            using (var stringReader = new StringReader(xaml))
            using (var reader = XmlReader.Create(stringReader))
            {
                return (UIElement)XamlReader.Load(reader);
            }
        }
        #endregion

        #region [ OTHER Method ]
        /// <summary>
        /// 配列の最小値と最大値を返す。
        /// </summary>
        static (double min, double max) FindMinMax(double[] array)
        {
            if (array == null || array.Length == 0)
                throw new ArgumentException("Array is empty.");

            double min = array[0];
            double max = array[0];

            foreach (double value in array)
            {
                if (value < min)
                    min = value;
                if (value > max)
                    max = value;

            }

            return (min, max);
        }
        /// <summary>
        /// Rounds up to the next multiple. For example, 13 with multiple 5 gives mod 3 and returns
        /// 13 + 2 = 15, while 15 returns unchanged. A multiple of 0 returns the value unchanged.
        /// The chart passes only non-negative values here, because it takes Ceiling of an absolute
        /// value.
        /// </summary>
        static int RoundUpToNearest(int value, int multiple)
        {
            if (multiple == 0)
                return value;

            int mod = value % multiple;
            return mod == 0 ? value : value + (multiple - mod);
        }
        #endregion
    }
}
