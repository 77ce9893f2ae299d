/*
 * Builds a straightness report as a WPF FixedDocument and prints it through one shared
 * PrintDialog. OpenDialog sets the portrait ticket and lets the user pick a printer on the same
 * dialog that PrintStart later prints through. CreateFixedDocumentAsync stacks each report part as
 * a separate child of one tall grid, in reading order: the logo, a header pairing measurement
 * details with results, a chart captured off-screen into a PNG and reloaded, an optional two-axis
 * correction table, and the measurement table with one TextBlock per line. GeneratePages then
 * measures those children in order, clones each through a XAML round trip onto page grids kept
 * under a height limit, and places each page grid on a FixedPage with a centred page-number
 * footer. The public properties are read while the document is built, so callers set the 3D point
 * sets, reading direction, axis scale and visibility flags before creating it.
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
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.WPF;
using LiveChartsCore.SkiaSharpView.Drawing;
using SkiaSharp;
using HelixToolkit.Wpf;
using Talrovel.Common.Services;
using Talrovel.Common.ViewModels;
using Talrovel.Measure.Straightness.Models;

namespace Talrovel.Measure.Straightness.Outputs
{
    internal class Printing
    {
        /// <summary>
        /// Measurement inputs read for the header details, the total length and the measured-value
        /// column of the table.
        /// </summary>
        private readonly UserInputModel _userInput;
        /// <summary>
        /// Computed series and summary values; the chart, the result grid and both tables all read
        /// from this one instance.
        /// </summary>
        private readonly ResultsModel _results;
        /// <summary>
        /// One dialog instance shared by OpenDialog and PrintStart, so the orientation and printer
        /// picked in the dialog carry over to the print call.
        /// </summary>
        private readonly System.Windows.Controls.PrintDialog _printDialog;
        /// <summary>
        /// Loaded once in the constructor and set on the report's text blocks, including the page
        /// footers.
        /// </summary>
        private readonly FontFamily _printFont;
        /// <summary>
        /// Page size in WPF units of 1/96 inch, so 816 by 1056 units span 8.5 by 11 inches; the
        /// document page size, page grids and page canvases all use these.
        /// </summary>
        private const double WidthPerPage = 816;
        private const double HeightPerPage = 1056;
        /// <summary>
        /// Point sets for the 3D view drawn in two-axis mode; LinesVisual3D joins consecutive
        /// points in pairs, each pair forming one segment.
        /// </summary>
        public Point3DCollection PointsX { get; set; }
        public Point3DCollection PointsY { get; set; }
        public Point3DCollection PointsRef { get; set; }
        public BillboardTextGroupVisual3D ScaleX { get; set; }
        public BillboardTextGroupVisual3D ScaleZ { get; set; }
        public double[] ZValues { get; set; }
        /// <summary>
        /// When true, the chart plots both series in reverse order; the printed tables keep the
        /// original point order.
        /// </summary>
        public bool IsRightToLeft { get; set; }
        /// <summary>
        /// A positive value fixes the chart's Y axis to plus and minus ChartScale, overriding the
        /// range derived from the data; zero or a negative value keeps the derived range.
        /// </summary>
        public int ChartScale { get; set; }
        /// <summary>
        /// The two series flags hide a chart line and its legend entry, IsDrawUnit controls the
        /// Y-axis caption, and IsDrawLegend adds the legend row under the chart image.
        /// </summary>
        public bool IsDrawSideZeroChart { get; set; } = true;
        public bool IsDrawStraightnessChart { get; set; } = true;
        public bool IsDrawUnit { get; set; } = true;
        public bool IsDrawLegend { get; set; } = true;

        /// <summary>
        /// Only stores the models and prepares the dialog and font; no report content is built
        /// until CreateFixedDocumentAsync runs.
        /// </summary>
        public Printing(UserInputModel userInput, ResultsModel results)
        {
            _userInput = userInput;
            _results = results;
            _printDialog = new System.Windows.Controls.PrintDialog();
            _printFont = LocaleController.GetFontForPrinting("");
        }

        public bool OpenDialog()
        {
            // Orientation is set on the ticket before the dialog opens, so the dialog shows
            // portrait as the preset.
            _printDialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
            // A cancelled or closed dialog returns null, which becomes false here.
            return _printDialog.ShowDialog().GetValueOrDefault();
        }

        /// <summary>
        /// Because this is async void, control returns to the caller at the first await, and the
        /// caller can neither wait for printing to finish nor catch an exception raised after that
        /// point. Printing goes through the same dialog that OpenDialog configured.
        /// </summary>
        public async void PrintStart(bool twoAxis = false)
        {
            FixedDocument document = await CreateFixedDocumentAsync(twoAxis);
            _printDialog.PrintDocument(document.DocumentPaginator, "Printing");
        }

        /// <summary>
        /// Has to run on the WPF UI thread, since it creates controls and shows windows for chart
        /// capture. Each report part becomes one child of contentsGrid, added in reading order, and
        /// that order is what pagination follows.
        /// </summary>
        public async Task<FixedDocument> CreateFixedDocumentAsync(bool twoAxis = false)
        {
            // Incremented once per added child, so each child gets its own row index; PaginateGrid
            // goes by the order of Children, not by these indices.
            int gridRow = 0;
            var fixedDocument = new FixedDocument();
            fixedDocument.DocumentPaginator.PageSize = new Size(WidthPerPage, HeightPerPage);

            var contentsGrid = new Grid
            {
                Width = WidthPerPage,
                Height = HeightPerPage,
                Margin = new Thickness(0, 20, 0, 0)
            };
            for (int i = 0; i < 5; i++)
            {
                contentsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            // The logo loads from the application's resources through a pack URI; only the width
            // is set, so the height follows the image's aspect ratio.
            var logo = new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/logo_combination_mark.png")),
                Width = 364
            };
            Grid.SetRow(logo, gridRow++);
            contentsGrid.Children.Add(logo);

            // Two auto-width columns put the measurement details on the left and the numeric
            // results on the right.
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid infoGrid = CreateMeasureInfoGrid();
            Grid.SetColumn(infoGrid, 0);
            headerGrid.Children.Add(infoGrid);
            Grid resultGrid = CreateMeasureResultGrid();
            Grid.SetColumn(resultGrid, 1);
            headerGrid.Children.Add(resultGrid);
            Grid.SetRow(headerGrid, gridRow++);
            contentsGrid.Children.Add(headerGrid);

            // Two-axis mode needs no 2D chart, so this placeholder is only replaced when the live
            // chart is drawn.
            FrameworkElement chart = new FrameworkElement();
            if (!twoAxis)
            {
                chart = CreateLiveChart();
            }

            RenderTargetBitmap chartBitmap;
            if (twoAxis)
            {
                // The 3D view renders at 96 DPI, so this bitmap is 700 by 300 pixels.
                chartBitmap = await RenderHelixToBitmapAsync(700, 300);
            }
            else
            {
                // The live chart is captured at four times the resolution after a 200 ms wait. Its
                // 700 by 300 units become a 2800 by 1200 pixel bitmap at 384 DPI, which still lays
                // out as 700 by 300 units but prints with more detail.
                chartBitmap = await CaptureToBitmapAsync(chart, 700, 300, 4, 200);
            }

            // The chart goes to one fixed file under the local app data folder, overwritten on
            // each run by FileMode.Create. Going through a file gives the Image a BitmapImage with
            // a UriSource, which XamlWriter can write as a path when PaginateGrid clones the
            // element.
            string tempPath = System.IO.Path.Combine(App.LocalAppDataPath, "chart_temp.png");
            using (var stream = new FileStream(tempPath, FileMode.Create))
            {
                // The using block closes the stream, so the PNG is on disk before BitmapImage
                // reads it back.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(chartBitmap));
                encoder.Save(stream);
            }

            var chartSource = new BitmapImage();
            chartSource.BeginInit();
            chartSource.UriSource = new Uri(tempPath, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the image keeps no file handle open
            // and a later report can overwrite the file.
            chartSource.CacheOption = BitmapCacheOption.OnLoad;
            chartSource.EndInit();
            // Freezing makes the bitmap read-only and usable from other threads.
            chartSource.Freeze();

            var chartImage = new Image
            {
                Source = chartSource,
                Width = 700,
                Height = 300,
                Margin = IsDrawLegend ? new Thickness(20, 20, 20, 4) : new Thickness(20)
            };

            // The image is wrapped in a grid with a legend only when IsDrawLegend is set.
            FrameworkElement chartElement = IsDrawLegend ? CreateChartWithLegend(chartImage) : chartImage;
            Grid.SetRow(chartElement, gridRow++);
            contentsGrid.Children.Add(chartElement);

            // In two-axis mode the correction table goes before the measurement table, one child
            // per printed line, so pages can break between any two lines.
            if (twoAxis)
            {
                foreach (TextBlock textBlock in CreateCorrectedDataTextBlocks())
                {
                    Grid.SetRow(textBlock, gridRow++);
                    contentsGrid.Children.Add(textBlock);
                }
            }

            // Each table line is a separate child, which lets pagination spread a long table over
            // several pages.
            foreach (TextBlock textBlock in CreateMeasureDataTextBlocks())
            {
                Grid.SetRow(textBlock, gridRow++);
                contentsGrid.Children.Add(textBlock);
            }

            // Each page grid becomes a FixedPage, wrapped in the PageContent that the
            // FixedDocument holds.
            foreach (FixedPage page in GeneratePages(contentsGrid))
            {
                var pageContent = new PageContent();
                ((IAddChild)pageContent).AddChild(page);
                fixedDocument.Pages.Add(pageContent);
            }

            return fixedDocument;
        }

        /// <summary>
        /// Left header block: a bold title above a two-column grid of labels and values. The
        /// comment row exists only when the workpiece description has visible text, and it then
        /// sits between measurer and pitch. Label and value rows are counted the same way so they
        /// stay paired.
        /// </summary>
        private Grid CreateMeasureInfoGrid()
        {
            var rootGrid = new Grid { Margin = new Thickness(60, 0, 20, 0) };
            var titleGrid = new Grid();
            var bodyGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Six rows cover date, workpiece name, number, measurer, optional comment and pitch;
            // without a comment the sixth auto row stays empty and takes no height.
            for (int i = 0; i < 6; i++)
            {
                bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A saved data set carries its save date; otherwise the report shows the current time
            // as the print date, and the label switches to match.
            bool hasSavedDate = !string.IsNullOrEmpty(MeasureDataManager.StraightnessData.Date);

            var titleText = new TextBlock
            {
                Text = "= = = = = " + App.GetResource("LR_Print_MeasInfo") + " = = = = =",
                FontFamily = _printFont,
                FontSize = 16,
                FontWeight = FontWeights.Bold
            };
            var dateLabel = new TextBlock
            {
                Text = hasSavedDate ? App.GetResource("LR_File_DateSaved") : App.GetResource("LR_Print_DatePrinted"),
                FontFamily = _printFont
            };
            var workNameLabel = new TextBlock { Text = App.GetResource("LR_Meas_WorkpieceName"), FontFamily = _printFont };
            var workNumberLabel = new TextBlock { Text = App.GetResource("LR_Meas_WorkpieceNumber"), FontFamily = _printFont };
            var measurerLabel = new TextBlock { Text = App.GetResource("LR_Meas_Measurer"), FontFamily = _printFont };
            var pitchLabel = new TextBlock { Text = App.GetResource("LR_Meas_Pitch"), FontFamily = _printFont };
            TextBlock commentLabel = null;

            // DateTime.Now.ToString() formats with the current culture.
            var dateValue = new TextBlock
            {
                Text = "：" + (hasSavedDate ? MeasureDataManager.StraightnessData.Date : DateTime.Now.ToString()),
                FontFamily = _printFont
            };
            // Each value starts with a full-width colon, so the colons line up at the left edge of
            // the value column, just past the widest label.
            var workNameValue = new TextBlock { Text = "：" + _userInput.WorkInfo.WorkName, FontFamily = _printFont };
            var workNumberValue = new TextBlock { Text = "：" + _userInput.WorkInfo.WorkNumber, FontFamily = _printFont };
            var measurerValue = new TextBlock { Text = "：" + _userInput.WorkInfo.Measurer, FontFamily = _printFont };
            var pitchValue = new TextBlock { Text = $"：{_userInput.Pitch}", FontFamily = _printFont };
            TextBlock commentValue = null;

            // Whitespace-only descriptions count as absent. Long ones wrap at 300 units, which can
            // make this row taller than the others.
            if (!string.IsNullOrWhiteSpace(_userInput.WorkInfo.Description))
            {
                commentLabel = new TextBlock { Text = App.GetResource("LR_Meas_Comment"), FontFamily = _printFont };
                commentValue = new TextBlock
                {
                    Text = "：" + _userInput.WorkInfo.Description,
                    FontFamily = _printFont,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 300
                };
            }

            int row = 0;
            Grid.SetRow(titleText, 0);
            Grid.SetRow(dateLabel, row++);
            Grid.SetRow(workNameLabel, row++);
            Grid.SetRow(workNumberLabel, row++);
            Grid.SetRow(measurerLabel, row++);
            if (commentLabel != null)
            {
                Grid.SetRow(commentLabel, row++);
            }
            Grid.SetRow(pitchLabel, row++);

            // The counter restarts so each value lands in the same row as its label; with a
            // comment, pitch moves from row 4 to row 5 in both columns.
            row = 0;
            Grid.SetRow(dateValue, row++);
            Grid.SetRow(workNameValue, row++);
            Grid.SetRow(workNumberValue, row++);
            Grid.SetRow(measurerValue, row++);
            if (commentValue != null)
            {
                Grid.SetRow(commentValue, row++);
            }
            Grid.SetRow(pitchValue, row++);

            Grid.SetRow(titleGrid, 0);
            Grid.SetRow(bodyGrid, 1);

            Grid.SetColumn(dateValue, 1);
            Grid.SetColumn(workNameValue, 1);
            Grid.SetColumn(workNumberValue, 1);
            Grid.SetColumn(measurerValue, 1);
            Grid.SetColumn(pitchValue, 1);
            if (commentValue != null)
            {
                Grid.SetColumn(commentValue, 1);
            }

            titleGrid.Children.Add(titleText);
            bodyGrid.Children.Add(dateLabel);
            bodyGrid.Children.Add(workNameLabel);
            bodyGrid.Children.Add(workNumberLabel);
            bodyGrid.Children.Add(measurerLabel);
            if (commentLabel != null)
            {
                bodyGrid.Children.Add(commentLabel);
            }
            bodyGrid.Children.Add(pitchLabel);
            bodyGrid.Children.Add(dateValue);
            bodyGrid.Children.Add(workNameValue);
            bodyGrid.Children.Add(workNumberValue);
            bodyGrid.Children.Add(measurerValue);
            if (commentValue != null)
            {
                bodyGrid.Children.Add(commentValue);
            }
            bodyGrid.Children.Add(pitchValue);

            rootGrid.Children.Add(titleGrid);
            rootGrid.Children.Add(bodyGrid);
            return rootGrid;
        }

        /// <summary>
        /// Right header block with three columns: label, value and unit. The value column is a
        /// fixed 100 units wide with right-aligned text, so the numbers end at one edge, and the
        /// units follow in an auto column 10 units further right.
        /// </summary>
        private Grid CreateMeasureResultGrid()
        {
            var rootGrid = new Grid { Margin = new Thickness(0, 0, 60, 0) };
            var titleGrid = new Grid();
            var bodyGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int i = 0; i < 5; i++)
            {
                bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Pixel) });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleText = new TextBlock
            {
                Text = "= = = = = " + App.GetResource("LR_Print_MeasResults") + " = = = = =",
                FontFamily = _printFont,
                FontSize = 16,
                FontWeight = FontWeights.Bold
            };

            var straightnessLabel = new TextBlock { Text = App.GetResource("LR_St_Straightness"), FontFamily = _printFont };
            var maxDeviationLabel = new TextBlock { Text = App.GetResource("LR_St_MaxDeviation"), FontFamily = _printFont };
            var totalLengthLabel = new TextBlock { Text = App.GetResource("LR_Meas_TotalMeasLength"), FontFamily = _printFont };
            var minZoneSlopeLabel = new TextBlock { Text = App.GetResource("LR_St_MinZoneSlope"), FontFamily = _printFont };
            var sideZeroSlopeLabel = new TextBlock { Text = App.GetResource("LR_St_StartEndZeroSlope"), FontFamily = _printFont };

            // Micrometre results print with two decimals; the slopes below use three.
            var straightnessValue = new TextBlock
            {
                Text = $"{_results.Straightness:F2}",
                HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = _printFont
            };
            // MinToMax is printed under the maximum-deviation label, and its unit text names the
            // start-end zero method.
            var maxDeviationValue = new TextBlock
            {
                Text = $"{_results.MinToMax:F2}",
                HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = _printFont
            };
            // Total length is pitch times data count, followed by the two factors; for example, a
            // pitch of 50 and 20 readings prints "1000 (50*20)".
            var totalLengthValue = new TextBlock
            {
                Text = $"{_userInput.Pitch * _userInput.DataCount} ({_userInput.Pitch}*{_userInput.DataCount})",
                HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = _printFont
            };
            var minZoneSlopeValue = new TextBlock
            {
                Text = $"{_results.StraightnessSlope:F3}",
                HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = _printFont
            };
            var sideZeroSlopeValue = new TextBlock
            {
                Text = $"{_results.SideZeroSlope:F3}",
                HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = _printFont
            };

            var straightnessUnit = new TextBlock
            {
                Text = "[um] (" + App.GetResource("LR_St_MinZoneMethod") + ")",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(10, 0, 0, 0),
                FontFamily = _printFont
            };
            var maxDeviationUnit = new TextBlock
            {
                Text = "[um] (" + App.GetResource("LR_St_StartEndZero") + ")",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(10, 0, 0, 0),
                FontFamily = _printFont
            };
            var totalLengthUnit = new TextBlock
            {
                Text = "[mm]",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(10, 0, 0, 0),
                FontFamily = _printFont
            };
            var minZoneSlopeUnit = new TextBlock
            {
                Text = "[mm/M]",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(10, 0, 0, 0),
                FontFamily = _printFont
            };
            var sideZeroSlopeUnit = new TextBlock
            {
                Text = "[mm/M]",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(10, 0, 0, 0),
                FontFamily = _printFont
            };

            Grid.SetRow(titleText, 0);
            Grid.SetRow(straightnessLabel, 0);
            Grid.SetRow(maxDeviationLabel, 1);
            Grid.SetRow(totalLengthLabel, 2);
            Grid.SetRow(minZoneSlopeLabel, 3);
            Grid.SetRow(sideZeroSlopeLabel, 4);
            Grid.SetRow(straightnessValue, 0);
            Grid.SetRow(maxDeviationValue, 1);
            Grid.SetRow(totalLengthValue, 2);
            Grid.SetRow(minZoneSlopeValue, 3);
            Grid.SetRow(sideZeroSlopeValue, 4);
            Grid.SetRow(straightnessUnit, 0);
            Grid.SetRow(maxDeviationUnit, 1);
            Grid.SetRow(totalLengthUnit, 2);
            Grid.SetRow(minZoneSlopeUnit, 3);
            Grid.SetRow(sideZeroSlopeUnit, 4);
            Grid.SetRow(titleGrid, 0);
            Grid.SetRow(bodyGrid, 1);

            Grid.SetColumn(straightnessValue, 1);
            Grid.SetColumn(maxDeviationValue, 1);
            Grid.SetColumn(totalLengthValue, 1);
            Grid.SetColumn(minZoneSlopeValue, 1);
            Grid.SetColumn(sideZeroSlopeValue, 1);
            Grid.SetColumn(straightnessUnit, 2);
            Grid.SetColumn(maxDeviationUnit, 2);
            Grid.SetColumn(totalLengthUnit, 2);
            Grid.SetColumn(minZoneSlopeUnit, 2);
            Grid.SetColumn(sideZeroSlopeUnit, 2);

            titleGrid.Children.Add(titleText);
            bodyGrid.Children.Add(straightnessLabel);
            bodyGrid.Children.Add(maxDeviationLabel);
            bodyGrid.Children.Add(totalLengthLabel);
            bodyGrid.Children.Add(minZoneSlopeLabel);
            bodyGrid.Children.Add(sideZeroSlopeLabel);
            bodyGrid.Children.Add(straightnessValue);
            bodyGrid.Children.Add(maxDeviationValue);
            bodyGrid.Children.Add(totalLengthValue);
            bodyGrid.Children.Add(minZoneSlopeValue);
            bodyGrid.Children.Add(sideZeroSlopeValue);
            bodyGrid.Children.Add(straightnessUnit);
            bodyGrid.Children.Add(maxDeviationUnit);
            bodyGrid.Children.Add(totalLengthUnit);
            bodyGrid.Children.Add(minZoneSlopeUnit);
            bodyGrid.Children.Add(sideZeroSlopeUnit);

            rootGrid.Children.Add(titleGrid);
            rootGrid.Children.Add(bodyGrid);
            return rootGrid;
        }

        /// <summary>
        /// Builds the single-axis deviation chart from the minimum-zone and start-end-zero series,
        /// with a Y axis symmetric about zero.
        /// </summary>
        private CartesianChart CreateLiveChart()
        {
            var chartViewModel = new LineChartViewModel();
            // A hidden series is passed as null but keeps its place and colour in the series list.
            double[] straightness = IsDrawStraightnessChart ? _results.MinimumZone : null;
            double[] sideZero = IsDrawSideZeroChart ? _results.SideZero : null;

            if (IsRightToLeft)
            {
                // Enumerable.Reverse yields a new array, so the results arrays keep their order
                // for the tables printed later.
                straightness = straightness != null ? Enumerable.Reverse(straightness).ToArray() : null;
                sideZero = sideZero != null ? Enumerable.Reverse(sideZero).ToArray() : null;
            }

            // Orange marks the minimum-zone series and medium aquamarine the start-end-zero
            // series; CreateChartWithLegend uses the same colours.
            chartViewModel.SetSeries(new (IEnumerable<double>, SKColor)[]
            {
                (straightness, SKColors.Orange),
                (sideZero, SKColors.MediumAquamarine)
            });
            chartViewModel.SetYAxisName(IsDrawUnit ? "[um]" : "");

            (double sideZeroMin, double sideZeroMax) = FindMinMax(_results.SideZero);
            (double minZoneMin, double minZoneMax) = FindMinMax(_results.MinimumZone);
            (double min, double max) = FindMinMax(new[] { sideZeroMin, sideZeroMax, minZoneMin, minZoneMax });

            // The range comes from both full series, hidden ones included, so each must be a
            // non-empty array or FindMinMax throws. The largest absolute value is rounded up to a
            // multiple of 5: data from -3.2 to 7.4 gives 7.4, then 10, so the axis spans -10 to
            // 10; if no value is larger than 1 in size, the range is 1.
            int range = RoundUpToNearest(Math.Max(Math.Abs(min), Math.Abs(max)), 5);
            if (range < 1)
            {
                range = 1;
            }
            // A positive ChartScale replaces the computed range; 20 gives an axis from -20 to 20
            // whatever the data.
            if (ChartScale > 0)
            {
                range = ChartScale;
            }
            chartViewModel.SetYAxisRange(-range, range);

            // The chart takes the view model's collections directly. It is not yet in any window
            // and is only drawn once CaptureToBitmapAsync hosts it.
            return new CartesianChart
            {
                Series = chartViewModel.Series,
                XAxes = chartViewModel.XAxes,
                YAxes = chartViewModel.YAxes,
                Sections = chartViewModel.Sections
            };
        }

        /// <summary>
        /// Stacks the chart image above a centred row of legend entries, with one entry for each
        /// series the chart draws.
        /// </summary>
        private Grid CreateChartWithLegend(Image chartImage)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid.SetRow(chartImage, 0);
            grid.Children.Add(chartImage);

            var legendPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(20, 0, 20, 16)
            };
            if (IsDrawStraightnessChart)
            {
                legendPanel.Children.Add(CreateLegendItem(App.GetResource("LR_St_MinZoneMethod"), Brushes.Orange, false));
            }
            if (IsDrawSideZeroChart)
            {
                // The start-end-zero entry uses a dashed sample line, the minimum-zone entry a
                // solid one.
                legendPanel.Children.Add(CreateLegendItem(App.GetResource("LR_St_StartEndZero"), Brushes.MediumAquamarine, true));
            }

            Grid.SetRow(legendPanel, 1);
            grid.Children.Add(legendPanel);
            return grid;
        }

        /// <summary>
        /// One legend entry: a 32-unit sample line in the series colour followed by its label.
        /// </summary>
        private StackPanel CreateLegendItem(string label, Brush brush, bool dashed)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(12, 0, 12, 0)
            };

            // StrokeDashArray counts in multiples of the stroke thickness, so {6, 3} at thickness
            // 2 draws 12-unit dashes with 6-unit gaps.
            var line = new Line
            {
                X1 = 0,
                Y1 = 8,
                X2 = 32,
                Y2 = 8,
                Stroke = brush,
                StrokeThickness = 2,
                StrokeDashArray = dashed ? new DoubleCollection { 6, 3 } : null,
                Margin = new Thickness(0, 0, 6, 0)
            };

            var text = new TextBlock
            {
                Text = label,
                FontFamily = _printFont,
                FontSize = 12
            };

            panel.Children.Add(line);
            panel.Children.Add(text);
            return panel;
        }

        /// <summary>
        /// Builds an interactive 3D viewport with a light, a fixed perspective camera, and two
        /// 100-unit arrows at y = -30, red along X and blue along Z.
        /// </summary>
        private HelixViewport3D Create3DChart()
        {
            var viewport = new HelixViewport3D
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = Brushes.LightGray,
                ShowCoordinateSystem = false,
                ZoomExtentsWhenLoaded = true,
                ShowViewCube = false
            };
            viewport.Children.Add(new SunLight());

            viewport.Camera = new PerspectiveCamera
            {
                Position = new Point3D(-220, -545, 195),
                LookDirection = new Vector3D(405, 555, -190),
                UpDirection = new Vector3D(0.35, 0.5, 0.8)
            };

            viewport.Children.Add(new ArrowVisual3D
            {
                Point1 = new Point3D(0, -30, 0),
                Point2 = new Point3D(100, -30, 0),
                Diameter = 1,
                Fill = Brushes.Red
            });
            viewport.Children.Add(new ArrowVisual3D
            {
                Point1 = new Point3D(0, -30, 0),
                Point2 = new Point3D(0, -30, 100),
                Diameter = 1,
                Fill = Brushes.Blue
            });

            return viewport;
        }

        /// <summary>
        /// Prints the two-axis correction data as fixed-width text lines: a bold title, a header
        /// line, one line per point and a blank spacer line. TwoAxisZero is read as three rows of
        /// values (positive Y, X, negative Y), with the point index in the second dimension.
        /// </summary>
        private List<TextBlock> CreateCorrectedDataTextBlocks()
        {
            string pointHeader = App.GetResource("LR_Print_MeasPoint");
            string positiveYHeader = App.GetResource("LR_Print_PositiveYAxis") + "[um]";
            string xHeader = App.GetResource("LR_Print_XAxis") + "[um]";
            string negativeYHeader = App.GetResource("LR_Print_NegativeYAxis") + "[um]";

            // Each column is as wide as its header plus 3, plus one extra cell for each character
            // above code 127. A header is padded to that width minus its count of such characters,
            // so a 6-character header with 2 of them gets width 11 but is padded to 9 characters.
            // That fills 11 cells when those characters print two cells wide, and the ASCII data
            // below is padded to the full 11. Columns therefore line up only when the font gives
            // ASCII one fixed width and the other characters twice that.
            int pointWidth = pointHeader.Length + 3 + CountWideChars(pointHeader);
            int positiveYWidth = positiveYHeader.Length + 3 + CountWideChars(positiveYHeader);
            int xWidth = xHeader.Length + 3 + CountWideChars(xHeader);
            int negativeYWidth = negativeYHeader.Length + 3 + CountWideChars(negativeYHeader);

            var textBlocks = new List<TextBlock>
            {
                new TextBlock
                {
                    Text = "= = = = = " + App.GetResource("LR_Print_TwoAxisCorrectionData") + " = = = = =",
                    FontFamily = _printFont,
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(60, 0, 60, 0)
                },
                new TextBlock
                {
                    Text = pointHeader.PadLeft(pointWidth - CountWideChars(pointHeader))
                        + positiveYHeader.PadLeft(positiveYWidth - CountWideChars(positiveYHeader))
                        + xHeader.PadLeft(xWidth - CountWideChars(xHeader))
                        + negativeYHeader.PadLeft(negativeYWidth - CountWideChars(negativeYHeader)),
                    FontFamily = _printFont,
                    Margin = new Thickness(60, 0, 60, 0)
                }
            };

            // One line per point; point 7, for example, prints as [007] followed by its three
            // values at three decimals, each right-aligned to its column.
            for (int i = 0; i < _results.TwoAxisZero.GetLength(1); i++)
            {
                string index = $"[{i:D3}]";
                textBlocks.Add(new TextBlock
                {
                    Text = index.PadLeft(pointWidth)
                        + _results.TwoAxisZero[0, i].ToString("F3").PadLeft(positiveYWidth)
                        + _results.TwoAxisZero[1, i].ToString("F3").PadLeft(xWidth)
                        + _results.TwoAxisZero[2, i].ToString("F3").PadLeft(negativeYWidth),
                    FontFamily = _printFont,
                    Margin = new Thickness(60, 0, 60, 0)
                });
            }

            // An empty line separates this table from the measurement table that follows.
            textBlocks.Add(new TextBlock { Margin = new Thickness(60, 0, 60, 0) });
            return textBlocks;
        }

        /// <summary>
        /// Prints the computed data table with columns for point index, measured value, cumulative
        /// height, start-end-zero deviation and minimum-zone deviation, using the same width and
        /// padding rule as the correction table.
        /// </summary>
        private List<TextBlock> CreateMeasureDataTextBlocks()
        {
            string pointHeader = App.GetResource("LR_Print_MeasPoint");
            string valueHeader = App.GetResource("LR_Print_MeasValue") + "[mm/M]";
            string heightHeader = App.GetResource("LR_St_CumulativeHeight") + "[um]";
            string sideZeroHeader = App.GetResource("LR_St_StartEndZero") + "[um]";
            string minZoneHeader = App.GetResource("LR_St_MinZoneMethod") + "[um]";

            int pointWidth = pointHeader.Length + 3 + CountWideChars(pointHeader);
            int valueWidth = valueHeader.Length + 3 + CountWideChars(valueHeader);
            int heightWidth = heightHeader.Length + 3 + CountWideChars(heightHeader);
            int sideZeroWidth = sideZeroHeader.Length + 3 + CountWideChars(sideZeroHeader);
            int minZoneWidth = minZoneHeader.Length + 3 + CountWideChars(minZoneHeader);

            var textBlocks = new List<TextBlock>
            {
                new TextBlock
                {
                    Text = "= = = = = " + App.GetResource("LR_Meas_CalcData") + " = = = = =",
                    FontFamily = _printFont,
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(60, 0, 60, 0)
                },
                new TextBlock
                {
                    Text = $"{pointHeader.PadLeft(pointWidth - CountWideChars(pointHeader))}"
                        + $"{valueHeader.PadLeft(valueWidth - CountWideChars(valueHeader))}"
                        + $"{heightHeader.PadLeft(heightWidth - CountWideChars(heightHeader))}"
                        + $"{sideZeroHeader.PadLeft(sideZeroWidth - CountWideChars(sideZeroHeader))}"
                        + $"{minZoneHeader.PadLeft(minZoneWidth - CountWideChars(minZoneHeader))}",
                    FontFamily = _printFont,
                    Margin = new Thickness(60, 0, 60, 0)
                }
            };

            // The line count comes from MinimumZone, so TotalHeight and SideZero must be at least
            // that long, and MeasuredData needs at least one entry fewer.
            for (int i = 0; i < _results.MinimumZone.GetLength(0); i++)
            {
                string index = $"[{i:D3}]";
                // The first line has a blank measured cell, and line i shows reading i - 1. With
                // 11 MinimumZone entries, lines [000] to [010] are printed, and readings 0 to 9
                // fill lines [001] to [010].
                string measured = i > 0 ? _userInput.MeasuredData[i - 1].ToString("F2") : "";
                textBlocks.Add(new TextBlock
                {
                    Text = $"{index.PadLeft(pointWidth)}"
                        + $"{measured.PadLeft(valueWidth)}"
                        + $"{_results.TotalHeight[i].ToString("F2").PadLeft(heightWidth)}"
                        + $"{_results.SideZero[i].ToString("F2").PadLeft(sideZeroWidth)}"
                        + $"{_results.MinimumZone[i].ToString("F2").PadLeft(minZoneWidth)}",
                    FontFamily = _printFont,
                    Margin = new Thickness(60, 0, 60, 0)
                });
            }

            return textBlocks;
        }

        /// <summary>
        /// Splits contentsGrid's children across page grids in insertion order without cutting any
        /// element. Each child is measured with unlimited space to get its natural height, and then
        /// a clone is added to the current page. When the next child would push the running height
        /// past maxPageHeight, the page is closed and a new one is started, so that element moves
        /// whole to the next page.
        /// </summary>
        private static List<Grid> PaginateGrid(Grid contentsGrid, double maxPageHeight)
        {
            // Each page grid starts with a fixed 19-unit row at the top; clones go into the auto
            // rows added after it.
            Grid CreateEmptyGrid()
            {
                var grid = new Grid { Width = WidthPerPage, Margin = new Thickness(0) };
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(19) });
                return grid;
            }

            var pages = new List<Grid>();
            Grid currentPage = CreateEmptyGrid();
            // Height counted on every page before any content is added.
            double topOffset = 10;
            double currentHeight = topOffset;

            foreach (UIElement child in contentsGrid.Children)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double childHeight = child.DesiredSize.Height;

                // Example: at a running height of 990, a 20-unit line gives 1010, above the 1006
                // passed by GeneratePages, so it starts the next page, whose height becomes 10 +
                // 20 = 30.
                if (currentHeight + childHeight > maxPageHeight)
                {
                    pages.Add(currentPage);
                    currentPage = CreateEmptyGrid();
                    currentHeight = topOffset;
                }

                // The original is still a child of contentsGrid and an element can have only one
                // parent, so a XAML copy goes on the page. The copy keeps only properties
                // XamlWriter can serialize, so bindings and event handlers are not carried over.
                UIElement clone = CloneElement(child);
                int rowIndex = currentPage.RowDefinitions.Count;
                currentPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // This overrides the Grid.Row value copied over from contentsGrid in the XAML.
                Grid.SetRow(clone, rowIndex);
                currentPage.Children.Add(clone);
                // The running height uses the measured original, not the clone.
                currentHeight += child.DesiredSize.Height;
            }

            // With no children at all, no page grid is returned and the document ends up with no
            // pages.
            if (currentPage.Children.Count > 0)
            {
                pages.Add(currentPage);
            }

            return pages;
        }

        /// <summary>
        /// Lays one page grid out at the top of a full-size canvas and adds the page-number footer
        /// below it.
        /// </summary>
        private FixedPage CreatePageFromGrid(Grid pageGrid, int pageNumber, int totalPages)
        {
            var fixedPage = new FixedPage { Width = WidthPerPage, Height = HeightPerPage };
            var canvas = new Canvas { Width = WidthPerPage, Height = HeightPerPage };

            // The grid is measured against 1036 units of height and arranged at its desired height
            // from the top of the page.
            double contentHeight = 1036;
            pageGrid.Measure(new Size(WidthPerPage, contentHeight));
            pageGrid.Arrange(new Rect(0, 0, WidthPerPage, pageGrid.DesiredSize.Height));
            Canvas.SetTop(pageGrid, 0);
            canvas.Children.Add(pageGrid);

            // Shows the page number over the total, such as "2 / 3", centred across the full page
            // width.
            var pageNumberText = new TextBlock
            {
                Text = $"{pageNumber} / {totalPages}",
                FontFamily = _printFont,
                FontSize = 12,
                Width = WidthPerPage,
                TextAlignment = TextAlignment.Center
            };
            // Placed at 1038.5 units, below the 1036-unit content area.
            Canvas.SetTop(pageNumberText, 1038.5);
            Canvas.SetLeft(pageNumberText, 0);
            canvas.Children.Add(pageNumberText);

            fixedPage.Children.Add(canvas);
            return fixedPage;
        }

        /// <summary>
        /// Paginates first, so the total page count is known before any footer is written.
        /// </summary>
        private List<FixedPage> GeneratePages(Grid contentsGrid)
        {
            var pages = new List<FixedPage>();
            // Content limit per page; with the 10-unit start height counted in, a page's content
            // stays within the 1036 units CreatePageFromGrid measures against.
            double maxPageHeight = 1006;
            List<Grid> pageGrids = PaginateGrid(contentsGrid, maxPageHeight);
            for (int i = 0; i < pageGrids.Count; i++)
            {
                pages.Add(CreatePageFromGrid(pageGrids[i], i + 1, pageGrids.Count));
            }
            return pages;
        }

        /// <summary>
        /// Copies an element by writing it to XAML and parsing it back; a null input returns null.
        /// Images survive the round trip only when their source can be written as a URI, as with
        /// the chart image reloaded from its file.
        /// </summary>
        private static T CloneElement<T>(T source) where T : UIElement
        {
            if (source == null)
            {
                return default;
            }
            string xaml = XamlWriter.Save(source);
            return (T)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));
        }

        /// <summary>
        /// Works like CloneElement but rebuilds images directly. A BitmapImage with a UriSource is
        /// reloaded from that URI into a frozen copy that keeps only width, height and margin, and
        /// a BitmapImage without one yields null. Other elements go through the XAML round trip,
        /// with both readers disposed afterwards.
        /// </summary>
        private static UIElement CloneVisualElementSafe(UIElement source)
        {
            if (source is Image image && image.Source is BitmapImage bitmap)
            {
                var copy = new BitmapImage();
                copy.BeginInit();
                copy.CacheOption = BitmapCacheOption.OnLoad;
                if (bitmap.UriSource != null)
                {
                    copy.UriSource = bitmap.UriSource;
                }
                else
                {
                    return null;
                }
                copy.EndInit();
                copy.Freeze();

                return new Image
                {
                    Source = copy,
                    Width = image.Width,
                    Height = image.Height,
                    Margin = image.Margin
                };
            }

            using (var stringReader = new StringReader(XamlWriter.Save(source)))
            using (var xmlReader = XmlReader.Create(stringReader))
            {
                return (UIElement)XamlReader.Load(xmlReader);
            }
        }

        /// <summary>
        /// Renders a WPF element into a bitmap by hosting it in a borderless window, which gives it
        /// a presentation source and a layout pass.
        /// </summary>
        private static async Task<RenderTargetBitmap> CaptureToBitmapAsync(FrameworkElement element, int displayWidth, int displayHeight, int scaleFactor = 1, int delayMs = 100)
        {
            var hiddenWindow = new Window
            {
                Width = displayWidth,
                Height = displayHeight,
                Visibility = Visibility.Hidden,
                Content = element,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ShowInTaskbar = false,
                Background = Brushes.Transparent
            };

            try
            {
                hiddenWindow.Show();
                // The wait lets dispatcher work queued by showing the window, such as the
                // element's first layout and drawing, run before the capture.
                await Task.Delay(delayMs);

                // The element keeps its display size and the bitmap DPI is scaled up instead.
                // The pixel count grows by scaleFactor in each direction, while the bitmap still
                // measures displayWidth by displayHeight units.
                int width = displayWidth * scaleFactor;
                int height = displayHeight * scaleFactor;
                element.Width = displayWidth;
                element.Height = displayHeight;
                element.Measure(new Size(displayWidth, displayHeight));
                element.Arrange(new Rect(0, 0, displayWidth, displayHeight));
                element.UpdateLayout();

                var bitmap = new RenderTargetBitmap(width, height, 96 * scaleFactor, 96 * scaleFactor, PixelFormats.Pbgra32);
                bitmap.Render(element);
                return bitmap;
            }
            finally
            {
                // The window is closed even when rendering throws.
                hiddenWindow.Close();
            }
        }

        /// <summary>
        /// Renders the two-axis 3D view to a bitmap. It shows a light grey viewport with red X and
        /// blue Z arrows of 100 units from the origin, the reference path from PointsRef in dark
        /// grey, and the PointsX and PointsY paths in orange-red and steel blue.
        /// </summary>
        private async Task<RenderTargetBitmap> RenderHelixToBitmapAsync(double width, double height)
        {
            var viewport = new HelixViewport3D
            {
                Width = width,
                Height = height,
                Background = Brushes.LightGray,
                ShowCoordinateSystem = false,
                ShowViewCube = false
            };
            viewport.Camera = new PerspectiveCamera
            {
                Position = new Point3D(150, -200, 150),
                LookDirection = new Vector3D(-150, 170, -150),
                UpDirection = new Vector3D(0, 0, 1),
                FieldOfView = 45
            };
            viewport.Children.Add(new SunLight());

            // This camera is the one in effect when the bitmap is taken, since it replaces the one
            // assigned above.
            viewport.Camera = new PerspectiveCamera
            {
                Position = new Point3D(-220, -545, 195),
                LookDirection = new Vector3D(405, 555, -190),
                UpDirection = new Vector3D(0.35, 0.5, 0.8)
            };

            viewport.Children.Add(new ArrowVisual3D
            {
                Point1 = new Point3D(0, 0, 0),
                Point2 = new Point3D(100, 0, 0),
                Diameter = 3,
                Fill = Brushes.Red
            });
            viewport.Children.Add(new ArrowVisual3D
            {
                Point1 = new Point3D(0, 0, 0),
                Point2 = new Point3D(0, 0, 100),
                Diameter = 3,
                Fill = Brushes.Blue
            });
            // LinesVisual3D thickness is in screen pixels, so these line widths stay the same
            // whatever the camera distance.
            viewport.Children.Add(new LinesVisual3D
            {
                Thickness = 3,
                Color = Colors.DarkGray,
                Points = PointsRef
            });
            viewport.Children.Add(new LinesVisual3D
            {
                Thickness = 5,
                Color = Colors.OrangeRed,
                Points = PointsX
            });
            viewport.Children.Add(new LinesVisual3D
            {
                Thickness = 5,
                Color = Colors.SteelBlue,
                Points = PointsY
            });

            // The white host grid gives the capture a fixed size and an opaque background.
            var hostGrid = new Grid
            {
                Width = width,
                Height = height,
                Background = Brushes.White
            };
            hostGrid.Children.Add(viewport);

            // The window is placed far off-screen, so it can be shown and rendered without
            // appearing in view.
            var window = new Window
            {
                Width = width,
                Height = height,
                Content = hostGrid,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                AllowsTransparency = false,
                Left = -10000,
                Top = -10000
            };
            window.Show();

            hostGrid.Measure(new Size(width, height));
            hostGrid.Arrange(new Rect(0, 0, width, height));
            hostGrid.UpdateLayout();

            // Yielding twice at Render priority lets pending layout and render passes run, so the
            // viewport has drawn its content before the capture.
            await Dispatcher.Yield(DispatcherPriority.Render);
            await Dispatcher.Yield(DispatcherPriority.Render);

            // At 96 DPI pixels equal units; the casts drop any fractional part of the size.
            var bitmap = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(hostGrid);
            window.Close();
            return bitmap;
        }

        /// <summary>
        /// Returns the smallest and largest value in one pass and throws ArgumentException for a
        /// null or empty array. A single element is returned as both results. If the first element
        /// is NaN, both results stay NaN, because every comparison with NaN is false.
        /// </summary>
        private static (double Min, double Max) FindMinMax(double[] array)
        {
            if (array == null || array.Length == 0)
            {
                throw new ArgumentException("Array is empty.");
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
        /// Rounds a value up to the next multiple: 7.4 with multiple 5 gives 10, and 10 stays 10.
        /// Any value up to 1, negatives included, returns 1 before any rounding, and a multiple of
        /// 0 gives the plain ceiling.
        /// </summary>
        private static int RoundUpToNearest(double value, int multiple)
        {
            if (multiple == 0)
            {
                return (int)Math.Ceiling(value);
            }
            if (value <= 1)
            {
                return 1;
            }
            return (int)(Math.Ceiling(value / multiple) * multiple);
        }

        /// <summary>
        /// Counts UTF-16 code units above 127, which the table code treats as taking two cells
        /// each; a character outside the Basic Multilingual Plane counts twice because it is two
        /// code units.
        /// </summary>
        private static int CountWideChars(string text)
        {
            int count = 0;
            foreach (char c in text)
            {
                if (c > 127)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
