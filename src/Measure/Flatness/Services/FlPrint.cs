/*
 * Builds a printed flatness measurement report and sends it to the printer through WPF's
 * PrintDialog. PrintStart stacks a logo, a label/value info grid, a plane graph canvas, a table of
 * raw measured values and a table of calculated values as children of one tall Grid. GeneratePages
 * then splits those children into page-height chunks and wraps each chunk in a FixedPage with an
 * "n / total" footer, and the resulting FixedDocument is printed. The display properties pick
 * which of the three result sets (corner-zero, equal diagonal or minimum zone) appears in the text
 * and the graph. CreateCanvas must run before CreateResultDataTextBlocks, because the latter reads
 * the marked values it leaves on _planeGraph.
 */
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace Talrovel.Measure.Flatness.Services;

/// <summary>
/// Each PrintStart call rebuilds the whole report from _flInfo, _results and the current property
/// values, so properties changed between calls take effect on the next print.
/// </summary>
internal class FlPrint
{
    /// <summary>
    /// Supplies the measurement method, the X/Y/diagonal direction info (length, pitch, split) and
    /// the work info strings shown in the header.
    /// </summary>
    private readonly FlInfo _flInfo;
    /// <summary>
    /// Holds the raw BaseDataX/Y/D arrays and the three calculated result sets the display options
    /// choose between.
    /// </summary>
    private readonly ResultsModel _results;
    /// <summary>
    /// Null until CreateCanvas assigns it; CreateResultDataTextBlocks dereferences it with the
    /// null-forgiving operator, so the call order in PrintStart must be kept.
    /// </summary>
    private PlaneGraph? _planeGraph;
    /// <summary>
    /// One dialog serves both OpenDialog and PrintStart, so the printer and ticket chosen by the
    /// user carry over to the actual print.
    /// </summary>
    private readonly PrintDialog _printDialog;

    /// <summary>
    /// WPF units are 1/96 inch, so 816 x 1056 is an 8.5 x 11 inch page; every page grid and
    /// FixedPage is laid out at this size regardless of the printer's printable area.
    /// </summary>
    private const double WidthPerPage = 816;
    private const double HeightPerPage = 1056;
    /// <summary>
    /// The data tables are aligned with PadLeft/PadRight on plain strings, so the columns line up
    /// only when this font gives every character the same advance width.
    /// </summary>
    private const string PrintFont = "MS Gothic";

    public bool IsDrawAsCenterZero { get; set; } = false;
    /// <summary>
    /// Any value outside the three handled cases makes the switch expressions in
    /// CreateMeasureInfoGrid throw before anything is printed.
    /// </summary>
    public FlGraphDisplayOption DisplayOption { get; set; } = FlGraphDisplayOption.MinimumZone;
    public bool IsDrawHeightBar { get; set; } = true;
    public bool IsDrawMeasuredLine { get; set; } = true;
    /// <summary>
    /// When true, CreateCanvas draws the reference plane first, so the measured plane is drawn over
    /// it.
    /// </summary>
    public bool IsReferencePlane { get; set; } = true;


    public FlPrint(FlInfo flInfo, ResultsModel flResultData)
    {
        _flInfo = flInfo;
        _results = flResultData;
        _printDialog = new PrintDialog();
    }


    /// <summary>
    /// Forces portrait before showing the dialog; ShowDialog returns a nullable bool, and the
    /// pattern match maps both false and null (cancelled or closed) to false.
    /// </summary>
    public bool OpenDialog()
    {
        _printDialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
        return _printDialog.ShowDialog() is true;
    }


