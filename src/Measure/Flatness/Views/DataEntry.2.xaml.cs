/*
 * Runs the flatness data-entry page. The constructor sizes one to three measurement grids from the
 * FlInfo splits: X, Y, and D for the two diagonal methods. It draws a progress chart of the
 * measuring points and, in LEVELNIC mode, wires serial readings into the focused cell. Readings
 * come from the keyboard, from each received message, or from the Acquire button, and
 * SelectNextCell then walks X, then Y, then D. Outside keyboard mode, CanEditCell uses the shared
 * _lastEditableCell and _maxCompletedRow to limit which cells may be edited. Once no cell is
 * empty, the page runs the calculations and navigates to Results.
 */
using Talrovel.Common;
using Talrovel.Common.Enums;
using Talrovel.Common.Helpers;
using Talrovel.Common.Mapper;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Common.Types;
using Talrovel.Common.ViewModels;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Measure.Flatness.Models;
using Talrovel.Views;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using static Talrovel.Measure.Flatness.Models.MeasureConfiguration;
using Point = System.Windows.Point;

namespace Talrovel.Measure.Flatness.Views
{
    /// <summary>
    /// DataEntry.xaml の相互作用ロジック
    /// </summary>
    public partial class DataEntry : Page
    {
        /// <summary>
        /// Passed to Console.Beep as a frequency in hertz and a duration in milliseconds. Sounded
        /// when a reading is accepted and the BeepAcquire setting is on.
        /// </summary>
        private const int BeepFrequency_Acquire = 840;
        private const int BeepDuration_Acquire = 250;

        /// <summary>
        /// Same frequency as the acquire beep; the error beep differs only in lasting three times
        /// as long, 750 ms against 250 ms.
        /// </summary>
        private const int BeepFrequency_Error = 840;
        private const int BeepDuration_Error = 750;

        /// <summary>
        /// Progress chart geometry in device-independent units. Every chart point is a _pointSize
        /// ellipse and is joined by _lineThickness lines; the highlight uses the larger size and
        /// thicker line below.
        /// </summary>
        private double _pointSize = 6d;
        private double _lineThickness = 1d;
        private double _pointSizeHighlight = 8d;
        /// <summary>
        /// Stroke for the highlight segment. The highlight ellipse in HighlightProgressChart is
        /// built from the same color string.
        /// </summary>
        private Brush? _lineBrushHighlight = (new BrushConverter().ConvertFrom("#148854") as Brush);
        private double _lineThicknessHighlight = 2d;

        /// <summary>
        /// Received from the previous page and passed on to Results. The grid values and the work
        /// info text boxes are written back into it.
        /// </summary>
        private readonly FlInfo _flInfo;

        /// <summary>
        /// View models behind DataGrid_MeasTableX and DataGrid_MeasTableY. Every reading is stored
        /// through them and read back as 2D arrays for the calculation and for saving.
        /// </summary>
        private readonly DataGridViewModel _vmDataGridX;
        private readonly DataGridViewModel _vmDataGridY;
        /// <summary>
        /// Set only for the Diagonal and LatticeAndDiagonal methods and null otherwise. Code that
        /// uses it either checks for null or runs only for those two methods.
        /// </summary>
        private readonly DataGridViewModel? _vmDataGridD;

        /// <summary>
        /// Canvas top-left corners of the chart points, indexed [x, y] with x in
        /// 0..DirectionInfoX.Split and y in 0..DirectionInfoY.Split. Points the chart does not draw
        /// hold (-1, -1).
        /// </summary>
        private readonly System.Windows.Point[,] _pointPositionsXY;
        /// <summary>
        /// Diagonal point corners, indexed [diagonal, point] with diagonal 0 or 1 and point
        /// 0..DirectionInfoD.Split. Allocated only for the two diagonal methods.
        /// </summary>
        private readonly System.Windows.Point[,] ?_pointPositionsD;

        /// <summary>
        /// False until the first highlight is drawn. From then on, HighlightProgressChart first
        /// removes the previous highlight, which relies on highlight elements always being the last
        /// children of the canvas.
        /// </summary>
        private bool _highlightRemove = false;

        /// <summary>
        /// 1 for level readings and 0 otherwise. A level reading in column c spans chart points c
        /// and c + 1, so the highlight runs from c to c + _indexOffset; a displacement reading sits
        /// on point c itself.
        /// </summary>
        private int _indexOffset;

        /// <summary>
        /// Matches text made only of digits, e.g. "12" but not "1.2" or "-1". Used both for typed
        /// characters and for whole pasted strings.
        /// </summary>
        private readonly Regex _regexNumber = new Regex("^\\d+$");
        /// <summary>
        /// A character class holding the culture's decimal separator, giving "[.]" or "[,]". Being
        /// unanchored, it matches any text that contains the separator.
        /// </summary>
        private Regex _regexPoint;
        /// <summary>
        /// Unanchored as well, so it matches any text containing a plus or a minus sign.
        /// </summary>
        private readonly Regex _regexSign = new Regex("[+-]");

        /// <summary>
        /// Created only in LEVELNIC mode. Stays null in keyboard mode and when creating the serial
        /// object fails.
        /// </summary>
        private readonly SerialCommunication? _comm;
        /// <summary>
        /// Set when the serial object cannot be created. Page_Loaded then navigates back, and
        /// Page_Unloaded skips closing the port.
        /// </summary>
        private bool _commError = false;
        private readonly ConfigInfo _configInfo;
        /// <summary>
        /// Picked from the configured level name by Enum.TryParse. If parsing fails, it keeps the
        /// enum's default value, which is then passed to every conversion.
        /// </summary>
        private readonly LevelnicFamily _levelnicFamily;
        /// <summary>
        /// The last reading converted by StrToData1Axis: the text to store and its success flag.
        /// The deferred receive handler writes it and OnClickAcquireButton reads it, so Acquire
        /// stores the most recent message.
        /// </summary>
        private (string, bool) _convertedData;

        /// <summary>
        /// The grids in MoveCell order: X, then Y, then D. Filled in Page_Loaded, so it is empty
        /// until the page has loaded.
        /// </summary>
        private readonly List<DataGrid> _allGrids = new();

        // all cell positions list.
        private readonly List<(DataGrid grid, int row, int col)> _cellOrder = new();

        // current cell index. ticked by MoveCell().
        private int _currentIndex = 0;

        //end pointing cell position.
        private (int row, int col) _lastEditableCell = (0, 0);

        // the maximum row number that has been completed.
        private int _maxCompletedRow = -1;

        // number format information for the current culture.
        private readonly NumberFormatInfo _numberFormat;

        // some configuration flags.
        private readonly bool _requirePreviousRowCompletion = true;
        /// <summary>
        /// With false, column 0 of any row up to the current one stays editable; with true, only
        /// the current row's first cell is.
        /// </summary>
        private readonly bool _disablePastRowHeadEdit = false;
        /// <summary>
        /// True in keyboard input mode, where CanEditCell accepts every cell. It is assigned in the
        /// constructor, which readonly allows.
        /// </summary>
        private readonly bool _freeInput = false;

        /// <summary>
        /// Set just before navigating to Results, so the completion check in SelectNextCell does
        /// not start the calculation a second time.
        /// </summary>
        private bool _isMovedToResults;

