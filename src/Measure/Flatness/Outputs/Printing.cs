/*
 * Turns the user's measurement inputs and computed results into a fixed document of portrait pages
 * and prints it through a WPF print dialog. CreateFixedDocument stacks a logo, an information
 * block, a drawing of the plane, a raw-value table and a calculated-value table as children of one
 * staging grid. PaginateGrid then measures each child, clones it and packs it whole into page
 * grids up to a height limit, and CreatePageFromGrid puts each page grid on a FixedPage with an "n
 * / total" footer. Building the canvas stores the PlaneGraph whose marked value arrays the
 * calculated table reads, so the canvas must be built before that table. The display properties
 * must be set before a build, since every builder reads them while creating its elements.
 */
using Talrovel.Common.Services;
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Graphics;
using Talrovel.Measure.Flatness.Logics;
using Talrovel.Measure.Flatness.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Talrovel.Measure.Flatness.Outputs;

/// <summary>
/// Holds one report's inputs and the print dialog; each CreateFixedDocument call rebuilds every
/// element from the current property values, so the same instance can build again after the options
/// change.
/// </summary>
internal class Printing
{
	private readonly UserInputModel _userInput;
	private readonly ResultsModel _results;
	/// <summary>
	/// Replaced by CreateCanvas on every build and read afterwards by CreateResultDataTextBlocks
	/// for its marked value arrays; it stays null until the first build.
	/// </summary>
	private PlaneGraph _planeGraph;

	/// <summary>
	/// Kept for the object's whole lifetime so that the queue and ticket chosen in OpenDialog are
	/// the ones PrintStart later prints to.
	/// </summary>
	private readonly PrintDialog _printDialog;
	private readonly FontFamily _printFont;

	/// <summary>
	/// Page size in WPF device-independent units of 1/96 inch, so 816 by 1056 is an 8.5 by 11 inch
	/// sheet; the pagination limit and footer position below are set as offsets inside the 1056
	/// height.
	/// </summary>
	private const double WidthPerPage = 816;
	private const double HeightPerPage = 1056;

	/// <summary>
	/// Chooses which result set feeds the flatness value, the centre-point checks, the drawing and
	/// the calculated table; the builders handle only the three options named in their switches and
	/// throw for any other value.
	/// </summary>
	public FlGraphDisplayOption DisplayOption { get; set; } = FlGraphDisplayOption.MinimumZone;
	/// <summary>
	/// When true, the equal-diagonal and minimum-zone modes read their centre-zero result sets; the
	/// corner-zero mode always reads ThreePointZero and ignores this flag.
	/// </summary>
	public bool IsDrawAsCenterZero { get; set; }
	/// <summary>
	/// These drawing options are copied into the PlaneGraph only when the canvas is built, so a
	/// later change takes effect at the next build.
	/// </summary>
	public bool IsDrawHeightBar { get; set; } = true;
	public bool IsDrawMeasuredLine { get; set; } = true;
	public bool IsReferencePlane { get; set; } = true;
	/// <summary>
	/// Passed unchanged to PlaneGraph.Scale; it starts at zero unless the caller sets it.
	/// </summary>
	public int Scale { get; set; }

	// ============================ constructor ============================
	public Printing(UserInputModel userInput, ResultsModel flResultData)
	{
		_userInput = userInput;
		_results = flResultData;

		_printDialog = new PrintDialog();
		// The font is fetched once here and given to every text block in the report.
		_printFont = LocaleController.GetFontForPrinting();
	}

	// ============================ methods ============================

	public bool OpenDialog()
	{
		// Portrait is set on the dialog's ticket before it opens, because every page is laid out
		// at the 816-unit portrait width.
		_printDialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
		// ShowDialog returns a nullable bool; a null result is treated the same as a cancel.
		return _printDialog.ShowDialog() ?? false;
	}

	public void PrintStart()
	{
		// Builds the document afresh from the current options, then prints it with the dialog's
		// queue and ticket; the second argument is the job description shown in the print queue.
		FixedDocument fixedDocument = CreateFixedDocument();
		_printDialog.PrintDocument(fixedDocument.DocumentPaginator, "Printing");
	}

