/*
 * Runs the straightness data-entry page, where measured values for a one-row, 300-cell grid come
 * either from keyboard typing or from a serially connected Levelnic instrument. The page then
 * validates them and passes them to StraightnessCalculation before navigating to Results. The
 * grid's view model holds the values, and _stInfo holds mode, value type, pitch, count and work
 * details. Setup, export, load and clear handlers change both. In Levelnic mode the Next button is
 * pressed twice, once to open the serial link and once to calculate. Between those presses,
 * _currentCol and the selection handler control which cell the next reading fills.
 */
using Talrovel.Common.Helpers;
using Talrovel.Common.Models;
using Talrovel.Common.Services;
using Talrovel.Common.ViewModels;
using Talrovel.Common.Views;
using Talrovel.Enums;
using Talrovel.Measure.Straightness.Models;
using Talrovel.Views;
using Talrovel.Views.Settings;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Talrovel.Measure.Straightness.Views
{
    /// <summary>
    /// Interaction logic for DataEntry.xaml
    /// </summary>
    public partial class DataEntry : Page
    {
        // 入力関係の正規表現
        private readonly Regex _regexNumber = new(@"^\d+$");
        /// <summary>
        /// Matches a sign anywhere, but it is only applied to single typed characters, so a typed
        /// "+" or "-" passes this first filter and the full-text parse decides.
        /// </summary>
        private readonly Regex _regexSign = new(@"[+-]");
        /// <summary>
        /// Built in the constructor as a one-character class from the culture's decimal separator,
        /// so a culture using "," gives the pattern "[,]".
        /// </summary>
        private Regex _regexPoint;
        /// <summary>
        /// Carries only the current culture's decimal separator; grid input is parsed with it and
        /// instrument readings have '.' replaced by it.
        /// </summary>
        private readonly NumberFormatInfo _numberFormat;

        // サウンド関係
        private const int BeepFrequency_Acquire = 840;
        /// <summary>
        /// The acquire and error beeps share a frequency and differ only in length, 250 ms against
        /// 750 ms.
        /// </summary>
        private const int BeepDuration_Acquire = 250;
        private const int BeepFrequency_Error = 840;
        private const int BeepDuration_Error = 750;

        // 色設定
        static readonly Brush DefaultColor = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
        /// <summary>
        /// Shared by all instances; the pitch box turns this colour when its value lies outside 10
        /// to 1000.
        /// </summary>
        static readonly Brush HighlightColor = (Brush)new BrushConverter().ConvertFromString("#80ff8178");

        // 各DataGridViewModel
        readonly DataGridViewModel _vmDataGridValue;

        // 各DataGridの順番の保持
        private readonly List<DataGrid> _allGrids = [];
        /// <summary>
        /// Flat list of (grid, row, column) built by BuildCellOrder and walked by MoveCell through
        /// _currentIndex.
        /// </summary>
        private readonly List<(DataGrid Grid, int Row, int Col)> _cellOrder = [];

        // 測定値データ
        private StInfo _stInfo;

        // 設定ファイル
        private ConfigInfo _configInfo;

        // ボタンタイトル
        private readonly string _nextStepButtonMeasureStart;
        private readonly string _nextStepButtonCalculateResult;

        // レベルニックからの通信関係
        private SerialCommunication? _comm;
        /// <summary>
        /// Set when building the serial link throws.
        /// </summary>
        private bool _commError = false;
        /// <summary>
        /// Last instrument reading as (text, valid); the automatic handler uses it at once, while
        /// in manual mode it waits for the Acquire button. Before any reading it is (null, false).
        /// </summary>
        private (string, bool) _convertedData;
        /// <summary>
        /// Chosen from the configured instrument name and passed to DlData.StrToData1Axis, so each
        /// model's reply format is converted its own way.
        /// </summary>
        private LevelnicFamily _levelnicFamily;
        /// <summary>
        /// _currentIndex indexes _cellOrder; _currentCol is the 0-based column the next instrument
        /// reading goes to, which also equals the number of readings accepted so far.
        /// </summary>
        private int _currentIndex = 0;
        private int _currentCol = 0;

        // 選択関係
        private bool _isSelectingCell = false;
        /// <summary>
        /// _isSelectingCell silences OnSelectedCellsChanged while the code itself reselects a cell;
        /// _hasSteppedBack allows only one step back before the next reading arrives.
        /// </summary>
        private bool _hasSteppedBack = false;

        public DataEntry()
        {
            // 画面全体のフェードインのアニメーションをセットしつつ、透過度を0にしておく
            Opacity = 0;

            // Opacity is zeroed first so the fade-in started in Page_Loaded begins from invisible;
            // named controls such as DataGrid_Value exist only after InitializeComponent, so the
            // grid setup below must follow it.
            InitializeComponent();

            // 測定データ格納クラスのインスタンス生成
            _stInfo = new();

            // 設定ファイル(App.configから "ConfigInfo" を検索)
            try
            {
                // The `as` cast gives null when the stored object is missing or of another type,
                // and the throw turns that into the same catch path as a missing key.
                _configInfo = Application.Current.Properties[ConfigInfo.AppPropsKey] as ConfigInfo
                              ?? throw new NullReferenceException("The specified key was not present in the properties collection.");
            }
            // _config == null または、KeyNotFoundExceptionならここ
            catch (Exception ex)
            {
                // A default config lets the rest of the page keep reading settings; the user still
                // sees the error text.
                _configInfo = new ConfigInfo();
                new CustomMessageBox($"{FindResource("LR_Err000")}\r\n{ex.Message}",
                                                      (string)FindResource("LR_ErrCat000"),
                                                      CustomMessageBoxIcon.Error,
                                                      CustomMessageBoxButton.OK).ShowDialog();
            }

            // ボタンタイトル
            _nextStepButtonMeasureStart = (string)FindResource("LR_Sys_StartMeas");
            // These two titles double as state: OnClickNextStepButton compares
            // Button_NextStep.Content with them to tell the start stage from the calculate stage.
            _nextStepButtonCalculateResult = (string)FindResource("LR_Sys_DisplayCalcResult");

            // Decimalシステム初期化
            _numberFormat = new();

            // カルチャ情報取得
            var culture = CultureInfo.CurrentCulture;

            // カレントカルチャに合わせて数値書式情報を生成
            _numberFormat.NumberDecimalSeparator = culture.NumberFormat.NumberDecimalSeparator;

            // 小数点正規表現設定
            _regexPoint = new("[" + _numberFormat.NumberDecimalSeparator + "]");

            // DataGridViewModelのインスタンス生成
            _vmDataGridValue = new DataGridViewModel(1, 300, Direction.Horizontal, "");

            // 各DataGridにデータコンテキストとコレクションを設定
            _vmDataGridValue.SetRowHeader(1, 300, "", [(string)FindResource("LR_Meas_MeasuredValue") + " [mm/M]"]);

            DataGrid_Value.DataContext = _vmDataGridValue;

            // One column per cell of row 0, 300 columns, so headers run "001" to "300".
            GenerateColumns(DataGrid_Value, _vmDataGridValue.Items[0].Cells.Count);

            // ItemsSource is set after the columns exist, so each row binds straight to the
            // generated Cells[i] columns.
            DataGrid_Value.ItemsSource = _vmDataGridValue.Items;

            // ライセンス制御
            App.RequestLicense();
            // The Advanced edition cannot load files: the button starts disabled here and
            // OnClickLoadSettingsData refuses as well.
            if (App.Edition == Edition.Advanced)
            {
                Button_LoadFile.IsEnabled = false;
            }
        }

        // 画面が表示された時に呼ばれる
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued at ApplicationIdle so the fade starts only after pending layout and render
            // work has been processed.
            Dispatcher.BeginInvoke(() => BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn),
                DispatcherPriority.ApplicationIdle);
            PageContainer.Current.ResetHeaderContents();
            PageContainer.Current.SetHeaderContents("Straightness");

            // 現在の設定情報を表示
            TextBlock_ComPort.Text = _configInfo.Levelnic.ComPort.Replace("COM", "");
            TextBlock_Levelnic.Text = _configInfo.Levelnic.YourLevelnic;
            // A timing of 1 means the instrument pushes readings itself; any other value means the
            // user takes them with the Acquire button.
            TextBlock_AcqTiming.Text = _configInfo.Levelnic.AcquisitionTiming == 1
                ? (string)FindResource("LR_Meas_InstructionFromLevelnic")
                : (string)FindResource("LR_Meas_InstructionFromComputer");

            // Appended on every Loaded; BuildCellOrder then rebuilds _cellOrder from the whole
            // list.
            _allGrids.Add(DataGrid_Value);
            BuildCellOrder();

            // A measurement under way gets its port back when the page is shown again.
            if (_stInfo.InputMode == InputMode.Levelnic) _comm?.PortOpen();
        }

        /// <summary>Closes the port while the page is away, as after navigating to the results.</summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // _comm is kept rather than disposed, so Page_Loaded can reopen the same link when the
            // user comes back.
            _comm?.PortClose();
        }

        /// <summary>Gridの列自動生成</summary>
        private static void GenerateColumns(DataGrid targetTable, int colCount)
        {
            // Each column binds to the row item's Cells indexer, so column i shows Cells[i]; e.g.
            // i = 4 gives header "005" bound to "Cells[4]".
            for (int i = 0; i < colCount; i++)
            {
                var column = new DataGridTextColumn
                {
                    Header = $"{i + 1:000}",
                    Binding = new Binding($"Cells[{i}]"),
                };
                targetTable.Columns.Add(column);
            }
        }

        // データグリッドを跨ぐセル遷移の準備
        private void BuildCellOrder()
        {
            // Cleared first so a rebuild replaces the order instead of appending to it.
            _cellOrder.Clear();

            // Order runs grid by grid, row by row, then column by column; for the single 1×300
            // grid, entry k is (DataGrid_Value, 0, k).
            foreach (var g in _allGrids)
            {
                for (int r = 0; r < g.Items.Count; r++)
                {
                    for (int c = 0; c < g.Columns.Count; c++)
                    {
                        _cellOrder.Add((g, r, c));
                    }
                }
            }
        }

        /// <summary>
        /// 次のセルに移動する処理
        /// </summary>
        /// <param name="text">次のセルに転記する受診したデータ</param>
        private void MoveCell(string text)
        {
            // Past the last listed cell, further text is dropped.
            if (_currentIndex >= _cellOrder.Count)
            {
                return;
            }

            var target = _cellOrder[_currentIndex];

            // Only RowData items are written, but the index advances either way, so a cell of
            // another item type is skipped.
            if (target.Grid.Items[target.Row] is RowData rowData)
            {
                rowData.Cells[target.Col] = text;
            }

            _currentIndex++;
        }

        /// <summary>
        /// 設定データの読み込みによるUI更新
        /// </summary>
        private void UpdateUiFromModel()
        {
            // 入力モード
            if (_stInfo.InputMode == InputMode.Levelnic)
            {
                // Checking a radio button here sets only its IsChecked state; the mode itself has
                // already been set in _stInfo by the loader.
                RadioButton_LevelnicInput.IsChecked = true;
            }
            else if (_stInfo.InputMode == InputMode.Key)
            {
                RadioButton_KeyInput.IsChecked = true;
            }

            // 値の種類
            if (_stInfo.ValueType == Enums.ValueType.Level)
            {
                RadioButton_LevelValue.IsChecked = true;
            }
            else if (_stInfo.ValueType == Enums.ValueType.Displacement)
            {
                // Levelnic input supports level values only, matching OnClickInputModeButton, so a
                // file pairing Levelnic with displacement is brought back to Level.
                if (_stInfo.InputMode == InputMode.Levelnic)
                {
                    _stInfo.ValueType = Enums.ValueType.Level;
                    RadioButton_LevelValue.IsChecked = true;
                }
                else
                {
                    RadioButton_DisplacementValue.IsChecked = true;
                }
            }

            // データ本数
            TextBox_DataCount.Text = _stInfo.DataCount.ToString();

            // ピッチ
            TextBox_Pitch.Text = _stInfo.Pitch.ToString();

            // 測定値
            if (_stInfo.MeasuredData != null)
            {
                // The grid is cleared first, and then only as many cells as the file holds are
                // written.
                _vmDataGridValue.AllClearCell();
                // The grid is cleared first, so cells past the file's values stay empty; e.g. 25
                // values fill columns 0 to 24.
                for (var i = 0; i < _stInfo.MeasuredData.Length; i++)
                {
                    // ToString follows the current culture, so the separator matches what the
                    // grid's input parser expects.
                    _vmDataGridValue.SetItemString(0, i, _stInfo.MeasuredData[i].ToString());
                }
            }

            // 測定名
            TextBox_WorkName.Text = _stInfo.WorkInfo.WorkName;

            // 測定番号
            TextBox_WorkNumber.Text = _stInfo.WorkInfo.WorkNumber;

            // 測定者
            TextBox_Measurer.Text = _stInfo.WorkInfo.Measurer;
        }

        /// <summary>「次の工程」ボタンのイベント</summary>
        private void OnClickNextStepButton(object sender, RoutedEventArgs e)
        {
            // 測定値をモデルに登録
            if (_stInfo.InputMode == InputMode.Key || // キー入力
                (_stInfo.InputMode == InputMode.Levelnic &&
                 (string)Button_NextStep.Content == _nextStepButtonCalculateResult)) // レベルニック入力時は測定データが揃ってから計算
            {
                // Gaps are refused, e.g. values in cells 1, 2 and 4 with cell 3 blank; in Levelnic
                // mode this runs only on the calculate press, because at the start press the grid
                // is still being filled.
                if (_vmDataGridValue.IsContainEmptyCellAtBetweenData())
                {
                    new CustomMessageBox((string)FindResource("LR_Err100"),
                                         (string)FindResource("LR_ErrCat100"),
                                         CustomMessageBoxIcon.Error,
                                         CustomMessageBoxButton.OK).ShowDialog();
                    return;
                }
                // The values are stored in the model before the pitch and count checks, so they
                // are kept even if a later check returns early.
                _stInfo.MeasuredData = _vmDataGridValue.GetArray(0);
            }

            // ピッチの値チェック
            if (!int.TryParse(TextBox_Pitch.Text, out var pitch))
            {
                // Only that the pitch parses as an integer is enforced; the 10 to 1000 range is
                // only shown by colour in OnTextChangedPitchTextBox.
                new CustomMessageBox((string)FindResource("LR_Err101"),
                                     (string)FindResource("LR_ErrCat100"),
                                     CustomMessageBoxIcon.Error,
                                     CustomMessageBoxButton.OK).ShowDialog();
                return;
            }

            // 入力モードに応じたイベント制御
            if (_stInfo.InputMode == InputMode.Levelnic) // レベルニック入力
            {
                // The first press, with the button showing the start title, sets up the link; the
                // else branch is the second press, which calculates.
                if ((string)Button_NextStep.Content == _nextStepButtonMeasureStart)
                {
                    // シリアル通信の初期化
                    var portInfo = new PortInfo
                    {
                        PortName = _configInfo.Levelnic.ComPort,
                        BaudRate = _configInfo.Levelnic.BaudRate
                    };
                    // The configured level name, with '-' read as '_', picks how its readings convert.
                    Enum.TryParse(_configInfo.Levelnic.YourLevelnic.Replace('-', '_'), out _levelnicFamily);
                    // A link left from an earlier start is released, so the port can open again.
                    _comm?.Dispose();
                    // Any exception while building the link leaves _comm null, sets _commError,
                    // shows the error and ends the press with the button still on its start title.
                    try
                    {
                        _comm = new(portInfo);
                    }
                    catch (Exception)
                    {
                        _comm = null;
                        _commError = true;
                        new CustomMessageBox((string)FindResource("LR_Err200"),
                                             (string)FindResource("LR_ErrCat200"),
                                             CustomMessageBoxIcon.Error,
                                             CustomMessageBoxButton.OK).ShowDialog();
                        return;
                    }

                    // データ取り込み方法を「自動」に設定されているなら
                    if (_configInfo.Levelnic.AcquisitionTiming == 1)
                    {
                        // Handlers attach to the new _comm just built, so a link disposed at an
                        // earlier start takes its own handlers with it and readings are not
                        // entered twice.
                        _comm.MessageReceived += (data) =>
                        {
                            // 受信データを数値文字列に変換
                            _convertedData = DlData.StrToData1Axis(data, _levelnicFamily);

                            // 判定
                            if (_convertedData.Item2)
                            {
                                // サウンド
                                if (_configInfo.System.BeepAcquire)
                                {
                                    // Valid reading: beep if enabled, adapt the separator, then
                                    // store it in the next free column.
                                    Console.Beep(BeepFrequency_Acquire, BeepDuration_Acquire);
                                }

                                // 小数点の置き換え
                                if (_numberFormat.NumberDecimalSeparator != ".")
                                {
                                    // The converted reading uses '.', and only the first character
                                    // of the culture separator replaces it, e.g. "0.012" becomes
                                    // "0,012".
                                    _convertedData.Item1 =
                                        _convertedData.Item1.Replace('.', _numberFormat.NumberDecimalSeparator[0]);
                                }

                                // データグリッドのセル値更新
                                AddValueToCell(_convertedData.Item1);
                            }
                            else
                            {
                                // サウンド
                                if (_configInfo.System.BeepError)
                                {
                                    // An invalid reading leaves the grid and _currentCol
                                    // unchanged; only the error beep marks it.
                                    Console.Beep(BeepFrequency_Error, BeepDuration_Error);
                                }

                            }
                        };
                    }
                    // データ取り込み方法を「手動」に設定されているなら
                    else
                    {
                        // In manual timing each reading only replaces the preview text, with no
                        // validity check here; OnClickAcquireButton checks _convertedData.Item2
                        // and commits it.
                        _comm.MessageReceived += (data) =>
                        {
                            // 受信データを数値文字列に変換(改行コード文字も来るので正しい値にする)
                            _convertedData = DlData.StrToData1Axis(data, _levelnicFamily);

                            // 小数点の置き換え
                            if (_numberFormat.NumberDecimalSeparator != ".")
                            {
                                _convertedData.Item1 =
                                    _convertedData.Item1.Replace('.', _numberFormat.NumberDecimalSeparator[0]);
                            }

                            // レベルニックから受診した生データを表示
                            TextBox_LevelnicValue.Text = _convertedData.Item1;
                        };

                        // 「取込み」ボタンを有効にする
                        Button_Acquire.IsEnabled = true;
                    }

                    // シリアル通信ポートオープン
                    if (_commError == true)
                    {
                        // 一つ前の画面に戻る
                        NavigationService.GoBack();
                    }
                    else if (_stInfo.InputMode == InputMode.Levelnic)
                    {
                        // The port is opened only after the handlers are attached, so no early
                        // message arrives without one.
                        _comm.PortOpen();
                    }

                    // The Levelnic panel and data area open up only once the link is ready.
                    StackPanel_LevelnicInput.IsEnabled = true; // レベルニック計測せっていも操作できるようにする

                    // データグリッドを有効にする
                    StackPanel_Data.IsEnabled = true;
                    // Read-only so the grid is filled by instrument readings, not by typing.
                    DataGrid_Value.IsReadOnly = true;

                    // ボタン文言変更
                    Button_NextStep.Content = _nextStepButtonCalculateResult;
                }
                else
                {
                    // データ本数チェック
                    if (int.TryParse(TextBox_DataCount.Text, out var dataCount))
                    {
                        // The count box is kept equal to the accepted readings by AddValueToCell,
                        // so zero readings give 0 and are refused here.
                        if (dataCount < 1)
                        {
                            new CustomMessageBox((string)FindResource("LR_Err102"),
                                                 (string)FindResource("LR_ErrCat100"),
                                                 CustomMessageBoxIcon.Error,
                                                 CustomMessageBoxButton.OK).ShowDialog();
                            return;
                        }
                        else
                        {
                            // The checked count becomes the model's data count before the
                            // calculation is built from _stInfo.
                            _stInfo.DataCount = dataCount;
                        }
                    }
                    else
                    {
                        new CustomMessageBox((string)FindResource("LR_Err103"),
                                             (string)FindResource("LR_ErrCat100"),
                                             CustomMessageBoxIcon.Error,
                                             CustomMessageBoxButton.OK).ShowDialog();
                        return;
                    }

                    // 結果画面へ遷移
                    var straightness = new StraightnessCalculation(_stInfo); // 真直度計算クラス
                    // Pending cell edits are committed first so GetArray(0) sees the latest typed
                    // value.
                    ControlHelper.CommitEditDataGrids([DataGrid_Value]);
                    // The calculation runs on the grid's current values; navigating away raises
                    // Page_Unloaded, which closes the port.
                    NavigationService.Navigate(new Results(_stInfo, straightness.ExecuteAllCalculation(_vmDataGridValue.GetArray(0))));
                }
            }
            else if (_stInfo.InputMode == InputMode.Key) // キー入力
            {
                // データ本数チェック
                if (int.TryParse(TextBox_DataCount.Text, out var dataCount))
                {
                    // A count below 1, e.g. "0" after a clear, stops before calculation.
                    if (dataCount < 1)
                    {
                        new CustomMessageBox((string)FindResource("LR_Err102"),
                                             (string)FindResource("LR_ErrCat100"),
                                             CustomMessageBoxIcon.Error,
                                             CustomMessageBoxButton.OK).ShowDialog();
                        return;
                    }
                    else
                    {
                        // The validated count is written into the model that
                        // StraightnessCalculation receives.
                        _stInfo.DataCount = dataCount;
                    }
                }
                else
                {
                    new CustomMessageBox((string)FindResource("LR_Err103"),
                                         (string)FindResource("LR_ErrCat100"),
                                         CustomMessageBoxIcon.Error,
                                         CustomMessageBoxButton.OK).ShowDialog();
                    return;
                }

                // 結果画面へ遷移
                var straightness = new StraightnessCalculation(_stInfo);
                // Committing first makes a value still in its edit box part of the array.
                ControlHelper.CommitEditDataGrids([DataGrid_Value]);
                // Key mode has a single stage: every valid press goes straight to the results
                // page.
                NavigationService.Navigate(new Results(_stInfo, straightness.ExecuteAllCalculation(_vmDataGridValue.GetArray(0))));
            }
        }

        /// <summary>正規表現での数字チェック</summary>
        private static bool IsValidNumber(string text)
        {
            // Accepts digits only, with no sign and no leading zero: "0" and "120" pass; "",
            // "012", "-5" and "1.5" fail.
            return Regex.IsMatch(text, @"^(0|[1-9][0-9]*)$");
        }

        /// <summary>配列を指定の範囲のランダムな実数値で満たす</summary>
        private static double[] FillArrayWithRandomValues(double[] array, double minValue, double maxValue)
        {
            // Each slot gets min + NextDouble() × (max − min), a value in [min, max); e.g. min −1,
            // max 1 and a draw of 0.25 give −0.5.
            Random rand = new();
            int length = array.GetLength(0);

            for (var i = 0; i < length; i++)
            {
                array[i] = (rand.NextDouble() * (maxValue - minValue)) + minValue;
            }

            // The given array is filled in place and that same array is returned.
            return array;
        }

        /// <summary>名前を付けて保存ダイアログを表示</summary>
        public static string OpenSaveDialog()
        {
            // ファイル保存ダイアログを表示する
            SaveFileDialog sfd = new()
            {
                Title = "名前を付けて保存",
                Filter = "jsonファイル (*.json)|*.json|すべてのファイル (*.*)|*.*",
                DefaultExt = "json",
                FileName = $"st_{DateTime.Now:yyyyMMddHHmmss}.json"
            };

            // Only a confirmed dialog returns a path; the timestamped default name, e.g. st_
            // followed by the date and time to the second, is only a suggestion.
            if (sfd.ShowDialog() == true)
            {
                return sfd.FileName;
            }
            // An empty string stands for a cancelled dialog, and OnClickDataSaveButton checks for
            // it.
            return "";
        }

        /// <summary>値をデータグリッドの次のセルに追加してカレントセルを遷移するメソッド</summary>
        private void AddValueToCell(string value)
        {
            // Once every column has a value, further readings are ignored.
            if (_currentCol >= _vmDataGridValue.ColumnCount)
            {
                return;
            }

            // 受信データをデータグリッドの現在位置のセルに格納する
            _vmDataGridValue.SetItemString(0, _currentCol, value);
            // The value is set through the view model, so the grid is refreshed to display it.
            DataGrid_Value.Items.Refresh();

            // 現在のセルインデックスをインクリメント
            _currentCol++;
            // A new reading allows one step back again in OnSelectedCellsChanged.
            _hasSteppedBack = false;

            // After the last column the cursor stays past the end and no further cell is selected.
            if (_currentCol >= _vmDataGridValue.ColumnCount)
            {
                // After the last column, e.g. the 300th reading, the count still reads 300, but no
                // cell is selected or scrolled to.
                TextBox_DataCount.Text = _currentCol.ToString();
                return;
            }

            // 現在のセルを指定
            DataGridViewModel.SelectCell(DataGrid_Value, 0, _currentCol, false);

            // データグリッドの表示位置をセルが見える位置まで移動する
            DataGrid_Value.ScrollIntoView(_vmDataGridValue.Items[0],
                                          DataGrid_Value.Columns[_currentCol]);

            // データ本数更新
            TextBox_DataCount.Text = _currentCol.ToString();
        }

        /// <summary>テキストボックスの入力制限</summary>
        private void OnPreviewTextInputDataGrid(object sender, TextCompositionEventArgs e)
        {
            // Advancedバージョンではデータ数を10個に制限
            if (App.Edition == Edition.Advanced && int.Parse(TextBox_DataCount.Text) >= 10)
            {
                // In the Advanced edition typing stops once the data count shows 10 or more
                // values.
                e.Handled = true;
                return;
            }

            // Numberで無いならfalse
            e.Handled = !(_regexNumber.IsMatch(e.Text) ||
                          _regexPoint.IsMatch(e.Text) ||
                          _regexSign.IsMatch(e.Text));
            // First filter on the typed characters alone: a digit, the decimal separator or a
            // sign.
            if (e.Handled)
            {
                return;
            }

            // The text actually built is checked against the cell's editing TextBox.
            var dataGridCellInfo = ((DataGrid)sender).CurrentCell;

            if (dataGridCellInfo.Column is DataGridTextColumn)
            {
                // The selection is removed before the typed text is inserted at the caret, e.g.
                // "1.2" with "2" selected and "5" typed gives "1.5".
                if (dataGridCellInfo.Column.GetCellContent(dataGridCellInfo.Item) is TextBox tb)
                {
                    var originalText = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength);
                    var caretIndex = tb.SelectionStart;
                    var newText = originalText.Insert(caretIndex, e.Text);

                    // 空文字、または負号や小数点単体の入力を許可（後でdoubleのTryParse内で判定）
                    if (string.IsNullOrEmpty(newText) ||
                        newText == "-" ||
                        newText == _numberFormat.NumberDecimalSeparator ||
                        newText == "-" + _numberFormat.NumberDecimalSeparator)
                    {
                        // Half-typed values such as "-" or "-." are let through so the user can
                        // keep typing; the value is judged when complete.
                        return;
                    }

                    // 先頭の余分な0を禁止
                    if (newText.Length > 1 &&
                        newText.StartsWith("0") &&
                        !newText.StartsWith("0" + _numberFormat.NumberDecimalSeparator))
                    {
                        // "05" is refused while "0.5" is allowed.
                        e.Handled = true;
                        return;
                    }

                    if (newText.Length > 2 &&
                        newText.StartsWith("-0") &&
                        !newText.StartsWith("-0" + _numberFormat.NumberDecimalSeparator))
                    {
                        // Same rule after a minus: "-05" is refused, "-0.5" allowed.
                        e.Handled = true;
                        return;
                    }

                    // 数値への変換可否チェック
                    if (!double.TryParse(newText,
                                         NumberStyles.Float,
                                         _numberFormat,
                                         out var currentValue))
                    {
                        // Text that cannot parse under NumberStyles.Float with the culture
                        // separator, e.g. "1-" or "1..2", is refused.
                        e.Handled = true;
                        return;
                    }

                    // 範囲チェック
                    if (_stInfo.ValueType == Enums.ValueType.Level)
                    {
                        // Level values must stay within ±12, e.g. "12.5" is refused; displacement
                        // values within ±1000.
                        if (currentValue < -12.0 || currentValue > 12.0)
                        {
                            e.Handled = true;
                            return;
                        }
                    }
                    else if (_stInfo.ValueType == Enums.ValueType.Displacement)
                    {
                        if (currentValue < -1000.0 || currentValue > 1000.0)
                        {
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>データグリッドのキー入力</summary>
        private void OnPreviewKeyDownDataGrid(object sender, KeyEventArgs e)
        {
            // Enterキーで次のセルへ移動
            if (e.Key == Key.Enter)
            {
                // Enter is taken over so the grid's default row move is replaced by a move to the
                // next column.
                var dg = (DataGrid)sender;
                e.Handled = true;
                // Cell then row are committed so the view model holds the edited text before it is
                // read back.
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);

                // The value in colIndex is the current item's position, the row, and rowIndex is
                // the current column's display index; the lines below use them in that sense.
                var colIndex = dg.Items.IndexOf(dg.CurrentCell.Item);
                var rowIndex = dg.CurrentCell.Column.DisplayIndex;

                var text = _vmDataGridValue.GetItemString(colIndex, rowIndex);
                // An empty cell keeps the focus where it is.
                if (text != "")
                {
                    var nextRowIndex = rowIndex + 1;
                    // Column 299 is the last one, so Enter there stays put.
                    if (nextRowIndex >= _vmDataGridValue.ColumnCount)
                    {
                        // 最後のセルなので移動しない
                        return;
                    }
                    // The next column is selected and put into edit mode at once, so the user can
                    // type straight on.
                    DataGridViewModel.SelectCell(dg, colIndex, nextRowIndex, true);
                    dg.BeginEdit();
                    dg.ScrollIntoView(_vmDataGridValue.Items[colIndex], dg.Columns[nextRowIndex]);

                    // 入力した値が最終入力値の場合はデータ数を更新する
                    if (!_vmDataGridValue.IsContainEmptyCellAtBetweenData())
                    {
                        // The count follows the grid only while there is no gap between values;
                        // e.g. values in columns 0 to 9 give 10.
                        TextBox_DataCount.Text = _vmDataGridValue.GetArray(0).GetLength(0).ToString();
                        _stInfo.DataCount = int.Parse(TextBox_DataCount.Text); // 測定データ本数を格納
                    }
                }
            }
        }

        #region Base

        /// <summary>「データ読込」ボタンのイベント</summary>
        private void OnClickLoadSettingsData(object sender, RoutedEventArgs e)
        {
            // ライセンス制御
            if (App.Edition == Edition.Advanced)
            {
                // The Advanced edition may not load files.
                CustomMessageBox.ShowMessage((string)FindResource("LR_Err001"),
                                             (string)FindResource("LR_ErrCat000"),
                                             CustomMessageBoxIcon.Error,
                                             CustomMessageBoxButton.OK);
                return;
            }

            // An empty path does nothing.
            if (TextBox_DataFilePath.Text != string.Empty)
            {
                var loader = new MeasureDataManager(MeasureDataManager.Measurement.Straightness)
                {
                    FilePath = TextBox_DataFilePath.Text
                };

                // When LoadData reports failure, nothing on the page or in _stInfo changes.
                if (loader.LoadData())
                {
                    var loadingData = loader.StraightnessData;

                    // The file stores mode 1 for Levelnic and 2 for Key; any other code leaves the
                    // current mode. Value type 1 and 2 map the same way to Level and Displacement.
                    if (loadingData.InputMode == 1)
                    {
                        _stInfo.InputMode = Enums.InputMode.Levelnic;
                    }
                    else if (loadingData.InputMode == 2)
                    {
                        _stInfo.InputMode = Enums.InputMode.Key;
                    }

                    if (loadingData.ValueType == 1)
                    {
                        _stInfo.ValueType = Enums.ValueType.Level;
                    }
                    else if (loadingData.ValueType == 2)
                    {
                        _stInfo.ValueType = Enums.ValueType.Displacement;
                    }

                    _stInfo.DataCount = loadingData.DataCount;
                    _stInfo.Pitch = loadingData.Pitch;
                    _stInfo.MeasuredData = loadingData.Value;
                    _stInfo.WorkInfo.WorkName = loadingData.WorkName;
                    _stInfo.WorkInfo.WorkNumber = loadingData.WorkNumber;
                    _stInfo.WorkInfo.Measurer = loadingData.Measurer;

                    // ボタン文言を計算結果表示に変更
                    Button_NextStep.Content = _nextStepButtonCalculateResult;

                    // ViewModelの値を画面にセット
                    UpdateUiFromModel();

                    // UIFormGridを操作無効にする
                    ControlHelper.SetEnabled(false,
                        StackPanel_InputMode,
                        Button_LevelnicSettings,
                        StackPanel_ValueType,
                        TextBox_Pitch,
                        DataGrid_Value,
                        TextBox_WorkName,
                        TextBox_WorkNumber,
                        TextBox_Measurer);

                }
            }
        }

        /// <summary>「参照...」ボタンのイベント</summary>
        private void OnClickSelectFileButton(object sender, RoutedEventArgs e)
        {
            // ファイル選択ダイアログを表示
            OpenFileDialog ofd = new()
            {
                Filter = $"{(string)FindResource("LR_File_DataFile")} (*.json;*.SID) | *.json;*.SID",
                Title = $"{(string)FindResource("LR_File_SelectDataFile_Dialog")}"
            };
            // A cancelled dialog clears the path, and the change handler then disables the Load
            // button.
            var filePath = ofd.ShowDialog() == true ? ofd.FileName : "";
            TextBox_DataFilePath.Text = filePath;
        }

        /// <summary>値の種類ボタンのイベント</summary>
        private void OnClickValueTypeButton(object sender, RoutedEventArgs e)
        {
            // Any radio button other than the displacement one selects Level.
            if (((RadioButton)sender).Name == "RadioButton_DisplacementValue")
            {
                _stInfo.ValueType = Enums.ValueType.Displacement;
            }
            else
            {
                _stInfo.ValueType = Enums.ValueType.Level;
            }
        }

        /// <summary>入力モードボタンのイベント</summary>
        private void OnClickInputModeButton(object sender, RoutedEventArgs e)
        {
            // Choosing Levelnic forces and locks the Level type and keeps the data area off until
            // the link is started; choosing Key unlocks both and makes the button calculate
            // directly.
            switch (((RadioButton)sender).Name)
            {
                case "RadioButton_LevelnicInput":
                    RadioButton_LevelValue.IsChecked = true;
                    RadioButton_LevelValue.IsEnabled = false;
                    _stInfo.ValueType = Enums.ValueType.Level;
                    RadioButton_DisplacementValue.IsEnabled = false;
                    StackPanel_Data.IsEnabled = false;
                    _stInfo.InputMode = InputMode.Levelnic;
                    Button_NextStep.Content = _nextStepButtonMeasureStart;
                    break;
                case "RadioButton_KeyInput":
                    RadioButton_LevelValue.IsEnabled = true;
                    RadioButton_DisplacementValue.IsEnabled = true;
                    StackPanel_Data.IsEnabled = true;
                    _stInfo.InputMode = InputMode.Key;
                    Button_NextStep.Content = _nextStepButtonCalculateResult;
                    break;
                default:
                    break;
            }
        }

        /// <summary>「設定」ボタンのイベント</summary>
        private void OnClickLevelnicSettingButton(object sender, RoutedEventArgs e)
        {
            // When the settings dialog call returns, the labels are refreshed from _configInfo the
            // same way as in Page_Loaded.
            SettingsContainer.OpenDialog(SettingsContainer.ConfigSource.Levelnic);

            // 現在の設定情報を表示
            TextBlock_ComPort.Text = _configInfo.Levelnic.ComPort.Replace("COM", "");
            TextBlock_Levelnic.Text = _configInfo.Levelnic.YourLevelnic;
            TextBlock_AcqTiming.Text = (_configInfo.Levelnic.AcquisitionTiming == 1
                ? (string)FindResource("LR_Meas_InstructionFromLevelnic") 
                : (string)FindResource("LR_Meas_InstructionFromComputer"));
        }

        /// <summary>取込みボタンのイベント</summary>
        private void OnClickAcquireButton(object sender, RoutedEventArgs e)
        {
            // Manual acquire commits only a valid last reading; with no reading yet, Item2 is
            // false and only the error beep sounds.
            if (_convertedData.Item2)
            {
                // サウンド
                if (_configInfo.System.BeepAcquire)
                {
                    Console.Beep(BeepFrequency_Acquire, BeepDuration_Acquire);
                }

                // 受信したデータをデータグリッドのカレントセルに格納して次のセルに移動
                AddValueToCell(_convertedData.Item1);
            }
            else
            {
                // サウンド
                if (_configInfo.System.BeepError)
                {
                    Console.Beep(BeepFrequency_Error, BeepDuration_Error);
                }

            }
        }

        /// <summary>[PreviewDragOver]データファイルのパステキストボックスが領域内にあったらイベント</summary>
        private void OnPreviewDragOverFilePathTextBox(object sender, DragEventArgs e)
        {
            // ドロップがファイルならtrue
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only file drops show the copy cursor.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            // Marking it handled stops the TextBox's own drag handling from replacing the effect
            // set here.
            e.Handled = true;
        }

        /// <summary>[Drop]ファイルパステキストボックスにドロップした場合のイベント</summary>
        private void OnDropFilePathTextBox(object sender, DragEventArgs e)
        {
            // ドロップファイルの処理
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // ドロップされたファイルにアクセスするには
                var dropped = (string[])e.Data.GetData(DataFormats.FileDrop);
                // ファイルが1つも無い時は処理しない
                if (dropped.Length != 0)
                {
                    // 今回は1つだけとする
                    TextBox_DataFilePath.Text = dropped[0];
                }
            }
        }

        /// <summary>貼り付け（Ctrl+V）の入力制限</summary>
        private void DataGrid_Value_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // クリップボードのテキストが数字なら
            var clipboard = e.DataObject.GetData(DataFormats.Text) as string;
            // Non-text clipboard data yields null and is not cancelled here.
            if (clipboard != null)
            {
                if (!_regexNumber.IsMatch(clipboard))
                {
                    // Only pure digit text may be pasted into the grid, so "1.5" or "-2" from the
                    // clipboard is refused.
                    e.CancelCommand();
                }
            }
        }

        #endregion

        #region 測定条件

        /// <summary>ピッチテキストボックスのKeyDownイベント</summary>
        private void OnKeyDownPitchTextBox(object sender, KeyEventArgs e)
        {
            // エンターならフォーカス移動
            if (e.Key == Key.Enter)
            {
                // Enter moves focus to the next control instead of reaching the TextBox.
                e.Handled = true; // 入力しない

                var request = new TraversalRequest(FocusNavigationDirection.Next);
                (sender as UIElement)?.MoveFocus(request);
            }
        }

        /// <summary>ピッチテキストボックスのPreviewTextInputイベント</summary>
        private void OnPreviewTextInputPitchTextBox(object sender, TextCompositionEventArgs e)
        {
            // テキストボックスへの入力制限（存在する値＋今入力を付加した値）
            var textBox = (TextBox)sender;
            // The typed text is inserted at the caret without removing a selection, e.g. "12" with
            // the caret at the end and "0" typed gives "120", which IsValidNumber accepts.
            string fullText = textBox.Text.Insert(textBox.SelectionStart, e.Text);
            e.Handled = !IsValidNumber(fullText);
        }

        /// <summary>ピッチテキストボックスのペースト（Ctrl+V）の入力制限</summary>
        private void TextBox_Pitch_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Text pastes are judged by the same rule as typing: the full result must be a plain
            // number with no leading zero.
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string text = e.DataObject.GetData(DataFormats.Text) as string ?? "";
                var textBox = (TextBox)sender;
                {
                    // 有効な入力でないならペースト不可
                    string fullText = textBox.Text.Insert(textBox.SelectionStart, text);
                    if (!IsValidNumber(fullText))
                    {
                        e.CancelCommand();
                    }
                }
            }
            else
            {
                // Non-text content is never pasted.
                e.CancelCommand(); // その他のペーストは不可
            }
        }

        /// <summary>ピッチテキストボックスの値変更イベント</summary>
        private void OnTextChangedPitchTextBox(object sender, TextChangedEventArgs e)
        {
            // テキストボックスの背景色を制御
            var tb = (TextBox)sender;
            // Any integer is stored in the model; non-integer text leaves the previous pitch and
            // colour as they are.
            if (int.TryParse(tb.Text, out var pitch))
            {
                _stInfo.Pitch = pitch;
                // Values below 10 or above 1000 are still stored, only highlighted, e.g. 5 or
                // 1200.
                if (pitch < 10 || pitch > 1000)
                {
                    tb.Background = HighlightColor;
                }
                else
                {
                    tb.Background = DefaultColor;
                }
            }
        }

        #endregion

        #region 測定値

        /// <summary>データクリアボタンのイベント</summary>
        private void OnClickDataClearButton(object sender, RoutedEventArgs e)
        {
            // YESなら、クリア処理する
            if (CustomMessageBoxResult.Yes == CustomMessageBox.ShowMessage((string)FindResource("LR_Msg001"),
                                                                           (string)FindResource("LR_MsgCat000"),
                                                                           CustomMessageBoxIcon.Question,
                                                                           CustomMessageBoxButton.YesNo))
            {
                // Resets the whole page to its starting state after the user confirms.
                TextBox_DataFilePath.Text = "";
                RadioButton_LevelnicInput.IsChecked = true;
                RadioButton_LevelValue.IsChecked = true;
                // "0" keeps the count parseable for the Advanced edition check in
                // OnPreviewTextInputDataGrid.
                TextBox_DataCount.Text = "0";
                TextBox_Pitch.Text = "";
                _vmDataGridValue.AllClearCell();
                DataGrid_Value.DataContext = _vmDataGridValue;
                TextBox_WorkName.Text = "";
                TextBox_WorkNumber.Text = "";
                TextBox_Measurer.Text = "";
                // The model is replaced after the text boxes are emptied, so the fresh StInfo
                // starts with its own defaults.
                _stInfo = new StInfo();
                // Readings start again from the first column with no step back pending.
                _currentCol = 0;
                _hasSteppedBack = false;
                // Everything is re-enabled, then the grid alone is disabled again until
                // measurement starts.
                ControlHelper.SetEnabled(true,
                                         StackPanel_InputMode,
                                         Button_LevelnicSettings,
                                         StackPanel_ValueType,
                                         TextBox_Pitch,
                                         DataGrid_Value,
                                         TextBox_WorkName,
                                         TextBox_WorkNumber,
                                         TextBox_Measurer);
                ControlHelper.SetEnabled(false,
                                         DataGrid_Value);
            }
        }

        /// <summary>データ保存ボタンのイベント</summary>
        private void OnClickDataSaveButton(object sender, RoutedEventArgs e)
        {
            // ファイル保存ダイアログから保存先を取得
            var filePath = OpenSaveDialog();
            // A cancelled dialog saves nothing.
            if (filePath == "") { return; }

            // 測定値格納クラス生成
            _stInfo.MeasuredData = _vmDataGridValue.GetArray(0);

            // The current grid values are written to the model first, so the file holds what is on
            // screen.
            MeasureDataManager manager = new(MeasureDataManager.Measurement.Straightness)
            {
                FilePath = filePath,
                StInfo = _stInfo
            };

            manager.SaveData();
        }

        #endregion

        #region 測定情報

        /// <summary>各情報テキストボックスの変更イベント</summary>
        private void OnTextChangedWorkInfoTextBox(object sender, TextChangedEventArgs e)
        {
            var tb = (TextBox)sender;
            // Unknown box names are ignored.
            switch(tb.Name)
            {
                case "TextBox_WorkName":
                    _stInfo.WorkInfo.WorkName = tb.Text;
                    break;
                case "TextBox_WorkNumber":
                    _stInfo.WorkInfo.WorkNumber = tb.Text;
                    break;
                case "TextBox_Measurer":
                    _stInfo.WorkInfo.Measurer = tb.Text;
                    break;
                default:
                    break;
            }
        }

        /// <summary>ファイルパステキストボックスに変更があったらイベント</summary>
        private void OnTextChangedFilePathTextBox(object sender, TextChangedEventArgs e)
        {
            // The extension check ignores case, so "data.Json" counts; the file must also exist
            // for Load to be enabled.
            var tb = (TextBox)sender;
            // .SIDもしくは.jsonファイルが存在したら読み込みボタンを有効化
            if ((Path.GetExtension(tb.Text).ToUpper() == ".SID" ||
                Path.GetExtension(tb.Text).ToUpper() == ".JSON") &&
                File.Exists(tb.Text))
            {
                Button_LoadFile.IsEnabled = true;
            }
            else
            {
                Button_LoadFile.IsEnabled = false;
            }
        }

        // 歯抜け選択時の処理
        private void OnSelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Puts the selection back on the column awaiting the next reading, with the guard set
            // so the reselect does not re-enter this handler.
            void RestoreSelection(DataGrid dataGrid)
            {
                _isSelectingCell = true;
                DataGridViewModel.SelectCell(dataGrid, 0, _currentCol, false);
                _isSelectingCell = false;
            }

            // 代入による再セレクト時に多重起動しないガード
            if (_isSelectingCell || _stInfo.InputMode == InputMode.Key)
            {
                // Key mode allows free selection; only instrument input restricts it.
                return;
            }

            var dataGrid = (DataGrid)sender;
            // An empty selection, as during a clear, needs no correction.
            if (dataGrid.SelectedCells.Count == 0)
            {
                return;
            }

            var cellInfo = dataGrid.SelectedCells.First();
            // Selection is judged by the column position of the first selected cell against
            // _currentCol.
            int selectedIndex = dataGrid.Columns.IndexOf(cellInfo.Column);

            // A click ahead of the next free column snaps back, e.g. with _currentCol 5 a click on
            // column 7 returns to 5.
            if (selectedIndex > _currentCol)
            {
                _isSelectingCell = true;
                DataGridViewModel.SelectCell(dataGrid, 0, _currentCol, false);
                _isSelectingCell = false;
            }
            else if (selectedIndex == _currentCol - 1)
            {
                // Only the cell just filled may be taken again: with _currentCol 5, clicking 4
                // sets _currentCol 4 so the next reading overwrites it.
                if (_hasSteppedBack)
                {
                    // A second step back, e.g. now clicking 3, is refused until a new reading
                    // arrives.
                    RestoreSelection(dataGrid);
                }
                else
                {
                    _currentCol = selectedIndex;
                    _hasSteppedBack = true;
                }
            }
            else
            {
                // Any other earlier column returns the selection to _currentCol.
                _isSelectingCell = true;
                DataGridViewModel.SelectCell(dataGrid, 0, _currentCol, false);
                _isSelectingCell = false;
            }
        }


        #endregion
    }
}
