/*
 * Drives a data-entry page for flatness readings. The constructor sizes the X, Y and optional D
 * measurement grids from the chosen method, value type and division counts, fills them in view
 * mode, and draws a progress chart of the measuring points. Values reach the grids in one of two
 * ways: typed in, filtered by the preview handlers, or received from a serial device and written
 * straight into the view models. CanEditCell, SelectNextCell and EnsureCompleteNumberCell decide
 * which cell may be clicked, edited or moved to next, and a current-cell change redraws the chart
 * highlight and the guide text. Page_Loaded opens the port and builds the grid order, and opening
 * results or unloading the page releases it. The results and save buttons commit pending edits and
 * refuse grids with empty or incomplete cells before writing the values back to the shared
 * UserInputModel.
 */
global using Talrovel.Common.ViewModels;
global using Talrovel.Common.Views;
global using System.Diagnostics;
global using System.Text.RegularExpressions;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;

using System.Globalization;
using System.Text;
using System.Windows.Threading;
using Talrovel.Common.Helpers;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Logics;
using Talrovel.Measure.Flatness.Models;
using Talrovel.Resources.UserControls.ViewModels;
using Talrovel.Views;
using Microsoft.Win32;
using Serilog;
using RJCP.IO.Ports;
using ValueType = Talrovel.Enums.ValueType;
using InputMode = Talrovel.Enums.InputMode;

namespace Talrovel.Measure.Flatness.Views;

public partial class DataEntry : Page
{
    /// <summary>
    /// Tone settings passed to Console.Beep, as frequency in hertz and duration in milliseconds.
    /// The short tone marks an accepted reading; the longer one marks a message that could not be
    /// converted or an Acquire press with no reading ready.
    /// </summary>
    private const int BeepFrequency_Acquire = 840;
    private const int BeepDuration_Acquire = 250;
    private const int BeepFrequency_Error = 1500;
    private const int BeepDuration_Error = 750;

    /// <summary>
    /// Backs WorkInfoInputControl. Edits come back through WorkInfoTextChanged and are copied into
    /// _userInput.WorkInfo.
    /// </summary>
    private readonly WorkInfoInputViewModel _workInfoVm = new();
    private readonly UserInputModel? _userInput;
    /// <summary>
    /// One view model per measurement grid. _vmDataGridD stays null unless the method is Diagonal
    /// or LatticeAndDiagonal, which is why code that touches it checks the method or tests for
    /// null.
    /// </summary>
    private readonly DataGridViewModel? _vmDataGridX, _vmDataGridY, _vmDataGridD;
    private readonly double _pointSize = 6.0;
    private readonly double _lineThickness = 1.0;
    private readonly double _pointSizeHighlight = 8.0;
    /// <summary>
    /// Colour of the highlighted segment. HighlightProgressChart builds its dot brushes from the
    /// same colour string.
    /// </summary>
    private readonly Brush? _lineBrushHighlight = new BrushConverter().ConvertFrom("#148854") as Brush;
    private readonly double _lineThicknessHighlight = 2.0;
    /// <summary>
    /// Chart coordinates of the measuring points, filled once by GenerateProgressChart.
    /// _pointPositionsXY is indexed [x, y] over (X divisions + 1) by (Y divisions + 1) points;
    /// points that the diagonal methods do not draw hold (-1, -1). _pointPositionsD is indexed
    /// [diagonal, step] and is only created for the diagonal methods.
    /// </summary>
    private readonly Point[,] _pointPositionsXY, _pointPositionsD;
    /// <summary>
    /// False until the first highlight is drawn. After that, each new highlight first removes the
    /// children the previous one appended to the end of the canvas.
    /// </summary>
    private bool _highlightRemove;
    /// <summary>
    /// 1 for level values and 0 for displacement values. A level cell at column c is drawn as the
    /// segment from point c to point c + 1; a displacement cell is drawn as point c alone. Example:
    /// with level values, column 2 highlights the segment from point 2 to point 3.
    /// </summary>
    private readonly int _indexOffset;
    /// <summary>
    /// Character class built from the culture's decimal separator, for example "[.]" or "[,]". It
    /// lets OnPreviewTextInputDataGrid accept that separator.
    /// </summary>
    private Regex? _regexPoint;
    /// <summary>
    /// Whole-text digit test, used both for typed characters and for pasted text. "12" matches;
    /// "-1" and "1.5" do not.
    /// </summary>
    private readonly Regex _regexNumber = new("^\\d+$");
    /// <summary>
    /// Matches any text that contains a plus or a minus sign.
    /// </summary>
    private readonly Regex _regexSign = new("[+-]");
    /// <summary>
    /// Serial link to the measuring device. _commDisposed is true once the link has been disposed
    /// or failed to be set up, which tells TryOpenCommunication to build a new one. _commError
    /// records that the last create or open failed, so a repeated failure does not show the
    /// create-time message again.
    /// </summary>
    private SerialPortStreamCommunication? _comm;
    private bool _commError, _commDisposed;
    private readonly ConfigInfo? _configInfo;
    /// <summary>
    /// Parsed from the configured device name. It selects the message format for
    /// DlData.StrToData1Axis and decides the line terminator.
    /// </summary>
    private LevelnicFamily _levelnicFamily;
    /// <summary>
    /// Last received message after conversion: the value text and whether conversion succeeded. The
    /// serial message handler writes it and OnClickAcquireButton reads it.
    /// </summary>
    private (string, bool) _convertedData;
    /// <summary>
    /// Grids in navigation order: X, Y and, for the diagonal methods, D. Rebuilt on each Loaded and
    /// used by arrow-key moves and by BuildCellOrder.
    /// </summary>
    private readonly List<DataGrid> _allGrids = new(2);               // X, Y, ...
    /// <summary>
    /// Every cell of _allGrids, row by row within each grid. MoveCell walks this list, and
    /// _currentIndex is the position of the next cell to fill.
    /// </summary>
    private readonly List<(DataGrid Grid, int Row, int Col)> _cellOrder = new();
    private int _currentIndex;
    /// <summary>
    /// Holds the current culture's decimal separator. It is the format used to parse typed text and
    /// to recognise incomplete values.
    /// </summary>
    private readonly NumberFormatInfo _numberFormat;
    /// <summary>
    /// _lastEditableDataGrid and _lastEditableCell mark the cell the entry flow moved to most
    /// recently; CanEditCell judges other cells from this anchor. _lastSelectedDataGrid and
    /// _lastSelectedCell record the last current cell of any grid.
    /// </summary>
    private DataGrid? _lastEditableDataGrid, _lastSelectedDataGrid;
    private (int Row, int Col) _lastEditableCell = (0, 0);
    /// <summary>
    /// The last selected cell is the fallback input target for device readings when no grid has
    /// focus.
    /// </summary>
    private (int Row, int Col) _lastSelectedCell = (0, 0);
    /// <summary>
    /// True in InputMode.Key. CanEditCell then lets any cell be edited.
    /// </summary>
    private readonly bool _freeInput;
    /// <summary>
    /// Set when the results page is opened and never cleared afterwards on this page instance. It
    /// switches CanEditCell to the looser rules in CanEditCompletedMeasurementCell and stops the
    /// automatic jump to results.
    /// </summary>
    private bool _isMovedToResults;
    /// <summary>
    /// True only while the BeginEdit dispatched by SelectCellByArrowKey runs, so the BeginningEdit
    /// event it raises passes CanEditCell.
    /// </summary>
    private bool _isArrowKeyCellMove;
    /// <summary>
    /// Highest row index whose last column SelectNextCell has passed; -1 before any. One counter
    /// serves all grids, so a row reached in X also counts for Y and D. CanEditCell refuses rows
    /// more than one below it.
    /// </summary>
    private int _maxCompletedRow = -1;
    /// <summary>
    /// Fixed switch for the row-completion check in CanEditCell.
    /// </summary>
    private readonly bool _requirePreviousRowCompletion = true;