	public FixedDocument CreateFixedDocument()
	{
		FixedDocument fixedDocument = new();
		// The paginator page size matches the FixedPage size set in CreatePageFromGrid.
		fixedDocument.DocumentPaginator.PageSize = new Size(WidthPerPage, HeightPerPage);

		// The six auto rows serve only as a staging list: PaginateGrid walks Children in insertion
		// order and gives each clone its own row on a page, so the printed order follows the order
		// of the Add calls below.
		Grid contentsGrid = new() { Width = WidthPerPage, Height = HeightPerPage };
		contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		contentsGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

		// The logo is loaded from an application resource through a pack URI; only the width is
		// fixed, so the height follows the image's aspect ratio.
		Image logo = new Image { Width = 364, Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/logo_combination_mark.png")) };
		Grid.SetRow(logo, 0);
		contentsGrid.Children.Add(logo);

		Grid measureInfoGrid = CreateMeasureInfoGrid();
		Grid.SetColumn(measureInfoGrid, 0);
		contentsGrid.Children.Add(measureInfoGrid);

		// Must run before CreateResultDataTextBlocks, because it creates _planeGraph and fills the
		// marked arrays that method reads.
		Canvas canvas = CreateCanvas();
		contentsGrid.Children.Add(canvas);

		// Every table line is added as its own child, so pagination can break a table between
		// lines instead of moving it whole to the next page.
		foreach (TextBlock textBlock in CreateMeasureDataTextBlocks())
		{
			Grid.SetRow(textBlock, 4);
			contentsGrid.Children.Add(textBlock);
		}

		foreach (TextBlock textBlock in CreateResultDataTextBlocks())
		{
			Grid.SetRow(textBlock, 5);
			contentsGrid.Children.Add(textBlock);
		}

		// Pages are produced only after all content exists, so each footer can show the final page
		// total.
		foreach (FixedPage page in GeneratePages(contentsGrid))
		{
			PageContent pageContent = new();
			pageContent.Child = page;
			fixedDocument.Pages.Add(pageContent);
		}

		return fixedDocument;
	}

	private Grid CreateMeasureInfoGrid()
	{
		// The 60-unit left margin lines this block up with the 60-unit margins on the table lines.
		Grid allGrid = new() { Margin = new Thickness(60, 20, 20, 0), };

		Grid meas_upper = new();
		Grid info = new();
		Grid meas_result = new Grid { Margin = new Thickness(0, 30, 20, 0) };
		Grid meas_lower = new();

		// infoRow is used twice, once for the label column and once for the value column; each
		// optional row must be skipped in both passes so that every label stays level with its
		// value.
		int infoRow = 0;

		for (int i = 0; i < 4; i++)
		{
			allGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		}

		// Ten auto rows are defined and at most nine are used (date, name, number, measurer,
		// comment, horizontal, vertical, diagonal, flatness); auto rows without content take no
		// height.
		for (int i = 0; i < 10; i++)
		{ 
			info.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		}
		info.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
		info.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

		TextBlock measFlatness = new TextBlock { Text = "= = = = = " + App.GetResource("LR_Fl_MeasFlatness") + " = = = = =", FontFamily = _printFont, FontSize = 16, FontWeight = FontWeights.Bold };
		// With no stored date the label reads as a printed date and the value is the current time;
		// otherwise the label reads as a saved date and the stored string is shown.
		TextBlock datePrinted = new TextBlock { Text = string.IsNullOrEmpty(MeasureDataManager.FlatnessData.Date) ? App.GetResource("LR_Print_DatePrinted")! : App.GetResource("LR_File_DateSaved")!, FontFamily = _printFont };
		TextBlock workName = new TextBlock { Text = App.GetResource("LR_Meas_WorkpieceName") ?? "", FontFamily = _printFont };
		TextBlock workNumber = new TextBlock { Text = App.GetResource("LR_Meas_WorkpieceNumber") ?? "", FontFamily = _printFont };
		TextBlock printMeasurer = new TextBlock { Text = App.GetResource("LR_Meas_Measurer") ?? "", FontFamily = _printFont };
		TextBlock totalHorizontalLength = new TextBlock { Text = App.GetResource("LR_Meas_TotalHorizontalLength") ?? "", FontFamily = _printFont };
		TextBlock totalVerticalLength = new TextBlock { Text = App.GetResource("LR_Meas_TotalVerticalLength") ?? "", FontFamily = _printFont };
		TextBlock? totalDiagonalLength = null;
		TextBlock? totalDiagonalLengthValue = null;
		// The diagonal length row exists only for the two diagonal measuring methods; both
		// references stay null otherwise, and each later step checks them before use.
		if (_userInput.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
		{
			totalDiagonalLength = new TextBlock { Text = App.GetResource("LR_Meas_TotalDiagonalLength") ?? "", FontFamily = _printFont };
			// For a length of 500, pitch of 50 and split of 10 this prints "：500[mm] ( 50[mm] * 10
			// )".
			totalDiagonalLengthValue = new TextBlock { Text = $"：{_userInput.DirectionInfoD.Length}[mm] ( {_userInput.DirectionInfoD.Pitch}[mm] * {_userInput.DirectionInfoD.Split} )", FontFamily = _printFont };
		}

		// The label switches between flatness for the minimum-zone mode and maximum deviation for
		// the other two modes, matching the value chosen in printFlatness.
		TextBlock flatness = new TextBlock
		{
			Text = (DisplayOption == FlGraphDisplayOption.MinimumZone) ? App.GetResource("LR_Fl_Flatness") : App.GetResource("LR_St_MaxDeviation"),
			FontFamily = _printFont
		};

		// DateTime.Now.ToString() uses the current culture's general date and time format.
		TextBlock printDateTime = new TextBlock
		{
			Text = "：" + (string.IsNullOrEmpty(MeasureDataManager.FlatnessData.Date) ? DateTime.Now.ToString() : MeasureDataManager.FlatnessData.Date),
			FontFamily = _printFont
		};

		TextBlock printWorkName = new TextBlock { Text = "：" + _userInput.WorkInfo.WorkName, FontFamily = _printFont };
		TextBlock printWorknumber = new TextBlock { Text = "：" + _userInput.WorkInfo.WorkNumber, FontFamily = _printFont };
		TextBlock printMeasurerName = new TextBlock { Text = "：" + _userInput.WorkInfo.Measurer, FontFamily = _printFont };
		TextBlock? printDescriptionName = null;
		TextBlock? printDescription = null;
		// The comment row appears only when the description has some non-whitespace text; the
		// value wraps at 520 units so a long comment grows downward instead of past the page edge.
		if(!string.IsNullOrWhiteSpace(_userInput.WorkInfo.Description))
		{
			printDescriptionName = new TextBlock { Text = App.GetResource("LR_Meas_Comment"), FontFamily = _printFont };
			printDescription = new TextBlock { Text = "：" + _userInput.WorkInfo.Description, FontFamily = _printFont, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
		}
		TextBlock printHorizontalLength = new TextBlock { Text = $"：{_userInput.DirectionInfoX.Length}[mm] ( {_userInput.DirectionInfoX.Pitch}[mm] * {_userInput.DirectionInfoX.Split} )", FontFamily = _printFont };
		TextBlock printVerticalLength = new TextBlock { Text = $"：{_userInput.DirectionInfoY.Length}[mm] ( {_userInput.DirectionInfoY.Pitch}[mm] * {_userInput.DirectionInfoY.Split} )", FontFamily = _printFont };
		// Minimum zone shows Flatness while the other modes show TallestDifference, each with two
		// decimals, so 3.456 prints as "：3.46[um]"; the null-forgiving operators mean the selected
		// result set is expected to be present.
		TextBlock printFlatness = new TextBlock
		{
			Text = DisplayOption switch
			{
				FlGraphDisplayOption.CornerZeroReference => $"：{_results.ThreePointZero.TallestDifference:F2}[um]",
				FlGraphDisplayOption.EqualDiagonal => $"：{(this.IsDrawAsCenterZero ? _results.EqualDiagonal_CenterZero : _results.EqualDiagonal)!.TallestDifference:F2}[um]",
				FlGraphDisplayOption.MinimumZone => $"：{(this.IsDrawAsCenterZero ? _results.MinimumZone_CenterZero : _results.MinimumZone)!.Flatness:F2}[um]",
				_ => throw new Exception()
			},
			FontFamily = _printFont
		};

		Grid.SetRow(measFlatness, 0);

		Grid.SetRow(datePrinted, infoRow++);
		Grid.SetRow(workName, infoRow++);
		Grid.SetRow(workNumber, infoRow++);
		Grid.SetRow(printMeasurer, infoRow++);
		if (printDescriptionName != null) Grid.SetRow(printDescriptionName, infoRow++);
		Grid.SetRow(totalHorizontalLength, infoRow++);
		Grid.SetRow(totalVerticalLength, infoRow++);
		if (totalDiagonalLength is not null) Grid.SetRow(totalDiagonalLength, infoRow++);
		Grid.SetRow(flatness, infoRow++);

		// Restarts at row 0 for the value column, which follows the same sequence of optional rows
		// as the labels.
		infoRow = 0;
		Grid.SetRow(printDateTime, infoRow++);
		Grid.SetRow(printWorkName, infoRow++);
		Grid.SetRow(printWorknumber, infoRow++);
		Grid.SetRow(printMeasurerName, infoRow++);
		if (printDescription != null) Grid.SetRow(printDescription!, infoRow++);
		Grid.SetRow(printHorizontalLength, infoRow++);
		Grid.SetRow(printVerticalLength, infoRow++);
		if (totalDiagonalLengthValue is not null) Grid.SetRow(totalDiagonalLengthValue, infoRow++);
		Grid.SetRow(printFlatness, infoRow++);

		// allGrid rows are, from top, the title, the information table, the centre-check title and
		// the centre-check values; the last two are filled only when a centre string exists.
		Grid.SetRow(meas_upper, 0);
		Grid.SetRow(info, 1);

		Grid.SetColumn(printDateTime, 1);
		Grid.SetColumn(printWorkName, 1);
		Grid.SetColumn(printWorknumber, 1);
		Grid.SetColumn(printMeasurerName, 1);
		if (printDescription is not null) Grid.SetColumn(printDescription, 1);
		Grid.SetColumn(printHorizontalLength, 1);
		Grid.SetColumn(printVerticalLength, 1);
		if (totalDiagonalLengthValue is not null) Grid.SetColumn(totalDiagonalLengthValue, 1);
		Grid.SetColumn(printFlatness, 1);

		meas_upper.Children.Add(measFlatness);

		info.Children.Add(datePrinted);
		info.Children.Add(workName);
		info.Children.Add(workNumber);
		info.Children.Add(printMeasurer);
		info.Children.Add(totalHorizontalLength);
		info.Children.Add(totalVerticalLength);
		if (totalDiagonalLength is not null) info.Children.Add(totalDiagonalLength);
		info.Children.Add(flatness);
		info.Children.Add(printDateTime);
		info.Children.Add(printWorkName);
		info.Children.Add(printWorknumber);
		info.Children.Add(printMeasurerName);
		if (printDescriptionName is not null) info.Children.Add(printDescriptionName);
		if (printDescription is not null) info.Children.Add(printDescription);
		info.Children.Add(printHorizontalLength);
		info.Children.Add(printVerticalLength);
		if (totalDiagonalLengthValue is not null) info.Children.Add(totalDiagonalLengthValue);
		info.Children.Add(printFlatness);

		allGrid.Children.Add(meas_upper);
		allGrid.Children.Add(info);

		// When the chosen result set has no diagonal-centre string, the grid is returned with only
		// its title and information rows, and the centre-check section is not built.
		string? data = DisplayOption switch
		{
			FlGraphDisplayOption.CornerZeroReference => _results.ThreePointZero.CenterD_String,
			FlGraphDisplayOption.EqualDiagonal => (this.IsDrawAsCenterZero ? _results.EqualDiagonal_CenterZero : _results.EqualDiagonal)!.CenterD_String,
			FlGraphDisplayOption.MinimumZone => (this.IsDrawAsCenterZero ? _results.MinimumZone_CenterZero : _results.MinimumZone)!.CenterD_String,
			_ => throw new Exception()
		};

		if (data == null) return allGrid;

		meas_result.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		meas_result.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		meas_lower.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		meas_lower.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		meas_lower.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		meas_lower.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
		meas_lower.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

		// The centre-check section follows the same layout as the information block: a bold title,
		// then a two-column table of labels and values.
		TextBlock measErrorTitle = new TextBlock { Text = "= = = = = " + App.GetResource("LR_Meas_Error") + " = = = = =", FontFamily = _printFont, FontSize = 16, FontWeight = FontWeights.Bold };
		TextBlock measArrowMessage = new TextBlock { Text = App.GetResource("LR_Fl_MeasError2"), FontFamily = _printFont };
		TextBlock printDiagonalIntersection = new TextBlock { Text = App.GetResource("LR_Fl_DiagonalIntersection"), FontFamily = _printFont };
		TextBlock printVerticalCenter = new TextBlock { Text = App.GetResource("LR_Fl_VerticalCenterMeas"), FontFamily = _printFont };
		TextBlock printHorizontalCenter = new TextBlock { Text = App.GetResource("LR_Fl_HorizontalCenterMeas"), FontFamily = _printFont };
		TextBlock printCenterData = new TextBlock
		{
			Text = DisplayOption switch
			{
				FlGraphDisplayOption.CornerZeroReference => "：" + _results.ThreePointZero.CenterD_String + " [um]",
				FlGraphDisplayOption.EqualDiagonal => "：" + (this.IsDrawAsCenterZero ? _results.EqualDiagonal_CenterZero : _results.EqualDiagonal)!.CenterD_String + " [um]",
				FlGraphDisplayOption.MinimumZone => "：" + (this.IsDrawAsCenterZero ? _results.MinimumZone_CenterZero : _results.MinimumZone)!.CenterD_String + " [um]",
				_ => throw new Exception()
			},
			FontFamily = _printFont
		};
		TextBlock printCenterY = new TextBlock
		{
			Text = DisplayOption switch
			{
				FlGraphDisplayOption.CornerZeroReference => "：" + _results.ThreePointZero.CenterY_String + " [um]",
				FlGraphDisplayOption.EqualDiagonal => "：" + (this.IsDrawAsCenterZero ? _results.EqualDiagonal_CenterZero : _results.EqualDiagonal)!.CenterY_String + " [um]",
				FlGraphDisplayOption.MinimumZone => "：" + (this.IsDrawAsCenterZero ? _results.MinimumZone_CenterZero : _results.MinimumZone)!.CenterY_String + " [um]",
				_ => throw new Exception()
			},
			FontFamily = _printFont
		};
		TextBlock printCenterX = new TextBlock
		{
			Text = DisplayOption switch
			{
				FlGraphDisplayOption.CornerZeroReference => "：" + _results.ThreePointZero.CenterX_String + " [um]",
				FlGraphDisplayOption.EqualDiagonal => "：" + (this.IsDrawAsCenterZero ? _results.EqualDiagonal_CenterZero : _results.EqualDiagonal)!.CenterX_String + " [um]",
				FlGraphDisplayOption.MinimumZone => "：" + (this.IsDrawAsCenterZero ? _results.MinimumZone_CenterZero : _results.MinimumZone)!.CenterX_String + " [um]",
				_ => throw new Exception()
			},
			FontFamily = _printFont
		};

		Grid.SetRow(measErrorTitle, 0);
		Grid.SetRow(measArrowMessage, 1);

		// Each label shares its row with its value; row advances after each pair, giving rows 0, 1
		// and 2.
		int row = 0;
		Grid.SetRow(printDiagonalIntersection, row);
		Grid.SetRow(printCenterData, row++);
		Grid.SetRow(printVerticalCenter, row);
		Grid.SetRow(printCenterY, row++);
		Grid.SetRow(printHorizontalCenter, row);
		// row already holds 2 here, so the horizontal-centre value lands beside its label in the
		// third row.
		Grid.SetRow(printCenterX, row);

		Grid.SetRow(meas_result, 2);
		Grid.SetRow(meas_lower, 3);

		// Only the values go in column 1; the labels keep the default column 0.
		Grid.SetColumn(printCenterData, 1);
		Grid.SetColumn(printCenterY, 1);
		Grid.SetColumn(printCenterX, 1);

		meas_result.Children.Add(measErrorTitle);
		meas_result.Children.Add(measArrowMessage);

		meas_lower.Children.Add(printDiagonalIntersection);
		meas_lower.Children.Add(printVerticalCenter);
		meas_lower.Children.Add(printHorizontalCenter);
		meas_lower.Children.Add(printCenterData);
		meas_lower.Children.Add(printCenterY);
		meas_lower.Children.Add(printCenterX);

		allGrid.Children.Add(meas_result);
		allGrid.Children.Add(meas_lower);

		return allGrid;
	}

	// not use
	private Grid CreateMeasureResultGrid()
	{
		Grid allGrid = new Grid { Margin = new Thickness(0, 0, 60, 0) };

		Grid upper = new Grid { }; 

		Grid calcResults = new();

		allGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		allGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

		for (int i = 0; i < 5; i++)
		{
			calcResults.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
		}
		calcResults.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
		calcResults.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100, GridUnitType.Star) });
		calcResults.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

		TextBlock maxDifference = new TextBlock { Text = "***** " + App.GetResource("LR_Print_CalculationResult") + " *****", FontFamily = _printFont, FontSize = 16, FontWeight = FontWeights.Bold };

		TextBlock surfaceInclude,
				  maxDifferenceTextblock;

		// LR_Fl_Flatness
		if (DisplayOption == FlGraphDisplayOption.MinimumZone)
		{
			surfaceInclude = new TextBlock
			{
				Text = App.GetResource("LR_Fl_Flatness"),
				FontFamily = _printFont
			};

			maxDifferenceTextblock = new TextBlock
			{
				Text = $"{_results.MinimumZone.Flatness:F2}[um]",
				HorizontalAlignment = HorizontalAlignment.Right,
				FontFamily = _printFont
			};
		}
		// LR_Print_MaxDifference
		else
		{
			surfaceInclude = new TextBlock
			{
				Text = App.GetResource("LR_Print_MaxDifference"), // 最大差
				FontFamily = _printFont,
			};

			maxDifferenceTextblock = new TextBlock
			{
				Text = $"{_results.ThreePointZero.TallestDifference:F2}[um]",
				FontFamily = _printFont
			};
		}

		Grid.SetRow(maxDifference, 0);
		Grid.SetRow(surfaceInclude, 0);
		Grid.SetRow(maxDifferenceTextblock, 0);

		Grid.SetRow(upper, 0);
		Grid.SetRow(calcResults, 1);
		Grid.SetColumn(maxDifferenceTextblock, 1);

		upper.Children.Add(maxDifference);
		calcResults.Children.Add(surfaceInclude);
		calcResults.Children.Add(maxDifferenceTextblock);

		allGrid.Children.Add(upper);
		allGrid.Children.Add(calcResults);

		return allGrid;
	}

