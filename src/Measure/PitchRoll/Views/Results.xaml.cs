/*
 * Code-behind for the results page: it keeps the input settings and measurement results handed to
 * it, shows the work info, conditions and per-point results, copies the rows, recalculates with
 * the other side as reference, starts fully transparent and fades itself in once the page has
 * loaded.
 */
using Talrovel.Measure.PitchRoll.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;
using SkiaSharp;
using Talrovel.Common.Helpers;
using Talrovel.Common.Services;
using Talrovel.Common.ViewModels;
using Talrovel.Measure.PitchRoll.Logics;
using Talrovel.Views;

#pragma warning disable IDE0090

namespace Talrovel.Measure.PitchRoll.Views
{
    public partial class Results : Page
    {
        // 入力データ
        private readonly UserInputModel _userInput = default!;
        // 測定結果
        private ResultsModel _results = default!;
        // 結果表示テーブル
        private DataGridViewModel _vmDataGridResult = default!;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="userInput">入力データ</param>
        /// <param name="results">結果データ</param>
        public Results(UserInputModel userInput, ResultsModel results)
        {
            // Set before InitializeComponent so the page is never drawn opaque before the fade-in
            // starts.
            Opacity = 0;
            InitializeComponent();

            _userInput = userInput;
            _results = results;
            ShowResults();
        }

        /// <summary>
        /// 測定情報と結果テーブルを表示
        /// </summary>
        private void ShowResults()
        {
            var info = _userInput.WorkInfo;
            TextBlock_MeasureInfo.Text = $"{FindResource("LR_Meas_WorkpieceName")}: {info.WorkName}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{FindResource("LR_Meas_WorkpieceNumber")}: {info.WorkNumber}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{FindResource("LR_Meas_Measurer")}: {info.Measurer}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{FindResource("LR_Meas_Comment")}: {info.Description}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{FindResource("LR_Meas_TotalMeasLength")}[mm] = {_userInput.PitchLegnth} ({_userInput.FeedPitch}[mm] * {_userInput.Split}), Roll length[mm] = {_userInput.RollLength}{Environment.NewLine}";
            TextBlock_MeasureInfo.Text += $"{FindResource("LR_Print_MaxDifference")}[um] = {_results.MaxDiff:F2}";

            // One column per point; the roll rows end one point earlier.
            _vmDataGridResult = new(5, _userInput.Split + 1);
            _vmDataGridResult.SetRowHeader("", ResultRowHeaders());
            DataGridHelper.GenerateColumns(DataGrid_Result, _vmDataGridResult.ColumnCount, 2, -1);
            var rows = ResultRows();
            for (int i = 0; i < rows.Length; i++)
            {
                for (int j = 0; j < rows[i].Length; j++)
                {
                    _vmDataGridResult.SetItemString(i, j, rows[i][j].ToString("F2"));
                }
            }
            DataGrid_Result.ItemsSource = _vmDataGridResult.Items;
        }

        private double[][] ResultRows() =>
            [_results.RefCumulativeHeight, _results.RollCumulativeHeight, _results.RefHeight, _results.RollHeight, _results.RollDiff];

        private static string[] ResultRowHeaders() =>
            ["Ref. cumulative height [um]", "Roll cumulative height [um]", "Ref. height [um]", "Roll height [um]", "Roll difference [um]"];

        private void OnClickCopyDataButton(object sender, RoutedEventArgs e)
        {
            new ClipboardCopier(ArrayHelper.ConvertJaggedTo2DWithNaN(ResultRows())).SetResultsData_Pr(ResultRowHeaders());
        }

        /// <summary>
        /// 基準側を切り替えて再計算（左=1、右=2）
        /// </summary>
        private void OnCheckedReferenceButton(object sender, RoutedEventArgs e)
        {
            // The XAML default raises Checked inside InitializeComponent, before the inputs exist.
            if (!IsLoaded) return;

            _results = new Calculation(_userInput).ExecuteAllCalculation(sender == RadioButton_RtoL ? 2 : 1);
            ShowResults();
        }

        /// <summary>
        /// ロード
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued at Loaded priority instead of run directly, so the fade starts after the
            // dispatcher's pending higher-priority work for this load, from the zero opacity set
            // in the constructor.
            Dispatcher.BeginInvoke(
            () =>
            {
                BeginAnimation(OpacityProperty, MainWindow.TransitionFadeIn);
            },
            System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