    /// <summary>
    /// Everything that depends only on the input settings is built here. Work that needs the grids
    /// in the layout or an open port waits for Page_Loaded. Throws InvalidOperationException when
    /// the application properties hold no ConfigInfo.
    /// </summary>
    public DataEntry(UserInputModel userInput)
    {
        // Starts invisible; Page_Loaded fades the page in once rendering is idle.
        Opacity = 0;

        InitializeComponent();

        WorkInfoControl.DataContext = _workInfoVm;
        WorkInfoControl.WorkInfoTextChanged += WorkInfoControl_WorkInfoTextChanged!;

        // 構成情報を取得
        _configInfo = Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo ??
            throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");

        // 画面上部の見出し色
        PageContainer.Current.SetHeaderColor(1);


        // 引数を代入
        _userInput = userInput;

        // 小数点記号を取得
        _numberFormat = new();
        // Only the decimal separator is copied from the current culture. Inside the regex
        // character class built next, a separator such as "." matches literally.
        var ci = CultureInfo.CurrentCulture;
        _numberFormat.NumberDecimalSeparator = ci.NumberFormat.NumberDecimalSeparator;
        _regexPoint = new Regex("[" + _numberFormat.NumberDecimalSeparator + "]");

        // 測定データ表DataGridの設定

        if (_userInput.MeasureMethod == MeasureMethod.Lattice) {
            // Lattice: X has one row per horizontal line (Y divisions + 1) and one column per
            // horizontal division, and Y has two rows for the left and right edges. Example: 4 X
            // and 3 Y divisions give X 4 rows by 4 columns and Y 2 rows by 3 columns.
            _vmDataGridX = new DataGridViewModel(_userInput.DirectionInfoY.Split + 1,
                _userInput.DirectionInfoX.Split);
            _vmDataGridX.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
            _vmDataGridY = new DataGridViewModel(2, _userInput.DirectionInfoY.Split);
            _vmDataGridY.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
        }
        else if (_userInput.MeasureMethod == MeasureMethod.ThreePointing) {
            _vmDataGridX = new DataGridViewModel(_userInput.DirectionInfoY.Split + 1,
                _userInput.DirectionInfoX.Split);
            _vmDataGridX.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
            // ThreePointing measures a single vertical line, so Y has one row.
            _vmDataGridY = new DataGridViewModel(1, _userInput.DirectionInfoY.Split);
            _vmDataGridY.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
        }
        else if (_userInput.MeasureMethod == MeasureMethod.Diagonal) {
            if (_userInput.ValueType == ValueType.Level) {
                // Diagonal with level values: each direction gets two rows (top and bottom, left
                // and right, the two diagonals) and one column per division, because each reading
                // spans a pair of points.
                _vmDataGridX = new DataGridViewModel(2, _userInput.DirectionInfoX.Split);
                _vmDataGridX.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
                _vmDataGridY = new DataGridViewModel(2, _userInput.DirectionInfoY.Split);
                _vmDataGridY.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                _vmDataGridD = new DataGridViewModel(2, _userInput.DirectionInfoD.Split);
                _vmDataGridD.SetRowHeader(App.GetResource("LR_Fig_ShortDiagonal"));
            }
            else {
                // Displacement values sit on points, so each row gets divisions + 1 columns.
                // Example: 4 divisions give 5 columns.
                _vmDataGridX = new DataGridViewModel(2, _userInput.DirectionInfoX.Split + 1);
                _vmDataGridX.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
                _vmDataGridY = new DataGridViewModel(2, _userInput.DirectionInfoY.Split + 1);
                _vmDataGridY.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                _vmDataGridD = new DataGridViewModel(2, _userInput.DirectionInfoD.Split + 1);
                _vmDataGridD.SetRowHeader(App.GetResource("LR_Fig_ShortDiagonal"));
            }
        }
        else if (_userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal) {
            if (_userInput.ValueType == ValueType.Level) {
                // LatticeAndDiagonal adds a middle line, so X and Y have three rows each (first,
                // middle and last line) while D keeps two.
                _vmDataGridX = new DataGridViewModel(3, _userInput.DirectionInfoX.Split);
                _vmDataGridX.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
                _vmDataGridY = new DataGridViewModel(3, _userInput.DirectionInfoY.Split);
                _vmDataGridY.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                _vmDataGridD = new DataGridViewModel(2, _userInput.DirectionInfoD.Split);
                _vmDataGridD.SetRowHeader(App.GetResource("LR_Fig_ShortDiagonal"));
            }
            else {
                _vmDataGridX = new DataGridViewModel(3, _userInput.DirectionInfoX.Split + 1);
                _vmDataGridX.SetRowHeader(App.GetResource("LR_Fig_ShortHorizontal"));
                _vmDataGridY = new DataGridViewModel(3, _userInput.DirectionInfoY.Split + 1);
                _vmDataGridY.SetRowHeader(App.GetResource("LR_Fig_ShortVertical"));
                _vmDataGridD = new DataGridViewModel(2, _userInput.DirectionInfoD.Split + 1);
                _vmDataGridD.SetRowHeader(App.GetResource("LR_Fig_ShortDiagonal"));
            }
        }

        // Each assignment replaces the previous one, so the page keeps the Y view model, or the D
        // one for the diagonal methods. The grids themselves are bound through ItemsSource below.
        DataContext = _vmDataGridX;
        DataContext = _vmDataGridY;
        DataGridHelper.GenerateColumns(X_DataGrid, _vmDataGridX!.ColumnCount, 2);
        DataGridHelper.GenerateColumns(Y_DataGrid, _vmDataGridY!.ColumnCount, 2);
        X_DataGrid.ItemsSource = _vmDataGridX.Items;
        Y_DataGrid.ItemsSource = _vmDataGridY.Items;
        if (_userInput.MeasureMethod == MeasureMethod.Diagonal ||
            _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal) {
            DataContext = _vmDataGridD;
            DataGridHelper.GenerateColumns(D_DataGrid, _vmDataGridD!.ColumnCount, 2);
            D_DataGrid.ItemsSource = _vmDataGridD.Items;
        }
        else {
            // Without a diagonal grid, the D table and its label are taken out of the layout. The
            // D_DataGrid field still exists and is still passed to the commit and read-only calls.
            Grid_MeasTable.Children.Remove(D_DataGrid);
            Grid_MeasTable.Children.Remove(Label_MeasTableD);
        }

        // View mode shows stored values read-only. ToString uses the current culture, so the text
        // carries the same decimal separator as typed input.
        if (_userInput.ViewMode) {
            for (var i = 0; i < _userInput.ValueX!.Length; i++) {
                for (var j = 0; j < _userInput.ValueX[i].Length; j++) {
                    _vmDataGridX.SetItemString(i, j, _userInput.ValueX[i][j].ToString());
                }
            }

            for (var i = 0; i < _userInput.ValueY!.Length; i++) {
                for (var j = 0; j < _userInput.ValueY[i].Length; j++) {
                    _vmDataGridY.SetItemString(i, j, _userInput.ValueY[i][j].ToString());
                }
            }

            X_DataGrid.IsReadOnly = true;
            Y_DataGrid.IsReadOnly = true;
            if (_userInput.MeasureMethod == MeasureMethod.Diagonal ||
                _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal) {
                for (var i = 0; i < _userInput.ValueD!.Length; i++) {
                    for (var j = 0; j < _userInput.ValueD[i].Length; j++) {
                        _vmDataGridD.SetItemString(i, j, _userInput.ValueD[i][j].ToString());
                    }
                }

                D_DataGrid.IsReadOnly = true;
            }
        }

        // データ入力方式取得
        if (_userInput.InputMode == InputMode.Key) {
            _freeInput = true;
        }
        else {
            _freeInput = false;
        }

        // 工事情報をセットして、入力されてたら編集できなくする
        _workInfoVm.WorkName = userInput.WorkInfo.WorkName;
        _workInfoVm.WorkNumber = userInput.WorkInfo.WorkNumber;
        _workInfoVm.Measurer = userInput.WorkInfo.Measurer;
        _workInfoVm.Comment = userInput.WorkInfo.Description;
        // Any non-empty work field locks the whole control, so saved work info is shown but cannot
        // be edited.
        if (userInput.WorkInfo.WorkName != "" || userInput.WorkInfo.WorkNumber != "" ||
            userInput.WorkInfo.Measurer != "" || userInput.WorkInfo.Description != "") {
            WorkInfoControl.IsEnabled = false;
        }

        // インデックスオフセット取得（傾斜角度の場合1、変位量の場合0）
        _indexOffset = _userInput.ValueType == ValueType.Level ? 1 : 0;

        // プログレスチャートの格子点座標を格納する2次元配列を宣言
        _pointPositionsXY = new Point[_userInput.DirectionInfoX.Split + 1,_userInput.DirectionInfoY.Split + 1];
        // The diagonal point array is needed only when a D grid exists. With other methods it
        // stays null, and only the D_DataGrid case of HighlightProgressChart reads it.
        if (_userInput.MeasureMethod == MeasureMethod.Diagonal ||
            _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal) {
            _pointPositionsD = new Point[2, _userInput.DirectionInfoD.Split + 1];
        }

        // プログレスチャートの描画処理
        Loaded += MeasTable_Loaded;
        // The chart uses the fixed sizes in GetProgressChartBounds rather than the canvas's
        // measured size, so it can be drawn before layout.
        GenerateProgressChart();

        // 画面下部の条件設定部に認識されるテキストを取得
        InputMethodText.Text = _userInput.InputMode == InputMode.Levelnic
            ? "LEVELNIC"
            : (string)FindResource("LR_Sys_Keyboard");
        // digitDesc adds the allowed division range for the method to the settings text. It is
        // display text only and is not checked on this page.
        var digitDesc = "";
        switch (_userInput.MeasureMethod) {
            case MeasureMethod.Lattice:
                MeasureMethodText.Text = (string)FindResource("LR_Fl_GridMethod");
                digitDesc = "(1～50) : ";
                break;
            case MeasureMethod.ThreePointing:
                MeasureMethodText.Text = (string)FindResource("LR_Fl_ThreePointMethod");
                digitDesc = "(2～50) : ";
                break;
            case MeasureMethod.Diagonal:
                MeasureMethodText.Text = (string)FindResource("LR_Fl_DiagonalMethod");
                digitDesc = "(2～50, " + (string)FindResource("LR_Meas_EvenNumber") + ") : ";
                break;
            case MeasureMethod.LatticeAndDiagonal:
                MeasureMethodText.Text = (string)FindResource("LR_Fl_GridDiagonalMethod");
                digitDesc = "(1～50) : ";
                break;
        }

        MeasureSettingsText.Text =
            $"{(string)FindResource("LR_Meas_HorizontalDivisions")}{digitDesc}{_userInput.DirectionInfoX.Split}{Environment.NewLine}";
        MeasureSettingsText.Text +=
            $"{(string)FindResource("LR_Meas_HorizontalPitch")}(10～1000) : {_userInput.DirectionInfoX.Pitch}mm{Environment.NewLine}";
        MeasureSettingsText.Text +=
            $"{(string)FindResource("LR_Meas_TotalHorizontalLength")} : {_userInput.DirectionInfoX.Length}mm{Environment.NewLine}{Environment.NewLine}";
        MeasureSettingsText.Text +=
            $"{(string)FindResource("LR_Meas_VerticalDivisions")}{digitDesc}{_userInput.DirectionInfoY.Split}{Environment.NewLine}";
        MeasureSettingsText.Text +=
            $"{(string)FindResource("LR_Meas_VerticalPitch")}(10～1000) : {_userInput.DirectionInfoY.Pitch}mm{Environment.NewLine}";
        MeasureSettingsText.Text +=
            $"{FindResource("LR_Meas_TotalVerticalLength")} : {_userInput.DirectionInfoY.Length}mm";
        if (_userInput.MeasureMethod == MeasureMethod.Diagonal ||
            _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal) {
            MeasureSettingsText.Text
                += $"{Environment.NewLine}{Environment.NewLine}{(string)FindResource("LR_Meas_DiagonalDivisions")}{digitDesc}{_userInput.DirectionInfoD.Split}{Environment.NewLine}";
            MeasureSettingsText.Text +=
                $"{(string)FindResource("LR_Meas_DiagonalPitch")} : {_userInput.DirectionInfoD.Pitch}mm{Environment.NewLine}";
            MeasureSettingsText.Text +=
                $"{(string)FindResource("LR_Meas_TotalDiagonalLength")} : {_userInput.DirectionInfoD.Length}mm";
        }

        // レベルニック設定
        if (_userInput.InputMode == InputMode.Levelnic && !_userInput.ViewMode) {
            // With device input the grids are read-only, so values arrive only through the view
            // models, while CanEditCell still decides which cells a click may select. The port is
            // created here and opened in Page_Loaded.
            X_DataGrid.IsReadOnly = true;
            Y_DataGrid.IsReadOnly = true;
            D_DataGrid.IsReadOnly = true;
            TryCreateCommunication(showMessage: true);
        }
        else {
            LevelnicInputGrid.Visibility = Visibility.Collapsed; // 非表示にする
        }

        // 次の画面への遷移を禁止する
        // これによって、画面中央下部の「次のページへ」ボタンが禁止されたことが分かる
        PageContainer.Current.canPageSwitch = false;
    }

    /// <summary>
    /// Creates the serial wrapper and attaches the message handler without opening the port.
    /// Returns true at once when a live wrapper already exists. On failure it drops the wrapper and
    /// sets both flags, so a later TryOpenCommunication starts from scratch.
    /// </summary>
    private bool TryCreateCommunication(bool showMessage)
    {
        if (_comm != null && !_commDisposed) {
            return true;
        }

        // Stays disabled until RegisterCommunicationHandler enables it in manual-acquire mode.
        // Every failure path below returns with the button still disabled.
        AcquireButton.IsEnabled = false;

        try {
            _comm = new SerialPortStreamCommunication(new PortInfo
            {
                PortName = _configInfo!.Levelnic.ComPort,
                BaudRate = _configInfo.Levelnic.BaudRate
            });
            _commDisposed = false;
            _commError = false;
            Log.Information(
                "Flatness wired measurement communication prepared. Port={PortName}, BaudRate={BaudRate}, Levelnic={Levelnic}, AcquisitionTiming={AcquisitionTiming}, MeasureMethod={MeasureMethod}",
                _configInfo.Levelnic.ComPort,
                _configInfo.Levelnic.BaudRate,
                _configInfo.Levelnic.YourLevelnic,
                _configInfo.Levelnic.AcquisitionTiming,
                _userInput!.MeasureMethod);
        }
        catch (Exception ex) {
            Log.Warning("Flatness wired measurement communication setup failed. Error={ErrorMessage}", ex.Message);
            _comm = null;
            _commError = true;
            _commDisposed = true;
            if (showMessage) {
                _ = new CustomMessageBox(
                    (string)FindResource("LR_Err200"),
                    (string)FindResource("LR_ErrCat200"),
                    CustomMessageBoxIcon.Error,
                    CustomMessageBoxButton.OK).ShowDialog();
            }

            return false;
        }

        // The configured name is matched to the enum after replacing '-' with '_', since enum
        // member names cannot contain hyphens. For DL_S2W the terminator is set to a carriage
        // return. An unknown name releases the new wrapper and reports a settings error rather
        // than a port error.
        if (Enum.TryParse(_configInfo.Levelnic.YourLevelnic.Replace('-', '_'), out LevelnicFamily levelnicFamily)) {
            _levelnicFamily = levelnicFamily;
            if (_levelnicFamily == LevelnicFamily.DL_S2W) {
                _comm.Terminator = "\r";
            }
        }
        else {
            _commError = true;
            ReleaseCommunication();
            Log.Warning("Flatness wired measurement levelnic setting is invalid. Levelnic={Levelnic}",
                _configInfo.Levelnic.YourLevelnic);
            if (showMessage) {
                _ = new CustomMessageBox(
                    (string)FindResource("LR_Err106"),
                    (string)FindResource("LR_ErrCat100"),
                    CustomMessageBoxIcon.Warning,
                    CustomMessageBoxButton.OK).ShowDialog();
            }

            return false;
        }

        RegisterCommunicationHandler();

        return true;
    }

    /// <summary>
    /// Makes sure a wrapper exists, then opens its port. The create-time dialog is suppressed when
    /// the last attempt already failed, but an open failure always shows one. After an open failure
    /// the wrapper is released, so the next call builds a new one.
    /// </summary>
    private bool TryOpenCommunication()
    {
        if (_comm == null || _commDisposed) {
            if (!TryCreateCommunication(showMessage: !_commError)) {
                return false;
            }
        }

        try {
            _comm!.PortOpen();
            _commError = false;
            return true;
        }
        catch (Exception ex) {
            Log.Warning("Flatness wired measurement port open failed. Port={PortName}, Error={ErrorMessage}",
                _configInfo!.Levelnic.ComPort,
                ex.Message);
            _commError = true;
            AcquireButton.IsEnabled = false;
            ReleaseCommunication();

            _ = new CustomMessageBox(
                (string)FindResource("LR_Err200"),
                (string)FindResource("LR_ErrCat200"),
                CustomMessageBoxIcon.Error,
                CustomMessageBoxButton.OK).ShowDialog();
            return false;
        }
    }

    /// <summary>
    /// AcquisitionTiming 1 stores each reading as it arrives: the reading is converted, written to
    /// the target cell, and the cursor advances. Any other value only shows the reading in
    /// LevelnicValueTextBox and leaves storing to the Acquire button. The automatic branch returns
    /// before the button is enabled, so Acquire stays disabled in that mode.
    /// </summary>
    private void RegisterCommunicationHandler()
    {
        if (_comm == null) {
            return;
        }

        if (_configInfo!.Levelnic.AcquisitionTiming == 1) {
            //測定と同時に自動で値をセルに格納するように設定している場合
            _comm.MessageReceived += data => {
                // Both modes keep the converted tuple in _convertedData.
                _convertedData = DlData.StrToData1Axis(data, _levelnicFamily);

                if (_convertedData.Item2) {
                    // The target is resolved on each message from the focused cell or the last
                    // selected cell. With neither, the reading is dropped without a message.
                    var target = GetLevelnicInputTargetCell();
                    if (target == null) {
                        return;
                    }

                    if (_configInfo.System.BeepAcquire) {
                        Console.Beep(BeepFrequency_Acquire, BeepDuration_Acquire);
                    }

                    // The device text uses '.', which is rewritten to the culture's separator so
                    // the cell text matches what IsIncompleteNumberText and number parsing expect.
                    // Example: "1.25" becomes "1,25" when the separator is a comma.
                    if (_numberFormat.NumberDecimalSeparator != ".") {
                        _convertedData.Item1 = _convertedData.Item1.Replace(
                            '.',
                            _numberFormat.NumberDecimalSeparator[0]);
                    }

                    SetLevelnicDataToCell(target.Value.Grid, target.Value.Row, target.Value.Col, _convertedData.Item1);
                    // Advancing follows the same rules as the Enter key, including the automatic
                    // move to results once every cell is complete.
                    SelectNextCell(target.Value.Grid, target.Value.Row, target.Value.Col);
                }
                else {
                    if (_configInfo.System.BeepError) {
                        Console.Beep(BeepFrequency_Error, BeepDuration_Error);
                    }

                    Log.Warning(
                        "Flatness wired measurement data conversion failed. Levelnic={Levelnic}, AcquisitionTiming={AcquisitionTiming}, MessageLength={MessageLength}",
                        _levelnicFamily,
                        _configInfo.Levelnic.AcquisitionTiming,
                        data.Length);
                }
            };
            return;
        }
        else {
            _comm.MessageReceived += data => {
                // 測定と同時では無く測定結果を値表示部に設定するだけの場合
                _convertedData = DlData.StrToData1Axis(data, _levelnicFamily);
                // In display mode a failed conversion is logged, but its text is still shown. The
                // Acquire button checks the success flag before storing anything.
                if (!_convertedData.Item2) {
                    Log.Warning(
                        "Flatness wired measurement data conversion failed. Levelnic={Levelnic}, AcquisitionTiming={AcquisitionTiming}, MessageLength={MessageLength}",
                        _levelnicFamily,
                        _configInfo.Levelnic.AcquisitionTiming,
                        data.Length);
                }

                if (_numberFormat.NumberDecimalSeparator != ".") {
                    _convertedData.Item1 = _convertedData.Item1.Replace(
                        '.',
                        _numberFormat.NumberDecimalSeparator[0]);
                }

                LevelnicValueTextBox.Text = _convertedData.Item1;
            };
        }

        // 特に問題がなければ取得ボタンを有効にして取得できる状態にする
        AcquireButton.IsEnabled = true;
    }