	private Canvas CreateCanvas()
	{
		// The drawing is a fixed 600 by 400 canvas, and PlaneGraph draws into it directly.
		Canvas canvas = new Canvas { Width = 600, Height = 400 };
		// IsReferencePlane switches both the reference plane and the reference line;
		// IndicatorScale is fixed at 2 for print.
		_planeGraph = new PlaneGraph(canvas, _userInput)
		{
			IndicatorScale = 2,
			IsDrawDifferenceLine = IsDrawHeightBar,
			IsDrawMeasuredLine = IsDrawMeasuredLine,
			IsDrawReferencePlane = IsReferencePlane,
			IsDrawReferenceLine = IsReferencePlane,
			Scale = this.Scale
		};

		// The reference plane is drawn before any value arrays are set; DrawMeasuredPlane at the
		// end draws from the arrays assigned in the branch below.
		_planeGraph.DrawReferencePlane();

		// max and min start as NaN and are passed by reference to every MarkMinMax call in the
		// chosen branch.
		double max = double.NaN;
		double min = double.NaN;

		// Diagonal arrays are used only for the diagonal methods; otherwise OriginalValuesD is set
		// to null and MarkedValuesD is not assigned here.
		bool isDiag = _userInput.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal;

		if (DisplayOption == FlGraphDisplayOption.MinimumZone)
		{
			ResultsModel.MinimumZoneData zone = (this.IsDrawAsCenterZero ? _results.MinimumZone_CenterZero : _results.MinimumZone)!;

			_planeGraph.OriginalValuesXY = zone.DataXY;
			_planeGraph.OriginalValuesD = isDiag ? zone.DataD : null;
			// The same max and min variables go to both MarkMinMax calls, so the diagonal call
			// starts from whatever the XY call left in them rather than from NaN.
			_planeGraph.MarkedValuesXY = Calculation.MarkMinMax(zone.DataXY_String, ref max, ref min);
			if (isDiag)
			{
				_planeGraph.MarkedValuesD = Calculation.MarkMinMax(zone.DataD_String, ref max, ref min);
			}
		}
		else if (DisplayOption == FlGraphDisplayOption.CornerZeroReference)
		{
			_planeGraph.OriginalValuesXY = _results.ThreePointZero.DataXY;
			_planeGraph.OriginalValuesD = isDiag ? _results.ThreePointZero.DataD : null;
			_planeGraph.MarkedValuesXY = Calculation.MarkMinMax(_results.ThreePointZero.DataXY_String, ref max, ref min);
			if (isDiag)
			{
				_planeGraph.MarkedValuesD = Calculation.MarkMinMax(_results.ThreePointZero.DataD_String, ref max, ref min);
			}
		}
		else if (DisplayOption == FlGraphDisplayOption.EqualDiagonal)
		{
			ResultsModel.EqualDiagonalData zone = (this.IsDrawAsCenterZero ? _results.EqualDiagonal_CenterZero : _results.EqualDiagonal)!;

			_planeGraph.OriginalValuesXY = zone.DataXY;
			_planeGraph.OriginalValuesD = isDiag ? zone.DataD : null;
			_planeGraph.MarkedValuesXY = Calculation.MarkMinMax(zone.DataXY_String, ref max, ref min);
			if (isDiag)
			{
				_planeGraph.MarkedValuesD = Calculation.MarkMinMax(zone.DataD_String, ref max, ref min);
			}
		}

		// Drawing happens last so the original and marked arrays for the chosen mode are all in
		// place.
		_planeGraph.DrawMeasuredPlane();

		return canvas;
	}