    /// <summary>
    /// Call order matters here: CreateMeasureInfoGrid validates DisplayOption by throwing on
    /// unknown values, and CreateCanvas fills _planeGraph before the result table reads it.
    /// </summary>
    public void PrintStart()
    {
        FixedDocument fixedDocument = new FixedDocument();
        // The paginator reports the printer's printable area as the page size, while the content
        // itself is laid out on the fixed 816 x 1056 page.
        fixedDocument.DocumentPaginator.PageSize = new Size(_printDialog.PrintableAreaWidth, _printDialog.PrintableAreaHeight);

        // コンテンツ生成
        Grid contentsGrid = new Grid() { Width = WidthPerPage, Height = HeightPerPage };

        // The row indices given to children matter little to the printout: PaginateGrid walks the
        // children in the order they are added and gives each clone a row of its own, so the page
        // order is logo, info grid, canvas, measured rows, result rows.
        contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });


        // logo
        Image logoJpg = new()
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/logo_combination_mark.png")),
            Width = 364
        };
        Grid.SetRow(logoJpg, 0);
        contentsGrid.Children.Add(logoJpg);

        // 　データ表示
        Grid dataGrid = CreateMeasureInfoGrid();
        Grid.SetColumn(dataGrid, 0);
        contentsGrid.Children.Add(dataGrid);

        // Must come before CreateResultDataTextBlocks, which prints the MarkedValues this call
        // stores on _planeGraph.
        Canvas canvas = CreateCanvas();
        contentsGrid.Children.Add(canvas);

        // Each text line is a separate child, so pagination can break the table between any two
        // lines instead of moving it as one block.
        var measureDataTextBlocks = CreateMeasureDataTextBlocks();
        foreach (var element in measureDataTextBlocks)
        {
            Grid.SetRow(element, 4);
            contentsGrid.Children.Add(element);
        }

        var resultDataTextBlocks = CreateResultDataTextBlocks();
        foreach (var element in resultDataTextBlocks)
        {
            Grid.SetRow(element, 5);
            contentsGrid.Children.Add(element);
        }



        // ページ分割
        List<FixedPage> pages = GeneratePages(contentsGrid);

        // ページ追加
        foreach (var page in pages)
        {
            // A FixedPage is attached to its PageContent through IAddChild, the usual way to fill
            // PageContent in code.
            PageContent pageContent = new PageContent();
            ((IAddChild)pageContent).AddChild(page);
            fixedDocument.Pages.Add(pageContent);
        }

        // 印刷
        _printDialog.PrintDocument(fixedDocument.DocumentPaginator, "Printing");
    }


    // データ表示
    private Grid CreateMeasureInfoGrid()
    {
        // Returns a grid of up to four rows: the title, the label/value table, and, only when the
        // chosen result has a diagonal center string, an error heading plus a three-line table of
        // center values.
        Grid infoGrid = new Grid()
        {
            Margin = new Thickness(60, 20, 20, 0),
        };

        Grid workGrid = new Grid();
        Grid measureDataGrid = new Grid();
        Grid resultGrid = new Grid() { Margin = new Thickness(0, 30, 20, 0) };
        Grid resultPoint = new Grid();

        int workGridRowNum = 0;

        // measureDataGrid has ten auto rows and two columns (labels in 0, values in 1); at most
        // eight rows are used, seven without a diagonal length.
        for (int i = 0; i < 4; i++) { infoGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); }
        for (int i = 0; i < 10; i++) { measureDataGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); }
        measureDataGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
        measureDataGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

        // The diagonal label and value start as null and are created only for the diagonal measure
        // methods; every later null check that adds or positions them depends on this.
        TextBlock measFlatness, dateSaved, workpieceName, workpieceNumber, measureStaff,
            totalLengthH, totalLenghtV, totalLengthD = null!,
            flatness, measDateInfo, workNameInfo, workNumberInfo,
            measurerInfo, totalLengthInfoH, totalLengthInfoV, totalLengthInfoD = null!, flatnessInfo;

        measFlatness = new TextBlock() { 
            Text = $"= = = = = {App.GetResource("LR_Fl_MeasFlatness")} = = = = =",
            FontFamily = new FontFamily("MS Gothic"), 
            FontSize = 16,
            FontWeight = FontWeights.Bold
        };

        dateSaved = new TextBlock()
        {
            Text = App.GetResource("LR_File_DateSaved") ?? "",
            FontFamily = new FontFamily("MS Gothic"),

        };
        workpieceName = new TextBlock()
        {
            Text = App.GetResource("LR_Meas_WorkpieceName") ?? "",
            FontFamily = new FontFamily("MS Gothic"),

        };
        workpieceNumber = new TextBlock()
        {
            Text = App.GetResource("LR_Meas_WorkpieceNumber") ?? "",
            FontFamily = new FontFamily("MS Gothic"),



        };
        measureStaff = new TextBlock()
        {
            Text = App.GetResource("LR_Meas_Measurer") ?? "",
            FontFamily = new FontFamily(PrintFont),
        };
        totalLengthH = new TextBlock()
        {
            Text = App.GetResource("LR_Meas_TotalHorizontalLength") ?? "",
            FontFamily = new FontFamily(PrintFont),

        };
        totalLenghtV = new TextBlock()
        {
            Text = App.GetResource("LR_Meas_TotalVerticalLength") ?? "",
            FontFamily = new FontFamily(PrintFont),

        };
        // The diagonal length line appears only for Diagonal and LatticeAndDiagonal measurements,
        // the same condition used throughout this class for diagonal data.
        if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
        {
            totalLengthD = new TextBlock()
            {
                Text = App.GetResource("LR_Meas_TotalDiagonalLength") ?? "",
                FontFamily = new FontFamily(PrintFont),

            };
        }
        // Only the minimum zone option is labelled as flatness; the other two options label the
        // same slot as maximum deviation.
        flatness = new TextBlock()
        {
            Text = DisplayOption == FlGraphDisplayOption.MinimumZone ? App.GetResource("LR_Fl_Flatness") : App.GetResource("LR_St_MaxDeviation"),
            FontFamily = new FontFamily(PrintFont),

        };
        // Every value line begins with a full-width colon so it reads as a continuation of the
        // label in the column to its left.
        measDateInfo = new TextBlock()
        {
            Text = "：" + _flInfo.WorkInfo.MeasureDate,
            FontFamily = new FontFamily(PrintFont),

        };
        workNameInfo = new TextBlock()
        {
            Text = "：" + _flInfo.WorkInfo.WorkName,
            FontFamily = new FontFamily(PrintFont),

        };
        workNumberInfo = new TextBlock()
        {
            Text = "：" + _flInfo.WorkInfo.WorkNumber,
            FontFamily = new FontFamily(PrintFont),

        };
        measurerInfo = new TextBlock()
        {
            Text = "：" + _flInfo.WorkInfo.Measurer,
            FontFamily = new FontFamily(PrintFont),

        };
        // Example: Length 300, Pitch 50 and Split 6 give "：300[mm] ( 50[mm] * 6 )".
        totalLengthInfoH = new TextBlock()
        {
            Text = $"：{_flInfo.DirectionInfoX.Length}[mm] ( {_flInfo.DirectionInfoX.Pitch}[mm] * {_flInfo.DirectionInfoX.Split} )",
            FontFamily = new FontFamily(PrintFont),

        };
        totalLengthInfoV = new TextBlock()
        {
            Text = $"：{_flInfo.DirectionInfoY.Length}[mm] ( {_flInfo.DirectionInfoY.Pitch}[mm] * {_flInfo.DirectionInfoY.Split} )",
            FontFamily = new FontFamily(PrintFont),

        };
        if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
        {
            totalLengthInfoD = new TextBlock()
            {
                Text = $"：{_flInfo.DirectionInfoD.Length}[mm] ( {_flInfo.DirectionInfoD.Pitch}[mm] * {_flInfo.DirectionInfoD.Split} )",
                FontFamily = new FontFamily(PrintFont),

            };
        }

        // The minimum zone shows its Flatness value while the other two show TallestDifference,
        // always with two decimals, so 3.456 prints as "：3.46[um]".
        flatnessInfo = new TextBlock()
        {
            Text = DisplayOption switch
            {
                FlGraphDisplayOption.CornerZeroReference => $"：{_results.ThreePointZero.TallestDifference:F2}[um]",
                FlGraphDisplayOption.EqualDiagonal => $"：{_results.EqualDiagonal.TallestDifference:F2}[um]",
                FlGraphDisplayOption.MinimumZone => $"：{_results.MinimumZone.Flatness:F2}[um]",
                _ => throw new Exception(),
            },
            FontFamily = new FontFamily(PrintFont),

        };

        // Labels take consecutive rows from 0: without a diagonal line flatness lands on row 6,
        // with one on row 7.
        Grid.SetRow(measFlatness, 0);
        Grid.SetRow(dateSaved, workGridRowNum++);
        Grid.SetRow(workpieceName, workGridRowNum++);
        Grid.SetRow(workpieceNumber, workGridRowNum++);
        Grid.SetRow(measureStaff, workGridRowNum++);
        Grid.SetRow(totalLengthH, workGridRowNum++);
        Grid.SetRow(totalLenghtV, workGridRowNum++);
        if (totalLengthD is not null)
        {
            Grid.SetRow(totalLengthD, workGridRowNum++);
        }
        Grid.SetRow(flatness, workGridRowNum++);

        // The counter is reset so each value lands on the same row as its label, including the
        // optional diagonal row.
        workGridRowNum = 0;
        Grid.SetRow(measDateInfo, workGridRowNum++);
        Grid.SetRow(workNameInfo, workGridRowNum++);
        Grid.SetRow(workNumberInfo, workGridRowNum++);
        Grid.SetRow(measurerInfo, workGridRowNum++);
        Grid.SetRow(totalLengthInfoH, workGridRowNum++);
        Grid.SetRow(totalLengthInfoV, workGridRowNum++);
        if (totalLengthInfoD is not null)
        {
            Grid.SetRow(totalLengthInfoD, workGridRowNum++);
        }
        Grid.SetRow(flatnessInfo, workGridRowNum++);




        // Inside infoGrid the title is row 0 and the table row 1; rows 2 and 3 are kept for the
        // error section.
        Grid.SetRow(workGrid, 0);
        Grid.SetRow(measureDataGrid, 1);

        Grid.SetColumn(measDateInfo, 1);
        Grid.SetColumn(workNameInfo, 1);
        Grid.SetColumn(workNumberInfo, 1);
        Grid.SetColumn(measurerInfo, 1);
        Grid.SetColumn(totalLengthInfoH, 1);
        Grid.SetColumn(totalLengthInfoV, 1);
        if (totalLengthInfoD is not null)
        {
            Grid.SetColumn(totalLengthInfoD, 1);
        }
        Grid.SetColumn(flatnessInfo, 1);

        workGrid.Children.Add(measFlatness);

        measureDataGrid.Children.Add(dateSaved);
        measureDataGrid.Children.Add(workpieceName);
        measureDataGrid.Children.Add(workpieceNumber);
        measureDataGrid.Children.Add(measureStaff);
        measureDataGrid.Children.Add(totalLengthH);
        measureDataGrid.Children.Add(totalLenghtV);
        if (totalLengthD is not null)
        {
            measureDataGrid.Children.Add(totalLengthD);
        }
        measureDataGrid.Children.Add(flatness);
        measureDataGrid.Children.Add(measDateInfo);
        measureDataGrid.Children.Add(workNameInfo);
        measureDataGrid.Children.Add(workNumberInfo);
        measureDataGrid.Children.Add(measurerInfo);
        measureDataGrid.Children.Add(totalLengthInfoH);
        measureDataGrid.Children.Add(totalLengthInfoV);
        // totalLengthD and totalLengthInfoD are created under the same condition, so testing
        // either one decides whether the diagonal value exists.
        if (totalLengthD is not null)
        {
            measureDataGrid.Children.Add(totalLengthInfoD!);
        }
        measureDataGrid.Children.Add(flatnessInfo);

        infoGrid.Children.Add(workGrid);
        infoGrid.Children.Add(measureDataGrid);

        // The diagonal center string of the chosen result decides whether the error section is
        // printed at all.
        string? center = DisplayOption switch
        {
            FlGraphDisplayOption.CornerZeroReference => _results.ThreePointZero.CenterD_String,
            FlGraphDisplayOption.EqualDiagonal => _results.EqualDiagonal.CenterD_String,
            FlGraphDisplayOption.MinimumZone => _results.MinimumZone.CenterD_String,
            _ => throw new Exception(),
        };
        if (center is null)
        {
            // Returning here leaves rows 2 and 3 of infoGrid empty; their Auto height collapses to
            // zero.
            return infoGrid;
        }

        // resultGrid holds the heading and a caption line; resultPoint is a three-row, two-column
        // label/value table.
        resultGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        resultGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

        resultPoint.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        resultPoint.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        resultPoint.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        resultPoint.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
        resultPoint.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

        TextBlock deviations, calcResult, meadDiagonalIs, flatZoneCenter, meadVerticalCenter,
            meadDiagonalIs1, flatZoneCenterX1, meadVerticalCenter1;

        deviations = new TextBlock()
        {
            Text = $"= = = = = {App.GetResource("LR_Meas_Error")} = = = = =",
            FontFamily = new FontFamily(PrintFont),
            FontSize = 16,
            FontWeight = FontWeights.Bold
        };
        calcResult = new TextBlock()
        {
            Text = App.GetResource("LR_Fl_MeasError2"),
            FontFamily = new FontFamily(PrintFont)
        };

        meadDiagonalIs = new TextBlock()
        {
            Text = App.GetResource("LR_Fl_DiagonalIntersection"),
            FontFamily = new FontFamily(PrintFont)
        };
        // This label, taken from the vertical center resource, is paired below with
        // CenterY_String, while the horizontal one is paired with CenterX_String.
        flatZoneCenter = new TextBlock()
        {
            Text = App.GetResource("LR_Fl_VerticalCenterMeas"),
            FontFamily = new FontFamily(PrintFont)
        };
        meadVerticalCenter = new TextBlock()
        {
            Text = App.GetResource("LR_Fl_HorizontalCenterMeas"),
            FontFamily = new FontFamily(PrintFont)
        };




        // Only CenterD_String has been checked for null; a null CenterY or CenterX string still
        // prints, as the colon followed by " [um]".
        meadDiagonalIs1 = new TextBlock()
        {
            
             Text = "：" + (DisplayOption switch
            {
                FlGraphDisplayOption.CornerZeroReference => _results.ThreePointZero.CenterD_String + " [um]",
                FlGraphDisplayOption.EqualDiagonal => _results.EqualDiagonal.CenterD_String + " [um]",
                FlGraphDisplayOption.MinimumZone => _results.MinimumZone.CenterD_String + " [um]",
                _ => throw new Exception(),
            }),
            FontFamily = new FontFamily(PrintFont)

        };
        flatZoneCenterX1 = new TextBlock()
        {

            Text = "：" + (DisplayOption switch
            {
                FlGraphDisplayOption.CornerZeroReference => _results.ThreePointZero.CenterY_String + " [um]",
                FlGraphDisplayOption.EqualDiagonal => _results.EqualDiagonal.CenterY_String + " [um]",
                FlGraphDisplayOption.MinimumZone => _results.MinimumZone.CenterY_String + " [um]",
                _ => throw new Exception(),
            }),
            FontFamily = new FontFamily(PrintFont)

        };
        meadVerticalCenter1 = new TextBlock()
        {
            Text = "：" + (DisplayOption switch
            {
                FlGraphDisplayOption.CornerZeroReference => _results.ThreePointZero.CenterX_String + " [um]",
                FlGraphDisplayOption.EqualDiagonal => _results.EqualDiagonal.CenterX_String + " [um]",
                FlGraphDisplayOption.MinimumZone => _results.MinimumZone.CenterX_String + " [um]",
                _ => throw new Exception(),
            }),
            FontFamily = new FontFamily(PrintFont)

        };

        Grid.SetRow(deviations, 0);
        Grid.SetRow(calcResult, 1);

        // The label and value share one row index and the post-increment moves on after the value,
        // giving rows 0, 1 and 2 for the three pairs.
        int resultGridRowNum = 0;
        Grid.SetRow(meadDiagonalIs, resultGridRowNum);
        Grid.SetRow(meadDiagonalIs1, resultGridRowNum++);

        Grid.SetRow(flatZoneCenter, resultGridRowNum);
        Grid.SetRow(flatZoneCenterX1, resultGridRowNum++);

        Grid.SetRow(meadVerticalCenter, resultGridRowNum);
        Grid.SetRow(meadVerticalCenter1, resultGridRowNum);

        // The error heading goes in row 2 of infoGrid and the center value table in row 3, under
        // the main table.
        Grid.SetRow(resultGrid, 2);
        Grid.SetRow(resultPoint, 3);

        Grid.SetColumn(meadDiagonalIs1, 1);
        Grid.SetColumn(flatZoneCenterX1, 1);
        Grid.SetColumn(meadVerticalCenter1, 1);

        resultGrid.Children.Add(deviations);
        resultGrid.Children.Add(calcResult);

        resultPoint.Children.Add(meadDiagonalIs);
        resultPoint.Children.Add(flatZoneCenter);
        resultPoint.Children.Add(meadVerticalCenter);
        resultPoint.Children.Add(meadDiagonalIs1);
        resultPoint.Children.Add(flatZoneCenterX1);
        resultPoint.Children.Add(meadVerticalCenter1);

        infoGrid.Children.Add(resultGrid);
        infoGrid.Children.Add(resultPoint);

        return infoGrid;
    }


    /// <summary>
    /// Draws the plane graph on a 600 x 400 canvas: the graph is built from the measurement
    /// geometry, optionally draws the reference plane, receives the chosen result's values and then
    /// draws the measured plane.
    /// </summary>
    private Canvas CreateCanvas()
    {
        Canvas canvas = new Canvas()
        {
            Width = 600,
            Height = 400,
        };

        _planeGraph = new(canvas, new UserInputModel { MeasureMethod = _flInfo.MeasureMethod, DirectionInfoX = _flInfo.DirectionInfoX, DirectionInfoY = _flInfo.DirectionInfoY, DirectionInfoD = _flInfo.DirectionInfoD })
        {
            // Indicator scale is doubled on the printout relative to the PlaneGraph default.
            IndicatorScale = 2.0f
        };
        if (IsReferencePlane)
        {
            _planeGraph.DrawReferencePlane();
        }

        double min, max;
        min = double.NaN; max = double.NaN;   // 使われない実引数

        // The three branches differ only in which result set they read; an unknown option cannot
        // reach here because CreateMeasureInfoGrid, called earlier in PrintStart, has already
        // thrown for it.
        if (DisplayOption == FlGraphDisplayOption.MinimumZone)
        {
            _planeGraph.OriginalValuesXY = _results.MinimumZone.DataXY;
            _planeGraph.OriginalValuesD = _results.MinimumZone.DataD;
            // MarkMinMax turns the string grid into a marked copy that the graph draws and that
            // CreateResultDataTextBlocks later prints as the calculated table.
            _planeGraph.MarkedValuesXY = FlatnessCalculation.MarkMinMax(_results.MinimumZone.DataXY_String, ref min, ref max);

            // Diagonal marked values are set only for diagonal methods; the result table reads
            // MarkedValuesD under the same condition.
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                _planeGraph.MarkedValuesD = FlatnessCalculation.MarkMinMax(_results.MinimumZone.DataD_String, ref min, ref max);
            }

        }
        else if (DisplayOption == FlGraphDisplayOption.CornerZeroReference)
        {
            _planeGraph.OriginalValuesXY = _results.ThreePointZero.DataXY;
            _planeGraph.OriginalValuesD = _results.ThreePointZero.DataD;
            _planeGraph.MarkedValuesXY = FlatnessCalculation.MarkMinMax(_results.ThreePointZero.DataXY_String, ref min, ref max);

            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                _planeGraph.MarkedValuesD = FlatnessCalculation.MarkMinMax(_results.ThreePointZero.DataD_String, ref min, ref max);
            }
        }
        else if (DisplayOption == FlGraphDisplayOption.EqualDiagonal)
        {
            _planeGraph.OriginalValuesXY = _results.EqualDiagonal.DataXY;
            _planeGraph.OriginalValuesD = _results.EqualDiagonal.DataD;
            _planeGraph.MarkedValuesXY = FlatnessCalculation.MarkMinMax(_results.EqualDiagonal.DataXY_String, ref min, ref max);

            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                _planeGraph.MarkedValuesD = FlatnessCalculation.MarkMinMax(_results.EqualDiagonal.DataD_String, ref min, ref max);
            }
        }


        // Drawn last, after all value arrays are assigned, so the plane reflects the chosen result
        // set.
        _planeGraph.DrawMeasuredPlane();

        return canvas;
    }



    // 測定データ一覧
    private List<TextBlock> CreateMeasureDataTextBlocks()
    {
        // The list starts with the section heading; PrintStart places every element it returns as
        // its own child so pagination can split between lines.
        List<TextBlock> elements = new List<TextBlock>
        {
            new TextBlock()
            {
                Text = $"= = = = = {App.GetResource("LR_Meas_MeasuredValue")} [mm/M] = = = = =",
                FontFamily = new FontFamily(PrintFont),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(60, 00, 60, 0)
            }
        };

        // 列数のカウント
        int maxColumns = System.Math.Max(_results.BaseDataX.GetLength(1), _results.BaseDataY.GetLength(1));
        // The widest of the X, Y and (for diagonal methods) D arrays sets how many column blocks
        // are needed.
        if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
        {
            maxColumns = System.Math.Max(maxColumns, _results.BaseDataD.GetLength(1));
        }

        // maxRows counts blocks of ten columns, not data rows: 23 columns give ceiling(2.3) = 3
        // blocks, covering columns 0-9, 10-19 and 20-22.
        int maxRows = (int)System.Math.Ceiling(maxColumns / 10.0);

        for (int row = 0; row < maxRows; row++)
        {
            int startColumn = row * 10;
            int endColumn = System.Math.Min(startColumn + 10, maxColumns);
            // header data
            string head = "".PadLeft(11);
            for (int col = startColumn; col < endColumn; col++)
            {
                // Column headers are 1-based and zero-padded, so column index 0 prints as "[01]",
                // each right-aligned in a 10-character cell after an 11-space indent.
                head += $"[{col + 1:D2}]".PadLeft(10);
            }
            elements.Add(new TextBlock()
            {
                Text = head,
                FontFamily = new FontFamily(PrintFont),
                Margin = new Thickness(60, 0, 60, 0)
            });

            // items
            for (int i = 0; i < _results.BaseDataX.GetLength(0); i++)
            {
                TextBlock row1 = new TextBlock()
                {
                    FontFamily = new FontFamily(PrintFont),
                    Text = $"[{App.GetResource("LR_Fig_Horizontal")}{i + 1:D2}]".PadRight(10),
                    Margin = new Thickness(60, 0, 60, 0)
                };
                // The extra bound on this array's own width leaves a shorter array's row blank in
                // blocks past its last column instead of indexing out of range.
                for (int j = startColumn; j < endColumn && j < _results.BaseDataX.GetLength(1); j++)
                {
                    // Each value is right-aligned to 8 characters and then padded to a
                    // 10-character cell to match the header spacing.
                    row1.Text += $"{_results.BaseDataX[i, j],8}".PadLeft(10);
                }
                elements.Add(row1);
            }
            for (int i = 0; i < _results.BaseDataY.GetLength(0); i++)
            {
                TextBlock row1 = new TextBlock()
                {
                    FontFamily = new FontFamily(PrintFont),
                    Text = $"[{App.GetResource("LR_Fig_Vertical")}{i + 1:D2}]".PadRight(10),
                    Margin = new Thickness(60, 0, 60, 0)
                };
                for (int j = startColumn; j < endColumn && j < _results.BaseDataY.GetLength(1); j++)
                {
                    row1.Text += $"{_results.BaseDataY[i, j],8}".PadLeft(10);
                }
                elements.Add(row1);
            }
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                for (int i = 0; i < _results.BaseDataD.GetLength(0); i++)
                {
                    TextBlock row1 = new TextBlock()
                    {
                        FontFamily = new FontFamily(PrintFont),
                        Text = $"[{App.GetResource("LR_Fig_Diagonal")}{i + 1:D2}]".PadRight(10),
                        Margin = new Thickness(60, 0, 60, 0)
                    };
                    for (int j = startColumn; j < endColumn && j < _results.BaseDataD.GetLength(1); j++)
                    {
                        row1.Text += $"{_results.BaseDataD[i, j],8}".PadLeft(10);
                    }
                    elements.Add(row1);
                }
            }

            // An empty line separates one ten-column block from the next.
            elements.Add(new TextBlock());

        }

        return elements;
    }


    // 計算結果一覧
    private List<TextBlock> CreateResultDataTextBlocks()
    {
        string methodName;
        // Any option other than the three handled ones throws here, before any table text is
        // built.
        methodName = DisplayOption switch
        {
            FlGraphDisplayOption.CornerZeroReference => App.GetResource("LR_Fl_ThreeCornerPoints"),
            FlGraphDisplayOption.EqualDiagonal => App.GetResource("LR_Fl_EqualDiagonal"),
            FlGraphDisplayOption.MinimumZone => App.GetResource("LR_Fl_MinZone"),
            _ => throw new Exception(),
        };

        List<TextBlock> elements = new List<TextBlock>
        {
            new TextBlock()
            {
                Text = $"= = = = = {App.GetResource("LR_Meas_CalcResult")}（{methodName}）[um] = = = = =",
                FontFamily = new FontFamily(PrintFont),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(60, 30, 60, 0)
            }

        };

        // Relies on CreateCanvas having run; dataD is read only inside the diagonal branch below.
        string[,] dataXY = _planeGraph!.MarkedValuesXY, dataD = _planeGraph.MarkedValuesD;

        // Unlike the measured-value table, headers and row labels here are 0-based, so the first
        // column prints as "[00]", and every XY row is labelled with the vertical resource text.
        int maxColumns = dataXY.GetLength(1);

        {
            int maxRows = (int)System.Math.Ceiling(maxColumns / 10.0);

            for (int row = 0; row < maxRows; row++)
            {
                int startColumn = row * 10;
                int endColumn = System.Math.Min(startColumn + 10, maxColumns);
                // header data
                string head = "".PadLeft(11);
                for (int col = startColumn; col < endColumn; col++)
                {
                    head += $"[{col:D2}]".PadLeft(10);
                }
                elements.Add(new TextBlock()
                {
                    Text = head,
                    FontFamily = new FontFamily(PrintFont),
                    Margin = new Thickness(60, 0, 60, 0)
                });

                // items
                for (int i = 0; i < dataXY.GetLength(0); i++)
                {
                    TextBlock row1 = new TextBlock()
                    {
                        FontFamily = new FontFamily(PrintFont),
                        Text = $"[{App.GetResource("LR_Fig_Vertical")}{i:D2}]".PadRight(10),
                        Margin = new Thickness(60, 0, 60, 0)
                    };
                    for (int j = startColumn; j < endColumn; j++)
                    {
                        // Null cells in the marked grid print as ten spaces, keeping the following
                        // columns aligned.
                        row1.Text += (dataXY[i, j] ?? "").PadLeft(10);
                    }
                    elements.Add(row1);
                }
            }
        }

        if (_flInfo.MeasureMethod == MeasureMethod.Diagonal || _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
        {
            // A blank line separates the XY table from the diagonal table.
            elements.Add(new TextBlock() { Text = "" });
            maxColumns = dataD.GetLength(1);
            int maxRows = (int)System.Math.Ceiling(maxColumns / 10.0);
            for (int row = 0; row < maxRows; row++)
            {
                int startColumn = row * 10;
                int endColumn = System.Math.Min(startColumn + 10, maxColumns);
                // header data
                string head = "".PadLeft(11);
                for (int col = startColumn; col < endColumn; col++)
                {
                    head += $"[{col:D2}]".PadLeft(10);
                }
                elements.Add(new TextBlock()
                {
                    Text = head,
                    FontFamily = new FontFamily(PrintFont),
                    Margin = new Thickness(60, 0, 60, 0)
                });

                // items
                for (int i = 0; i < dataD.GetLength(0); i++)
                {
                    TextBlock row1 = new TextBlock()
                    {
                        FontFamily = new FontFamily(PrintFont),
                        Text = $"[{App.GetResource("LR_Fig_Diagonal")}{i:D2}]".PadRight(10),
                        Margin = new Thickness(60, 0, 60, 0)
                    };
                    for (int j = startColumn; j < endColumn; j++)
                    {
                        row1.Text += (dataD[i, j] ?? "").PadLeft(10);
                    }
                    elements.Add(row1);
                }
            }
        }

        return elements;
    }



    // ページ分割
    private static List<Grid> PaginateGrid(Grid contentsGrid, double maxPageHeight)
    {
        // Each page grid is 816 wide and starts with a fixed 19-unit row that acts as a top gap
        // before the content rows.
        Grid CreateEmptyGrid()
        {
            Grid pageGrid = new Grid()
            {
                Width = WidthPerPage,
                Margin = new Thickness(0),
            };
            pageGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(19) });
            return pageGrid;
        }

        List<Grid> pages = new List<Grid>();
        Grid currPage = CreateEmptyGrid();
        // Height accounting starts at 10 on every page, so each page has 10 units less than
        // maxPageHeight for content.
        double baseHeight = 0 + 10;
        double currHeight = baseHeight;

        foreach (UIElement child in contentsGrid.Children)
        {
            // Measuring with infinite space gives each line's natural height, unaffected by the
            // row layout of the tall source grid.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double childHeight = child.DesiredSize.Height;

            // Greedy fill: with the 1006 budget, a page at 990 that meets a 20-unit line (1010 >
            // 1006) is closed and the line starts a new page at 10. A line taller than the budget
            // still goes on a page alone, and if it is the very first child the page closed here
            // is empty.
            if (currHeight + childHeight > maxPageHeight)
            {
                pages.Add(currPage);
                currPage = CreateEmptyGrid();
                currHeight = baseHeight;
            }

            // The original stays a child of contentsGrid and a UIElement can have only one parent,
            // so a copy is placed on the page.
            UIElement clonedChild = CloneElement(child);

            // Each clone gets a new Auto row after the existing ones, so the first clone on a page
            // sits in row 1, under the 19-unit gap.
            int row = currPage.RowDefinitions.Count;
            currPage.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            Grid.SetRow(clonedChild, row);

            currPage.Children.Add(clonedChild);
            // The original's measured height is added, since the clone has not been measured.
            currHeight += child.DesiredSize.Height;
        }

        // The last page is kept only when it holds content; a grid with no children yields an
        // empty list and nothing to print.
        if (currPage.Children.Count > 0)
        {
            pages.Add(currPage);
        }

        return pages;
    }

    // テンプレート作成
    private static FixedPage CreatePageFromGrid(Grid pageGrid, int pageNumber, int totalPages)
    {
        // FixedPage の作成
        FixedPage page = new FixedPage
        {
            Width = WidthPerPage,
            Height = HeightPerPage,
        };

        // Canvas を FixedPage に追加
        Canvas fixedPageCanavas = new()
        {
            Width = WidthPerPage,
            Height = HeightPerPage,
        };

        // The content area is 1036 tall, leaving the bottom 20 units for the page number.
        double pageActualHeight = HeightPerPage - 20;

        // Gridを測定し、必要なサイズを計算
        pageGrid.Measure(new Size(WidthPerPage, pageActualHeight));
        // Measuring and arranging here gives the grid its final layout before it is placed on the
        // canvas, which itself imposes no size.
        pageGrid.Arrange(new Rect(0, 0, WidthPerPage, pageGrid.DesiredSize.Height)); // 実際の高さを反映

        // Canvas.SetTop() で上詰めに配置
        Canvas.SetTop(pageGrid, 0);
        fixedPageCanavas.Children.Add(pageGrid);

        // ページ番号の作成
        TextBlock textBlock = new TextBlock
        {
            Text = $"{pageNumber} / {totalPages}",
            FontFamily = new FontFamily(PrintFont),
            FontSize = 12 ,
            Width = WidthPerPage,
            TextAlignment = TextAlignment.Right,
        };
        // With the 1036 content height the footer line starts at 1038.5; because the block is
        // page-wide and right-aligned, the number ends at the right edge.
        Canvas.SetTop(textBlock, pageActualHeight + 2.5D); // 一番下に配置
        Canvas.SetLeft(textBlock, 0); // 右端に配置
        fixedPageCanavas.Children.Add(textBlock);



        // ページにコンテンツを追加
        page.Children.Add(fixedPageCanavas);

        return page;
    }


    /// <summary>
    /// Pagination must finish before any page is built, because every footer needs the total page
    /// count.
    /// </summary>
    private List<FixedPage> GeneratePages(Grid contentsGrid)
    {
        List<FixedPage> pages = new List<FixedPage>();

        // The pagination budget is 1006, which stays within the 1036 content area set in
        // CreatePageFromGrid.
        double maxPageHeight = HeightPerPage - 50; // ページの高さから余白を引く

        // 測定情報 + 計算結果 + 測定データ のGridを高さ分割
        List<Grid> paginatedContents = PaginateGrid(contentsGrid, maxPageHeight);

        // それぞれのGridに番号とコードをコンテンツをつけた、pageTemplateに格納
        for (int i = 0; i < paginatedContents.Count; i++)
        {
            // Page numbers are 1-based, so three chunks produce footers "1 / 3", "2 / 3" and "3 /
            // 3".
            pages.Add(CreatePageFromGrid(paginatedContents[i], i + 1, paginatedContents.Count));
        }

        return pages;
    }


    /// <summary>
    /// Copies an element by serializing it to XAML and parsing it back, producing a new element
    /// with no parent; a null source returns null.
    /// </summary>
    private static T? CloneElement<T>(T? source) where T : UIElement
    {
        if (source == null) return null;

        string xaml = System.Windows.Markup.XamlWriter.Save(source);
        using var stringReader = new StringReader(xaml);
        using var xmlReader = System.Xml.XmlReader.Create(stringReader);
        // XamlReader.Load returns object, so the cast back to T throws if the parsed root is not a
        // T.
        return (T)System.Windows.Markup.XamlReader.Load(xmlReader);
    }
}