        /// <summary>
        /// Builds the page for one measurement: grid sizes and columns, any preloaded values, work
        /// info, the progress chart, the settings text and, in LEVELNIC mode, the serial port and
        /// its handler. Throws InvalidOperationException when ConfigInfo is missing from the
        /// application properties.
        /// </summary>
        public DataEntry(FlInfo flInfo)
        {
            // Starts fully transparent; Page_Loaded fades the page in once the dispatcher is idle.
            Opacity = 0;

            InitializeComponent();

            // Port, beep and separator settings all come from this object, so construction cannot
            // go on without it.
            _configInfo = (Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo)
                ?? throw new InvalidOperationException("構成ファイルの情報が見つかりませんでした。");

            PageContainer.Current.SetHeaderColor(1);

            _flInfo = flInfo;

            //decimal w_point取得
            _numberFormat = new NumberFormatInfo();
            // Only the decimal separator is copied from the current culture. Every other setting
            // of _numberFormat keeps the culture-independent defaults of a new NumberFormatInfo.
            var w_currentCulture = CultureInfo.CurrentCulture;
            _numberFormat.NumberDecimalSeparator = w_currentCulture.NumberFormat.NumberDecimalSeparator;

            // Built after _numberFormat because the separator is part of the pattern.
            _regexPoint = new Regex("[" + _numberFormat.NumberDecimalSeparator + "]");

            // The first number given to each view model counts the measured lines in that
            // direction; the second is the readings per line. Lattice and ThreePointing use Split
            // readings per line in both value types. The diagonal methods use Split for level and
            // Split + 1 for displacement.
            switch (_flInfo.MeasureMethod)
            {
                // Lattice measures every horizontal line and the two vertical edges. With X.Split
                // 4 and Y.Split 3, the X model is built from (4, 4), one line for each y from 0 to
                // 3, and the Y model from (2, 3).
                case MeasureMethod.Lattice:
                    _vmDataGridX = new DataGridViewModel(_flInfo.DirectionInfoY.Split + 1, _flInfo.DirectionInfoX.Split, Direction.Horizontal, "");
                    _vmDataGridY = new DataGridViewModel(2, _flInfo.DirectionInfoY.Split, Direction.Vertical, "");
                    break;
                // Same X model as Lattice, but with only one vertical line, which the chart draws
                // on the left edge.
                case MeasureMethod.ThreePointing:
                    _vmDataGridX = new DataGridViewModel(_flInfo.DirectionInfoY.Split + 1, _flInfo.DirectionInfoX.Split, Direction.Horizontal, "");
                    _vmDataGridY = new DataGridViewModel(1, _flInfo.DirectionInfoY.Split, Direction.Vertical, "");
                    break;
                case MeasureMethod.Diagonal:
                    // Diagonal measures the top and bottom edges, the left and right edges, and
                    // the two diagonals, two lines each. A level model holds Split readings per
                    // line, a displacement model Split + 1.
                    if (_flInfo.ValueType == ValueType.Level)
                    {
                        _vmDataGridX = new DataGridViewModel(2, _flInfo.DirectionInfoX.Split, Direction.Horizontal, "");
                        _vmDataGridY = new DataGridViewModel(2, _flInfo.DirectionInfoY.Split, Direction.Vertical, "");
                        _vmDataGridD = new DataGridViewModel(2, _flInfo.DirectionInfoD.Split, Direction.Diagonal, "");
                    }
                    else
                    {
                        _vmDataGridX = new DataGridViewModel(2, _flInfo.DirectionInfoX.Split + 1, Direction.Horizontal, "");
                        _vmDataGridY = new DataGridViewModel(2, _flInfo.DirectionInfoY.Split + 1, Direction.Vertical, "");
                        _vmDataGridD = new DataGridViewModel(2, _flInfo.DirectionInfoD.Split + 1, Direction.Diagonal, "");
                    }
                    break;
                // Three lines per direction (both edges and the middle line at Split / 2) plus the
                // two diagonals, with the same level and displacement sizing as Diagonal.
                case MeasureMethod.LatticeAndDiagonal:
                    if (_flInfo.ValueType == ValueType.Level)
                    {
                        _vmDataGridX = new DataGridViewModel(3, _flInfo.DirectionInfoX.Split, Direction.Horizontal, "");
                        _vmDataGridY = new DataGridViewModel(3, _flInfo.DirectionInfoY.Split, Direction.Vertical, "");
                        _vmDataGridD = new DataGridViewModel(2, _flInfo.DirectionInfoD.Split, Direction.Diagonal, "");
                    }
                    else
                    {
                        _vmDataGridX = new DataGridViewModel(3, _flInfo.DirectionInfoX.Split + 1, Direction.Horizontal, "");
                        _vmDataGridY = new DataGridViewModel(3, _flInfo.DirectionInfoY.Split + 1, Direction.Vertical, "");
                        _vmDataGridD = new DataGridViewModel(2, _flInfo.DirectionInfoD.Split + 1, Direction.Diagonal, "");
                    }
                    break;
            }

            // Each assignment replaces the previous one, so DataContext ends as the Y model, or
            // the D model below for diagonal methods. The grids themselves get their ItemsSource
            // directly.
            DataContext = _vmDataGridX;
            DataContext = _vmDataGridY;
            // The column count comes from the first item's cell count, so a model with no items
            // would throw here.
            GenerateColumns(DataGrid_MeasTableX, _vmDataGridX.Items[0].Cells.Count);
            GenerateColumns(DataGrid_MeasTableY, _vmDataGridY.Items[0].Cells.Count);
            DataGrid_MeasTableX.ItemsSource = _vmDataGridX.Items;
            DataGrid_MeasTableY.ItemsSource = _vmDataGridY.Items;

            // Only the two diagonal methods show the D grid; the others take the grid and its
            // label out of the layout.
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal ||
                _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                DataContext = _vmDataGridD;
                GenerateColumns(DataGrid_MeasTableD, _vmDataGridD.Items[0].Cells.Count);
                DataGrid_MeasTableD.ItemsSource = _vmDataGridD.Items;
            }
            else
            {
                // The DataGrid_MeasTableD field still refers to the removed grid, so later code
                // that sets its properties, such as IsReadOnly, still has an object to work on.
                Grid_MeasTable.Children.Remove(DataGrid_MeasTableD);
                Grid_MeasTable.Children.Remove(Label_MeasTableD);
            }

            // When FlInfo already carries both X and Y values, they are shown and the grids are
            // locked read-only.
            if (_flInfo.ValueX != null && _flInfo.ValueY != null)
            {
                for (int i = 0; i < _flInfo.ValueX.Length; i++)
                {
                    for (int j = 0; j < _flInfo.ValueX[i].Length; j++)
                    {
                        // Each stored double is shown through ToString with the current culture,
                        // matching the separator used for typed input.
                        _vmDataGridX.SetItemString(i, j, _flInfo.ValueX[i][j].ToString());
                    }
                }
                for (int i = 0; i < _flInfo.ValueY.Length; i++)
                {
                    for (int j = 0; j < _flInfo.ValueY[i].Length; j++)
                    {
                        _vmDataGridY.SetItemString(i, j, _flInfo.ValueY[i][j].ToString());
                    }
                }
                DataGrid_MeasTableX.IsReadOnly = true;
                DataGrid_MeasTableY.IsReadOnly = true;

                if (_flInfo.MeasureMethod == MeasureMethod.Diagonal ||
                    _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
                {
                    // For diagonal methods ValueD is read here too, so it must be present whenever
                    // ValueX and ValueY are.
                    for (int i = 0; i < _flInfo.ValueD.Length; i++)
                    {
                        for (int j = 0; j < _flInfo.ValueD[i].Length; j++)
                        {
                            _vmDataGridD.SetItemString(i, j, _flInfo.ValueD[i][j].ToString());
                        }
                    }
                    DataGrid_MeasTableD.IsReadOnly = true;
                }
            }

            // Keyboard mode turns on free input, which lets CanEditCell accept any cell; every
            // other mode keeps the stepwise rules.
            if (_flInfo.InputMode == InputMode.Key)
            {
                _freeInput = true;
            }
            else
            {
                _freeInput = false;
            }

            // A work name, number or measurer that is already set is shown and its box disabled,
            // so it cannot be changed here. Empty ones stay editable and are copied into FlInfo by
            // OnTextChangedWorkInfoTextBox.
            if (flInfo.WorkInfo.WorkName != "")
            {
                TextBox_WorkName.Text = flInfo.WorkInfo.WorkName;
                TextBox_WorkName.IsEnabled = false;
            }
            if (flInfo.WorkInfo.WorkNumber != "")
            {
                TextBox_WorkNumber.Text = flInfo.WorkInfo.WorkNumber;
                TextBox_WorkNumber.IsEnabled = false;
            }
            if (flInfo.WorkInfo.Measurer != "")
            {
                TextBox_Measurer.Text = flInfo.WorkInfo.Measurer;
                TextBox_Measurer.IsEnabled = false;
            }


            // Level readings cover the interval between two points, so in level mode a highlight
            // ends one point past the column index.
            _indexOffset = (_flInfo.ValueType == ValueType.Level) ? 1 : 0;

            // One slot per chart point in each direction, so splits 4 and 3 give a 5 by 4 array.
            // It must exist before GenerateProgressChart fills it.
            _pointPositionsXY = new Point[_flInfo.DirectionInfoX.Split + 1, _flInfo.DirectionInfoY.Split + 1];
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal ||
                _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                // Diagonal points are stored separately: two rows of DirectionInfoD.Split + 1.
                _pointPositionsD = new Point[2, _flInfo.DirectionInfoD.Split + 1];
            }
            // MeasTable_Loaded selects the first X cell once the page has loaded.
            Loaded += MeasTable_Loaded;
            // Called after both position arrays are allocated, since it writes into them.
            GenerateProgressChart();

            // LEVELNIC mode shows its fixed name; every other mode shows the localized keyboard
            // label.
            TextBlock_InputMethod.Text = (_flInfo.InputMode == InputMode.Levelnic) ? "LEVELNIC" : (string)FindResource("LR_Sys_Keyboard");
            string w_addText1 = "";
            // Besides the method label, picks the allowed-range text shown before each division
            // count. Diagonal adds the even-number note.
            switch (_flInfo.MeasureMethod)
            {
                case MeasureMethod.Lattice:
                    TextBlock_MeasureMethod.Text = (string)FindResource("LR_Fl_GridMethod");
                    w_addText1 = "(1～50) : ";
                    break;
                case MeasureMethod.ThreePointing:
                    TextBlock_MeasureMethod.Text = (string)FindResource("LR_Fl_ThreePointMethod");
                    w_addText1 = "(2～50) : ";
                    break;
                case MeasureMethod.Diagonal:
                    TextBlock_MeasureMethod.Text = (string)FindResource("LR_Fl_DiagonalMethod");
                    w_addText1 = "(2～50, " + FindResource("LR_Meas_EvenNumber") + ") : ";
                    break;
                case MeasureMethod.LatticeAndDiagonal:
                    TextBlock_MeasureMethod.Text = (string)FindResource("LR_Fl_GridDiagonalMethod");
                    w_addText1 = "(1～50) : ";
                    break;
            }
            // Lists divisions, pitch and total length for each direction, with a blank line
            // between directions.
            TextBlock_MeasureSettings.Text = (string)$"{FindResource("LR_Meas_HorizontalDivisions")}" + w_addText1 + $"{_flInfo.DirectionInfoX.Split}" + Environment.NewLine;
            TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_HorizontalPitch")}(10～1000) : {_flInfo.DirectionInfoX.Pitch}mm" + Environment.NewLine;
            TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_TotalHorizontalLength")} : {_flInfo.DirectionInfoX.Length}mm" + Environment.NewLine + Environment.NewLine;
            TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_VerticalDivisions")}" + w_addText1 + $"{_flInfo.DirectionInfoY.Split}" + Environment.NewLine;
            TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_VerticalPitch")}(10～1000) : {_flInfo.DirectionInfoY.Pitch}mm" + Environment.NewLine;
            TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_TotalVerticalLength")} : {_flInfo.DirectionInfoY.Length}mm";
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal ||
                _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                TextBlock_MeasureSettings.Text += Environment.NewLine + Environment.NewLine;
                TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_DiagonalDivisions")}" + w_addText1 + $"{_flInfo.DirectionInfoD.Split}" + Environment.NewLine;
                TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_DiagonalPitch")} : {_flInfo.DirectionInfoD.Pitch}mm" + Environment.NewLine;
                TextBlock_MeasureSettings.Text += $"{FindResource("LR_Meas_TotalDiagonalLength")} : {_flInfo.DirectionInfoD.Length}mm";
            }

