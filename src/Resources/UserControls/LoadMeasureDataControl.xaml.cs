/*
 * Lets the user choose a measurement data file by typing a path, dropping a file on the path box
 * or picking one in an open-file dialog, and reports path edits and load-button presses to
 * subscribers through two events. Every handler works through the control's DataContext and does
 * nothing unless it is a LoadMeasureDataViewModel, so that view model must be assigned before the
 * control is used. The chosen path lives in the view model's FilePath, which RecordLoadedFile
 * reads later to add the loaded file to the recent-files record.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Talrovel.Resources.UserControls.ViewModels;
using Talrovel.Common.Services;
using Talrovel.Common.Models;

namespace Talrovel.Resources.UserControls
{
    /// <summary>
    ///  測定データ読み込みコントロールのコードビハインドクラス。
    /// </summary>
    public partial class LoadMeasureDataControl : UserControl
    {
        //--------------------------------------------------------------------------------
        // 定数
        //--------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------
        // クラス変数
        //--------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------
        // プロパティ
        //--------------------------------------------------------------------------------
        public string ExtFilter { get; set; } = string.Empty;

        //--------------------------------------------------------------------------------
        // インスタンス変数/インスタンスプロパティ
        //--------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------
        // クラスメソッド
        //--------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------
        // イベント
        //--------------------------------------------------------------------------------
        public event EventHandler<LoadMeasureDataViewModel>? PathTextChanged;
        /// <summary>
        /// Raised by the load button with the current view model; the control loads nothing itself,
        /// so subscribers read FilePath and perform the load.
        /// </summary>
        public event EventHandler<LoadMeasureDataViewModel>? LoadFileClicked;

        //--------------------------------------------------------------------------------
        // コンストラクタ
        //--------------------------------------------------------------------------------
        /// <summary>
        ///  新しいインスタンスを初期化します。
        /// </summary>
        public LoadMeasureDataControl()
        {
            InitializeComponent();
        }

        //--------------------------------------------------------------------------------
        // インスタンスメソッド
        //--------------------------------------------------------------------------------
        /// <summary>
        ///  パス入力欄の入力内容変更イベントハンドラです。
        /// </summary>
        private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            LoadMeasureDataViewModel? viewModel = this.DataContext as LoadMeasureDataViewModel;
            if( viewModel != null )
            {
                // Subscribers receive the view model rather than the new text, so they read the
                // path from FilePath; when DataContext is anything else the edit is not reported.
                PathTextChanged?.Invoke(this, viewModel);
            }
        }

        /// <summary>
        ///  読込ボタンの押下イベントハンドラです。
        /// </summary>
        private void LoadFileButton_Click(object sender, RoutedEventArgs e)
        {
            LoadMeasureDataViewModel? viewModel = this.DataContext as LoadMeasureDataViewModel;
            if( viewModel != null )
            {
                LoadFileClicked?.Invoke(this, viewModel);
            }
        }

        /// <summary>
        ///  読み込んだ測定データの記録を行います。
        /// </summary>
        public void RecordLoadedFile( MeasureDataManager.Measurement measurement, WorkInfo workInfo )
        {
            LoadMeasureDataViewModel? viewModel = this.DataContext as LoadMeasureDataViewModel;
            if( viewModel != null )
            {
                // The path recorded is whatever FilePath holds at the time of this call, so it
                // should be called after a successful load and before the path is changed again;
                // without the view model nothing is recorded.
                RecentMeasurementDataService.RecordLoadedFile( measurement, viewModel.FilePath, workInfo );
            }
        }
        /// <summary>
        ///  パス入力欄へのドラッグ中オブジェクトオーバーイベントハンドラです。
        /// </summary>
        private void PathTextBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            if( e.Data.GetDataPresent(DataFormats.FileDrop) )
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            // Marking the event handled keeps the TextBox's own drag handling from replacing the
            // chosen effect, since a text box otherwise rejects file drops.
            e.Handled = true;
        }

        /// <summary>
        ///  パス入力欄へのドロップイベントハンドラです。
        /// </summary>
        private void PathTextBox_Drop(object sender, DragEventArgs e)
        {
            // ドロップしたファイルのパスを取得
            if( e.Data.GetDataPresent(DataFormats.FileDrop) )
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);

                // Only the first dropped file is used and any others are ignored; a drop of
                // anything other than files leaves the path unchanged.
                if (files.Length > 0)
                {
                    // パス表示
                    TextBox_DataFilePath.Text = files[0];

                    // データコンテキストが LoadMeasureDataViewModel としても更新する
                    if (this.DataContext is Talrovel.Resources.UserControls.ViewModels.LoadMeasureDataViewModel viewModel)
                    {
                        // FilePath is set as well as the box text, so code that reads the view
                        // model sees the dropped path.
                        viewModel.FilePath = files[0];
                    }
                }
            }
        }

        /// <summary>
        ///  ファイルを選択ボタンの押下イベントハンドラです。
        /// </summary>
        private void SelectFileButton_Click(object sender, RoutedEventArgs e)
        {
            LoadMeasureDataViewModel? viewModel = this.DataContext as LoadMeasureDataViewModel;
            if( viewModel != null )
            {
                // 測定データの選択
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                // With ExtFilter set to *.csv, the filter becomes the localized label followed by
                // " (*.csv) | *.csv", a description and pattern pair separated by the bar.
                dlg.Filter = (string)FindResource("LR_File_DataFile") + " (" + ExtFilter + ") | " + ExtFilter;
                dlg.Title  = (string)FindResource("LR_File_SelectDataFile_Dialog");

                bool? result = dlg.ShowDialog();
                // Cancelling or closing the dialog yields an empty string, so a cancelled browse
                // clears any path already held in FilePath.
                string dataFileName = (result == true) ? dlg.FileName : "";
                viewModel.FilePath = dataFileName;
            }
        }
    }
}
