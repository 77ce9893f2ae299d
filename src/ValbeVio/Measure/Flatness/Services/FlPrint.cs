/*
 * Builds a portrait, paginated print report of a flatness measurement and sends it to the printer
 * picked in the dialog. PrintStart builds one tall Grid whose children are, in order, a logo, the
 * measurement info and error block, the plane graph canvas, the raw measured value lines and the
 * calculated result lines; each piece reads _flInfo, _results and DisplayOption. CreateCanvas has
 * to run before CreateResultDataTextBlocks, because it creates _planeGraph and stores the marked
 * values that the result table reads. GeneratePages then splits the Grid's children by measured
 * height across fixed 816 by 1056 pages, copying each child through XAML, and adds a page-number
 * footer to each page. OpenDialog and PrintStart share one PrintDialog, so the printer chosen in
 * the dialog is the one that prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValbeVio.Enums;
using ValbeVio.Measure.Flatness.Models;
using System.Xml;

namespace ValbeVio.Measure.Flatness.Services
{
    /// <summary>
    /// One PrintDialog lives as long as the instance, so the printer and ticket set in OpenDialog
    /// carry into PrintStart.
    /// </summary>
    internal class FlPrint
    {
        // Dependencies
        private readonly FlInfo _flInfo;
        /// <summary>
        /// Supplies the raw BaseData arrays and the three calculated result sets (ThreePointZero,
        /// EqualDiagonal, MinimumZone) that DisplayOption picks from.
        /// </summary>
        private readonly ResultsModel _results;

        // Objects
        private PlaneGraph _planeGraph;
        /// <summary>
        /// Shared by OpenDialog and PrintStart: the printer and portrait ticket set in the dialog
        /// also give the printable area used as the document page size.
        /// </summary>
        private readonly PrintDialog _printDialog;

        public bool IsDrawAsCenterZero { get; set; } = false;
        /// <summary>
        /// Chooses which result set feeds the info block, the graph and the result table.
        /// CornerZeroReference reads ThreePointZero. A value outside the three handled options
        /// makes the switches in CreateMeasureInfoGrid and CreateResultDataTextBlocks throw.
        /// </summary>
        public FlGraphDisplayOption DisplayOption { get; set; } = FlGraphDisplayOption.MinimumZone;
        public bool IsDrawHeightBar { get; set; } = true;
        public bool IsDrawMeasuredLine { get; set; } = true;
        public bool IsReferencePlane { get; set; } = true;

        // CONSTANTS
        private const double WidthPerPage = 816.0;
        /// <summary>
        /// Sizes in WPF device-independent units of 1/96 inch, so 816 by 1056 is 8.5 by 11 inches.
        /// The content grid, each page grid's width and every FixedPage use them.
        /// </summary>
        private const double HeightPerPage = 1056.0;
        /// <summary>
        /// Every TextBlock uses this face. The tables pad their cells with spaces, so the columns
        /// line up only if every character prints at the same width.
        /// </summary>
        private const string PrintFont = "MS Gothic";

        /// <summary>
        /// Only stores the inputs and creates the dialog; nothing is laid out or printed until
        /// PrintStart.
        /// </summary>
        public FlPrint(FlInfo flInfo, ResultsModel flResultData)
        {
            _flInfo = flInfo;
            _results = flResultData;
            _printDialog = new();
        }

        /// <summary>
        /// Sets portrait on the ticket before the dialog opens. ShowDialog returns a nullable bool,
        /// so a cancelled or closed dialog gives false and only a confirmed one gives true.
        /// </summary>
        public bool OpenDialog()
        {
            _printDialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Portrait;
            return _printDialog.ShowDialog() == true;
        }

        public void PrintStart()
        {
            // The paginator page size is the selected printer's printable area, while each
            // FixedPage added below is a fixed 816 by 1056.
            FixedDocument fixedDoc = new()
            {
                DocumentPaginator = { PageSize = new Size(_printDialog.PrintableAreaWidth, _printDialog.PrintableAreaHeight) },
            };

            // This grid only holds the pieces. PaginateGrid reads its Children in insertion order
            // and gives each copy its own row, so the order of the Add calls below decides the
            // printed order, not the Grid.SetRow values.
            Grid contentsGrid = new()
            {
                Width = WidthPerPage,
                Height = HeightPerPage
            };

            #region contentsGrid
            // Six Auto rows. The row numbers set on the children matter only while they sit in
            // this grid.
            contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            // The logo is loaded from the application's resources through a pack URI and scaled to
            // 364 units wide.
            Image resultImage = new()
            {
                Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/Images/logo_combination_mark.png")),
                Width = 364
            };
            Grid.SetRow(resultImage, 0);
            contentsGrid.Children.Add(resultImage);

            // Info block: title, work and length details and the calculated value, plus the error
            // details when the chosen result set has a center value.
            Grid measuringInfoGrid = CreateMeasureInfoGrid();
            Grid.SetColumn(measuringInfoGrid, 0);
            contentsGrid.Children.Add(measuringInfoGrid);

            // Must come before CreateResultDataTextBlocks, because it creates _planeGraph and sets
            // the marked values that method prints.
            Canvas planeGraph = CreateCanvas();
            contentsGrid.Children.Add(planeGraph);

            // One TextBlock per printed line, so pagination can break the raw value table between
            // any two lines.
            var measuredDataTextBlocks = CreateMeasureDataTextBlocks();
            foreach (var textBlock in measuredDataTextBlocks)
            {
                Grid.SetRow(textBlock, 4);
                contentsGrid.Children.Add(textBlock);
            }

            var resultDataTextBlocks = CreateResultDataTextBlocks();
            foreach (var textBlock in resultDataTextBlocks)
            {
                Grid.SetRow(textBlock, 5);
                contentsGrid.Children.Add(textBlock);
            }
            #endregion

            // Splits the children into page-sized groups and wraps each group in a numbered
            // FixedPage.
            List<FixedPage> fixedPages = GeneratePages(contentsGrid);

            foreach (var page in fixedPages)
            {
                PageContent pageContent = new();
                pageContent.AddChild(page);
                fixedDoc.Pages.Add(pageContent);
            }

            // Prints on the printer chosen in the dialog; the string is the job description.
            _printDialog.PrintDocument(fixedDoc.DocumentPaginator, "Printing");
        }

        /// <summary>
        /// Builds a four-row container: row 0 holds the bold title, row 1 a two-column label and
        /// value grid, and rows 2 and 3 the error title, its description and the diagonal, vertical
        /// and horizontal center values. Labels and values both take their rows from currentRow, so
        /// each label sits beside its value. The diagonal length row goes into both columns or
        /// neither, which keeps the columns aligned. If the chosen result set has no center string,
        /// the method returns after rows 0 and 1.
        /// </summary>
        private Grid CreateMeasureInfoGrid()
        {
            Grid containerGrid = new()
            {
                Margin = new Thickness(60, 20, 20, 0)
            };
            Grid measuredResultGrid = new();
            Grid measuredSettingInfoGrid = new();
            Grid errorDetailsGrid = new()
            {
                Margin = new Thickness(0, 30, 20, 0)
            };
            Grid diagonalIntersectionGrid = new();

            int currentRow = 0;
            for (int i = 0; i < 4; i++)
            {
                containerGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            }

            // Ten rows, more than the seven label and value pairs placed below, or eight with the
            // diagonal row.
            for (int i = 0; i < 10; i++) {
                measuredSettingInfoGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            }

            measuredSettingInfoGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            measuredSettingInfoGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            var txt_measureSettingTitle = new TextBlock()
            {
                Text = $"= = = = = {App.GetResource("LR_Fl_MeasFlatness")} = = = = =",
                FontFamily = new FontFamily(PrintFont),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
            };
            var txt_measureDate = new TextBlock() { Text = App.GetResource("LR_File_DateSaved") ?? "", FontFamily = new FontFamily(PrintFont) };
            var txt_workpiece = new TextBlock()
            {
                Text = App.GetResource("LR_Meas_WorkpieceName") ?? "",
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_workpieceNo = new TextBlock()
            {
                Text = App.GetResource("LR_Meas_WorkpieceNumber") ?? "",
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_worker = new TextBlock()
            {
                Text = App.GetResource("LR_Meas_Measurer") ?? "",
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_totalLength_H = new TextBlock()
            {
                Text = App.GetResource("LR_Meas_TotalHorizontalLength") ?? "",
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_totalLength_V = new TextBlock()
            {
                Text = App.GetResource("LR_Meas_TotalVerticalLength") ?? "",
                FontFamily = new FontFamily(PrintFont)
            };
            // These stay null unless the method measures diagonals. Every later use checks for
            // null, so a diagonal label never appears without its value.
            TextBlock? txt_totalLength_D = null;
            TextBlock? txt_dataResult_D = null;
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                txt_totalLength_D = new TextBlock()
                {
                    Text = App.GetResource("LR_Meas_TotalDiagonalLength") ?? "",
                    FontFamily = new FontFamily(PrintFont)
                };
                // Prints length, pitch and split; for example a length of 500, pitch 50 and split
                // 10 gives "：500[mm] ( 50[mm] * 10 )".
                txt_dataResult_D = new TextBlock()
                {
                    Text = $"：{_flInfo.DirectionInfoD.Length}[mm] ( {_flInfo.DirectionInfoD.Pitch}[mm] * {_flInfo.DirectionInfoD.Split} )",
                    FontFamily = new FontFamily(PrintFont)
                };
            }
            // The label follows DisplayOption: flatness for minimum zone, maximum deviation for
            // the other two methods. This matches the value chosen in
            // txt_dataResult_CalculatedResult.
            var txt_calculatedResult = new TextBlock()
            {
                Text = DisplayOption == FlGraphDisplayOption.MinimumZone
                    ? App.GetResource("LR_Fl_Flatness")
                    : App.GetResource("LR_St_MaxDeviation"),
                FontFamily = new FontFamily(PrintFont)
            };

            var txt_dataResult_MeasureDate = new TextBlock() { Text = "：" + _flInfo.WorkInfo.MeasureDate, FontFamily = new FontFamily(PrintFont) };
            var txt_dataResult_WorkName = new TextBlock()
            {
                Text = "：" + _flInfo.WorkInfo.WorkName,
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_dataResult_WorkNumber = new TextBlock()
            {
                Text = "：" + _flInfo.WorkInfo.WorkNumber,
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_dataResult_Measurer = new TextBlock()
            {
                Text = "：" + _flInfo.WorkInfo.Measurer,
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_dataResult_TotalLength_H = new TextBlock()
            {
                Text = $"：{_flInfo.DirectionInfoX.Length}[mm] ( {_flInfo.DirectionInfoX.Pitch}[mm] * {_flInfo.DirectionInfoX.Split} )",
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_dataResult_TotalLength_V = new TextBlock()
            {
                Text = $"：{_flInfo.DirectionInfoY.Length}[mm] ( {_flInfo.DirectionInfoY.Pitch}[mm] * {_flInfo.DirectionInfoY.Split} )",
                FontFamily = new FontFamily(PrintFont)
            };
            // Two decimals in micrometres, so 3.456 prints as "：3.46[um]". CornerZeroReference and
            // EqualDiagonal print TallestDifference and MinimumZone prints Flatness; any other
            // option throws, which stops PrintStart.
            var txt_dataResult_CalculatedResult = new TextBlock()
            {
                Text = DisplayOption switch
                {
                    FlGraphDisplayOption.CornerZeroReference => $"：{_results.ThreePointZero.TallestDifference:F2}[um]",
                    FlGraphDisplayOption.EqualDiagonal => $"：{_results.EqualDiagonal.TallestDifference:F2}[um]",
                    FlGraphDisplayOption.MinimumZone => $"：{_results.MinimumZone.Flatness:F2}[um]",
                    _ => throw new Exception()
                },
                FontFamily = new FontFamily(PrintFont)
            };


            // The title sits alone in measuredResultGrid, so its row does not use currentRow.
            Grid.SetRow(txt_measureSettingTitle, 0);
            // Without diagonals the labels fill rows 0 to 6, with the calculated result in row 6.
            // With diagonals the diagonal length takes row 6 and the result moves to row 7.
            Grid.SetRow(txt_measureDate, currentRow++);
            Grid.SetRow(txt_workpiece, currentRow++);
            Grid.SetRow(txt_workpieceNo, currentRow++);
            Grid.SetRow(txt_worker, currentRow++);
            Grid.SetRow(txt_totalLength_H, currentRow++);
            Grid.SetRow(txt_totalLength_V, currentRow++);
            if (txt_totalLength_D is not null)
            {
                Grid.SetRow(txt_totalLength_D, currentRow++);
            }
            Grid.SetRow(txt_calculatedResult, currentRow++);

            // Reset so each value lands in the same row as its label.
            currentRow = 0;
            Grid.SetRow(txt_dataResult_MeasureDate, currentRow++);
            Grid.SetRow(txt_dataResult_WorkName, currentRow++);
            Grid.SetRow(txt_dataResult_WorkNumber, currentRow++);
            Grid.SetRow(txt_dataResult_Measurer, currentRow++);
            Grid.SetRow(txt_dataResult_TotalLength_H, currentRow++);
            Grid.SetRow(txt_dataResult_TotalLength_V, currentRow++);
            if (txt_dataResult_D is not null)
            {
                Grid.SetRow(txt_dataResult_D, currentRow++);
            }
            Grid.SetRow(txt_dataResult_CalculatedResult, currentRow++);

            // In the container, the title grid is row 0 and the label and value grid is row 1.
            Grid.SetRow(measuredResultGrid, 0);
            Grid.SetRow(measuredSettingInfoGrid, 1);

            // Values go in column 1 and labels keep the default column 0. Both columns are Auto,
            // so each takes the width of its widest entry.
            Grid.SetColumn(txt_dataResult_MeasureDate, 1);
            Grid.SetColumn(txt_dataResult_WorkName, 1);
            Grid.SetColumn(txt_dataResult_WorkNumber, 1);
            Grid.SetColumn(txt_dataResult_Measurer, 1);
            Grid.SetColumn(txt_dataResult_TotalLength_H, 1);
            Grid.SetColumn(txt_dataResult_TotalLength_V, 1);
            if (txt_dataResult_D is not null)
            {
                Grid.SetColumn(txt_dataResult_D, 1);
            }
            Grid.SetColumn(txt_dataResult_CalculatedResult, 1);

            measuredResultGrid.Children.Add(txt_measureSettingTitle);

            measuredSettingInfoGrid.Children.Add(txt_measureDate);
            measuredSettingInfoGrid.Children.Add(txt_workpiece);
            measuredSettingInfoGrid.Children.Add(txt_workpieceNo);
            measuredSettingInfoGrid.Children.Add(txt_worker);
            measuredSettingInfoGrid.Children.Add(txt_totalLength_H);
            measuredSettingInfoGrid.Children.Add(txt_totalLength_V);
            if (txt_totalLength_D is not null)
            {
                measuredSettingInfoGrid.Children.Add(txt_totalLength_D);
            }
            measuredSettingInfoGrid.Children.Add(txt_calculatedResult);

            measuredSettingInfoGrid.Children.Add(txt_dataResult_MeasureDate);
            measuredSettingInfoGrid.Children.Add(txt_dataResult_WorkName);
            measuredSettingInfoGrid.Children.Add(txt_dataResult_WorkNumber);
            measuredSettingInfoGrid.Children.Add(txt_dataResult_Measurer);
            measuredSettingInfoGrid.Children.Add(txt_dataResult_TotalLength_H);
            measuredSettingInfoGrid.Children.Add(txt_dataResult_TotalLength_V);
            if (txt_dataResult_D is not null)
            {
                measuredSettingInfoGrid.Children.Add(txt_dataResult_D);
            }
            measuredSettingInfoGrid.Children.Add(txt_dataResult_CalculatedResult);

            containerGrid.Children.Add(measuredResultGrid);
            containerGrid.Children.Add(measuredSettingInfoGrid);

            // Uses the same result set as the rest of the block. A null center string skips the
            // whole error section.
            var center = DisplayOption switch
            {
                FlGraphDisplayOption.CornerZeroReference => _results.ThreePointZero.CenterD_String,
                FlGraphDisplayOption.EqualDiagonal => _results.EqualDiagonal.CenterD_String,
                FlGraphDisplayOption.MinimumZone => _results.MinimumZone.CenterD_String,
                _ => throw new Exception()
            };

            // The early return leaves container rows 2 and 3 without children, and Auto rows with
            // no children take no height.
            if (center == null) return containerGrid;

            //Error details
            errorDetailsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            errorDetailsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            diagonalIntersectionGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            diagonalIntersectionGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            diagonalIntersectionGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            diagonalIntersectionGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            diagonalIntersectionGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            var txt_measureError_Title = new TextBlock()
            {
                Text = $"= = = = = {App.GetResource("LR_Meas_Error")} = = = = =",
                FontFamily = new FontFamily(PrintFont),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
            };
            var txt_measureError_Description = new TextBlock() { Text = App.GetResource("LR_Fl_MeasError2"), FontFamily = new FontFamily(PrintFont) };
            var txt_diagonal = new TextBlock()
            {
                Text = App.GetResource("LR_Fl_DiagonalIntersection"),
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_measureError_Vertical = new TextBlock()
            {
                Text = App.GetResource("LR_Fl_VerticalCenterMeas"),
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_horizontal = new TextBlock()
            {
                Text = App.GetResource("LR_Fl_HorizontalCenterMeas"),
                FontFamily = new FontFamily(PrintFont)
            };

            // The center strings are printed as the result set formats them, followed by " [um]".
            var txt_diag = new TextBlock()
            {
                Text = DisplayOption switch
                {
                    FlGraphDisplayOption.CornerZeroReference => $"：{_results.ThreePointZero.CenterD_String} [um]",
                    FlGraphDisplayOption.EqualDiagonal => $"：{_results.EqualDiagonal.CenterD_String} [um]",
                    FlGraphDisplayOption.MinimumZone => $"：{_results.MinimumZone.CenterD_String} [um]",
                    _ => throw new Exception()
                },
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_vertical = new TextBlock()
            {
                Text = DisplayOption switch
                {
                    FlGraphDisplayOption.CornerZeroReference => $"：{_results.ThreePointZero.CenterY_String} [um]",
                    FlGraphDisplayOption.EqualDiagonal => $"：{_results.EqualDiagonal.CenterY_String} [um]",
                    FlGraphDisplayOption.MinimumZone => $"：{_results.MinimumZone.CenterY_String} [um]",
                    _ => throw new Exception()
                },
                FontFamily = new FontFamily(PrintFont)
            };
            var txt_horizontalResult = new TextBlock()
            {
                Text = DisplayOption switch
                {
                    FlGraphDisplayOption.CornerZeroReference => $"：{_results.ThreePointZero.CenterX_String} [um]",
                    FlGraphDisplayOption.EqualDiagonal => $"：{_results.EqualDiagonal.CenterX_String} [um]",
                    FlGraphDisplayOption.MinimumZone => $"：{_results.MinimumZone.CenterX_String} [um]",
                    _ => throw new Exception()
                },
                FontFamily = new FontFamily(PrintFont)
            };

            Grid.SetRow(txt_measureError_Title, 0);
            Grid.SetRow(txt_measureError_Description, 1);

            // Each label shares a row with its value: diagonal in row 0, vertical in row 1,
            // horizontal in row 2. currentRow moves on only after both are placed.
            currentRow = 0;
            Grid.SetRow(txt_diagonal, currentRow);
            Grid.SetRow(txt_diag, currentRow++);
            Grid.SetRow(txt_measureError_Vertical, currentRow);
            Grid.SetRow(txt_vertical, currentRow++);
            Grid.SetRow(txt_horizontal, currentRow);
            Grid.SetRow(txt_horizontalResult, currentRow);

            // Error title and description go in container row 2, and the three center values in
            // row 3.
            Grid.SetRow(errorDetailsGrid, 2);
            Grid.SetRow(diagonalIntersectionGrid, 3);

            Grid.SetColumn(txt_diag, 1);
            Grid.SetColumn(txt_vertical, 1);
            Grid.SetColumn(txt_horizontalResult, 1);

            errorDetailsGrid.Children.Add(txt_measureError_Title);
            errorDetailsGrid.Children.Add(txt_measureError_Description);

            diagonalIntersectionGrid.Children.Add(txt_diagonal);
            diagonalIntersectionGrid.Children.Add(txt_measureError_Vertical);
            diagonalIntersectionGrid.Children.Add(txt_horizontal);
            diagonalIntersectionGrid.Children.Add(txt_diag);
            diagonalIntersectionGrid.Children.Add(txt_vertical);
            diagonalIntersectionGrid.Children.Add(txt_horizontalResult);

            containerGrid.Children.Add(errorDetailsGrid);
            containerGrid.Children.Add(diagonalIntersectionGrid);

            return containerGrid;
        }

        /// <summary>
        /// Draws the plane graph on a 600 by 400 canvas. The reference plane is drawn first; then
        /// the chosen result set's original and marked values are given to PlaneGraph before
        /// DrawMeasuredPlane renders them. max and min start as NaN and go by reference into both
        /// MarkMinMax calls, so the diagonal call receives whatever the XY call left in them.
        /// </summary>
        private Canvas CreateCanvas()
        {
            Canvas planeGraph = new() { Width = 600, Height = 400 };

            _planeGraph = new PlaneGraph(planeGraph, _flInfo)
            {
                IndicatorScale = 2,
            };
            _planeGraph.DrawReferencePlane();

            double max = double.NaN, min = double.NaN;

            // Each branch sets the same properties from one result set. MarkedValuesD is set only
            // for diagonal methods, the same test CreateResultDataTextBlocks uses before reading
            // it.
            if (DisplayOption == FlGraphDisplayOption.MinimumZone)
            {
                _planeGraph.OriginalValuesXY = _results.MinimumZone.DataXY;
                _planeGraph.OriginalValuesD = _results.MinimumZone.DataD;
                _planeGraph.MarkedValuesXY = FlatnessCalculation.MarkMinMax(_results.MinimumZone.DataXY_String, ref max, ref min);
                if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                {
                    _planeGraph.MarkedValuesD = FlatnessCalculation.MarkMinMax(_results.MinimumZone.DataD_String, ref max, ref min);
                }
            }
            else if (DisplayOption == FlGraphDisplayOption.CornerZeroReference)
            {
                _planeGraph.OriginalValuesXY = _results.ThreePointZero.DataXY;
                _planeGraph.OriginalValuesD = _results.ThreePointZero.DataD;
                _planeGraph.MarkedValuesXY = FlatnessCalculation.MarkMinMax(_results.ThreePointZero.DataXY_String, ref max, ref min);
                if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                {
                    _planeGraph.MarkedValuesD = FlatnessCalculation.MarkMinMax(_results.ThreePointZero.DataD_String, ref max, ref min);
                }
            }
            else if (DisplayOption == FlGraphDisplayOption.EqualDiagonal)
            {
                _planeGraph.OriginalValuesXY = _results.EqualDiagonal.DataXY;
                _planeGraph.OriginalValuesD = _results.EqualDiagonal.DataD;
                _planeGraph.MarkedValuesXY = FlatnessCalculation.MarkMinMax(_results.EqualDiagonal.DataXY_String, ref max, ref min);
                if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                {
                    _planeGraph.MarkedValuesD = FlatnessCalculation.MarkMinMax(_results.EqualDiagonal.DataD_String, ref max, ref min);
                }
            }

            _planeGraph.DrawMeasuredPlane();

            return planeGraph;
        }

        /// <summary>
        /// Builds the raw value table as one TextBlock per line, in chunks of ten columns. Each
        /// chunk prints a header line, then every X row, every Y row and any D rows, then a blank
        /// spacer line. Row and column numbers here start at 1.
        /// </summary>
        private List<TextBlock> CreateMeasureDataTextBlocks()
        {
            var lines = new List<TextBlock>
            {
                new TextBlock()
                {
                    Text = $"= = = = = {App.GetResource("LR_Meas_MeasuredValue")} [mm/M] = = = = =",
                    FontFamily = new FontFamily(PrintFont),
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(60, 0, 60, 0)
                }
            };

            // GetLength(1) is each two-dimensional array's column count, and GetLength(0), used by
            // the row loops, is its row count. The widest array sets the number of chunks.
            int maxColumns = System.Math.Max(_results.BaseDataX.GetLength(1), _results.BaseDataY.GetLength(1));
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                maxColumns = System.Math.Max(maxColumns, _results.BaseDataD.GetLength(1));
            }

            // Ceiling division: 23 columns give ceil(2.3) = 3 chunks. Zero columns give none,
            // leaving only the title line.
            int pages = (int)System.Math.Ceiling(maxColumns / 10.0);
            for (int pageIndex = 0; pageIndex < pages; pageIndex++)
            {
                int pageStart = pageIndex * 10;
                // The last chunk stops at maxColumns; with 23 columns the third chunk covers
                // indexes 20 to 22 and prints headers [21] to [23].
                int pageEnd = System.Math.Min(pageStart + 10, maxColumns);

                // Header
                string header = "".PadLeft(11);
                // Each header cell is the 1-based column number right-aligned in 10 characters
                // after an 11-space indent, so "[01]" gets six leading spaces.
                for (int k = pageStart; k < pageEnd; k++)
                {
                    header += $"[{k + 1:D2}]".PadLeft(10);
                }
                lines.Add(new TextBlock()
                {
                    Text = header,
                    FontFamily = new FontFamily(PrintFont),
                    Margin = new Thickness(60, 0, 60, 0)
                });

                // X rows
                for (int x = 0; x < _results.BaseDataX.GetLength(0); x++)
                {
                    // The row label is the localized horizontal name plus a 1-based index, padded
                    // to 10. PadRight never truncates, so a longer label pushes that row's cells
                    // to the right.
                    var tb = new TextBlock()
                    {
                        FontFamily = new FontFamily(PrintFont),
                        Text = $"[{App.GetResource("LR_Fig_Horizontal")}{x + 1:D2}]".PadRight(10),
                        Margin = new Thickness(60, 0, 60, 0)
                    };
                    // The loop also stops at this array's own column count, so an array narrower
                    // than maxColumns ends its line early rather than reading past its end.
                    for (int col = pageStart; col < pageEnd && col < _results.BaseDataX.GetLength(1); col++)
                    {
                        // Each value is right-aligned to 8 characters and then padded to 10, which
                        // gives a fixed 10-character cell while the value fits.
                        tb.Text += $"{_results.BaseDataX[x, col],8}".PadLeft(10);
                    }
                    lines.Add(tb);
                }

                // Y rows
                for (int y = 0; y < _results.BaseDataY.GetLength(0); y++)
                {
                    var tb = new TextBlock()
                    {
                        FontFamily = new FontFamily(PrintFont),
                        Text = $"[{App.GetResource("LR_Fig_Vertical")}{y + 1:D2}]".PadRight(10),
                        Margin = new Thickness(60, 0, 60, 0)
                    };
                    for (int col = pageStart; col < pageEnd && col < _results.BaseDataY.GetLength(1); col++)
                    {
                        tb.Text += $"{_results.BaseDataY[y, col],8}".PadLeft(10);
                    }
                    lines.Add(tb);
                }

                // D rows（存在する場合のみ）
                if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                {
                    // Diagonal rows are added only for diagonal methods, because only then do the
                    // info block and the graph use D data as well.
                    for (int d = 0; d < _results.BaseDataD.GetLength(0); d++)
                    {
                        var tb = new TextBlock()
                        {
                            FontFamily = new FontFamily(PrintFont),
                            Text = $"[{App.GetResource("LR_Fig_Diagonal")}{d + 1:D2}]".PadRight(10),
                            Margin = new Thickness(60, 0, 60, 0)
                        };
                        for (int col = pageStart; col < pageEnd && col < _results.BaseDataD.GetLength(1); col++)
                        {
                            tb.Text += $"{_results.BaseDataD[d, col],8}".PadLeft(10);
                        }
                        lines.Add(tb);
                    }
                }

                // Page break spacer
                lines.Add(new TextBlock() { Text = "" });
            }

            return lines;
        }

        /// <summary>
        /// Builds the calculated result table from the marked strings that CreateCanvas stored on
        /// _planeGraph, so _planeGraph is null unless CreateCanvas ran first. XY cells come in
        /// ten-column chunks with 0-based column and row numbers, unlike the 1-based raw table, and
        /// with no spacer between chunks. Diagonal methods then add a blank line and the same
        /// layout for the D values.
        /// </summary>
        private List<TextBlock> CreateResultDataTextBlocks()
        {
            var lines = new List<TextBlock>();

            // タイトル行
            string distortionModeText = DisplayOption switch
            {
                FlGraphDisplayOption.CornerZeroReference => App.GetResource("LR_Fl_ThreeCornerPoints"),
                FlGraphDisplayOption.EqualDiagonal => App.GetResource("LR_Fl_EqualDiagonal"),
                FlGraphDisplayOption.MinimumZone => App.GetResource("LR_Fl_MinZone"),
                _ => throw new Exception()
            };
            // The title names the chosen method and the unit; the top margin of 30 separates it
            // from the raw table.
            lines.Add(new TextBlock()
            {
                Text = $"= = = = = {App.GetResource("LR_Meas_CalcResult")}（{distortionModeText}）[um] = = = = =",
                FontFamily = new FontFamily(PrintFont),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(60, 30, 60, 0)
            });

            // 取得
            var marked = _planeGraph.MarkedValuesXY;
            var markedD = _planeGraph.MarkedValuesD;
            // The chunk count comes from the XY array alone; 15 columns give chunks 0 to 9 and 10
            // to 14.
            int colCount = marked.GetLength(1);
            int pages = (int)System.Math.Ceiling(colCount / 10.0);

            for (int pageIndex = 0; pageIndex < pages; pageIndex++)
            {
                int pageStart = pageIndex * 10;
                int pageEnd = System.Math.Min(pageStart + 10, colCount);

                // Header
                string header = "".PadLeft(11);
                for (int k = pageStart; k < pageEnd; k++)
                {
                    // Column numbers are 0-based here, so the first header cell is [00].
                    header += $"[{k:D2}]".PadLeft(10);
                }
                lines.Add(new TextBlock()
                {
                    Text = header,
                    FontFamily = new FontFamily(PrintFont),
                    Margin = new Thickness(60, 0, 60, 0)
                });

                // X rows
                for (int row = 0; row < marked.GetLength(0); row++)
                {
                    // Each XY row is labelled with the localized vertical name and its 0-based row
                    // index.
                    var tb = new TextBlock()
                    {
                        FontFamily = new FontFamily(PrintFont),
                        Text = $"[{App.GetResource("LR_Fig_Vertical")}{row:D2}]".PadRight(10),
                        Margin = new Thickness(60, 0, 60, 0)
                    };
                    for (int col = pageStart; col < pageEnd; col++)
                    {
                        // A null cell prints as 10 spaces, which keeps the later cells in their
                        // columns.
                        tb.Text += (marked[row, col] ?? "").PadLeft(10);
                    }
                    lines.Add(tb);
                }
            }

            // Diagonal (optional)
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                // markedD is read only under the same diagonal-method test that made CreateCanvas
                // set MarkedValuesD. The blank line separates it from the XY section.
                lines.Add(new TextBlock() { Text = "" });

                // Diagonal chunks are counted from markedD's own column count, independent of the
                // XY chunks.
                int diagCols = markedD.GetLength(1);
                int diagPages = (int)System.Math.Ceiling(diagCols / 10.0);

                for (int pageIndex = 0; pageIndex < diagPages; pageIndex++)
                {
                    int pageStart = pageIndex * 10;
                    int pageEnd = System.Math.Min(pageStart + 10, diagCols);

                    // Header
                    string headerD = "".PadLeft(11);
                    for (int k = pageStart; k < pageEnd; k++)
                    {
                        headerD += $"[{k:D2}]".PadLeft(10);
                    }
                    lines.Add(new TextBlock()
                    {
                        Text = headerD,
                        FontFamily = new FontFamily(PrintFont),
                        Margin = new Thickness(60, 0, 60, 0)
                    });

                    // D rows
                    for (int row = 0; row < markedD.GetLength(0); row++)
                    {
                        var tb = new TextBlock()
                        {
                            FontFamily = new FontFamily(PrintFont),
                            Text = $"[{App.GetResource("LR_Fig_Diagonal")}{row:D2}]".PadRight(10),
                            Margin = new Thickness(60, 0, 60, 0)
                        };
                        for (int col = pageStart; col < pageEnd; col++)
                        {
                            tb.Text += (markedD[row, col] ?? "").PadLeft(10);
                        }
                        lines.Add(tb);
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Groups the children of contentsGrid, in insertion order, into page grids whose summed
        /// measured heights stay within maxPageHeight. Each page starts with a running height of
        /// 10. When a child would overflow, the current page is closed and a new one started.
        /// Children are never split, so one taller than a page still goes whole onto a page. At the
        /// end, the last page is added only if it holds children.
        /// </summary>
        private static List<Grid> PaginateGrid(Grid contentsGrid, double maxPageHeight)
        {
            // Every page grid is 816 wide and starts with a fixed 19-unit row left empty; the
            // children's rows follow it.
            Grid CreateEmptyGrid()
            {
                Grid g = new()
                {
                    Width = WidthPerPage,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                g.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(19) }); // ページごとにヘッダ行
                return g;
            }

            List<Grid> paginatedGrids = [];

            // 初期グリッドを作成
            Grid currentPageGrid = CreateEmptyGrid();

            double headerHeight = 10;
            double currentHeight = headerHeight;
            int currentPageIndex = 0;

            foreach (UIElement child in contentsGrid.Children)
            {

                // 子要素の実際の高さを測定して確保
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Measuring with unlimited space gives the child's natural height. That height is
                // used both for the overflow test and to advance currentHeight.
                double childHeight = child.DesiredSize.Height;

                // 高さチェック：現在のページ高さ + 子要素の高さが最大高さを超えたら新しいページを作る
                if (currentHeight + childHeight > maxPageHeight)
                {
                    // The full page is kept as it is and a fresh one started; the current child
                    // then goes onto the new page.
                    paginatedGrids.Add(currentPageGrid);

                    currentPageGrid = CreateEmptyGrid();

                    currentHeight = headerHeight;
                    currentPageIndex++;
                }

                // 深いコピー
                UIElement childClone = CloneElement(child);

                // 新しい Grid に行を追加
                int rowIndex = currentPageGrid.RowDefinitions.Count;
                // Each copy gets its own Auto row after the existing rows, so the rows follow the
                // order of contentsGrid.Children.
                currentPageGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                Grid.SetRow(childClone, rowIndex);
                currentPageGrid.Children.Add(childClone);

                // The original's measured height is used here; the copy is not measured at this
                // point.
                currentHeight += child.DesiredSize.Height;
            }

            // 残りのページグリッドがある場合はリストに追加
            if (currentPageGrid.Children.Count > 0)
            {
                paginatedGrids.Add(currentPageGrid);
            }

            return paginatedGrids;
        }
        /// <summary>
        /// Places a page grid on a canvas filling an 816 by 1056 FixedPage and adds a centered
        /// "page / total" footer. The grid is measured against 816 by 1036 (the page height minus
        /// the 20-unit footer strip) and arranged at its own desired height. The footer's top is at
        /// 1038.5, inside that strip.
        /// </summary>
        private static FixedPage CreatePageFromGrid(Grid pageGrid, int pageNumber, int totalPages)
        {
            // 固定とするコンテンツサイズ
            FixedPage fixedPage = new()
            {
                Width = WidthPerPage,
                Height = HeightPerPage
            };

            Canvas canvasContainer = new()
            {
                Width = WidthPerPage,
                Height = HeightPerPage
            };

            const double footingHeight = 20;
            double contentHeight = HeightPerPage - footingHeight;
            double footingPosition = contentHeight + 2.5;

            // ページサイズに収まるように pageGrid にサイズを指定して測定
            pageGrid.Measure(new Size(WidthPerPage, contentHeight));
            pageGrid.Arrange(new Rect(0, 0, WidthPerPage, pageGrid.DesiredSize.Height));

            // Gridを追加
            Canvas.SetTop(pageGrid, 0);
            canvasContainer.Children.Add(pageGrid);

            // フッター
            var pageNumberText = new TextBlock
            {
                Text = $"{pageNumber} / {totalPages}",
                FontFamily = new FontFamily(PrintFont),
                FontSize = 12,
                Width = WidthPerPage,
                TextAlignment = TextAlignment.Center
            };
            Canvas.SetTop(pageNumberText, footingPosition);
            Canvas.SetLeft(pageNumberText, 0);
            canvasContainer.Children.Add(pageNumberText);

            fixedPage.Children.Add(canvasContainer);

            return fixedPage;
        }
        /// <summary>
        /// The content limit is 1056 - 10 - 20 - 10 - 10 = 1006 units, passed to PaginateGrid. Each
        /// grid it returns becomes a FixedPage numbered from 1, so four grids print as 1 / 4 to 4 /
        /// 4.
        /// </summary>
        private List<FixedPage> GeneratePages(Grid contentsGrid)
        {
            var pages = new List<FixedPage>();
            const double footerBlockHeight = 20;
            const double pageNumberTopMargin = 10;
            const double contentPadding = 10;
            const double headerHeight = 10;

            double contentHeight = HeightPerPage - headerHeight - footerBlockHeight - pageNumberTopMargin - contentPadding;
            var paginatedGrids = PaginateGrid(contentsGrid, contentHeight);

           for (int i = 0; i < paginatedGrids.Count; i++)
            {
                pages.Add(CreatePageFromGrid(paginatedGrids[i], i + 1, paginatedGrids.Count));
            }

            return pages;
        }

        /// <summary>
        /// Copies an element by writing it to XAML and reading it back. A WPF element can have only
        /// one parent, and the originals are still children of contentsGrid, so PaginateGrid adds
        /// copies instead. A copy carries only what XamlWriter serializes.
        /// </summary>
        private static T? CloneElement<T>(T source) where T : UIElement
        {
            // A null source gives null without serializing anything.
            if (source == null) return null;

            string xaml = XamlWriter.Save(source);
            var stringReader = new StringReader(xaml);
            var xmlReader = XmlReader.Create(stringReader);
            return (T?)XamlReader.Load(xmlReader);
        }
    }
}