            // In this mode readings come only from the level, so all grids are made read-only and
            // typed entry is blocked.
            if (_flInfo.InputMode == InputMode.Levelnic)
            {
                DataGrid_MeasTableX.IsReadOnly = true;
                DataGrid_MeasTableY.IsReadOnly = true;
                DataGrid_MeasTableD.IsReadOnly = true;

                try
                {
                    // Port name and baud rate come from the configuration. The port is opened
                    // later in Page_Loaded and closed in Page_Unloaded or before navigating to
                    // Results.
                    _comm = new SerialCommunication(new PortInfo() { PortName = _configInfo.Levelnic.ComPort, BaudRate = _configInfo.Levelnic.BaudRate });
                }
                catch (Exception)
                {
                    // Any failure leaves _comm null and sets _commError, then shows the error
                    // dialog.
                    _comm = null;
                    _commError = true;
                    CustomMessageBox w_cmb = new CustomMessageBox((string)FindResource("LR_Err200"), (string)FindResource("LR_ErrCat200"),
                                                                    CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
                    w_cmb.ShowDialog();
                    // Returning skips the rest of the constructor, including the receive handlers
                    // and the canPageSwitch assignment. Page_Loaded then sees _commError and
                    // navigates back.
                    return;
                }
                // The configured level name, with '-' read as '_', picks how its readings convert.
                Enum.TryParse(_configInfo.Levelnic.YourLevelnic.Replace('-', '_'), out _levelnicFamily);

                // With timing setting 1, each received message is stored at once. With any other
                // value it is only shown, and the operator stores it with the Acquire button.
                if (_configInfo.Levelnic.AcquisitionTiming == 1)
                {
                    // Stores each valid reading into the current cell of whichever grid holds
                    // keyboard focus, then advances. Unlike the Acquire button it has no MoveCell
                    // fallback, so a reading that arrives with no focused cell is dropped.
                    _comm.MessageReceived += data =>
                    {
                        // 受信データの整形処理
                        _convertedData = DlData.StrToData1Axis(data, _levelnicFamily);

                        // Item2 is the flag returned by StrToData1Axis. When it is false, the only
                        // effect is the optional error beep.
                        if (_convertedData.Item2)
                        {
                            // フォーカスが無い場合は処理を終了
                            if (GetFocusedDataGridCellPosition() is not { } w_pos)
                            {
                                return;
                            }

                            // ビープ音ありの場合、ビープ音を鳴らす処理
                            if (_configInfo.System.BeepAcquire == true)
                            {
                                // The acquire beep sounds before the value is written, and only
                                // for readings that have a focused cell to go to.
                                Console.Beep(BeepFrequency_Acquire, BeepDuration_Acquire);
                            }

                            // 小数点記号の置換
                            if (_configInfo.System.DeciamlSeparator != ".")
                            {
                                // When the configured separator differs from ".", every '.' in the
                                // reading becomes the first character of the culture's separator.
                                // For example, "0.012" becomes "0,012" on a comma culture.
                                _convertedData.Item1 = _convertedData.Item1.Replace('.', (_numberFormat.NumberDecimalSeparator)[0]);
                            }

                            // The position came from the nearest DataGrid ancestor of the focus;
                            // this chain picks the matching view model. Any focused grid other
                            // than X and Y is treated as D.
                            if (IsFocusedDataGrid(DataGrid_MeasTableX))
                            {
                                _vmDataGridX.SetItemString(w_pos.row, w_pos.col, _convertedData.Item1);
                                // Advancing also updates the editable-cell state and may trigger
                                // the move to Results once every cell is filled.
                                SelectNextCell(DataGrid_MeasTableX);
                            }
                            else if (IsFocusedDataGrid(DataGrid_MeasTableY))
                            {
                                _vmDataGridY.SetItemString(w_pos.row, w_pos.col, _convertedData.Item1);
                                SelectNextCell(DataGrid_MeasTableY);
                            }
                            else if (_vmDataGridD != null)
                            {
                                // Reached only when focus is in a grid other than X and Y and a D
                                // model exists.
                                _vmDataGridD.SetItemString(w_pos.row, w_pos.col, _convertedData.Item1);
                                SelectNextCell(DataGrid_MeasTableD);
                            }
                        }
                        else
                        {
                            // ビープ音ありの場合、ビープ音を鳴らす処理
                            if (_configInfo.System.BeepError == true)
                            {
                                // An unconvertible message stores nothing and leaves the selection
                                // where it is.
                                Console.Beep(BeepFrequency_Error, BeepDuration_Error);
                            }
                        }
                    };
                }
                else
                {
                    // Deferred mode: each message refreshes TextBox_LevelnicValue and overwrites
                    // _convertedData, including invalid ones, so Acquire acts on whatever arrived
                    // last.
                    _comm.MessageReceived += data =>
                    {
                        // 受信データの整形処理
                        _convertedData = DlData.StrToData1Axis(data, _levelnicFamily);

                        // 小数点記号の置換
                        if (_configInfo.System.DeciamlSeparator != ".")
                        {
                            _convertedData.Item1 = _convertedData.Item1.Replace('.', (_numberFormat.NumberDecimalSeparator)[0]);
                        }

                        // Shows the converted text even when its flag is false.
                        TextBox_LevelnicValue.Text = _convertedData.Item1;
                    };
                    // Enabled here for deferred mode, where it is the way a shown reading gets
                    // stored.
                    Button_Acquire.IsEnabled = true;
                }
            }
            else
            {
                // Keyboard mode hides the LEVELNIC input panel.
                Grid_LevelnicInput.Visibility = Visibility.Collapsed;
            }
            // Set in both input modes once construction succeeds; the serial-failure path returns
            // before this line.
            PageContainer.Current.canPageSwitch = false;
        }

        /// <summary>
        /// Starts the fade-in, opens the port or leaves the page after a serial failure, and
        /// registers the grids for MoveCell.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // ApplicationIdle priority queues the animation behind pending layout and rendering
            // work, so the fade starts from the transparent state set in the constructor.
            Dispatcher.BeginInvoke(() =>
                {
                    BeginAnimation(UIElement.OpacityProperty, MainWindow.TransitionFadeIn);
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);


            if (_commError == true)
            {
                // Leaves the page at once; the error dialog was already shown in the constructor.
                NavigationService?.GoBack();
            }
            else
            {
                // _comm is non-null here because _commError is false and the mode is LEVELNIC.
                if (_flInfo.InputMode == InputMode.Levelnic) _comm!.PortOpen();
            }

            // external helper grid registration.
            _allGrids.Clear();
            // The registration order X, Y, D fixes the order that BuildCellOrder produces.
            _allGrids.Add(DataGrid_MeasTableX);
            _allGrids.Add(DataGrid_MeasTableY);
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal ||
                _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                _allGrids.Add(DataGrid_MeasTableD);
            }