    // 画面描画が完了してから
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // レンダリング完了後にフェードインを実行
        Dispatcher!.BeginInvoke(
            () => { BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn); },
            DispatcherPriority.ApplicationIdle);

        // A value received before the page was left must not be stored after returning, so the
        // stored reading and its display are reset on every load.
        ClearLevelnicReceivedData();

        // Also runs when the page is shown again, reopening the port that was released when
        // results were opened or the page unloaded.
        if (_userInput!.InputMode == InputMode.Levelnic && !_userInput.ViewMode) {
            TryOpenCommunication();
        }

        // Cleared first because Loaded can fire more than once for the same page, and duplicate
        // entries would break the grid index lookups in MoveCellByArrowKey.
        _allGrids.Clear();
        _allGrids.Add(X_DataGrid);
        _allGrids.Add(Y_DataGrid);
        if (_userInput.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal) {
            _allGrids.Add(D_DataGrid);
        }

        // Rebuilt after _allGrids, so the order follows the grids present for this method.
        BuildCellOrder();
    }

    // 前回受信した値を破棄する
    private void ClearLevelnicReceivedData()
    {
        _convertedData = (string.Empty, false);
        LevelnicValueTextBox.Text = string.Empty;
    }

    // COMポートの解放を行う
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        ReleaseCommunication();
    }

    /// <summary>
    /// Idempotent: the flag prevents a second Dispose when an unload follows navigation to results.
    /// The flag is set even when no wrapper exists, which makes TryOpenCommunication create one
    /// next time.
    /// </summary>
    private void ReleaseCommunication()
    {
        if (_commDisposed) {
            return;
        }

        _comm?.Dispose();
        _commDisposed = true;
    }

    // プログレスチャート作成
    private void GenerateProgressChart()
    {
        // Draws a grey dot for each measuring point and grey lines for the measured lines, and
        // stores each dot's top-left position for HighlightProgressChart. Dots are placed by their
        // top-left corner, so lines are offset by half a dot on the perpendicular axis to run
        // through the centres. Spacing is the bound width divided by the division count. Example:
        // bounds 0 to 180 with 4 X divisions put x at 0, 45, 90, 135 and 180.
        var position = new Point();
        var (leftBase, rightBase, topBase, bottomBase) = GetProgressChartBounds();

        // 格子点(小さい円)生成
        var brushPoint = new BrushConverter().ConvertFrom("#c5cccf") as Brush;
        var brushLine = new BrushConverter().ConvertFrom("#c5cccf") as Brush;
        switch (_userInput!.MeasureMethod) {
            case MeasureMethod.Lattice:
            case MeasureMethod.ThreePointing:
                // Lattice and ThreePointing draw every grid point and every horizontal line.
                // Vertical lines join column 0 and, for Lattice only, the last column.
                for (var y = 0; y <= _userInput.DirectionInfoY.Split; y++) // 縦に
                {
                    for (var x = 0; x <= _userInput.DirectionInfoX.Split; x++) // 横に
                    {
                        var point = new Ellipse
                        {
                            Stroke = brushPoint,
                            Fill = brushPoint,
                            Width = _pointSize,
                            Height = _pointSize
                        };
                        position.X = leftBase + (rightBase - leftBase) / _userInput.DirectionInfoX.Split * x;
                        position.Y = topBase + (bottomBase - topBase) / _userInput.DirectionInfoY.Split * y;
                        _pointPositionsXY[x, y] = position;
                        Canvas.SetLeft(point, position.X);
                        Canvas.SetTop(point, position.Y);
                        ProgressChartCanvas.Children.Add(point);

                        // Horizontal segment from the previous dot in this row, drawn at the dots'
                        // vertical centre.
                        if (x > 0) {
                            ProgressChartCanvas.Children.Add(new Line
                            {
                                X1 = _pointPositionsXY[x - 1, y].X,
                                Y1 = _pointPositionsXY[x - 1, y].Y + _pointSize / 2,
                                X2 = position.X,
                                Y2 = position.Y + _pointSize / 2,
                                Stroke = brushLine,
                                StrokeThickness = _lineThickness
                            });
                        }
                    }

                    // Vertical segments are added once per row, after the row's dots exist,
                    // linking this row to the one above.
                    if (y > 0) {
                        ProgressChartCanvas.Children.Add(new Line
                        {
                            X1 = _pointPositionsXY[0, y - 1].X + _pointSize / 2,
                            Y1 = _pointPositionsXY[0, y - 1].Y,
                            X2 = _pointPositionsXY[0, y].X + _pointSize / 2,
                            Y2 = _pointPositionsXY[0, y].Y,
                            Stroke = brushLine,
                            StrokeThickness = _lineThickness
                        });
                        if (_userInput.MeasureMethod == MeasureMethod.Lattice) {
                            ProgressChartCanvas.Children.Add(new Line
                            {
                                X1 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y - 1].X + _pointSize / 2,
                                Y1 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y - 1].Y,
                                X2 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y].X + _pointSize / 2,
                                Y2 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y].Y,
                                Stroke = brushLine,
                                StrokeThickness = _lineThickness
                            });
                        }
                    }
                }

                break;
            case MeasureMethod.Diagonal:
                // Diagonal draws only the outer frame. Interior points are skipped and marked (-1,
                // -1), and horizontal lines run only along the top and bottom rows.
                for (var y = 0; y <= _userInput.DirectionInfoY.Split; y++) // 縦に
                {
                    for (var x = 0; x <= _userInput.DirectionInfoX.Split; x++) // 横に
                    {
                        if (y != 0 && y != _userInput.DirectionInfoY.Split && x != 0 &&
                            x != _userInput.DirectionInfoX.Split) {
                            _pointPositionsXY[x, y] = new Point(-1, -1);
                            continue;
                        }

                        var point = new Ellipse
                        {
                            Stroke = brushPoint,
                            Fill = brushPoint,
                            Width = _pointSize,
                            Height = _pointSize
                        };
                        position.X = leftBase + (rightBase - leftBase) / _userInput.DirectionInfoX.Split * x;
                        position.Y = topBase + (bottomBase - topBase) / _userInput.DirectionInfoY.Split * y;
                        _pointPositionsXY[x, y] = position;
                        Canvas.SetLeft(point, position.X);
                        Canvas.SetTop(point, position.Y);
                        ProgressChartCanvas.Children.Add(point);

                        // Edge dots between the top and bottom rows get no horizontal line.
                        if (y != 0 && y != _userInput.DirectionInfoY.Split) {
                            continue;
                        }

                        if (x <= 0) {
                            continue;
                        }

                        ProgressChartCanvas.Children.Add(new Line
                        {
                            X1 = _pointPositionsXY[x - 1, y].X,
                            Y1 = _pointPositionsXY[x - 1, y].Y + _pointSize / 2,
                            X2 = position.X,
                            Y2 = position.Y + _pointSize / 2,
                            Stroke = brushLine,
                            StrokeThickness = _lineThickness
                        });
                    }

                    if (y == 0) {
                        continue;
                    }

                    ProgressChartCanvas.Children.Add(new Line
                    {
                        X1 = _pointPositionsXY[0, y - 1].X + _pointSize / 2,
                        Y1 = _pointPositionsXY[0, y - 1].Y,
                        X2 = _pointPositionsXY[0, y].X + _pointSize / 2,
                        Y2 = _pointPositionsXY[0, y].Y,
                        Stroke = brushLine,
                        StrokeThickness = _lineThickness
                    });
                    ProgressChartCanvas.Children.Add(new Line
                    {
                        X1 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y - 1].X + _pointSize / 2,
                        Y1 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y - 1].Y,
                        X2 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y].X + _pointSize / 2,
                        Y2 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y].Y,
                        Stroke = brushLine,
                        StrokeThickness = _lineThickness
                    });
                }

                // Diagonal points are interpolated between opposite corners. Diagonal 0 (j = 0)
                // runs from the top-left corner toward the bottom-right in steps of i / D
                // divisions. Diagonal 1 starts from the top-right corner and uses (D divisions -
                // i), so its step 0 lies at the bottom-left end. Example: with 4 D divisions, step
                // 1 on diagonal 1 is three quarters of the way from top-right to bottom-left.
                for (var i = 0; i <= _userInput.DirectionInfoD.Split; i++) {
                    for (var j = 0; j <= 1; j++) {
                        if (j == 0) {
                            position.X = _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].X + i *
                                (_pointPositionsXY[_userInput.DirectionInfoX.Split * (1 - j),
                                    _userInput.DirectionInfoY.Split].X -
                                 _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].X) /
                                _userInput.DirectionInfoD.Split;
                            position.Y = _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].Y + i *
                                (_pointPositionsXY[_userInput.DirectionInfoX.Split * (1 - j),
                                    _userInput.DirectionInfoY.Split].Y -
                                 _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].Y) /
                                _userInput.DirectionInfoD.Split;
                        }
                        else {
                            position.X = _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].X +
                                (_userInput.DirectionInfoD.Split - i) *
                                (_pointPositionsXY[_userInput.DirectionInfoX.Split * (1 - j),
                                    _userInput.DirectionInfoY.Split].X -
                                 _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].X) /
                                _userInput.DirectionInfoD.Split;
                            position.Y = _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].Y +
                                (_userInput.DirectionInfoD.Split - i) *
                                (_pointPositionsXY[_userInput.DirectionInfoX.Split * (1 - j),
                                    _userInput.DirectionInfoY.Split].Y -
                                 _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].Y) /
                                _userInput.DirectionInfoD.Split;
                        }

                        // Stored as [diagonal, step], which matches the D grid's [row, column] in
                        // HighlightProgressChart.
                        _pointPositionsD[j, i] = position;

                        var point = new Ellipse
                        {
                            Stroke = brushPoint,
                            Fill = brushPoint,
                            Width = _pointSize,
                            Height = _pointSize
                        };
                        Canvas.SetLeft(point, position.X);
                        Canvas.SetTop(point, position.Y);
                        ProgressChartCanvas.Children.Add(point);

                        if (i <= 0) {
                            continue;
                        }

                        // Diagonal segments offset both coordinates by half a dot, since the line
                        // is neither horizontal nor vertical.
                        ProgressChartCanvas.Children.Add(new Line
                        {
                            X1 = _pointPositionsD[j, i - 1].X + _pointSize / 2,
                            Y1 = _pointPositionsD[j, i - 1].Y + _pointSize / 2,
                            X2 = _pointPositionsD[j, i].X + _pointSize / 2,
                            Y2 = _pointPositionsD[j, i].Y + _pointSize / 2,
                            Stroke = brushLine,
                            StrokeThickness = _lineThickness
                        });
                    }
                }

                break;
            case MeasureMethod.LatticeAndDiagonal:
                for (var y = 0; y <= _userInput.DirectionInfoY.Split; y++) {
                    for (var x = 0; x <= _userInput.DirectionInfoX.Split; x++) {
                        // LatticeAndDiagonal keeps points on the first, middle and last row and
                        // column. The middle is division / 2 with integer division, so 5 divisions
                        // put it at index 2.
                        if (y != 0 && y != _userInput.DirectionInfoY.Split / 2 &&
                            y != _userInput.DirectionInfoY.Split && x != 0 &&
                            x != _userInput.DirectionInfoX.Split / 2 && x != _userInput.DirectionInfoX.Split) {
                            _pointPositionsXY[x, y] = new Point(-1, -1);
                            continue;
                        }

                        var point = new Ellipse
                        {
                            Stroke = brushPoint,
                            Fill = brushPoint,
                            Width = _pointSize,
                            Height = _pointSize
                        };
                        position.X = leftBase + (rightBase - leftBase) / _userInput.DirectionInfoX.Split * x;
                        position.Y = topBase + (bottomBase - topBase) / _userInput.DirectionInfoY.Split * y;
                        _pointPositionsXY[x, y] = position;
                        Canvas.SetLeft(point, position.X);
                        Canvas.SetTop(point, position.Y);
                        ProgressChartCanvas.Children.Add(point);

                        if (y != 0 && y != _userInput.DirectionInfoY.Split / 2 &&
                            y != _userInput.DirectionInfoY.Split) {
                            continue;
                        }

                        if (x <= 0) {
                            continue;
                        }

                        ProgressChartCanvas.Children.Add(new Line
                        {
                            X1 = _pointPositionsXY[x - 1, y].X,
                            Y1 = _pointPositionsXY[x - 1, y].Y + _pointSize / 2,
                            X2 = position.X,
                            Y2 = position.Y + _pointSize / 2,
                            Stroke = brushLine,
                            StrokeThickness = _lineThickness
                        });
                    }

                    if (y <= 0) {
                        continue;
                    }

                    ProgressChartCanvas.Children.Add(new Line
                    {
                        X1 = _pointPositionsXY[0, y - 1].X + _pointSize / 2,
                        Y1 = _pointPositionsXY[0, y - 1].Y,
                        X2 = _pointPositionsXY[0, y].X + _pointSize / 2,
                        Y2 = _pointPositionsXY[0, y].Y,
                        Stroke = brushLine,
                        StrokeThickness = _lineThickness
                    });
                    ProgressChartCanvas.Children.Add(new Line
                    {
                        X1 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y - 1].X + _pointSize / 2,
                        Y1 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y - 1].Y,
                        X2 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y].X + _pointSize / 2,
                        Y2 = _pointPositionsXY[_userInput.DirectionInfoX.Split, y].Y,
                        Stroke = brushLine,
                        StrokeThickness = _lineThickness
                    });
                    // A third vertical line runs down the middle column.
                    ProgressChartCanvas.Children.Add(new Line
                    {
                        X1 = _pointPositionsXY[_userInput.DirectionInfoX.Split / 2, y - 1].X + _pointSize / 2,
                        Y1 = _pointPositionsXY[_userInput.DirectionInfoX.Split / 2, y - 1].Y,
                        X2 = _pointPositionsXY[_userInput.DirectionInfoX.Split / 2, y].X + _pointSize / 2,
                        Y2 = _pointPositionsXY[_userInput.DirectionInfoX.Split / 2, y].Y,
                        Stroke = brushLine,
                        StrokeThickness = _lineThickness
                    });
                }

                // The diagonals are interpolated the same way as in the Diagonal case.
                for (var i = 0; i <= _userInput.DirectionInfoD.Split; i++) {
                    for (var j = 0; j <= 1; j++) {
                        if (j == 0) {
                            position.X = _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].X + i *
                                (_pointPositionsXY[_userInput.DirectionInfoX.Split * (1 - j),
                                    _userInput.DirectionInfoY.Split].X -
                                 _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].X) /
                                _userInput.DirectionInfoD.Split;
                            position.Y = _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].Y + i *
                                (_pointPositionsXY[_userInput.DirectionInfoX.Split * (1 - j),
                                    _userInput.DirectionInfoY.Split].Y -
                                 _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].Y) /
                                _userInput.DirectionInfoD.Split;
                        }
                        else {
                            position.X = _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].X +
                                (_userInput.DirectionInfoD.Split - i) *
                                (_pointPositionsXY[_userInput.DirectionInfoX.Split * (1 - j),
                                    _userInput.DirectionInfoY.Split].X -
                                 _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].X) /
                                _userInput.DirectionInfoD.Split;
                            position.Y = _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].Y +
                                (_userInput.DirectionInfoD.Split - i) *
                                (_pointPositionsXY[_userInput.DirectionInfoX.Split * (1 - j),
                                    _userInput.DirectionInfoY.Split].Y -
                                 _pointPositionsXY[_userInput.DirectionInfoX.Split * j, 0].Y) /
                                _userInput.DirectionInfoD.Split;
                        }

                        _pointPositionsD[j, i] = position;

                        var point = new Ellipse
                        {
                            Stroke = brushPoint,
                            Fill = brushPoint,
                            Width = _pointSize,
                            Height = _pointSize
                        };
                        Canvas.SetLeft(point, position.X);
                        Canvas.SetTop(point, position.Y);
                        ProgressChartCanvas.Children.Add(point);

                        if (i <= 0) {
                            continue;
                        }

                        ProgressChartCanvas.Children.Add(new Line
                        {
                            X1 = _pointPositionsD[j, i - 1].X + _pointSize / 2,
                            Y1 = _pointPositionsD[j, i - 1].Y + _pointSize / 2,
                            X2 = _pointPositionsD[j, i].X + _pointSize / 2,
                            Y2 = _pointPositionsD[j, i].Y + _pointSize / 2,
                            Stroke = brushLine,
                            StrokeThickness = _lineThickness
                        });
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Fits the point frame into a 180-unit square centred on the 190-unit canvas. It keeps the
    /// plate's aspect ratio but never lets the short side drop below 90. Example: 3000 by 500 gives
    /// a height of 30, which is raised to 90, so top is 45 and bottom 135 with the full width 0 to
    /// 180. Equal or non-positive lengths keep the full square.
    /// </summary>
    private (double LeftBase, double RightBase, double TopBase, double BottomBase) GetProgressChartBounds()
    {
        const double canvasSize = 180;
        const double minEdgeLength = 90;

        var horizontalLength = GetDirectionLength(_userInput!.DirectionInfoX);
        var verticalLength = GetDirectionLength(_userInput.DirectionInfoY);
        var width = canvasSize;
        var height = canvasSize;

        if (horizontalLength > 0 && verticalLength > 0) {
            // 縦横比に合わせて短辺を縮める（最小値あり）
            if (horizontalLength > verticalLength) {
                height = canvasSize * verticalLength / horizontalLength;
                if (height < minEdgeLength) {
                    height = minEdgeLength;
                }
            }
            else if (verticalLength > horizontalLength) {
                width = canvasSize * horizontalLength / verticalLength;
                if (width < minEdgeLength) {
                    width = minEdgeLength;
                }
            }
        }

        var leftBase = (canvasSize - width) / 2;
        var topBase = (canvasSize - height) / 2;

        return (leftBase, leftBase + width, topBase, topBase + height);
    }

    /// <summary>
    /// Falls back to pitch times divisions when no total length is set. Example: pitch 200 with 5
    /// divisions gives 1000.
    /// </summary>
    private static double GetDirectionLength(DirectionInfo directionInfo)
    {
        return directionInfo.Length > 0 ? directionInfo.Length : directionInfo.Pitch * directionInfo.Split;
    }

    // ---------------------------------------
    // データグリッド上のセルを移動する処理
    // ---------------------------------------
    private void BuildCellOrder()
    {
        // The order is X, then Y, then D, row by row; MoveCell fills cells in this order.
        _cellOrder.Clear();
        foreach (var grid in _allGrids) {
            for (var r = 0; r < grid.Items.Count; r++) {
                for (var c = 0; c < grid.Columns.Count; c++) {
                    _cellOrder.Add((grid, r, c));
                }
            }
        }
    }

    /// <summary>
    /// Writes text into the cell at _currentIndex, selects the following cell in _cellOrder (which
    /// may be in the next grid), and advances the index. Does nothing once every cell has been
    /// visited. In the Levelnic input mode, once no cell is empty or incomplete and results have
    /// not been opened yet, it waits 250 ms and then opens the results.
    /// </summary>
    private async void MoveCell(string text)
    {
        if (_currentIndex >= _cellOrder.Count) {
            return;
        }

        var (dataGrid, rowIndex, colIndex) = _cellOrder[_currentIndex];

        // 値格納
        if (dataGrid.Items[rowIndex] is RowData rowData) {
            // The value goes into the row item directly, bypassing the text-input filters.
            rowData.Cells[colIndex].Value = text;

            // 次のセルへカーソル移動
            if (_currentIndex + 1 < _cellOrder.Count) {
                var (nextGrid, nextRow, nextCol) = _cellOrder[_currentIndex + 1];
                var nextCellInfo = new DataGridCellInfo(
                    nextGrid.Items[nextRow],
                    nextGrid.Columns[nextCol]);
                nextGrid.SelectedCells.Clear();
                nextGrid.SelectedCells.Add(nextCellInfo);
                nextGrid.CurrentCell = nextCellInfo;
                nextGrid.Focus();
            }
        }

        // The index advances even when the row item is not a RowData, so a skipped cell is not
        // retried.
        _currentIndex++;

        // レベルニックモードで、すべてのセルへの入力完了後250ミリ秒待って結果表示画面へ遷移
        if (_userInput!.InputMode == InputMode.Levelnic && !_isMovedToResults && !IsContainEmptyCell() &&
            !IsContainIncompleteNumberCell()) {
            // The delay lets the last value show before navigation. OnClickNextPageButton is
            // called with null arguments, which it does not use.
            await Task.Delay(TimeSpan.FromMilliseconds(250));
            OnClickNextPageButton(null, null);
        }
    }

    /// <summary>
    /// Draws the highlight for the current cell: a thick green segment from the cell's first point
    /// to its second, and a larger dot on the second; with displacement values both points are the
    /// same. The grid and the row choose which chart line the cell lies on, and the column moves
    /// along that line. Example: level values, Lattice, X row 2 column 1 draws from point (1, 2) to
    /// point (2, 2).
    /// </summary>
    private void HighlightProgressChart(DataGrid table, int rowIndex, int columnIndex)
    {
        // ハイライトの円と線を設置中はTrue
        if (_highlightRemove) {
            // Removes the previous highlight from the end of the canvas: the dot, and also the
            // segment added before it.
            ProgressChartCanvas.Children.RemoveAt(ProgressChartCanvas.Children.Count - 1);
            ProgressChartCanvas.Children.RemoveAt(ProgressChartCanvas.Children.Count - 1);
        }

        var point = new Ellipse
        {
            Stroke = new BrushConverter().ConvertFrom("#148854") as Brush,
            Fill = new BrushConverter().ConvertFrom("#148854") as Brush,
            Width = _pointSizeHighlight,
            Height = _pointSizeHighlight
        };

        switch (table.Name) {
            case "X_DataGrid":
                switch (_userInput!.MeasureMethod) {
                    case MeasureMethod.Lattice:
                    case MeasureMethod.ThreePointing:
                        // X rows map straight to chart rows here, since Lattice and ThreePointing
                        // draw every row.
                        Canvas.SetLeft(point, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X);
                        Canvas.SetTop(point, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y);
                        ProgressChartCanvas.Children.Add(new Line
                        {
                            X1 = _pointPositionsXY[columnIndex, rowIndex].X,
                            Y1 = _pointPositionsXY[columnIndex, rowIndex].Y + _pointSizeHighlight / 2,
                            X2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X,
                            Y2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y + _pointSizeHighlight / 2,
                            Stroke = _lineBrushHighlight,
                            StrokeThickness = _lineThicknessHighlight
                        });
                        break;
                    case MeasureMethod.Diagonal:
                        // Diagonal X has only top and bottom rows, so row 1 maps to the last chart
                        // row.
                        if (rowIndex == 1) {
                            Canvas.SetLeft(point,
                                _pointPositionsXY[columnIndex + _indexOffset, _userInput.DirectionInfoY.Split].X);
                            Canvas.SetTop(point,
                                _pointPositionsXY[columnIndex + _indexOffset, _userInput.DirectionInfoY.Split].Y);
                            ProgressChartCanvas.Children.Add(new Line
                            {
                                X1 = _pointPositionsXY[columnIndex, _userInput.DirectionInfoY.Split].X,
                                Y1 = _pointPositionsXY[columnIndex, _userInput.DirectionInfoY.Split].Y +
                                     _pointSizeHighlight / 2,
                                X2 = _pointPositionsXY[columnIndex + _indexOffset, _userInput.DirectionInfoY.Split].X,
                                Y2 =
                                    _pointPositionsXY[columnIndex + _indexOffset, _userInput.DirectionInfoY.Split].
                                        Y + _pointSizeHighlight / 2,
                                Stroke = _lineBrushHighlight,
                                StrokeThickness = _lineThicknessHighlight
                            });
                        }
                        else {
                            Canvas.SetLeft(point, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X);
                            Canvas.SetTop(point, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y);
                            ProgressChartCanvas.Children.Add(new Line
                            {
                                X1 = _pointPositionsXY[columnIndex, rowIndex].X,
                                Y1 = _pointPositionsXY[columnIndex, rowIndex].Y + _pointSizeHighlight / 2,
                                X2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X,
                                Y2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y + _pointSizeHighlight / 2,
                                Stroke = _lineBrushHighlight,
                                StrokeThickness = _lineThicknessHighlight
                            });
                        }

                        break;
                    case MeasureMethod.LatticeAndDiagonal:
                        // LatticeAndDiagonal X rows 0, 1 and 2 map to the first, the middle (Y
                        // divisions / 2) and the last chart row.
                        switch (rowIndex) {
                            case 0:
                                Canvas.SetLeft(point, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X);
                                Canvas.SetTop(point, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y);
                                ProgressChartCanvas.Children.Add(new Line
                                {
                                    X1 = _pointPositionsXY[columnIndex, rowIndex].X,
                                    Y1 = _pointPositionsXY[columnIndex, rowIndex].Y + _pointSizeHighlight / 2,
                                    X2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X,
                                    Y2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y +
                                         _pointSizeHighlight / 2,
                                    Stroke = _lineBrushHighlight,
                                    StrokeThickness = _lineThicknessHighlight
                                });
                                break;
                            case 1:
                                Canvas.SetLeft(point,
                                    _pointPositionsXY[columnIndex + _indexOffset, _userInput.DirectionInfoY.Split / 2]
                                        .X);
                                Canvas.SetTop(point,
                                    _pointPositionsXY[columnIndex + _indexOffset, _userInput.DirectionInfoY.Split / 2]
                                        .Y);
                                ProgressChartCanvas.Children.Add(new Line
                                {
                                    X1 = _pointPositionsXY[columnIndex, _userInput.DirectionInfoY.Split / 2].X,
                                    Y1 = _pointPositionsXY[columnIndex, _userInput.DirectionInfoY.Split / 2].Y +
                                         _pointSizeHighlight / 2,
                                    X2 = _pointPositionsXY[columnIndex + _indexOffset,
                                        _userInput.DirectionInfoY.Split / 2].X,
                                    Y2 = _pointPositionsXY[columnIndex + _indexOffset,
                                        _userInput.DirectionInfoY.Split / 2].Y + _pointSizeHighlight / 2,
                                    Stroke = _lineBrushHighlight,
                                    StrokeThickness = _lineThicknessHighlight
                                });
                                break;
                            case 2:
                                Canvas.SetLeft(point,
                                    _pointPositionsXY[columnIndex + _indexOffset, _userInput.DirectionInfoY.Split].X);
                                Canvas.SetTop(point,
                                    _pointPositionsXY[columnIndex + _indexOffset, _userInput.DirectionInfoY.Split].Y);
                                ProgressChartCanvas.Children.Add(new Line
                                {
                                    X1 = _pointPositionsXY[columnIndex, _userInput.DirectionInfoY.Split].X,
                                    Y1 = _pointPositionsXY[columnIndex, _userInput.DirectionInfoY.Split].Y +
                                         _pointSizeHighlight / 2,
                                    X2 = _pointPositionsXY[columnIndex + _indexOffset,
                                        _userInput.DirectionInfoY.Split].X,
                                    Y2 = _pointPositionsXY[columnIndex + _indexOffset,
                                        _userInput.DirectionInfoY.Split].Y + _pointSizeHighlight / 2,
                                    Stroke = _lineBrushHighlight,
                                    StrokeThickness = _lineThicknessHighlight
                                });
                                break;
                        }

                        break;
                }

                ProgressChartCanvas.Children.Add(point);
                break;
            case "Y_DataGrid":
                switch (_userInput!.MeasureMethod) {
                    case MeasureMethod.Lattice:
                    case MeasureMethod.Diagonal:
                    case MeasureMethod.ThreePointing:
                        // For Y, the columns run down a chart column and the row chooses which
                        // one: row 1 is the right edge, otherwise the row index itself is used as
                        // the x index, so row 0 is the left edge. Vertical segments are offset
                        // horizontally by half the highlight dot.
                        if (rowIndex == 1) {
                            Canvas.SetLeft(point, _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex +
                                _indexOffset].X);
                            Canvas.SetTop(point, _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex +
                                _indexOffset].Y);
                            ProgressChartCanvas.Children.Add(new Line
                            {
                                X1 = _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex].X +
                                     _pointSizeHighlight / 2,
                                Y1 = _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex].Y,
                                X2 = _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex +
                                    _indexOffset].X + _pointSizeHighlight / 2,
                                Y2 = _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex + _indexOffset].Y,
                                Stroke = _lineBrushHighlight,
                                StrokeThickness = _lineThicknessHighlight
                            });
                        }
                        else {
                            Canvas.SetLeft(point, _pointPositionsXY[rowIndex, columnIndex + _indexOffset].X);
                            Canvas.SetTop(point, _pointPositionsXY[rowIndex, columnIndex + _indexOffset].Y);
                            ProgressChartCanvas.Children.Add(new Line
                            {
                                X1 = _pointPositionsXY[rowIndex, columnIndex].X + _pointSizeHighlight / 2,
                                Y1 = _pointPositionsXY[rowIndex, columnIndex].Y,
                                X2 = _pointPositionsXY[rowIndex, columnIndex + _indexOffset].X +
                                     _pointSizeHighlight / 2,
                                Y2 = _pointPositionsXY[rowIndex, columnIndex + _indexOffset].Y,
                                Stroke = _lineBrushHighlight,
                                StrokeThickness = _lineThicknessHighlight
                            });
                        }

                        break;
                    case MeasureMethod.LatticeAndDiagonal:
                        // Y rows 0, 1 and 2 map to the left, the middle (X divisions / 2) and the
                        // right chart column.
                        switch (rowIndex) {
                            case 0:
                                Canvas.SetLeft(point, _pointPositionsXY[rowIndex, columnIndex + _indexOffset].X);
                                Canvas.SetTop(point, _pointPositionsXY[rowIndex, columnIndex + _indexOffset].Y);
                                ProgressChartCanvas.Children.Add(new Line
                                {
                                    X1 = _pointPositionsXY[rowIndex, columnIndex].X + _pointSizeHighlight / 2,
                                    Y1 = _pointPositionsXY[rowIndex, columnIndex].Y,
                                    X2 = _pointPositionsXY[rowIndex, columnIndex + _indexOffset].X +
                                         _pointSizeHighlight / 2,
                                    Y2 = _pointPositionsXY[rowIndex, columnIndex + _indexOffset].Y,
                                    Stroke = _lineBrushHighlight,
                                    StrokeThickness = _lineThicknessHighlight
                                });
                                break;
                            case 1:
                                Canvas.SetLeft(point,
                                    _pointPositionsXY[_userInput.DirectionInfoX.Split / 2, columnIndex +
                                        _indexOffset].X);
                                Canvas.SetTop(point,
                                    _pointPositionsXY[_userInput.DirectionInfoX.Split / 2, columnIndex +
                                        _indexOffset].Y);
                                ProgressChartCanvas.Children.Add(new Line
                                {
                                    X1 = _pointPositionsXY[_userInput.DirectionInfoX.Split / 2, columnIndex].X +
                                         _pointSizeHighlight / 2,
                                    Y1 = _pointPositionsXY[_userInput.DirectionInfoX.Split / 2, columnIndex].Y,
                                    X2 = _pointPositionsXY[_userInput.DirectionInfoX.Split / 2, columnIndex +
                                        _indexOffset].X + _pointSizeHighlight / 2,
                                    Y2 = _pointPositionsXY[_userInput.DirectionInfoX.Split / 2, columnIndex +
                                        _indexOffset].Y,
                                    Stroke = _lineBrushHighlight,
                                    StrokeThickness = _lineThicknessHighlight
                                });
                                break;
                            case 2:
                                Canvas.SetLeft(point, _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex +
                                    _indexOffset].X);
                                Canvas.SetTop(point, _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex +
                                    _indexOffset].Y);
                                ProgressChartCanvas.Children.Add(new Line
                                {
                                    X1 = _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex].X +
                                         _pointSizeHighlight / 2,
                                    Y1 = _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex].Y,
                                    X2 = _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex +
                                        _indexOffset].X + _pointSizeHighlight / 2,
                                    Y2 = _pointPositionsXY[_userInput.DirectionInfoX.Split, columnIndex +
                                        _indexOffset].Y,
                                    Stroke = _lineBrushHighlight,
                                    StrokeThickness = _lineThicknessHighlight
                                });
                                break;
                        }

                        break;
                }

                ProgressChartCanvas.Children.Add(point);
                break;
            case "D_DataGrid":
                // D rows are the two diagonals and the columns their steps, indexing
                // _pointPositionsD the same way.
                Canvas.SetLeft(point, _pointPositionsD[rowIndex, columnIndex + _indexOffset].X);
                Canvas.SetTop(point, _pointPositionsD[rowIndex, columnIndex + _indexOffset].Y);
                ProgressChartCanvas.Children.Add(new Line
                {
                    X1 = _pointPositionsD[rowIndex, columnIndex].X + _pointSizeHighlight / 2,
                    Y1 = _pointPositionsD[rowIndex, columnIndex].Y + _pointSizeHighlight / 2,
                    X2 = _pointPositionsD[rowIndex, columnIndex + _indexOffset].X + _pointSizeHighlight / 2,
                    Y2 = _pointPositionsD[rowIndex, columnIndex + _indexOffset].Y + _pointSizeHighlight / 2,
                    Stroke = _lineBrushHighlight,
                    StrokeThickness = _lineThicknessHighlight
                });
                ProgressChartCanvas.Children.Add(point);
                break;
        }

        // Marks that highlight children now sit at the end of the canvas, to be removed by the
        // next call.
        _highlightRemove = true;
    }

    // ------------------
    // 空セル確認
    // ------------------
    private bool IsContainEmptyCell()
    {
        // Asks each view model for empty cells. D is checked only for the diagonal methods, where
        // _vmDataGridD exists.
        if (_vmDataGridX.IsContainEmptyCell() ||
            _vmDataGridY.IsContainEmptyCell()) {
            return true;
        }

        if (_userInput.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal &&
            _vmDataGridD.IsContainEmptyCell()) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scans every cell of the grids in use. A single incomplete entry such as "-" blocks both
    /// saving and results.
    /// </summary>
    private bool IsContainIncompleteNumberCell()
    {
        foreach (var dataGrid in GetMeasureDataGrids()) {
            var viewModel = GetDataGridViewModel(dataGrid);
            if (viewModel == null) {
                continue;
            }

            for (var row = 0; row < viewModel.RowCount; row++) {
                for (var col = 0; col < viewModel.ColumnCount; col++) {
                    if (IsIncompleteNumberText(viewModel.GetItemString(row, col))) {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Incomplete means a lone sign, a lone separator, or a sign followed by a separator, after
    /// trimming: "-", ".", "-.", the culture separator, or minus plus separator. Example: with a
    /// comma separator, " -, " trims to "-," and counts as incomplete. An empty string is not
    /// incomplete; IsContainEmptyCell catches empties.
    /// </summary>
    private bool IsIncompleteNumberText(string text)
    {
        var value = text.Trim();
        var separator = _numberFormat!.NumberDecimalSeparator;
        return value is "-" or "." or "-." || value == separator || value == "-" + separator;
    }

    /// <summary>
    /// Lazy sequence of X, Y and, for the diagonal methods, D. Unlike _allGrids, it does not depend
    /// on Page_Loaded having run.
    /// </summary>
    private IEnumerable<DataGrid> GetMeasureDataGrids()
    {
        yield return X_DataGrid;
        yield return Y_DataGrid;
        if (_userInput!.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal) {
            yield return D_DataGrid;
        }
    }

    /// <summary>
    /// Returns the first grid that DataGridHelper reports as focused, or null.
    /// </summary>
    private DataGrid? GetFocusedMeasureDataGrid()
    {
        foreach (var dataGrid in GetMeasureDataGrids()) {
            if (DataGridHelper.IsFocusedDataGrid(dataGrid)) {
                return dataGrid;
            }
        }

        return null;
    }

    /// <summary>
    /// Maps a grid to its view model by the grid's Name. D yields null for methods without a
    /// diagonal grid.
    /// </summary>
    private DataGridViewModel? GetDataGridViewModel(DataGrid dataGrid)
    {
        return dataGrid.Name switch {
            nameof(X_DataGrid) => _vmDataGridX,
            nameof(Y_DataGrid) => _vmDataGridY,
            nameof(D_DataGrid) => _vmDataGridD,
            _ => null
        };
    }

    /// <summary>
    /// Picks where a device reading goes: the current cell of the focused grid, otherwise the last
    /// cell OnCurrentCellChangedDataGrid recorded, otherwise null. The column is taken from
    /// DisplayIndex, which equals the column index because column reordering is disabled.
    /// </summary>
    private (DataGrid Grid, int Row, int Col)? GetLevelnicInputTargetCell()
    {
        // フォーカスのある測定表のセル、なければ最後に選択したセルを入力先にする
        var focusedGrid = GetFocusedMeasureDataGrid();
        if (focusedGrid != null) {
            var row = focusedGrid.Items.IndexOf(focusedGrid.CurrentCell.Item);
            var col = focusedGrid.CurrentCell.Column?.DisplayIndex ?? -1;
            if (IsValidCell(focusedGrid, row, col)) {
                return (focusedGrid, row, col);
            }
        }

        if (_lastSelectedDataGrid != null &&
            IsValidCell(_lastSelectedDataGrid, _lastSelectedCell.Row, _lastSelectedCell.Col)) {
            return (_lastSelectedDataGrid, _lastSelectedCell.Row, _lastSelectedCell.Col);
        }

        return null;
    }

    /// <summary>
    /// Bounds check against the grid's rows and columns. It rejects the -1 that IndexOf or a
    /// missing column produces.
    /// </summary>
    private static bool IsValidCell(DataGrid dataGrid, int row, int col)
    {
        return row >= 0 && row < dataGrid.Items.Count && col >= 0 && col < dataGrid.Columns.Count;
    }

    /// <summary>
    /// Writes through the view model, so it works while the grids are read-only in device mode and
    /// does not pass through the typed-input filters.
    /// </summary>
    private void SetLevelnicDataToCell(DataGrid dataGrid, int row, int col, string value)
    {
        switch (dataGrid.Name) {
            case nameof(X_DataGrid):
                _vmDataGridX!.SetItemString(row, col, value);
                break;
            case nameof(Y_DataGrid):
                _vmDataGridY!.SetItemString(row, col, value);
                break;
            case nameof(D_DataGrid):
                _vmDataGridD?.SetItemString(row, col, value);
                break;
        }
    }

    // 入力途中の値（"-" や小数点のみ）のセルからは移動させず、セルの文字列を全選択する。
    private bool EnsureCompleteNumberCell(DataGrid dataGrid, int row, int col)
    {
        // Returns true, allowing the move, when the grid has no view model, the position is out of
        // range, or the text is complete. Otherwise it selects the whole text of that cell and
        // returns false, so the caller stays where it is.
        var viewModel = GetDataGridViewModel(dataGrid);
        if (viewModel == null) {
            return true;
        }

        if (row < 0 || row >= viewModel.RowCount || col < 0 || col >= viewModel.ColumnCount) {
            return true;
        }

        if (!IsIncompleteNumberText(viewModel.GetItemString(row, col))) {
            return true;
        }

        SelectCellTextAll(dataGrid, row, col);
        return false;
    }

    /// <summary>
    /// Enters editing on the cell, then selects its text at ContextIdle so that the editing TextBox
    /// exists by the time this runs. The all-selected state is what ReplaceSelectedIncompleteNumber
    /// looks for.
    /// </summary>
    private static void SelectCellTextAll(DataGrid dataGrid, int row, int col)
    {
        DataGridHelper.SelectCell(dataGrid, row, col, showEditing: true);
        dataGrid.Dispatcher.InvokeAsync(() => {
            var currentCell = dataGrid.CurrentCell;
            if (currentCell.Column is DataGridTextColumn textColumn &&
                textColumn.GetCellContent(currentCell.Item) is TextBox textBox) {
                textBox.Focus();
                textBox.SelectAll();
            }
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// When a digit key is pressed on a cell whose incomplete text is fully selected, the text is
    /// replaced by that digit and the caret moves to the end. Example: with "-" selected, key 7
    /// gives "7". Returns false in every other case, so the key is handled normally.
    /// </summary>
    private bool ReplaceSelectedIncompleteNumber(DataGrid dataGrid, Key key)
    {
        var digitText = GetDigitText(key);
        if (digitText == null) {
            return false;
        }

        var row = dataGrid.Items.IndexOf(dataGrid.CurrentCell.Item);
        var col = dataGrid.CurrentCell.Column?.DisplayIndex ?? -1;
        if (row < 0 || col < 0) {
            return false;
        }

        var viewModel = GetDataGridViewModel(dataGrid);
        if (viewModel == null) {
            return false;
        }

        var currentValue = viewModel.GetItemString(row, col);
        if (!IsIncompleteNumberText(currentValue)) {
            return false;
        }

        if (!IsCurrentCellTextAllSelected(dataGrid, currentValue)) {
            return false;
        }

        viewModel.SetItemString(row, col, digitText);
        SelectCellTextEnd(dataGrid, row, col);
        return true;
    }

    private static string? GetDigitText(Key key)
    {
        // Digit keys are consecutive in the Key enum, so the offset from D0 or NumPad0 is the
        // digit itself. Key.D7 gives "7".
        if (key is >= Key.D0 and <= Key.D9) {
            return ((int)key - (int)Key.D0).ToString();
        }

        if (key is >= Key.NumPad0 and <= Key.NumPad9) {
            return ((int)key - (int)Key.NumPad0).ToString();
        }

        return null;
    }

    /// <summary>
    /// Compares against the view-model string rather than the TextBox text: the selection must
    /// start at 0 and cover that whole length. Returns false when the cell is not editing in a
    /// TextBox.
    /// </summary>
    private static bool IsCurrentCellTextAllSelected(DataGrid dataGrid, string value)
    {
        var currentCell = dataGrid.CurrentCell;
        if (currentCell.Column is not DataGridTextColumn textColumn) {
            return false;
        }

        if (textColumn.GetCellContent(currentCell.Item) is not TextBox textBox) {
            return false;
        }

        return textBox.SelectionStart == 0 && textBox.SelectionLength == value.Length;
    }

    /// <summary>
    /// Counterpart of SelectCellTextAll: it re-enters editing and places the caret after the text
    /// with nothing selected, so the next digit is appended.
    /// </summary>
    private static void SelectCellTextEnd(DataGrid dataGrid, int row, int col)
    {
        DataGridHelper.SelectCell(dataGrid, row, col, showEditing: true);
        dataGrid.Dispatcher.InvokeAsync(() => {
            var currentCell = dataGrid.CurrentCell;
            if (currentCell.Column is DataGridTextColumn textColumn &&
                textColumn.GetCellContent(currentCell.Item) is TextBox textBox) {
                textBox.Focus();
                textBox.CaretIndex = textBox.Text.Length;
                textBox.SelectionLength = 0;
            }
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Entry point for the Enter key. It resolves the current cell and delegates; invalid
    /// positions, such as having no current cell, are ignored.
    /// </summary>
    private async void SelectNextCell(DataGrid dataGrid)
    {
        var row = dataGrid.Items.IndexOf(dataGrid.CurrentCell.Item);
        var col = dataGrid.CurrentCell.Column?.DisplayIndex ?? -1;
        if (!IsValidCell(dataGrid, row, col)) {
            return;
        }

        await SelectNextCell(dataGrid, row, col);
    }

    /// <summary>
    /// Moves the cursor one step in entry order, but a cell with incomplete text keeps the cursor.
    /// Otherwise it moves right, then to the start of the next row. After a grid's last cell it
    /// goes to the next grid's first cell or to the results button, depending on the method, the
    /// input mode and whether results were opened before. When none of these apply, the same cell
    /// is selected again.
    /// </summary>
    private async Task SelectNextCell(DataGrid dataGrid, int currentRow, int currentColumn)
    {
        if (!IsValidCell(dataGrid, currentRow, currentColumn)) {
            return;
        }

        if (!EnsureCompleteNumberCell(dataGrid, currentRow, currentColumn)) {
            return;
        }

        var nextColumn = (nextRow: currentRow, nextCol: currentColumn);
        if (currentColumn < dataGrid.Columns.Count - 1) {
            nextColumn = (currentRow, currentColumn + 1);
        }
        else {
            // Reaching the last column records the row as completed, which lets CanEditCell accept
            // the next row.
            if (currentRow > _maxCompletedRow) {
                _maxCompletedRow = currentRow;
            }

            if (currentRow < dataGrid.Items.Count - 1) {
                nextColumn = (currentRow + 1, 0);
            }
            else if (dataGrid.Name == nameof(X_DataGrid)) {
                // X表最終 → Y表0行0列へ
                _lastEditableDataGrid = Y_DataGrid;
                // The move is recorded as the editable anchor before the cell is selected, so
                // CanEditCell allows the Y cell when editing begins.
                _lastEditableCell = (0, 0);
                DataGridHelper.SelectCell(Y_DataGrid, 0, 0, showEditing: true);
                return; // Y表の OnCurrentCellChangedDataGrid が選択を処理する
            }
            else if (dataGrid.Name == nameof(Y_DataGrid)
                     && _userInput?.MeasureMethod is MeasureMethod.Lattice or MeasureMethod.ThreePointing
                     && _userInput.InputMode == InputMode.Key) {
                // 格子法/3点法・ダイレクト入力の Y表最終 → 結果を見るボタンへ
                FocusDisplayCalcResultButton();
                // For these methods, keyboard entry of the last Y cell ends the sequence, and
                // focus goes to the results button.
                return;
            }
            else if (dataGrid.Name == nameof(Y_DataGrid)
                     && _userInput?.MeasureMethod is MeasureMethod.Lattice or MeasureMethod.ThreePointing
                     && _isMovedToResults) {
                // 結果画面から戻った直後に Levelnic 取得で Y 表が入力された場合も、再計算ボタンへ戻す
                FocusDisplayCalcResultButton();
                return;
            }
            else if (dataGrid.Name == nameof(Y_DataGrid)
                     && _userInput?.MeasureMethod is not (MeasureMethod.Lattice or MeasureMethod.ThreePointing)) {
                // Y表最終 → D表0行0列へ（格子法/3点法以外）
                _lastEditableDataGrid = D_DataGrid;
                // For the diagonal methods, D follows Y.
                _lastEditableCell = (0, 0);
                DataGridHelper.SelectCell(D_DataGrid, 0, 0, showEditing: true);
                return;
            }
            else if (dataGrid.Name == nameof(D_DataGrid)) {
                // ダイレクト入力の D表最終 → 結果を見るボタンへ
                if (_userInput?.InputMode == InputMode.Key) {
                    FocusDisplayCalcResultButton();
                    return;
                }

                // 結果画面から戻った直後に Levelnic 取得で D 表が入力された場合も、再計算ボタンへ戻す
                if (_isMovedToResults) {
                    FocusDisplayCalcResultButton();
                    return;
                }
            }
        }

        // When the last cell of a grid falls through to here (for instance Y in device mode before
        // results), nextColumn still holds the current cell, which is selected again.
        _lastEditableDataGrid = dataGrid;
        _lastEditableCell = nextColumn;
        DataGridHelper.SelectCell(dataGrid, nextColumn.nextRow, nextColumn.nextCol, showEditing: true);
        if (_userInput!.InputMode == InputMode.Levelnic && !_isMovedToResults &&
            !IsContainEmptyCell() && !IsContainIncompleteNumberCell()) {
            // Device mode only: once every cell is filled and complete, and results have not been
            // opened before, it waits 250 ms and opens them. After returning from results this no
            // longer fires.
            await Task.Delay(TimeSpan.FromMilliseconds(250));
            OnClickNextPageButton(null, null);
        }
    }

    /// <summary>
    /// Commits pending edits so typed text reaches the view models, then moves focus at Background
    /// priority so the focus change runs after the current selection changes settle.
    /// </summary>
    private void FocusDisplayCalcResultButton()
    {
        DataGridHelper.CommitEditDataGrids(X_DataGrid, Y_DataGrid, D_DataGrid);
        Dispatcher.BeginInvoke(() => DisplayCalcResultButton.Focus(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Arrow keys move within a grid and, at the top or bottom row, into the neighbouring grid in
    /// _allGrids at the same column. Left and Right never wrap, and a move is dropped when the
    /// target grid has fewer columns. Example: Lattice with 4 X and 3 Y divisions; pressing Down on
    /// X's last row in column 3 stays put, since Y has only columns 0 to 2.
    /// </summary>
    private void MoveCellByArrowKey(DataGrid dataGrid, Key key)
    {
        var currentRow = dataGrid.Items.IndexOf(dataGrid.CurrentCell.Item);
        var currentColumn = dataGrid.CurrentCell.Column?.DisplayIndex ?? -1;
        if (currentRow < 0 || currentColumn < 0) {
            return;
        }

        // An incomplete value blocks arrow moves the same way it blocks Enter.
        if (!EnsureCompleteNumberCell(dataGrid, currentRow, currentColumn)) {
            return;
        }

        var nextGrid = dataGrid;
        var nextRow = currentRow;
        var nextColumn = currentColumn;
        var gridIndex = _allGrids.IndexOf(dataGrid);
        // A grid that is not in _allGrids, as before Page_Loaded has built the list, cannot be
        // navigated.
        if (gridIndex < 0) {
            return;
        }

        switch (key) {
            case Key.Left:
                if (currentColumn > 0) {
                    nextColumn--;
                }
                else {
                    return;
                }

                break;
            case Key.Right:
                if (currentColumn < dataGrid.Columns.Count - 1) {
                    nextColumn++;
                }
                else {
                    return;
                }

                break;
            case Key.Up:
                if (currentRow > 0) {
                    nextRow--;
                }
                else if (gridIndex > 0) {
                    // 移動先の表に同じ列がない場合は移動しない
                    var prevGrid = _allGrids[gridIndex - 1];
                    if (currentColumn >= prevGrid.Columns.Count) {
                        return;
                    }

                    nextGrid = prevGrid;
                    nextRow = nextGrid.Items.Count - 1;
                    nextColumn = currentColumn;
                }
                else {
                    return;
                }

                break;
            case Key.Down:
                if (currentRow < dataGrid.Items.Count - 1) {
                    nextRow++;
                }
                else if (gridIndex < _allGrids.Count - 1) {
                    // 移動先の表に同じ列がない場合は移動しない
                    var nextGridCandidate = _allGrids[gridIndex + 1];
                    if (currentColumn >= nextGridCandidate.Columns.Count) {
                        return;
                    }

                    nextGrid = nextGridCandidate;
                    nextRow = 0;
                    nextColumn = currentColumn;
                }
                else {
                    return;
                }

                break;
            default:
                return;
        }

        SelectCellByArrowKey(nextGrid, nextRow, nextColumn);
    }

    private void SelectCellByArrowKey(DataGrid dataGrid, int row, int col)
    {
        // Commits the cell being left before the current cell changes.
        DataGridHelper.CommitEditDataGrids(X_DataGrid, Y_DataGrid, D_DataGrid);
        var targetCell = new DataGridCellInfo(
            dataGrid.Items[row],
            dataGrid.Columns[col]);
        dataGrid.SelectedCells.Clear();
        dataGrid.SelectedCells.Add(targetCell);
        dataGrid.CurrentCell = targetCell;
        dataGrid.Focus();
        // Arrow moves also update the editable anchor, so a later Enter or click is judged from
        // the new cell.
        _lastEditableDataGrid = dataGrid;
        _lastEditableCell = (row, col);
        // 矢印キー移動中だけ、移動先のセルを編集状態まで進める。
        // 左クリックではここへ来ないため、別セルへの誤編集を防げる。
        _ = dataGrid.Dispatcher.InvokeAsync(() => {
            // BeginEdit raises BeginningEdit while the flag is set, so OnBeginningEditDataGrid
            // sees it. The finally block clears the flag even if editing throws.
            _isArrowKeyCellMove = true;
            try {
                dataGrid.BeginEdit();
            }
            finally {
                _isArrowKeyCellMove = false;
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Walks up the visual tree from the keyboard focus to the enclosing DataGrid and returns its
    /// current cell. Returns null when focus is outside a grid or the grid has no current cell.
    /// Columns.IndexOf is used here instead of DisplayIndex.
    /// </summary>
    private static (int Row, int Col)? GetFocusedDataGridCellPosition()
    {
        var focusedElement = Keyboard.FocusedElement as DependencyObject;
        while (focusedElement != null) {
            if (focusedElement is DataGrid dataGrid) {
                var currentCell = dataGrid.CurrentCell;
                var row = dataGrid.Items.IndexOf(currentCell.Item);
                var col = dataGrid.Columns.IndexOf(currentCell.Column);
                if (row < 0 || col < 0) {
                    break;
                }

                return (row, col);
            }

            focusedElement = VisualTreeHelper.GetParent(focusedElement);
        }

        return null;
    }

    // ----------------------------
    //  疑似計測値一括設定用
    // ----------------------------
    private static double[,] FillArrayWithRandomValues(double[,] array, double minValue, double maxValue)
    {
        // Fills the array in place with values uniform in [minValue, maxValue) and returns the
        // same array. Example: minValue -1, maxValue 1 and NextDouble 0.25 give -0.5. Each call
        // creates a new Random.
        var random = new Random();
        var rows = array.GetLength(0);
        var cols = array.GetLength(1);

        for (var i = 0; i < rows; i++) {
            for (var j = 0; j < cols; j++) {
                array[i, j] = random.NextDouble() * (maxValue - minValue) + minValue;
            }
        }

        return array;
    }

    /// <summary>
    /// Returns the chosen path, or an empty string when the dialog is cancelled, which
    /// OnClickDataSaveButton treats as an abort. The default file name is "fl_" followed by the
    /// current local time in yyyyMMddHHmmss form.
    /// </summary>
    public string OpenSaveDialog()
    {
        var sd = new SaveFileDialog
        {
            Title = (string)FindResource("LR_File_SaveAs"),
            Filter = $"json{(string)FindResource("LR_File_File")} (*.json)|*.json|" +
                     $"{FindResource("LR_File_AllFiles")} (*.*)|*.*",
            DefaultExt = "json",
            FileName = $"fl_{DateTime.Now.ToString("yyyyMMddHHmmss")}.json"
        };

        return
            sd.ShowDialog() == true ? sd.FileName : "";
    }

    // ------------------
    // セルの編集可否判定
    // ------------------
    private bool CanEditCell(DataGrid dataGrid, int row, int col)
    {
        // 矢印キー移動による編集開始は常に許可する
        if (_isArrowKeyCellMove) {
            return true;
        }

        // フリー入力の場合は任意のセルを編集可能とする
        if (_freeInput) {
            // The sequencing rules below apply only outside InputMode.Key. In device mode the
            // grids are read-only, so through OnPreviewMouseDownDataGrid these rules mainly decide
            // which cell a click may select as the next input target.
            return true;
        }

        // 結果確認から入力へ戻した場合は、行頭セルなどの修正を許可する
        if (_isMovedToResults) {
            // Once results have been opened, the row-completion check and the anchor are skipped.
            return CanEditCompletedMeasurementCell(dataGrid, row, col);
        }

        // 入力必須データを既に入力済みであることが条件・行の移動を許可する
        if (_requirePreviousRowCompletion && row > _maxCompletedRow + 1) {
            // Rows more than one past the last completed row are locked. Example: with row 1
            // completed, rows 0 to 2 pass this check and row 3 does not.
            return false;
        }

        // The cell the flow last moved to is always allowed.
        if (ReferenceEquals(dataGrid, _lastEditableDataGrid)
            && row == _lastEditableCell.Row
            && col == _lastEditableCell.Col) {
            return true;
        }

        // Remaining cases fall to the per-method rules; an unknown method allows nothing.
        return _userInput!.MeasureMethod switch {
            MeasureMethod.Lattice => CanEditLatticeCell(dataGrid, row, col),
            MeasureMethod.ThreePointing => CanEditThreePointingCell(dataGrid, row, col),
            MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal => CanEditFromRowHead(dataGrid, row, col),
            _ => false
        };
    }

    // 結果確認から入力へ戻った場合の編集可否。測定方法ごとの入力開始位置のみ編集できる。
    private bool CanEditCompletedMeasurementCell(DataGrid dataGrid, int row, int col)
    {
        // Lattice reopens only the first Y cell and any X row head. ThreePointing reopens the
        // first X cell and any Y row head. The diagonal methods reopen any row head of any grid.
        return _userInput!.MeasureMethod switch {
            MeasureMethod.Lattice => ReferenceEquals(dataGrid, Y_DataGrid) ? IsFirstCell(row, col) : IsRowHeadCell(row, col),
            MeasureMethod.ThreePointing => ReferenceEquals(dataGrid, X_DataGrid) ? IsFirstCell(row, col) : IsRowHeadCell(row, col),
            MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal => IsRowHeadCell(row, col),
            _ => false
        };
    }

    // 格子法では Y 表は最初のセルのみ、X 表は行頭セルから編集できる。
    private bool CanEditLatticeCell(DataGrid dataGrid, int row, int col)
    {
        // Y must be the anchor grid, and only its first cell qualifies. X uses the row-head rule.
        if (ReferenceEquals(dataGrid, Y_DataGrid)) {
            return ReferenceEquals(dataGrid, _lastEditableDataGrid) && IsFirstCell(row, col);
        }

        return CanEditFromRowHead(dataGrid, row, col);
    }

    // 三点法では X 表は最初のセルのみ、Y 表は行頭セルから編集できる。
    private bool CanEditThreePointingCell(DataGrid dataGrid, int row, int col)
    {
        // Mirror of the lattice rule with the roles of X and Y swapped.
        if (ReferenceEquals(dataGrid, X_DataGrid)) {
            return ReferenceEquals(dataGrid, _lastEditableDataGrid) && IsFirstCell(row, col);
        }

        return CanEditFromRowHead(dataGrid, row, col);
    }

    /// <summary>
    /// Allows only column 0 of the anchor grid: either the anchor's own row, or an earlier row when
    /// the anchor itself is at a row head. Example: anchor (2, 0) allows (1, 0); anchor (2, 3)
    /// allows (2, 0) but not (1, 0).
    /// </summary>
    private bool CanEditFromRowHead(DataGrid dataGrid, int row, int col)
    {
        if (!ReferenceEquals(dataGrid, _lastEditableDataGrid)) {
            return false;
        }

        if (col != 0) {
            return false;
        }

        // 直前の編集セルと同じ行、または直前の編集セルが行頭の場合はそれより上の行の行頭を編集できる。
        if (row == _lastEditableCell.Row) {
            return true;
        }

        return row < _lastEditableCell.Row && _lastEditableCell.Col == 0;
    }

    private static bool IsFirstCell(int row, int col)
    {
        return row == 0 && col == 0;
    }

    /// <summary>
    /// Cells where a device reading may not be started. Lattice: in X any column except 0, in Y
    /// every cell except the first. ThreePointing: every cell except the first in either grid.
    /// Diagonal methods: any column except 0.
    /// </summary>
    private bool IsAcquisitionGuideProhibitedCell(DataGrid dataGrid, int row, int col)
    {
        return _userInput!.MeasureMethod switch {
            MeasureMethod.Lattice => ReferenceEquals(dataGrid, X_DataGrid) ? col != 0 : !IsFirstCell(row, col),
            MeasureMethod.ThreePointing => !IsFirstCell(row, col),
            MeasureMethod.Diagonal => col != 0,
            MeasureMethod.LatticeAndDiagonal => col != 0,
            _ => false
        };
    }

    // 禁止区間のセルを選択した場合は案内を表示し、それ以外は空文字にする。
    private void UpdateAcquisitionGuideText(DataGrid dataGrid, int row, int col)
    {
        // Shows the guide text for such cells and clears it otherwise. Runs on every current-cell
        // change.
        AcquisitionGuideTextBox.Text = IsAcquisitionGuideProhibitedCell(dataGrid, row, col)
            ? (string)FindResource("LR_Meas_AcquisitionGuideProhibitedSection")
            : string.Empty;
    }

    /// <summary>
    /// Column 0 of any row; the row is only checked for being non-negative.
    /// </summary>
    private static bool IsRowHeadCell(int row, int col)
    {
        return row >= 0 && col == 0;
    }

    // グリッド初期化
    private void MeasTable_Loaded(object sender, RoutedEventArgs e)
    {
        // X_DataGridの最初のセルを選択
        _lastEditableDataGrid = X_DataGrid;
        // Runs on every Loaded in addition to Page_Loaded, so returning to the page resets the
        // anchor and the cursor to the first X cell. The anchor is set first so that CanEditCell
        // allows the edit SelectCell starts.
        DataGridHelper.SelectCell(X_DataGrid, 0, 0, showEditing: true);
    }

    // -------------------
    // 次のページへボタン
    // -------------------
    private async void OnClickNextPageButton(object? sender, RoutedEventArgs? e)
    {
        // Calculation supplies the results object through its out parameter. Nothing is computed
        // until the grids pass the checks below.
        var calculation = new Calculation(_userInput!, out var results);

        // Commits cells still in edit mode, so their text is in the view models before validation.
        DataGridHelper.CommitEditDataGrids(X_DataGrid, Y_DataGrid, D_DataGrid);

        // Empty cells and incomplete cells give the same message, and the user stays on the page.
        if (IsContainEmptyCell()) {
            _ = CustomMessageBox.ShowMessage(
                (string)FindResource("LR_Err105"),
                (string)FindResource("LR_ErrCat100"),
                CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
            return;
        }
        if (IsContainIncompleteNumberCell()) {
            _ = CustomMessageBox.ShowMessage(
                (string)FindResource("LR_Err105"),
                (string)FindResource("LR_ErrCat100"),
                CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
            return;
        }

        // 原値データを取得
        results.BaseDataX = _vmDataGridX!.Get2DArray();
        // Base data comes from each view model as a 2D array; D exists only for the diagonal
        // methods.
        results.BaseDataY = _vmDataGridY!.Get2DArray();

        if (_vmDataGridD is not null) {
            results.BaseDataD = _vmDataGridD.Get2DArray();
        }

        // 評価三次元データを作成、及び最小領域法計算まで行う
        if (results.BaseDataX is not null && results.BaseDataY is not null) {
            // Level and displacement readings use different reference-plane routines before
            // MinimumZone. Both routines return the updated results.
            if (_userInput.ValueType == ValueType.Level) {
                results = calculation.ThreePointReferences(results);
            }
            else {
                results = calculation.ThreePointReferencesByDisplacementValue(results);
            }

            results = calculation.MinimumZone(results, "", "");
        }

        // Stores the values back into the shared UserInputModel, skipping NaN entries, so the
        // results page and a later save see them.
        _userInput.ValueX = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridX.Get2DArray());
        _userInput.ValueY = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridY.Get2DArray());
        if (results.BaseDataD is not null) {
            _userInput.ValueD = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridD.Get2DArray());
        }

        // The port is released before leaving, and Page_Loaded reopens it if the user comes back.
        // The flag is set before the fade, so the automatic move to results cannot start again
        // during navigation.
        ReleaseCommunication();
        _isMovedToResults = true;

        // 次の画面に遷移する際に、フェードアウトの演出を追加
        await PageTransition.FadeOutAsync(this);

        // ResultsをnewしてDataをsetしてNavigate
        NavigationService.Navigate(new Results(_userInput, results));
    }

    // -------------------------------
    // 左のページへ戻るボタンのイベント
    // -------------------------------
    private async void OnClickBackToPrevPage(object sender, RoutedEventArgs e)
    {
        // 前の画面に遷移する際に、フェードアウトの演出を追加
        await PageTransition.FadeOutAsync(this);

        NavigationService.GoBack();
    }

    // --------------------------------------
    // 入力したデータをリセットするボタンのイベント
    // --------------------------------------
    private void OnClickClearAllData(object sender, RoutedEventArgs e)
    {
        // Clears every cell of one view model by index. It runs only after the user confirms with
        // OK. Navigation state such as _maxCompletedRow and the editable anchor is left unchanged.
        void CAD(DataGridViewModel vm)
        {
            for (var i = 0; i < vm.Items.Count; i++) {
                for (var j = 0; j < vm.Items[i].Cells.Count; j++) {
                    vm.ClearCell(i, j);
                }
            }
        }

        if (CustomMessageBoxResult.OK == CustomMessageBox.ShowMessage(
                (string)FindResource("LR_Msg004"),
                (string)FindResource("LR_MsgCat000"),
                CustomMessageBoxIcon.Warning, CustomMessageBoxButton.OKCancel)) {
            // プロパティ初期化
            CAD(_vmDataGridX!);
            CAD(_vmDataGridY!);
            if (_vmDataGridD != null) {
                CAD(_vmDataGridD);
            }
        }
    }

    // ----------------------------
    // データグリッドのキー押下処理
    // ----------------------------
    private void OnPreviewKeyDownDataGrid(object sender, KeyEventArgs e)
    {
        // In device mode, Tab and the keys from PageUp through Down in the Key enum (the page
        // keys, End, Home and the arrows) are swallowed, so keyboard navigation cannot move the
        // input target.
        var isLevelnicEmptyLayoutSpace = _userInput!.InputMode == InputMode.Levelnic
                                        && (e.Key is Key.Tab or >= Key.PageUp and <= Key.Down);
        if (isLevelnicEmptyLayoutSpace) {
            e.Handled = true;
            return;
        }

        // Replacing a selected incomplete value with a digit takes priority over all other key
        // handling.
        if (sender is DataGrid pressedDataGrid && ReplaceSelectedIncompleteNumber(pressedDataGrid, e.Key)) {
            e.Handled = true;
            return;
        }

        // Enterキーの処理
        if (e.Key == Key.Enter) {
            // Enter is always consumed, so the DataGrid's default move to the next row never
            // happens. Only keyboard mode moves on.
            e.Handled = true;
            // キー入力以外（Levelnic）ではEnter押下でセル移動しない
            if (_userInput.InputMode == InputMode.Key) {
                SelectNextCell((DataGrid)sender);
            }

            return;
        }

        // キー入力モード以外では矢印キーで移動しない
        if (_userInput.InputMode != InputMode.Key) {
            // In any other input mode, the remaining keys are left to the DataGrid.
            return;
        }

        // 矢印キーでのセル移動処理
        if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down) {
            e.Handled = true; // 既定のセル移動を抑止
            MoveCellByArrowKey((DataGrid)sender, e.Key);
        }
    }

    // ------------------------
    // 数値データをコピーするボタンのイベント
    // ------------------------
    private void OnClickCopyDataButton(object sender, RoutedEventArgs e)
    {
        // Builds comma-separated text: X with a header row of column numbers, then Y and, for the
        // diagonal methods, D without one. Pending edits are committed first so the copied values
        // match the screen. No completeness check is made.
        DataGridHelper.CommitEditDataGrids(X_DataGrid, Y_DataGrid, D_DataGrid);

        var sb = new System.Text.StringBuilder();

        sb.Append(BuildOriginalsClipboardText(
            _vmDataGridX!,
            App.GetResource("LR_Fig_Horizontal")!));
        sb.Append(BuildOriginalsClipboardText(
            _vmDataGridY!,
            App.GetResource("LR_Fig_Vertical")!,
            false));
        if (_userInput!.MeasureMethod == MeasureMethod.Diagonal ||
            _userInput.MeasureMethod == MeasureMethod.LatticeAndDiagonal) {
            sb.Append(BuildOriginalsClipboardText(
                _vmDataGridD!,
                App.GetResource("LR_Fig_Diagonal")!,
                false));
        }

        Clipboard.SetText(sb.ToString());
        MessagePopup.Show((string)FindResource("LR_Msg_Copied"));
    }

    /// <summary>
    /// Writes one line per row: "header[rr]," followed by the cell strings separated by commas.
    /// With appendColumn, a first line of ",[00],[01],..." is added. Example: a grid of 2 rows and
    /// 3 columns yields ",[00],[01],[02]", then two lines starting with the header and [00] and
    /// [01]. Values are written as stored, without quoting.
    /// </summary>
    private static string BuildOriginalsClipboardText(
        DataGridViewModel viewModel,
        string rowHeader,
        bool appendColumn = true)
    {
        var valueCsv = new StringBuilder();

        if (appendColumn) {
            valueCsv.Append(',');

            for (int column = 0; column < viewModel.ColumnCount; column++) {
                valueCsv.Append($"[{column:D2}]");
                if (column < viewModel.ColumnCount - 1) {
                    valueCsv.Append(',');
                }
            }

            valueCsv.AppendLine();
        }

        for (int row = 0; row < viewModel.RowCount; row++) {
            valueCsv.Append($"{rowHeader}[{row:D2}],");

            for (int column = 0; column < viewModel.ColumnCount; column++) {
                valueCsv.Append(viewModel.GetItemString(row, column));

                if (column < viewModel.ColumnCount - 1) {
                    valueCsv.Append(',');
                }
            }

            valueCsv.AppendLine();
        }

        return valueCsv.ToString();
    }

    // ---------------------------
    //  プログレスチャート表示処理
    // ---------------------------
    private void OnCurrentCellChangedDataGrid(object? sender, EventArgs e)
    {
        // Each current-cell change records the cell as the last selected one, moves the chart
        // highlight and updates the guide text. A row index of -1, meaning the current cell was
        // cleared, is ignored.
        if (sender is DataGrid dataGrid)
        {
            var rowIndex = dataGrid.Items.IndexOf(dataGrid.CurrentCell.Item);
            if (rowIndex >= 0)
            {
                var columnIndex = dataGrid.CurrentCell.Column.DisplayIndex;
                _lastSelectedDataGrid = dataGrid;
                _lastSelectedCell = (rowIndex, columnIndex);
                HighlightProgressChart(dataGrid, rowIndex, columnIndex);
                UpdateAcquisitionGuideText(dataGrid, rowIndex, columnIndex);
            }
        }
    }

    // ------------------------
    // 入力データの文字数を制限
    // ------------------------
    // 数字・小数点・符号以外の入力を防ぐ
    private void OnPreviewTextInputDataGrid(object sender, TextCompositionEventArgs e)
    {
        // First filter: each piece of input must be all digits, or contain the decimal separator
        // or a sign; anything else is blocked. Example: "a" is blocked, while "5", "-" and the
        // separator pass.
        e.Handled = !_regexNumber.IsMatch(e.Text) && !_regexPoint!.IsMatch(e.Text) && !_regexSign.IsMatch(e.Text);
        if (e.Handled) {
            return;
        }

        // 規定セル、規定範囲外の場合は入力を受け付けない。
        var dataGrid = (DataGrid)sender;
        // Second filter, on the text the cell would hold with the input inserted at the caret.
        // Lone signs and separators pass as intermediate states. Leading zeros are refused unless
        // followed by the separator ("05" and "-05" are blocked, "0.5" and "-0.5" allowed). The
        // result must parse and lie within ±12 for level values or ±1000 for displacement.
        // Example: level "12" plus "3" gives 123, which is blocked. This filter applies only while
        // the cell is editing in a TextBox.
        var currentCellInfo = dataGrid.CurrentCell;

        if (currentCellInfo.Column is DataGridTextColumn &&
            currentCellInfo.Column.GetCellContent(currentCellInfo.Item) is TextBox textBox) {
            var text = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
            var index = textBox.SelectionStart;
            var newText = text.Insert(index, e.Text);

            if (string.IsNullOrEmpty(newText)
                || newText == "-"
                || newText == _numberFormat!.NumberDecimalSeparator
                || newText == "-" + _numberFormat.NumberDecimalSeparator) {
                return;
            }

            if (newText.Length > 1 && newText.StartsWith("0")
                && !newText.StartsWith("0" + _numberFormat.NumberDecimalSeparator)) {
                e.Handled = true;
                return;
            }

            if (newText.Length > 2 && newText.StartsWith("-0")
                && !newText.StartsWith("-0" + _numberFormat.NumberDecimalSeparator)) {
                e.Handled = true;
                return;
            }

            if (!double.TryParse(
                    newText,
                    NumberStyles.Float,
                    _numberFormat,
                    out var decimalNewText)) {
                e.Handled = true;
                return;
            }

            if (_userInput!.ValueType == ValueType.Level) {
                if (decimalNewText is < -12.0 or > 12.0) {
                    e.Handled = true;
                    return;
                }
            }
            else if (_userInput!.ValueType == ValueType.Displacement) {
                if (decimalNewText is < -1000.0 or > 1000.0) {
                    e.Handled = true;
                }
            }
        }
    }

    // ------------------------------
    // データグリッドに数字だけ入れる
    // ------------------------------
    private void Pasting_NumberOnly(object sender, DataObjectPastingEventArgs e)
    {
        // Only text made entirely of digits may be pasted: "15" passes, "-1.5" is cancelled. Data
        // without a text format is not cancelled here.
        if (e.DataObject.GetData(DataFormats.Text) is string text &&
            (!_regexNumber.IsMatch(text) || IsPastedValueOutOfRange(text))) {
            e.CancelCommand();
        }
    }

    private bool IsPastedValueOutOfRange(string text)
    {
        var value = double.Parse(text, NumberStyles.Float, _numberFormat);
        return _userInput!.ValueType == ValueType.Level
            ? value > 12.0
            : _userInput.ValueType == ValueType.Displacement && value > 1000.0;
    }

    private void OnClickAcquireButton(object sender, RoutedEventArgs e)
    {
        // 変換に成功した値がある場合のみセルへ格納する
        if (_convertedData.Item2) {
            // Stores the last successfully converted reading in manual mode. The tone plays before
            // the target is resolved, so it also plays when there is no target. The reading stays
            // in _convertedData, so pressing again writes the same value into the next cell.
            if (_configInfo!.System.BeepAcquire) {
                Console.Beep(BeepFrequency_Acquire, BeepDuration_Acquire);
            }

            // 入力先のセルを取得
            var target = GetLevelnicInputTargetCell();
            if (target == null) {
                return;
            }

            SetLevelnicDataToCell(target.Value.Grid, target.Value.Row, target.Value.Col, _convertedData.Item1);
            SelectNextCell(target.Value.Grid, target.Value.Row, target.Value.Col);
        }
        else {
            // Without a converted reading, only the error tone plays, if it is enabled.
            if (_configInfo!.System.BeepError) {
                Console.Beep(BeepFrequency_Error, BeepDuration_Error);
            }
        }
    }

    private void OnClickDataSaveButton(object sender, RoutedEventArgs e)
    {
        // The free edition cannot save; its message appears before the file dialog.
        if (App.Edition == Edition.Free_License) {
            _ = CustomMessageBox.ShowMessage(
                (string)FindResource("LR_Err001"),
                (string)FindResource("LR_ErrCat000"),
                CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
            return;
        }

        // The path is chosen before validation, so an invalid grid is reported after the dialog
        // closes.
        var path = OpenSaveDialog();
        if (path == "") {
            return;
        }

        DataGridHelper.CommitEditDataGrids(X_DataGrid, Y_DataGrid, D_DataGrid);
        if (IsContainEmptyCell() || IsContainIncompleteNumberCell()) {
            _ = CustomMessageBox.ShowMessage(
                (string)FindResource("LR_Err105"),
                (string)FindResource("LR_ErrCat100"),
                CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
            return;
        }

        // Values are written into the shared UserInputModel with the same conversion the results
        // button uses. MeasureDataManager then saves that model to the chosen path.
        _userInput!.ValueX = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridX!.Get2DArray());
        _userInput.ValueY = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridY!.Get2DArray());
        if (_userInput.MeasureMethod is MeasureMethod.Diagonal or MeasureMethod.LatticeAndDiagonal) {
            _userInput.ValueD = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridD!.Get2DArray());
        }

        var mdm = new MeasureDataManager(MeasureDataManager.Measurement.Flatness)
        {
            FlatnessUserInput = _userInput!,
            FilePath = path
        };
        mdm.SaveData();
    }

    private void WorkInfoControl_WorkInfoTextChanged(object sender, WorkInfoInputViewModel e)
    {
        // 入力された工事情報を取得
        if (_userInput!.WorkInfo.WorkName != e.WorkName) {
            // Copies each changed field into the shared model; the control's Comment maps to
            // WorkInfo.Description.
            _userInput.WorkInfo.WorkName = e.WorkName;
        }

        if (_userInput.WorkInfo.WorkNumber != e.WorkNumber) {
            _userInput.WorkInfo.WorkNumber = e.WorkNumber;
        }

        if (_userInput.WorkInfo.Measurer != e.Measurer) {
            _userInput.WorkInfo.Measurer = e.Measurer;
        }

        if (_userInput.WorkInfo.Description != e.Comment) {
            _userInput.WorkInfo.Description = e.Comment;
        }
    }

    // -------------------------------------------
    // 測定表で編集可能なセル以外の編集開始を禁止
    // -------------------------------------------
    private void OnBeginningEditDataGrid(object sender, DataGridBeginningEditEventArgs e)
    {
        // Vetoes editing of any cell CanEditCell refuses. The column comes from DisplayIndex,
        // which matches column order because reordering is disabled.
        var dataGrid = sender as DataGrid;
        if (dataGrid == null) {
            return;
        }

        var rowIndex = dataGrid.Items.IndexOf(e.Row.Item);
        var colIndex = e.Column.DisplayIndex;

        if (!CanEditCell(dataGrid, rowIndex, colIndex)) {
            e.Cancel = true;
        }
    }

    // 左クリック/ダブルクリックでの割り込み編集入口
    // クリックされたセルが編集不可、または現在のセルが入力途中の場合は止める。
    private void OnPreviewMouseDownDataGrid(object sender, MouseButtonEventArgs e)
    {
        // Guards clicks on cells. Clicking away from a focused cell that holds incomplete text is
        // swallowed and that cell's text is selected again; clicking the same cell is let through.
        // A click on a cell CanEditCell refuses is also swallowed, so the current cell does not
        // change. Clicks outside cells pass.
        if (sender is not DataGrid dataGrid) {
            return;
        }

        if (DataGridHelper.TryGetCellFromEvent(dataGrid, e.OriginalSource, out var rowIndex,
                out var colIndex)) {
            var currentFocusedGrid = GetFocusedMeasureDataGrid();
            if (currentFocusedGrid != null) {
                var currentRow = currentFocusedGrid.Items.IndexOf(currentFocusedGrid.CurrentCell.Item);
                var currentCol = currentFocusedGrid.CurrentCell.Column?.DisplayIndex ?? -1;
                var isSameCell = ReferenceEquals(currentFocusedGrid, dataGrid)
                                 && currentRow == rowIndex
                                 && currentCol == colIndex;
                if (!isSameCell && !EnsureCompleteNumberCell(currentFocusedGrid, currentRow, currentCol)) {
                    e.Handled = true;
                    return;
                }
            }

            if (!CanEditCell(dataGrid, rowIndex, colIndex)) {
                e.Handled = true;
            }
        }
    }

    // マウスホイールで測定表の左右スクロールができないようにする
    private void OnPreviewMouseWheelDataGrid(object sender, MouseWheelEventArgs e)
    {
        // The wheel event is consumed at the grid and raised again on the outer ScrollViewer, so
        // the wheel scrolls the whole table area instead of a single grid.
        e.Handled = true;
        var eventArg =
            new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };
        ScrollViewer_DataGrid.RaiseEvent(eventArg);
    }
}