	private List<TextBlock> CreateMeasureDataTextBlocks()
	{
		List<TextBlock> tbList = new List<TextBlock>()
		{
			new TextBlock { Text = "= = = = = " + App.GetResource("LR_Meas_MeasuredValue") + " [mm/M] = = = = =", FontFamily = _printFont, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(60, 0, 60, 0) }
		};

		// The table width is the largest column count among the raw arrays, counting the diagonal
		// array only for diagonal methods.
		int totalLin = Math.Max(_results.BaseDataX.GetLength(1), _results.BaseDataY.GetLength(1));
		if (_userInput.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
		{
			totalLin = Math.Max(totalLin, _results.BaseDataD.GetLength(1));
		}

		// Here a "page" is a block of ten columns, not a printed page: 23 columns give
		// Ceiling(2.3) = 3 blocks covering 0-9, 10-19 and 20-22.
		int pages = (int)Math.Ceiling(totalLin / 10.0);

		for (int page = 0; page < pages; page++)
		{
			int colStart = page * 10;
			int colEnd = Math.Min(colStart + 10, totalLin);

			// Ten spaces sit above the row-label column, then each header such as "[01]" is
			// right-aligned in 10 characters; raw columns are numbered from 01.
			string baseHeader = "".PadLeft(10);
			for (int i = colStart; i < colEnd; i++)
				baseHeader += $"[{i + 1:D2}]".PadLeft(10);

			tbList.Add(new TextBlock()
			{
				Text = baseHeader,
				FontFamily = _printFont,
				Margin = new Thickness(60, 0, 60, 0)
			});

			// The label is padded to 10 characters minus its count of characters above 127:
			// "[H01]" gets five spaces, while a label of two such characters gets PadRight(8),
			// which suits a font where each of those characters prints about two columns wide.
			string labelShort = App.GetResource("LR_Fig_ShortHorizontal");
			for (int row = 0; row < _results.BaseDataX.GetLength(0); row++)
			{
				TextBlock textRow = new TextBlock
				{
					FontFamily = _printFont,
					Text = $"[{labelShort}{row + 1:D2}]".PadRight(10 - CountWideChars(labelShort)),
					Margin = new Thickness(60, 0, 60, 0)
				};
				// The loop also stops at this array's own width, so an array narrower than
				// totalLin just ends early in the last block and leaves those cells empty.
				for (int i = colStart; i < colEnd && i < _results.BaseDataX.GetLength(1); i++)
				{
					// Each value is right-aligned in 8 characters with its default formatting and
					// then padded to 10, so 1.5 becomes seven spaces followed by "1.5".
					textRow.Text += $"{_results.BaseDataX[row, i],8}".PadLeft(10);
				}
				tbList.Add(textRow);
			}

			string labelShortY = App.GetResource("LR_Fig_ShortVertical");
			for (int row = 0; row < _results.BaseDataY.GetLength(0); row++)
			{
				TextBlock textRow = new TextBlock
				{
					FontFamily = _printFont,
					Text = $"[{labelShortY}{row + 1:D2}]".PadRight(10 - CountWideChars(labelShortY)),
					Margin = new Thickness(60, 0, 60, 0)
				};
				for (int i = colStart; i < colEnd && i < _results.BaseDataY.GetLength(1); i++)
				{
					textRow.Text += $"{_results.BaseDataY[row, i],8}".PadLeft(10);
				}
				tbList.Add(textRow);
			}

			string labelShortD = App.GetResource("LR_Fig_ShortDiagonal");
			// Diagonal rows are printed only for the diagonal methods, under the same column
			// header as the horizontal and vertical rows.
			if (_userInput.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
			{
				for (int row = 0; row < _results.BaseDataD.GetLength(0); row++)
				{
					TextBlock textRow = new TextBlock
					{
						FontFamily = _printFont,
						Text = $"[{labelShortD}{row + 1:D2}]".PadRight(10 - CountWideChars(labelShortD)),
						Margin = new Thickness(60, 0, 60, 0)
					};
					for (int i = colStart; i < colEnd && i < _results.BaseDataD.GetLength(1); i++)
					{
						textRow.Text += $"{_results.BaseDataD[row, i],8}".PadLeft(10);
					}
					tbList.Add(textRow);
				}
			}

			// An empty TextBlock is a blank line between column blocks; it is also a child, so
			// pagination treats it like any table line.
			tbList.Add(new TextBlock() { });
		}
		return tbList;
	}

	private List<TextBlock> CreateMeasureDataTextBlocks_old()
	{
		List<TextBlock> tbList = new List<TextBlock>()
		{
			new TextBlock { Text = "***** " + App.GetResource("LR_Print_MeasuredValues") + " [mm/M] *****", FontFamily = _printFont, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(60, 0, 60, 0) }
		};

		int totalLin = _results.BaseDataX.GetLength(1) > _results.BaseDataY.GetLength(1) ? _results.BaseDataX.GetLength(1) : _results.BaseDataY.GetLength(1);
		if (_userInput.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
		{
			totalLin = _results.BaseDataD.GetLength(1) > totalLin ? _results.BaseDataD.GetLength(1) : totalLin;
		}
		int totalPage = (int)Math.Ceiling(totalLin / 10.0);

		for (int page = 0; page < totalPage; page++)
		{
			string temp = "".PadLeft(11);
			for (int i = 0; i < totalLin; i++)
				temp += $"[{i + 1:D2}]".PadLeft(10);
			tbList.Add(new TextBlock() { Text = temp, FontFamily = _printFont, Margin = new Thickness(60, 0, 60, 0) });

			for (int row = 0; row < _results.BaseDataX.GetLength(0); row++)
			{
				TextBlock textRow = new TextBlock { FontFamily = _printFont, Text = $"[{App.GetResource("LR_Print_HorizontalShort")}{row + 1:D2}]".PadRight(10), Margin = new Thickness(60, 0, 60, 0) };
				for (int i = 0; i < _results.BaseDataX.GetLength(1); i++)
				{
					textRow.Text += $"{_results.BaseDataX[row, i],8:F2}".PadLeft(10);
				}
				tbList.Add(textRow);
			}

			for (int row = 0; row < _results.BaseDataY.GetLength(0); row++)
			{
				TextBlock textRow = new TextBlock { FontFamily = _printFont, Text = $"[{App.GetResource("LR_Print_VerticalShort")}{row + 1:D2}]".PadRight(10), Margin = new Thickness(60, 0, 60, 0) };
				for (int i = 0; i < _results.BaseDataY.GetLength(1); i++)
				{
					textRow.Text += $"{_results.BaseDataY[row, i],8:F2}".PadLeft(10);
				}
				tbList.Add(textRow);
			}

			if (_userInput.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
			{
				for (int row = 0; row < _results.BaseDataD.GetLength(0); row++)
				{
					TextBlock textRow = new TextBlock { FontFamily = _printFont, Text = $"[{App.GetResource("LR_Print_DiagonalShort")}{row + 1:D2}]".PadRight(10), Margin = new Thickness(60, 0, 60, 0) };
					for (int i = 0; i < _results.BaseDataD.GetLength(1); i++)
					{
						textRow.Text += $"{_results.BaseDataD[row, i],8:F2}".PadLeft(10);
					}
					tbList.Add(textRow);
				}
			}
		}
		return tbList;
	}

	private List<TextBlock> CreateResultDataTextBlocks()
	{
		// The subtitle names the evaluation method behind the calculated values; any option
		// outside the three throws, as in the other switches.
		string temp = DisplayOption switch
		{
			FlGraphDisplayOption.CornerZeroReference => App.GetResource("LR_Fl_ThreeCornerPoints"),
			FlGraphDisplayOption.EqualDiagonal => App.GetResource("LR_Fl_EqualDiagonal"),
			FlGraphDisplayOption.MinimumZone => App.GetResource("LR_Fl_MinZone"),
			_ => throw new Exception()
		};

		string subtitle = temp;

		List<TextBlock> tbList = new List<TextBlock>()
		{
			new TextBlock {
				Text = $"= = = = = {App.GetResource("LR_Meas_CalcResult")}（{subtitle}）[um] = = = = =",
				FontFamily = _printFont,
				FontSize = 16,
				FontWeight = FontWeights.Bold,
				Margin = new Thickness(60, 30, 60, 0)
			}
		};
		
		// These are the marked string arrays that CreateCanvas stored on _planeGraph for the
		// current mode, so this method depends on the canvas having been built first.
		string[,] XY = _planeGraph.MarkedValuesXY!;
		string[,]? D = _planeGraph.MarkedValuesD;

		// The column blocks are sized from the XY array alone; the diagonal array is blocked
		// separately below by its own width.
		int totalLin = XY.GetLength(1);
		int totalPage = (int)Math.Ceiling(totalLin / 10.0);

		for (int page = 0; page < totalPage; page++)
		{
			int colStart = page * 10;
			int colEnd = Math.Min(colStart + 10, totalLin);

			string temp2 = "".PadLeft(10);
			// Calculated columns are numbered from 00, unlike the raw table, which starts at 01.
			for (int i = colStart; i < colEnd; i++)
				temp2 += $"[{i:D2}]".PadLeft(10);
			tbList.Add(new TextBlock() { Text = temp2, FontFamily = _printFont, Margin = new Thickness(60, 0, 60, 0) });

			// Every XY row is labelled with the vertical short label and numbered from 00.
			string labelShort = App.GetResource("LR_Fig_ShortVertical");
			for (int row = 0; row < XY.GetLength(0); row++)
			{
				TextBlock textRow = new TextBlock
				{
					FontFamily = _printFont,
					Text = $"[{labelShort}{row:D2}]".PadRight(10 - CountWideChars(labelShort)),
					Margin = new Thickness(60, 0, 60, 0)
				};
				for (int i = colStart; i < colEnd; i++)
				{
					// Cells are already strings from MarkMinMax; a null cell prints as ten blanks
					// so later columns stay aligned.
					textRow.Text += (XY[row, i] ?? "").PadLeft(10);
				}
				tbList.Add(textRow);
			}
		}

		// CreateCanvas sets MarkedValuesD under this same method condition for each of the three
		// modes, so D is non-null here; a blank line separates it from the XY table.
		if (_userInput.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal)
		{
			tbList.Add(new TextBlock() { Text = "" });
			int totalLinD = D!.GetLength(1);
			int totalPageD = (int)Math.Ceiling(totalLinD / 10.0);

			for (int page = 0; page < totalPageD; page++)
			{
				int colStart = page * 10;
				int colEnd = Math.Min(colStart + 10, totalLinD);

				string temp2 = "".PadLeft(10);
				for (int i = colStart; i < colEnd; i++)
					temp2 += $"[{i:D2}]".PadLeft(10);
				tbList.Add(new TextBlock() { Text = temp2, FontFamily = _printFont, Margin = new Thickness(60, 0, 60, 0) });

				string labelShort = App.GetResource("LR_Fig_ShortDiagonal");
				for (int row = 0; row < D!.GetLength(0); row++)
				{
					TextBlock textRow = new TextBlock
					{
						FontFamily = _printFont,
						Text = $"[{labelShort}{row:D2}]".PadRight(10 - CountWideChars(labelShort)),
						Margin = new Thickness(60, 0, 60, 0)
					};
					for (int i = colStart; i < colEnd; i++)
					{
						textRow.Text += (D[row, i] ?? "").PadLeft(10);
					}
					tbList.Add(textRow);
				}
			}
		}
		return tbList;
	}

	private List<TextBlock> CreateResultDataTextBlocks_old()
	{
		string subtitle = DisplayOption == FlGraphDisplayOption.MinimumZone ? App.GetResource("LR_Fl_MinZone") : App.GetResource("LR_Fl_ThreeCornerPoints");
		List<TextBlock> tbList = new List<TextBlock>() { new TextBlock { Text = $"***** {App.GetResource("LR_Print_CalculationResult")}({subtitle}) [um] *****", FontFamily = _printFont, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(60, 30, 60, 0) } };
		double[,] xy, d;
		if (DisplayOption == FlGraphDisplayOption.MinimumZone)
		{
			xy = _results.MinimumZone!.DataXY;
			d = _results.MinimumZone!.DataD;
		}
		else
		{
			xy = _results.ThreePointZero.DataXY;
			d = _results.ThreePointZero.DataD;
		}

		string temp = "".PadLeft(11);
		for (int i = 0; i < xy.GetLength(1); i++)
			temp += $"[{i:D2}]".PadLeft(10);
		tbList.Add(new TextBlock() { Text = temp, FontFamily = _printFont, Margin = new Thickness(60, 0, 60, 0) });
		for (int row = 0; row < xy.GetLength(0); row++)
		{
			TextBlock textRow = new TextBlock { FontFamily = _printFont, Text = $"[{App.GetResource("LR_Print_VerticalShort")}{row:D2}]".PadRight(10), Margin = new Thickness(60, 0, 60, 0) };
			for (int i = 0; i < xy.GetLength(1); i++)
			{
				textRow.Text += $"{xy[row, i]:F2}".PadLeft(10);
			}
			tbList.Add(textRow);
		}


		if (_userInput.MeasureMethod == MeasureMethod.Diagonal || _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
		{
			tbList.Add(new TextBlock() { Text = "" });
			temp = "".PadLeft(11);
			for (int i = 0; i < d.GetLength(1); i++)
				temp += $"[{i:D2}]".PadLeft(10);
			tbList.Add(new TextBlock() { Text = temp, FontFamily = _printFont, Margin = new Thickness(60, 0, 60, 0) });
			for (int row = 0; row < d.GetLength(0); row++)
			{
				TextBlock textRow = new TextBlock { FontFamily = _printFont, Text = $"[{App.GetResource("LR_Print_DiagonalShort")}{row:D2}]".PadRight(10), Margin = new Thickness(60, 0, 60, 0) };
				for (int i = 0; i < d.GetLength(1); i++)
				{
					textRow.Text += $"{d[row, i]:F2}".PadLeft(10);
				}
				tbList.Add(textRow);
			}
		}
		return tbList;
	}

	/// <summary>
	/// Splits the staging grid's children into page grids by measured height: each child goes whole
	/// onto the current page or starts a new one, and is never cut between pages.
	/// </summary>
	private static List<Grid> PaginateGrid(Grid contentsGrid, double maxPageHeight)
	{
		List<Grid> pages = new List<Grid>();

		// ページ内に入るようにGridを分割する
		Grid CreateEmptyGrid()
		{
			// Each page grid is a full page wide and starts with a fixed 19-unit spacer row above
			// its content.
			Grid emptyGrid = new() { Width = WidthPerPage, Margin = new Thickness(0) };
			emptyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(19) });
			return emptyGrid;
		}
		// paging 
		Grid currentPage = CreateEmptyGrid();
		// The running height starts at 10 on every page, and each child's measured height is added
		// to it.
		double currentHeight = 10; //ヘッダー長
		double defaultHeight = currentHeight;
		int pageNum = 0;
		foreach (UIElement child in contentsGrid.Children)
		{
			// Measuring with unlimited space gives each child its natural height; only text with a
			// MaxWidth, such as the comment, wraps during this measure.
			child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			double childHeight = child.DesiredSize.Height;

			// With the limit of 1006, a running height of 990 and a 20-unit child give 1010, so
			// the current page is closed and the child opens the next page at 30.
			if (currentHeight + childHeight > maxPageHeight)
			{
				pages.Add(currentPage);
				currentPage = CreateEmptyGrid();
				currentHeight = defaultHeight;
				pageNum++;
			}

			// WPF lets an element have only one parent, so the original stays in contentsGrid and
			// a copy is placed on the page instead.
			UIElement childClone = CloneElement(child);

			// 現在のページに追加
			int moveToRow = currentPage.RowDefinitions.Count; //行数設定
			// Each clone gets a new auto row appended after the spacer and the earlier clones,
			// which replaces any row number it carried over from the staging grid.
			currentPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			Grid.SetRow(childClone, moveToRow);
			currentPage.Children.Add(childClone);
			// The height added is the original child's measured height; the clone is not measured
			// here.
			currentHeight += child.DesiredSize.Height;
		}

		// 最後になるページを追加
		if (currentPage.Children.Count > 0)
		{
			pages.Add(currentPage);
		}

		return pages;
	}

	/// <summary>
	/// Lays one page grid on a full-page canvas inside a FixedPage and adds the centred "n / total"
	/// footer below it.
	/// </summary>
	private FixedPage CreatePageFromGrid(Grid pageGrid, int pageNumber, int totalPages)
	{
		FixedPage page = new()
		{
			Width = WidthPerPage,
			Height = HeightPerPage
		};

		Canvas canvas = new()
		{
			Width = WidthPerPage,
			Height = HeightPerPage
		};

		// contentsGrid サイズ調整
		double pageHeightwithPageNum = 1036;
		pageGrid.Measure(new Size(WidthPerPage, pageHeightwithPageNum)); // サイズの計算
		// The grid is arranged at its own desired height, from the top-left of the page.
		pageGrid.Arrange(new Rect(0, 0, WidthPerPage, pageGrid.DesiredSize.Height)); // ページのグリッドの位置を配置できるかの計算
		Canvas.SetTop(pageGrid, 0);
		canvas.Children.Add(pageGrid);

		// ページが表示される位置設定
		TextBlock pageNumberText = new()
		{
			Text = $"{pageNumber} / {totalPages}",
			FontFamily = _printFont,
			FontSize = 12,
			Width = WidthPerPage,
			TextAlignment = TextAlignment.Center
		};
		// The footer starts at 1038.5, just below the 1036-unit content area and inside the
		// 1056-unit page.
		Canvas.SetTop(pageNumberText, 1038.50); //y
		Canvas.SetLeft(pageNumberText, 0);     //x
		canvas.Children.Add(pageNumberText);

		page.Children.Add(canvas);
		return page;
	}

	private List<FixedPage> GeneratePages(Grid contentsGrid)
	{
		List<FixedPage> pages = new List<FixedPage>();

		// ページタイトル・ページ数表記サイズ削除
		double maxHeightWithoutMargin = 1006;

		List<Grid> gridPages = PaginateGrid(contentsGrid, maxHeightWithoutMargin);

		for (int i = 0; i < gridPages.Count; i++)
		{
			// Page numbers start at 1, and the total is known here because pagination has already
			// finished.
			pages.Add(CreatePageFromGrid(gridPages[i], i + 1, gridPages.Count));
		}

		return pages;
	}

	/// <summary>
	/// Copies an element by writing it to a XAML string with XamlWriter and reading that string
	/// back, which yields a new element tree with no parent; a null source returns null.
	/// </summary>
	private static T? CloneElement<T>(T? source) where T : UIElement
	{
		if (source is null) return null;

		string xaml = XamlWriter.Save(source);
		StringReader sReader = new StringReader(xaml);
		System.Xml.XmlReader xReader = System.Xml.XmlReader.Create(sReader);

		return (T)XamlReader.Load(xReader);
	}

	/// <summary>
	/// Counts characters above code 127, which the table builders use to shorten row-label padding.
	/// Example: a label of two such characters counts 2, while "H" counts 0.
	/// </summary>
	private static int CountWideChars(string text)
	{
		int count = 0;
		foreach (char c in text)
		{
			if (c > 127) // 日本語（マルチバイト）文字の判定
				count++;
		}
		return count;
	}
}