            // request an all cell grid for used by MoveCell().
            BuildCellOrder();

        }

        /// <summary>
        /// Closes the port only when the serial object was created. OnClickNextPageButton may
        /// already have closed it before navigating.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_commError == false)
            {
                if (_flInfo.InputMode == InputMode.Levelnic) _comm!.PortClose();
            }
        }

        /// <summary>
        /// Draws the measuring-point layout on Canvas_ProgressChart and records each point's
        /// position for HighlightProgressChart. Which points and links are drawn depends on the
        /// measurement method.
        /// </summary>
        private void GenerateProgressChart()
        {
            Point w_pos = new Point();
            // The chart is a fixed 180 by 180 area. Positions are the ellipses' top-left corners,
            // so links add half the point size to meet their centers.
            int w_chartWidth = 180;
            int w_chartHeight = 180;

            Brush? w_lineBrush = (new BrushConverter().ConvertFrom("#c5cccf") as Brush);
            Brush? w_pointBrush = (new BrushConverter().ConvertFrom("#c5cccf") as Brush);
            switch (_flInfo.MeasureMethod)
            {
                case MeasureMethod.Lattice:
                case MeasureMethod.ThreePointing:
                    // Lattice and ThreePointing draw every grid point and every horizontal link.
                    // ThreePointing draws only the left vertical edge; Lattice also draws the
                    // right one.
                    for (int y = 0; y <= _flInfo.DirectionInfoY.Split; y++)
                    {
                        for (int x = 0; x <= _flInfo.DirectionInfoX.Split; x++)
                        {
                            Ellipse w_ellipse = new Ellipse()
                            {
                                Stroke = w_pointBrush,
                                Fill = w_pointBrush,
                                Width = _pointSize,
                                Height = _pointSize,
                            };

                            // With X.Split 4, x = 2 gives 180 / 4 * 2 = 90. The cast to double
                            // keeps the division from truncating for splits that do not divide
                            // 180.
                            w_pos.X = (double)w_chartWidth / _flInfo.DirectionInfoX.Split * x;
                            w_pos.Y = (double)w_chartHeight / _flInfo.DirectionInfoY.Split * y;
                            // Stored before the links are drawn, because the link to the next
                            // point reads this entry as its start.
                            _pointPositionsXY[x, y] = w_pos;

                            Canvas.SetLeft(w_ellipse, w_pos.X);
                            Canvas.SetTop(w_ellipse, w_pos.Y);
                            Canvas_ProgressChart.Children.Add(w_ellipse);

                            // Point間のLine描画
                            if (x > 0)
                            {
                                // Horizontal link from the previous point in the row, lowered by
                                // half a point so it passes through the ellipse centers.
                                Canvas_ProgressChart.Children.Add(new Line()
                                {
                                    X1 = _pointPositionsXY[x - 1, y].X,
                                    Y1 = _pointPositionsXY[x - 1, y].Y + (_pointSize / 2d),
                                    X2 = w_pos.X,
                                    Y2 = w_pos.Y + (_pointSize / 2d),
                                    Stroke = w_lineBrush,
                                    StrokeThickness = _lineThickness,
                                });
                            }
                        }

                        // Point間のLine描画
                        if (y > 0)
                        {
                            // Vertical link on the left edge, drawn once per row after that row's
                            // points exist, shifted right by half a point.
                            Canvas_ProgressChart.Children.Add(new Line()
                            {
                                X1 = _pointPositionsXY[0, y - 1].X + (_pointSize / 2d),
                                Y1 = _pointPositionsXY[0, y - 1].Y,
                                X2 = _pointPositionsXY[0, y].X + (_pointSize / 2d),
                                Y2 = _pointPositionsXY[0, y].Y,
                                Stroke = w_lineBrush,
                                StrokeThickness = _lineThickness,
                            });

                            // Right-edge vertical link, drawn only for Lattice.
                            if (_flInfo.MeasureMethod == MeasureMethod.Lattice)
                            {
                                Canvas_ProgressChart.Children.Add(new Line()
                                {
                                    X1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y - 1].X + (_pointSize / 2d),
                                    Y1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y - 1].Y,
                                    X2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y].X + (_pointSize / 2d),
                                    Y2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y].Y,
                                    Stroke = w_lineBrush,
                                    StrokeThickness = _lineThickness,
                                });
                            }
                        }
                    }
                    break;
                // Diagonal draws only the border of the grid plus the two diagonals.
                case MeasureMethod.Diagonal:
                    for (int y = 0; y <= _flInfo.DirectionInfoY.Split; y++)
                    {
                        for (int x = 0; x <= _flInfo.DirectionInfoX.Split; x++)
                        {
                            // Interior points are not drawn and get (-1, -1), so the array has no
                            // unset entries. With splits 4 and 3, (2, 1) is interior, while (0, 1)
                            // and (2, 3) lie on the border.
                            if (y != 0 && y != _flInfo.DirectionInfoY.Split &&
                                x != 0 && x != _flInfo.DirectionInfoX.Split)
                            {
                                _pointPositionsXY[x, y] = new Point(-1, -1);
                                continue;
                            }

                            Ellipse w_ellipse = new Ellipse()
                            {
                                Stroke = w_pointBrush,
                                Fill = w_pointBrush,
                                Width = _pointSize,
                                Height = _pointSize,
                            };

                            w_pos.X = (double)w_chartWidth / _flInfo.DirectionInfoX.Split * x;
                            w_pos.Y = (double)w_chartHeight / _flInfo.DirectionInfoY.Split * y;
                            _pointPositionsXY[x, y] = w_pos;

                            Canvas.SetLeft(w_ellipse, w_pos.X);
                            Canvas.SetTop(w_ellipse, w_pos.Y);
                            Canvas_ProgressChart.Children.Add(w_ellipse);

                            // Point間のLine描画
                            if (y == 0 || y == _flInfo.DirectionInfoY.Split)
                            {
                                // Horizontal links only on the top and bottom rows.
                                if (x > 0)
                                {
                                    Canvas_ProgressChart.Children.Add(new Line()
                                    {
                                        X1 = _pointPositionsXY[x - 1, y].X,
                                        Y1 = _pointPositionsXY[x - 1, y].Y + (_pointSize / 2d),
                                        X2 = w_pos.X,
                                        Y2 = w_pos.Y + (_pointSize / 2d),
                                        Stroke = w_lineBrush,
                                        StrokeThickness = _lineThickness,
                                    });
                                }
                            }
                        }

                        // Point間のLine描画
                        if (y > 0)
                        {
                            // Both vertical edges are linked on every row step.
                            Canvas_ProgressChart.Children.Add(new Line()
                            {
                                X1 = _pointPositionsXY[0, y - 1].X + (_pointSize / 2d),
                                Y1 = _pointPositionsXY[0, y - 1].Y,
                                X2 = _pointPositionsXY[0, y].X + (_pointSize / 2d),
                                Y2 = _pointPositionsXY[0, y].Y,
                                Stroke = w_lineBrush,
                                StrokeThickness = _lineThickness,
                            });

                            Canvas_ProgressChart.Children.Add(new Line()
                            {
                                X1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y - 1].X + (_pointSize / 2d),
                                Y1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y - 1].Y,
                                X2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y].X + (_pointSize / 2d),
                                Y2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y].Y,
                                Stroke = w_lineBrush,
                                StrokeThickness = _lineThickness,
                            });
                        }
                    }

                    // Diagonal points are interpolated between chart corners already stored in
                    // _pointPositionsXY, so this loop must follow the grid loop.
                    for (int x = 0; x <= _flInfo.DirectionInfoD.Split; x++)
                    {
                        for (int y = 0; y <= 1; y++)
                        {
                            // 対角のPointは左から右に生成
                            if (y == 0)
                            {
                                // Diagonal 0 runs from corner (0, 0) to corner (X.Split, Y.Split).
                                // With the 180 chart and D.Split 4, point x = 1 lands at (45, 45).
                                w_pos.X = _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].X +
                                        ((x) *
                                                ((double)_pointPositionsXY[_flInfo.DirectionInfoX.Split * (1 - y), _flInfo.DirectionInfoY.Split].X -
                                               _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].X) /
                                          _flInfo.DirectionInfoD.Split);
                                w_pos.Y = _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].Y +
                                        ((x) *
                                                ((double)_pointPositionsXY[_flInfo.DirectionInfoX.Split * (1 - y), _flInfo.DirectionInfoY.Split].Y -
                                               _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].Y) /
                                          _flInfo.DirectionInfoD.Split);
                            }
                            // 対角のPointは右から左に生成
                            else
                            {
                                // Diagonal 1 starts at corner (X.Split, 0) and moves toward corner
                                // (0, Y.Split) by (D.Split - x) parts. With D.Split 4, x = 0 lands
                                // at (0, 180), x = 1 at (45, 135) and x = 4 at (180, 0).
                                w_pos.X = _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].X +
                                        ((_flInfo.DirectionInfoD.Split - x) *
                                                ((double)_pointPositionsXY[_flInfo.DirectionInfoX.Split * (1 - y), _flInfo.DirectionInfoY.Split].X -
                                               _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].X) /
                                          _flInfo.DirectionInfoD.Split);
                                w_pos.Y = _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].Y +
                                        ((_flInfo.DirectionInfoD.Split - x) *
                                                ((double)_pointPositionsXY[_flInfo.DirectionInfoX.Split * (1 - y), _flInfo.DirectionInfoY.Split].Y -
                                               _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].Y) /
                                          _flInfo.DirectionInfoD.Split);
                            }

                            // Stored with the diagonal as the first index, the order that
                            // HighlightProgressChart reads for the D grid.
                            _pointPositionsD[y, x] = w_pos;

                            Ellipse w_ellipse = new Ellipse()
                            {
                                Stroke = w_pointBrush,
                                Fill = w_pointBrush,
                                Width = _pointSize,
                                Height = _pointSize,
                            };

                            Canvas.SetLeft(w_ellipse, w_pos.X);
                            Canvas.SetTop(w_ellipse, w_pos.Y);
                            Canvas_ProgressChart.Children.Add(w_ellipse);

                            // Point間のLine描画
                            if (x > 0)
                            {
                                // Diagonal links are offset by half a point in both directions so
                                // they join the centers.
                                Canvas_ProgressChart.Children.Add(new Line()
                                {
                                    X1 = _pointPositionsD[y, x - 1].X + (_pointSize / 2d),
                                    Y1 = _pointPositionsD[y, x - 1].Y + (_pointSize / 2d),
                                    X2 = _pointPositionsD[y, x].X + (_pointSize / 2d),
                                    Y2 = _pointPositionsD[y, x].Y + (_pointSize / 2d),
                                    Stroke = w_lineBrush,
                                    StrokeThickness = _lineThickness,
                                });
                            }
                        }
                    }
                    break;
                // Adds the middle row and column at Split / 2 to the Diagonal layout.
                case MeasureMethod.LatticeAndDiagonal:
                    for (int y = 0; y <= _flInfo.DirectionInfoY.Split; y++)
                    {
                        for (int x = 0; x <= _flInfo.DirectionInfoX.Split; x++)
                        {

                            // A point is skipped only when it lies on none of the edges or middle
                            // lines. With both splits 4, the drawn columns are 0, 2 and 4, so (1,
                            // 1) is skipped and (1, 2) is drawn. An odd split rounds the middle
                            // line down, e.g. 5 / 2 = 2.
                            if (y != 0 && y != _flInfo.DirectionInfoY.Split / 2 && y != _flInfo.DirectionInfoY.Split &&
                                x != 0 && x != _flInfo.DirectionInfoX.Split / 2 && x != _flInfo.DirectionInfoX.Split)
                            {
                                _pointPositionsXY[x, y] = new Point(-1, -1);
                                continue;
                            }

                            Ellipse w_ellipse = new Ellipse()
                            {
                                Stroke = w_pointBrush,
                                Fill = w_pointBrush,
                                Width = _pointSize,
                                Height = _pointSize,
                            };

                            w_pos.X = (double)w_chartWidth / _flInfo.DirectionInfoX.Split * x;
                            w_pos.Y = (double)w_chartHeight / _flInfo.DirectionInfoY.Split * y;
                            _pointPositionsXY[x, y] = w_pos;

                            Canvas.SetLeft(w_ellipse, w_pos.X);
                            Canvas.SetTop(w_ellipse, w_pos.Y);
                            Canvas_ProgressChart.Children.Add(w_ellipse);

                            // Point間のLine描画
                            if (y == 0 || y == _flInfo.DirectionInfoY.Split / 2 || y == _flInfo.DirectionInfoY.Split)
                            {
                                // Horizontal links on the top, middle and bottom rows.
                                if (x > 0)
                                {
                                    Canvas_ProgressChart.Children.Add(new Line()
                                    {
                                        X1 = _pointPositionsXY[x - 1, y].X,
                                        Y1 = _pointPositionsXY[x - 1, y].Y + (_pointSize / 2d),
                                        X2 = w_pos.X,
                                        Y2 = w_pos.Y + (_pointSize / 2d),
                                        Stroke = w_lineBrush,
                                        StrokeThickness = _lineThickness,
                                    });
                                }
                            }
                        }

                        // Point間のLine描画
                        if (y > 0)
                        {
                            Canvas_ProgressChart.Children.Add(new Line()
                            {
                                X1 = _pointPositionsXY[0, y - 1].X + (_pointSize / 2d),
                                Y1 = _pointPositionsXY[0, y - 1].Y,
                                X2 = _pointPositionsXY[0, y].X + (_pointSize / 2d),
                                Y2 = _pointPositionsXY[0, y].Y,
                                Stroke = w_lineBrush,
                                StrokeThickness = _lineThickness,
                            });

                            Canvas_ProgressChart.Children.Add(new Line()
                            {
                                X1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y - 1].X + (_pointSize / 2d),
                                Y1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y - 1].Y,
                                X2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y].X + (_pointSize / 2d),
                                Y2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, y].Y,
                                Stroke = w_lineBrush,
                                StrokeThickness = _lineThickness,
                            });

                            // Middle vertical link at X.Split / 2.
                            Canvas_ProgressChart.Children.Add(new Line()
                            {
                                X1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split / 2, y - 1].X + (_pointSize / 2d),
                                Y1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split / 2, y - 1].Y,
                                X2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split / 2, y].X + (_pointSize / 2d),
                                Y2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split / 2, y].Y,
                                Stroke = w_lineBrush,
                                StrokeThickness = _lineThickness,
                            });
                        }
                    }

                    // Same interpolation as in the Diagonal case, again from the corners stored
                    // above.
                    for (int x = 0; x <= _flInfo.DirectionInfoD.Split; x++)
                    {
                        for (int y = 0; y <= 1; y++)
                        {
                            // 対角のPointは左から右に生成
                            if (y == 0)
                            {
                                w_pos.X = _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].X +
                                        ((x) *
                                                ((double)_pointPositionsXY[_flInfo.DirectionInfoX.Split * (1 - y), _flInfo.DirectionInfoY.Split].X -
                                               _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].X) /
                                          _flInfo.DirectionInfoD.Split);
                                w_pos.Y = _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].Y +
                                        ((x) *
                                                ((double)_pointPositionsXY[_flInfo.DirectionInfoX.Split * (1 - y), _flInfo.DirectionInfoY.Split].Y -
                                               _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].Y) /
                                          _flInfo.DirectionInfoD.Split);
                            }
                            // 対角のPointは右から左に生成
                            else
                            {
                                w_pos.X = _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].X +
                                        ((_flInfo.DirectionInfoD.Split - x) *
                                                ((double)_pointPositionsXY[_flInfo.DirectionInfoX.Split * (1 - y), _flInfo.DirectionInfoY.Split].X -
                                               _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].X) /
                                          _flInfo.DirectionInfoD.Split);
                                w_pos.Y = _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].Y +
                                        ((_flInfo.DirectionInfoD.Split - x) *
                                                ((double)_pointPositionsXY[_flInfo.DirectionInfoX.Split * (1 - y), _flInfo.DirectionInfoY.Split].Y -
                                               _pointPositionsXY[_flInfo.DirectionInfoX.Split * y, 0].Y) /
                                          _flInfo.DirectionInfoD.Split);
                            }

                            _pointPositionsD[y, x] = w_pos;

                            Ellipse w_ellipse = new Ellipse()
                            {
                                Stroke = w_pointBrush,
                                Fill = w_pointBrush,
                                Width = _pointSize,
                                Height = _pointSize,
                            };

                            Canvas.SetLeft(w_ellipse, w_pos.X);
                            Canvas.SetTop(w_ellipse, w_pos.Y);
                            Canvas_ProgressChart.Children.Add(w_ellipse);

                            // Point間のLine描画
                            if (x > 0)
                            {
                                Canvas_ProgressChart.Children.Add(new Line()
                                {
                                    X1 = _pointPositionsD[y, x - 1].X + (_pointSize / 2d),
                                    Y1 = _pointPositionsD[y, x - 1].Y + (_pointSize / 2d),
                                    X2 = _pointPositionsD[y, x].X + (_pointSize / 2d),
                                    Y2 = _pointPositionsD[y, x].Y + (_pointSize / 2d),
                                    Stroke = w_lineBrush,
                                    StrokeThickness = _lineThickness,
                                });
                            }
                        }
                    }
                    break;
            }
        }


        /// <summary>
        /// build the cell order of all registered grids (row by row, column by column).
        /// </summary>
        private void BuildCellOrder()
        {
            // Rebuilt from the grids' current item and column counts. Each entry is (grid, row,
            // column).
            _cellOrder.Clear();

            // Entries go grid by grid, row by row, then column by column. A 2 by 3 X grid gives
            // (X,0,0), (X,0,1), (X,0,2), (X,1,0) and so on before the first Y entry.
            foreach (var g in _allGrids)
            {
                int rows = g.Items.Count;
                int cols = g.Columns.Count;

                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        _cellOrder.Add(new ValueTuple<DataGrid, int, int>(g, r, c));
                    }
                }
            }
        }


        /// <summary>
        /// Fallback used by Acquire when no grid cell has focus. It writes the text into the next
        /// cell of _cellOrder and advances _currentIndex, independently of the focused-cell path
        /// and its SelectNextCell bookkeeping.
        /// </summary>
        private void MoveCell(string text)
        {
            // Past the last cell, further readings are ignored.
            if (_currentIndex >= _cellOrder.Count)
            {
                return;
            }

            var (g, r, c) = _cellOrder[_currentIndex];

            // Writes through the row item's Cells list rather than through SetItemString. Rows
            // that are not RowData are skipped but still use up their position.
            if (g.Items[r] is RowData w_row)
            {
                w_row.Cells[c] = text;
            }

            _currentIndex++;
        }

        /// <summary>
        /// Moves the chart highlight to the point or segment that the given cell measures. The grid
        /// name picks the table, the measurement method maps the row to a chart line, and the
        /// column plus _indexOffset picks the end point.
        /// </summary>
        private void HighlightProgressChart(DataGrid table, int rowIndex, int columnIndex)
        {
            // The previous highlight added a link and then an ellipse, so the last child is its
            // ellipse. In level mode the link before it is removed too.
            if (_highlightRemove == true)
            {
                Canvas_ProgressChart.Children.RemoveAt(Canvas_ProgressChart.Children.Count - 1);
                if (_indexOffset == 1)
                {
                    Canvas_ProgressChart.Children.RemoveAt(Canvas_ProgressChart.Children.Count - 1);
                }
            }

            // A larger ellipse placed on the reading's end point, added to the canvas after the
            // link.
            Ellipse w_ellipse = new Ellipse()
            {
                Stroke = (new BrushConverter().ConvertFrom("#148854") as Brush),
                Fill = (new BrushConverter().ConvertFrom("#148854") as Brush),
                Width = _pointSizeHighlight,
                Height = _pointSizeHighlight,
            };

            // Matched by the grid's Name, so renaming a grid in XAML needs the same change here.
            switch (table.Name)
            {
                case "DataGrid_MeasTableX":
                    switch (_flInfo.MeasureMethod)
                    {
                        case MeasureMethod.Lattice:
                        case MeasureMethod.ThreePointing:
                            // X rows map straight to y. In level mode, row 2, column 1 highlights
                            // from point (1, 2) to (2, 2); in displacement mode both ends are (1,
                            // 2).
                            Canvas.SetLeft(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X);
                            Canvas.SetTop(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y);

                            Canvas_ProgressChart.Children.Add(new Line()
                            {
                                X1 = _pointPositionsXY[columnIndex, rowIndex].X,
                                Y1 = _pointPositionsXY[columnIndex, rowIndex].Y + (_pointSizeHighlight / 2d),
                                X2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X,
                                Y2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y + (_pointSizeHighlight / 2d),
                                Stroke = _lineBrushHighlight,
                                StrokeThickness = _lineThicknessHighlight
                            });

                            break;
                        // The Diagonal X grid has two rows: row 1 is the bottom edge at y =
                        // Y.Split, and row 0 the top edge.
                        case MeasureMethod.Diagonal:
                            // 最下層
                            if (rowIndex == 1)
                            {
                                Canvas.SetLeft(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split].X);
                                Canvas.SetTop(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split].Y);

                                Canvas_ProgressChart.Children.Add(new Line()
                                {
                                    X1 = _pointPositionsXY[columnIndex, _flInfo.DirectionInfoY.Split].X,
                                    Y1 = _pointPositionsXY[columnIndex, _flInfo.DirectionInfoY.Split].Y + (_pointSizeHighlight / 2d),
                                    X2 = _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split].X,
                                    Y2 = _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split].Y + (_pointSizeHighlight / 2d),
                                    Stroke = _lineBrushHighlight,
                                    StrokeThickness = _lineThicknessHighlight
                                });
                            }
                            // 最上層
                            else
                            {
                                Canvas.SetLeft(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X);
                                Canvas.SetTop(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y);

                                Canvas_ProgressChart.Children.Add(new Line()
                                {
                                    X1 = _pointPositionsXY[columnIndex, rowIndex].X,
                                    Y1 = _pointPositionsXY[columnIndex, rowIndex].Y + (_pointSizeHighlight / 2d),
                                    X2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X,
                                    Y2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y + (_pointSizeHighlight / 2d),
                                    Stroke = _lineBrushHighlight,
                                    StrokeThickness = _lineThicknessHighlight
                                });
                            }
                            break;
                        // Rows 0, 1 and 2 map to the top, middle (Y.Split / 2) and bottom lines.
                        case MeasureMethod.LatticeAndDiagonal:
                            switch (rowIndex)
                            {
                                case 0:
                                    Canvas.SetLeft(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X);
                                    Canvas.SetTop(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y);

                                    Canvas_ProgressChart.Children.Add(new Line()
                                    {
                                        X1 = _pointPositionsXY[columnIndex, rowIndex].X,
                                        Y1 = _pointPositionsXY[columnIndex, rowIndex].Y + (_pointSizeHighlight / 2d),
                                        X2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].X,
                                        Y2 = _pointPositionsXY[columnIndex + _indexOffset, rowIndex].Y + (_pointSizeHighlight / 2d),
                                        Stroke = _lineBrushHighlight,
                                        StrokeThickness = _lineThicknessHighlight
                                    });
                                    break;
                                case 1:
                                    Canvas.SetLeft(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split / 2].X);
                                    Canvas.SetTop(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split / 2].Y);

                                    Canvas_ProgressChart.Children.Add(new Line()
                                    {
                                        X1 = _pointPositionsXY[columnIndex, _flInfo.DirectionInfoY.Split / 2].X,
                                        Y1 = _pointPositionsXY[columnIndex, _flInfo.DirectionInfoY.Split / 2].Y + (_pointSizeHighlight / 2d),
                                        X2 = _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split / 2].X,
                                        Y2 = _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split / 2].Y + (_pointSizeHighlight / 2d),
                                        Stroke = _lineBrushHighlight,
                                        StrokeThickness = _lineThicknessHighlight
                                    });
                                    break;
                                case 2:
                                    Canvas.SetLeft(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split].X);
                                    Canvas.SetTop(w_ellipse, _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split].Y);

                                    Canvas_ProgressChart.Children.Add(new Line()
                                    {
                                        X1 = _pointPositionsXY[columnIndex, _flInfo.DirectionInfoY.Split].X,
                                        Y1 = _pointPositionsXY[columnIndex, _flInfo.DirectionInfoY.Split].Y + (_pointSizeHighlight / 2d),
                                        X2 = _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split].X,
                                        Y2 = _pointPositionsXY[columnIndex + _indexOffset, _flInfo.DirectionInfoY.Split].Y + (_pointSizeHighlight / 2d),
                                        Stroke = _lineBrushHighlight,
                                        StrokeThickness = _lineThicknessHighlight
                                    });
                                    break;
                            }
                            break;
                    }
                    Canvas_ProgressChart.Children.Add(w_ellipse);
                    break;



                // Y readings run down a vertical line, so the column index is the y coordinate and
                // the row picks which vertical line.
                case "DataGrid_MeasTableY":
                    switch (_flInfo.MeasureMethod)
                    {
                        case MeasureMethod.Lattice:
                        case MeasureMethod.Diagonal:
                        case MeasureMethod.ThreePointing:
                            // 最下層
                            if (rowIndex == 1)
                            {
                                // Row 1 is the right edge at x = X.Split.
                                Canvas.SetLeft(w_ellipse, _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex + _indexOffset].X);
                                Canvas.SetTop(w_ellipse, _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex + _indexOffset].Y);

                                Canvas_ProgressChart.Children.Add(new Line()
                                {
                                    X1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex].X + (_pointSizeHighlight / 2d),
                                    Y1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex].Y,
                                    X2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex + _indexOffset].X + (_pointSizeHighlight / 2d),
                                    Y2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex + _indexOffset].Y,
                                    Stroke = _lineBrushHighlight,
                                    StrokeThickness = _lineThicknessHighlight
                                });
                            }
                            // 最上層
                            else
                            {
                                // Row 0 is the left edge, using rowIndex (0) as the x index.
                                Canvas.SetLeft(w_ellipse, _pointPositionsXY[rowIndex, columnIndex + _indexOffset].X);
                                Canvas.SetTop(w_ellipse, _pointPositionsXY[rowIndex, columnIndex + _indexOffset].Y);

                                Canvas_ProgressChart.Children.Add(new Line()
                                {
                                    X1 = _pointPositionsXY[rowIndex, columnIndex].X + (_pointSizeHighlight / 2d),
                                    Y1 = _pointPositionsXY[rowIndex, columnIndex].Y,
                                    X2 = _pointPositionsXY[rowIndex, columnIndex + _indexOffset].X + (_pointSizeHighlight / 2d),
                                    Y2 = _pointPositionsXY[rowIndex, columnIndex + _indexOffset].Y,
                                    Stroke = _lineBrushHighlight,
                                    StrokeThickness = _lineThicknessHighlight
                                });
                            }
                            break;
                        // Rows 0, 1 and 2 map to the left edge, the middle (X.Split / 2) and the
                        // right edge.
                        case MeasureMethod.LatticeAndDiagonal:
                            switch (rowIndex)
                            {
                                case 0:
                                    Canvas.SetLeft(w_ellipse, _pointPositionsXY[rowIndex, columnIndex + _indexOffset].X);
                                    Canvas.SetTop(w_ellipse, _pointPositionsXY[rowIndex, columnIndex + _indexOffset].Y);

                                    Canvas_ProgressChart.Children.Add(new Line()
                                    {
                                        X1 = _pointPositionsXY[rowIndex, columnIndex].X + (_pointSizeHighlight / 2d),
                                        Y1 = _pointPositionsXY[rowIndex, columnIndex].Y,
                                        X2 = _pointPositionsXY[rowIndex, columnIndex + _indexOffset].X + (_pointSizeHighlight / 2d),
                                        Y2 = _pointPositionsXY[rowIndex, columnIndex + _indexOffset].Y,
                                        Stroke = _lineBrushHighlight,
                                        StrokeThickness = _lineThicknessHighlight,
                                    });
                                    break;
                                case 1:
                                    Canvas.SetLeft(w_ellipse, _pointPositionsXY[_flInfo.DirectionInfoX.Split / 2, columnIndex + _indexOffset].X);
                                    Canvas.SetTop(w_ellipse, _pointPositionsXY[_flInfo.DirectionInfoX.Split / 2, columnIndex + _indexOffset].Y);

                                    Canvas_ProgressChart.Children.Add(new Line()
                                    {
                                        X1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split / 2, columnIndex].X + (_pointSizeHighlight / 2d),
                                        Y1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split / 2, columnIndex].Y,
                                        X2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split / 2, columnIndex + _indexOffset].X + (_pointSizeHighlight / 2d),
                                        Y2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split / 2, columnIndex + _indexOffset].Y,
                                        Stroke = _lineBrushHighlight,
                                        StrokeThickness = _lineThicknessHighlight,
                                    });
                                    break;
                                case 2:
                                    Canvas.SetLeft(w_ellipse, _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex + _indexOffset].X);
                                    Canvas.SetTop(w_ellipse, _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex + _indexOffset].Y);

                                    Canvas_ProgressChart.Children.Add(new Line()
                                    {
                                        X1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex].X + (_pointSizeHighlight / 2d),
                                        Y1 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex].Y,
                                        X2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex + _indexOffset].X + (_pointSizeHighlight / 2d),
                                        Y2 = _pointPositionsXY[_flInfo.DirectionInfoX.Split, columnIndex + _indexOffset].Y,
                                        Stroke = _lineBrushHighlight,
                                        StrokeThickness = _lineThicknessHighlight,
                                    });
                                    break;
                            }
                            break;
                    }
                    Canvas_ProgressChart.Children.Add(w_ellipse);
                    break;

                // The row picks the diagonal and the column picks the point, both taken straight
                // from _pointPositionsD. The link is centered in both directions, like the chart's
                // diagonal links.
                case "DataGrid_MeasTableD":
                    Canvas.SetLeft(w_ellipse, _pointPositionsD[rowIndex, columnIndex + _indexOffset].X);
                    Canvas.SetTop(w_ellipse, _pointPositionsD[rowIndex, columnIndex + _indexOffset].Y);

                    Canvas_ProgressChart.Children.Add(new Line()
                    {
                        X1 = _pointPositionsD[rowIndex, columnIndex].X + (_pointSizeHighlight / 2d),
                        Y1 = _pointPositionsD[rowIndex, columnIndex].Y + (_pointSizeHighlight / 2d),
                        X2 = _pointPositionsD[rowIndex, columnIndex + _indexOffset].X + (_pointSizeHighlight / 2d),
                        Y2 = _pointPositionsD[rowIndex, columnIndex + _indexOffset].Y + (_pointSizeHighlight / 2d),
                        Stroke = _lineBrushHighlight,
                        StrokeThickness = _lineThicknessHighlight
                    });

                    Canvas_ProgressChart.Children.Add(w_ellipse);
                    break;
            }
            // From now on, each call removes the highlight drawn here before adding its own.
            _highlightRemove = true;
        }

        /// <summary>
        /// Adds one text column per cell, bound to the row item's Cells entry at that index.
        /// Headers count from 01, so column index 9 shows "10".
        /// </summary>
        private static void GenerateColumns(DataGrid targetTable, int colCount)
        {
            for (int i = 0; i < colCount; i++)
            {
                DataGridTextColumn column = new DataGridTextColumn
                {
                    Header = $"{(i + 1):00}",
                    Binding = new Binding($"Cells[{i}]"),
                };
                targetTable.Columns.Add(column);
            }
        }

        // 空セルの有無を判定
        private bool IsContainEmptyCell()
        {
            // True when any grid the method uses still has an empty cell. D is checked only for
            // diagonal methods.
            if (_vmDataGridX.IsContainEmptyCell() || _vmDataGridY.IsContainEmptyCell())
            {
                return true;
            }
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal ||
                _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                if (_vmDataGridD.IsContainEmptyCell())
                {
                    return true;
                }
            }

            return false;
        }

        //　次の測定点を選択
        private async void SelectNextCell(DataGrid dataGrid)
        {
            // Advances the focus after a value is stored: to the next column, else to the first
            // column of the next row, else to the next grid (X to Y, Y to D). Row completion is
            // recorded in _maxCompletedRow and the new position in _lastEditableCell for
            // CanEditCell.
            var w_row = dataGrid.Items.IndexOf(dataGrid.CurrentCell.Item);
            int w_col = dataGrid.CurrentCell.Column.DisplayIndex;
            int w_nextRow = w_row;
            int w_nextCol = w_col;

            // Not yet the last column, so focus stays on the same row.
            if (w_col < dataGrid.Columns.Count - 1)
            {
                w_nextCol++;
            }
            else
            {
                // Reaching the last column completes the row. This value only grows, and it is one
                // number shared by all grids.
                if (w_row > _maxCompletedRow)
                {
                    _maxCompletedRow = w_row;
                }

                if (w_row < dataGrid.Items.Count - 1)
                {
                    w_nextRow = w_row + 1;
                    w_nextCol = 0;
                }
                else
                {
                    // On the last cell of a grid, focus jumps to the next grid's first cell and
                    // _lastEditableCell is reset, returning before the completion check.
                    switch (dataGrid.Name)
                    {
                        case "DataGrid_MeasTableX":
                            DataGridViewModel.SelectCell(DataGrid_MeasTableY, 0, 0, true);
                            _lastEditableCell = (0, 0);
                            return;

                        case "DataGrid_MeasTableY":
                            // Lattice and ThreePointing have no D grid, so the last Y cell falls
                            // through and is selected again in place, leading to the completion
                            // check. The D grid has no case here and behaves the same way.
                            if (_flInfo?.MeasureMethod == MeasureMethod.Lattice ||
                                _flInfo?.MeasureMethod == MeasureMethod.ThreePointing)
                            {
                                break;   // switch を抜けてフォーカス移動に進む
                            }
                            // Diagonal methods move on to the D grid's first cell.
                            DataGridViewModel.SelectCell(DataGrid_MeasTableD, 0, 0, true);
                            _lastEditableCell = (0, 0);
                            return;
                    }

                }
            }

            // Selects the computed cell. When the last cell of the final grid was reached, the
            // next cell equals the current one.
            DataGridViewModel.SelectCell(dataGrid, w_nextRow, w_nextCol, true);

            // 全計測が完了した場合、計算＆結果ページ呼び出しを非同期で実施
            if (!_isMovedToResults && (!IsContainEmptyCell()))
            {
                // Waits 250 ms before the calculation and navigation. The method is async void, so
                // the caller is not held up.
                await Task.Delay(250);
                OnClickNextPageButton(null, null);
                return;
            }

            // Skipped when the completion check navigates, so the last position is left as it was.
            _lastEditableCell = (w_nextRow, w_nextCol);
        }

        /// <summary>
        /// Finds the row and column of the current cell in the DataGrid that holds keyboard focus.
        /// Returns null when focus is outside any grid or the grid has no current cell.
        /// </summary>
        private static (int row, int col)? GetFocusedDataGridCellPosition()
        {
            if (!(Keyboard.FocusedElement is DependencyObject w_focusedElement))
            {
                return null;
            }

            var w_current = w_focusedElement;
            // Walks up the visual tree from the focused element and stops at the first DataGrid.
            while (w_current != null)
            {
                if (w_current is DataGrid w_grid)
                {
                    var w_cell = w_grid.CurrentCell;
                    var w_rowIndex = w_grid.Items.IndexOf(w_cell.Item);
                    var w_colIndex = w_grid.Columns.IndexOf(w_cell.Column);

                    // IndexOf returns -1 when there is no current item or column, which is
                    // reported as null.
                    return (w_rowIndex >= 0 && w_colIndex >= 0) ? (w_rowIndex, w_colIndex) : null;
                }
                w_current = VisualTreeHelper.GetParent(w_current);
            }
            return null;
        }

        /// <summary>
        /// True when keyboard focus is on the grid itself or on any element inside it in the visual
        /// tree.
        /// </summary>
        private static bool IsFocusedDataGrid(DataGrid dataGrid)
        {
            var w_current = Keyboard.FocusedElement as DependencyObject;

            while (w_current != null)
            {
                if (w_current == dataGrid)
                {
                    return true;
                }
                w_current = VisualTreeHelper.GetParent(w_current);
            }

            return false;
        }

        /// <summary>
        /// Fills the given array in place with uniform values in [minValue, maxValue) and returns
        /// that same array. Each call creates a new Random.
        /// </summary>
        private static double[,] FillArrayWithRandomValues(double[,] array, double minValue, double maxValue)
        {
            Random rand = new Random();
            int rows = array.GetLength(0);
            int cols = array.GetLength(1);

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    // NextDouble lies in [0, 1), so with min -1 and max 1 a draw of 0.25 becomes
                    // -0.5.
                    array[i, j] = rand.NextDouble() * (maxValue - minValue) + minValue;
                }
            }

            return array;
        }

        /// <summary>
        /// Shows a save dialog for a JSON file, with a default name built from "fl_" and the
        /// current time to the second. Returns the chosen path, or "" when the dialog is cancelled.
        /// </summary>
        public string OpenSaveDialog()
        {
            // ダイアログの初期設定
            Microsoft.Win32.SaveFileDialog w_dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = (string)FindResource("LR_File_SaveAs"),
                Filter = $"json" + (string)FindResource("LR_File_File") + " (*.json)|*.json|" + (string)FindResource("LR_File_AllFiles") + " (*.*)|*.*",
                DefaultExt = "json",
                FileName = $"fl_{DateTime.Now:yyyyMMddHHmmss}.json",
            };

            // ダイアログを開く
            if (w_dialog.ShowDialog() == true)
            {
                return w_dialog.FileName;
            }
            else
            {
                return "";
            }
        }


        /// <summary>
        /// determine if the cell can be edit or not.
        /// </summary>
        private bool CanEditCell(int row, int col)
        {
            // allows free input mode.
            if (_freeInput)
            {
                return true;
            }


            // disallow if the data is behind two or more rows (unmeasured) first.
            if (_requirePreviousRowCompletion && row > _maxCompletedRow + 1)
            {
                // Stepwise rules when free input is off. With _maxCompletedRow at its start value
                // of -1, only row 0 passes; after row 0 is completed, rows up to 1 pass. With
                // _lastEditableCell (2, 3), cells (2, 3) and (2, 2) are editable, (1, 0) is
                // editable through the first-column rule, and (2, 1) and (1, 5) are not.
                return false;
            }


            // current cell.
            if (row == _lastEditableCell.row && col == _lastEditableCell.col)
            {
                return true;
            }


            // left cell / head of the previous row.
            if (IsPreviousCell(row, col, _lastEditableCell))
            {
                // Allows the cell one step behind the current one.
                return true;
            }


            // first column
            if (col == 0)
            {
                if (_disablePastRowHeadEdit)
                {
                    if (row == _lastEditableCell.row)       // allowed for the current row only
                    {
                        return true;
                    }
                }
                else
                {
                    // Row heads at or above the current row stay editable.
                    if (row <= _lastEditableCell.row)       // permit edit up to the row completed
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when the cell is one step behind last: its left neighbour in the same row or, when
        /// last is at the start of a row, the first cell of the row above. For example, last (3, 0)
        /// accepts (2, 0), and last (3, 2) accepts (3, 1).
        /// </summary>
        private bool IsPreviousCell(int row, int col, (int row, int col) last)
        {
            // Left
            if (row == last.row && col == last.col - 1)
            {
                return true;
            }

            // Head of the previous row
            if (row == last.row - 1 && col == 0 && last.col == 0)
            {
                return true;
            }

            return false;
        }





        /////////////////////////////////////////////////
        // イベントハンドラ
        /////////////////////////////////////////////////

        private void MeasTable_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the selection on the first X cell, so entry starts there.
            DataGridViewModel.SelectCell(DataGrid_MeasTableX, 0, 0, true);
        }

        // 次ページボタンのクリックイベント
        private void OnClickNextPageButton(object sender, RoutedEventArgs e)
        {
            // Commits pending edits, checks for empty cells, runs the three-point and minimum-zone
            // calculations, stores the grid values in FlInfo and navigates to Results.
            // SelectNextCell also calls it, with null arguments, once every cell is filled.
            ResultsModel resultsModel;
            // The results model comes back through the out parameter and is filled in by the steps
            // below.
            FlatnessCalculation flatnessCalculation = new FlatnessCalculation(_flInfo, out resultsModel);

            //編集中の未確定セルの編集を確定
            ControlHelper.CommitEditDataGrids(DataGrid_MeasTableX, DataGrid_MeasTableY, DataGrid_MeasTableD);

            // 空セルの有無を判定
            if (IsContainEmptyCell())
            {
                // Stops before any calculation or FlInfo change, so the page stays open for the
                // missing readings.
                CustomMessageBox.ShowMessage((string)FindResource("LR_Err105"), (string)FindResource("LR_ErrCat100"),
                                                                CustomMessageBoxIcon.Error, CustomMessageBoxButton.OK);
                return;
            }

            // The grid values, as 2D arrays, are the input to the calculations.
            resultsModel.BaseDataX = _vmDataGridX.Get2DArray();
            resultsModel.BaseDataY = _vmDataGridY.Get2DArray();
            if (_vmDataGridD != null)
            {
                resultsModel.BaseDataD = _vmDataGridD.Get2DArray();
            }

            // 三角定規法計算
            if (resultsModel.BaseDataX != null && resultsModel.BaseDataY != null)
            {
                // Level readings and displacement readings go through separate three-point
                // routines.
                if (_flInfo.ValueType == ValueType.Level)
                {
                    resultsModel = flatnessCalculation.ThreePointReferences(resultsModel);
                }
                else
                {
                    resultsModel = flatnessCalculation.ThreePointReferencesByDisplacementValue(resultsModel);
                }
            }

            // 最小領域法計算
            if (resultsModel.BaseDataX != null && resultsModel.BaseDataY != null)
            {
                // Runs on the model returned by the three-point step, so the order of these calls
                // matters.
                resultsModel = flatnessCalculation.MinimumZone(resultsModel, "", "");
            }

            // Stored as jagged arrays with NaN entries skipped. These are the arrays the
            // constructor shows read-only when the page is built again with this FlInfo.
            _flInfo.ValueX = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridX.Get2DArray());
            _flInfo.ValueY = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridY.Get2DArray());
            if (resultsModel.BaseDataD != null)
            {
                _flInfo.ValueD = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridD.Get2DArray());
            }

            // Closes the port before leaving; Page_Unloaded also closes it when the page unloads.
            _comm?.PortClose();
            // Set before navigating, so a later completion check in SelectNextCell does not call
            // this method again.
            _isMovedToResults = true;
            NavigationService?.Navigate(new Results(_flInfo, resultsModel));
        }

        // 前ページボタンのクリックイベント
        private void OnClickBackToPrevPage(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }

        // データクリアボタンのクリックイベント
        private void OnClickClearAllData(object sender, RoutedEventArgs e)
        {
            // Clears every cell of one model through ClearCell.
            void ClearAllData(DataGridViewModel vm)
            {
                for (int i = 0; i < vm.Items.Count; i++)
                {
                    for (int j = 0; j < vm.Items[i].Cells.Count; j++)
                    {
                        vm.ClearCell(i, j);
                    }
                }
            }

            // Only an OK answer clears the grids, and the D grid only when it exists. The entry
            // position and the completed-row state are left as they are.
            CustomMessageBoxResult result = CustomMessageBox.ShowMessage((string)FindResource("LR_Msg004"), (string)FindResource("LR_MsgCat000"), CustomMessageBoxIcon.Warning, CustomMessageBoxButton.OKCancel);
            if (result == CustomMessageBoxResult.OK)
            {
                ClearAllData(_vmDataGridX);
                ClearAllData(_vmDataGridY);
                if (_vmDataGridD != null)
                {
                    ClearAllData(_vmDataGridD);
                }
            }
        }

        /// <summary>
        /// Enter is always marked handled, so it never reaches the grid's default handling. In
        /// keyboard mode it moves to the next measuring point; in LEVELNIC mode it does nothing.
        /// </summary>
        private void OnPreviewKeyDownDataGrid(object sender, KeyEventArgs e)
        {
            // Enter Key
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                if (_flInfo.InputMode == InputMode.Key)
                {
                    SelectNextCell((DataGrid)sender);
                }
            }
        }

        // コピー＆ペーストボタンのクリックイベント
        private void OnClickCopyDataButton(object sender, RoutedEventArgs e)
        {
            //編集中の未確定セルの編集を確定
            ControlHelper.CommitEditDataGrids(DataGrid_MeasTableX, DataGrid_MeasTableY, DataGrid_MeasTableD);

            // Builds a ClipboardCopier from the committed grid arrays: X and Y for Lattice and
            // ThreePointing, plus D for the diagonal methods. Any other method gets the
            // parameterless form.
            ClipboardCopier w_cbc;
            if (_flInfo.MeasureMethod == MeasureMethod.Lattice ||
                _flInfo.MeasureMethod == MeasureMethod.ThreePointing)
            {
                w_cbc = new ClipboardCopier(_vmDataGridX.Get2DArray(), _vmDataGridY.Get2DArray());
            }
            else if (_flInfo.MeasureMethod == MeasureMethod.Diagonal ||
                    _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                w_cbc = new ClipboardCopier(_vmDataGridX.Get2DArray(), _vmDataGridY.Get2DArray(), _vmDataGridD.Get2DArray());
            }
            else
            {
                w_cbc = new ClipboardCopier();
            }
            // The flag is true for exactly the methods that passed a third, diagonal array.
            w_cbc.SetOriginalsData_Fl(_flInfo.MeasureMethod == MeasureMethod.Diagonal ||
                                        _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal);
        }

        // CurrentCellが変化したらProgressChartのPointをハイライトする
        private void OnCurrentCellChangedDataGrid(object sender, EventArgs e)
        {
            // Re-highlights the chart for the grid's new current cell.
            DataGrid w_grid = (DataGrid)sender;
            int w_row = w_grid.Items.IndexOf(w_grid.CurrentCell.Item);
            if (w_row >= 0)     // -1 when no row item is current
            {
                int w_col = w_grid.CurrentCell.Column.DisplayIndex;
                HighlightProgressChart(w_grid, w_row, w_col);
            }
        }

        // DataGridのテキスト入力イベント（正規表現処理）
        private void OnPreviewTextInputDataGrid(object sender, TextCompositionEventArgs e)
        {
            // First filter on the typed character. It passes if it is all digits or contains the
            // decimal separator or a sign: "7", "-" and "." pass, while "a" is blocked.
            e.Handled = !_regexNumber.IsMatch(e.Text) &&
                        !_regexPoint.IsMatch(e.Text) &&
                        !_regexSign.IsMatch(e.Text);

            if (e.Handled)
                return;

            var dataGrid = (DataGrid)sender;
            var cellInfo = dataGrid.CurrentCell;

            // The candidate value is checked only while the cell is being edited in a TextBox;
            // otherwise only the first filter applies.
            if (cellInfo.Column is DataGridTextColumn)
            {
                if (cellInfo.Column.GetCellContent(cellInfo.Item) is TextBox textBox)
                {
                    // The text as it would be after typing, with the selection removed and the
                    // character inserted at the caret. Typing "5" with the caret between "1" and
                    // "2" gives "152".
                    string currentText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
                    int caretIndex = textBox.SelectionStart;

                    // The check uses the text as it would be with the character in place of the
                    // selection.
                    string newText = currentText.Insert(caretIndex, e.Text);

                    // トグルを考慮した入力値チェック
                    if (string.IsNullOrEmpty(newText) || newText == "-" || newText == _numberFormat.NumberDecimalSeparator || newText == "-" + _numberFormat.NumberDecimalSeparator)
                        return;

                    // 先頭の0入力を防止する
                    if (newText.Length > 1 && newText.StartsWith("0") && !newText.StartsWith("0" + _numberFormat.NumberDecimalSeparator))
                    {
                        // Partial inputs ("", "-", the separator alone, and "-" followed by the
                        // separator) are let through before this point so a number can be typed
                        // character by character. A leading zero must be followed by the
                        // separator: "0" and "0.5" pass, "05" is blocked.
                        e.Handled = true;
                        return;
                    }
                    // マイナス符号が一つ入力された後の0入力を防止する
                    if (newText.Length > 2 && newText.StartsWith("-0") && !newText.StartsWith("-0" + _numberFormat.NumberDecimalSeparator))
                    {
                        // Same rule after a minus sign: "-0.3" passes, "-03" is blocked.
                        e.Handled = true;
                        return;
                    }

                    // Anything that does not parse with the page's separator is refused, such as a
                    // second separator in "1.2.3" or a sign in the middle of "1-2".
                    if (!double.TryParse(newText, NumberStyles.Float, _numberFormat, out double value))
                    {
                        e.Handled = true;
                        return;
                    }

                    if (_flInfo.ValueType == ValueType.Level)
                    {
                        // Level readings must stay within ±12; with "1" already typed, adding "3"
                        // gives 13 and is blocked.
                        if (value < -12.0d || value > 12.0d)
                        {
                            e.Handled = true;
                            return;
                        }
                    }
                    else if (_flInfo.ValueType == ValueType.Displacement)
                    {
                        // Displacement readings must stay within ±1000.
                        if (value < -1000.0d || value > 1000.0d)
                        {
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }
        }

        // DataGridのペーストイベント（数値以外はペーストできない）
        private void Pasting_NumberOnly(object sender, DataObjectPastingEventArgs e)
        {
            // 貼り付けられる内容がテキストのみであるか
            string? text = e.DataObject.GetData(DataFormats.Text) as string;
            // Only text data is checked; pastes in other formats are not cancelled here.
            if (text != null)
            {
                // The whole pasted text must be digits, so "12" pastes, while "1.2", "-3" and "
                // 12" are refused.
                if (!_regexNumber.IsMatch(text))
                {
                    e.CancelCommand();
                }
            }
        }

        // 取得ボタンのクリックイベント
        private void OnClickAcquireButton(object sender, RoutedEventArgs e)
        {

            // Stores the latest reading shown in deferred LEVELNIC mode; an invalid reading only
            // sounds the optional error beep.
            if (_convertedData.Item2 == true)
            {
                // ビープ音ありの場合、ビープ音を鳴らす処理
                if (_configInfo.System.BeepAcquire == true)
                {
                    Console.Beep(BeepFrequency_Acquire, BeepDuration_Acquire);
                }

                // フォーカスが無い場合は順番に次のセルへ格納して終了
                if (GetFocusedDataGridCellPosition() is not { } w_pos) { MoveCell(_convertedData.Item1); return; };

                // Without a focused grid cell, the reading has already gone to MoveCell. Here it
                // goes into the focused grid's current cell, and focus advances as with a typed
                // value.
                if (IsFocusedDataGrid(DataGrid_MeasTableX))
                {
                    _vmDataGridX.SetItemString(w_pos.row, w_pos.col, _convertedData.Item1);
                    SelectNextCell(DataGrid_MeasTableX);
                }
                else if (IsFocusedDataGrid(DataGrid_MeasTableY))
                {
                    _vmDataGridY.SetItemString(w_pos.row, w_pos.col, _convertedData.Item1);
                    SelectNextCell(DataGrid_MeasTableY);
                }
                else if (_vmDataGridD != null)
                {
                    _vmDataGridD.SetItemString(w_pos.row, w_pos.col, _convertedData.Item1);
                    SelectNextCell(DataGrid_MeasTableD);
                }
            }
            else
            {
                // ビープ音ありの場合、ビープ音を鳴らす処理
                if (_configInfo.System.BeepError == true)
                {
                    // Nothing is stored, and the selection is left where it is.
                    Console.Beep(BeepFrequency_Error, BeepDuration_Error);
                }

            }
        }

        // データを保存するボタンのクリックイベント
        private void OnClickDataSaveButton(object sender, RoutedEventArgs e)
        {
            // "" means the dialog was cancelled, so nothing is written.
            string w_path = OpenSaveDialog();
            if (w_path == "")
            {
                return;
            }

            //編集中の未確定セルの編集を確定
            ControlHelper.CommitEditDataGrids(DataGrid_MeasTableX, DataGrid_MeasTableY, DataGrid_MeasTableD);
            // Takes the grid values after committing pending edits, so a value still being typed
            // is included in the saved FlInfo.
            _flInfo.ValueX = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridX.Get2DArray());
            _flInfo.ValueY = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridY.Get2DArray());
            if (_flInfo.MeasureMethod == MeasureMethod.Diagonal ||
                _flInfo.MeasureMethod == MeasureMethod.LatticeAndDiagonal)
            {
                _flInfo.ValueD = ArrayHelper.Convert2DToJaggedSkipNaN(_vmDataGridD.Get2DArray());
            }

            // Saves the whole FlInfo, including the work info typed on this page, to the chosen
            // path.
            MeasureDataManager w_mdm = new MeasureDataManager(MeasureDataManager.Measurement.Flatness)
            {
                FlInfo = _flInfo,
                FilePath = w_path
            };
            w_mdm.SaveData();
        }

        /// <summary>
        /// Keeps FlInfo.WorkInfo in step with the three work info boxes, routing by control name;
        /// other senders are ignored.
        /// </summary>
        private void OnTextChangedWorkInfoTextBox(object sender, TextChangedEventArgs e)
        {
            TextBox w_textBox = (TextBox)sender;

            switch (w_textBox.Name)
            {
                case "TextBox_WorkName":
                    _flInfo.WorkInfo.WorkName = w_textBox.Text;
                    break;
                case "TextBox_WorkNumber":
                    _flInfo.WorkInfo.WorkNumber = w_textBox.Text;
                    break;
                case "TextBox_Measurer":
                    _flInfo.WorkInfo.Measurer = w_textBox.Text;
                    break;
            }
        }

        // 編集開始前に呼ばれる（編集開始可否のみ判定）
        private void OnBeginningEditDataGrid(object sender, DataGridBeginningEditEventArgs e)
        {

            // Cancels an edit that is about to start in a cell that CanEditCell refuses.
            if (sender is not DataGrid w_dataGrid) return;

            // The row comes from the item's index and the column from its display position, the
            // same coordinates that CanEditCell and SelectNextCell use.
            int w_rowIndex = w_dataGrid.Items.IndexOf(e.Row.Item);
            int w_colIndex = e.Column.DisplayIndex;

            if (!CanEditCell(w_rowIndex, w_colIndex))
            {
                e.Cancel = true;
            }
        }

        // クリック時に編集可能なセルかを判断し、不可なら編集に入らないようにする
        private void OnPreviewMouseDownDataGrid(object sender, MouseButtonEventArgs e)
        {
            // Marks mouse presses on refused cells as handled, so the grid does not act on the
            // click.
            if (sender is not DataGrid w_dataGrid) return;

            // Only presses that TryGetCellFromEvent maps to a cell are checked; clicks elsewhere
            // are left to the grid.
            if (DataGridViewModel.TryGetCellFromEvent(w_dataGrid, e.OriginalSource, out int w_row, out int w_col)
                && !CanEditCell(w_row, w_col))
            {
                e.Handled = true;
            }
        }

    }
}
