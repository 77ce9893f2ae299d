/*
 * Reports edits to the work-detail text fields: on each change it raises WorkInfoTextChanged with
 * the control's DataContext, provided that it is a WorkInfoInputViewModel. The control holds no
 * state of its own; the name, number, measurer and comment values are read from the view model by
 * whoever subscribes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Talrovel.Resources.UserControls.ViewModels;

namespace Talrovel.Resources.UserControls
{
    /// <summary>
    ///  作業情報入力コントロールのコードビハインドクラス。
    /// </summary>
    public partial class WorkInfoInputControl : UserControl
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

        //--------------------------------------------------------------------------------
        // インスタンス変数/インスタンスプロパティ
        //--------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------
        // クラスメソッド
        //--------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------
        // イベント
        //--------------------------------------------------------------------------------
        public event EventHandler<WorkInfoInputViewModel>? WorkInfoTextChanged;

        //--------------------------------------------------------------------------------
        // コンストラクタ
        //--------------------------------------------------------------------------------
        /// <summary>
        ///  新しいインスタンスを初期化します。
        /// </summary>
        public WorkInfoInputControl()
        {
            // Builds the content defined in the control's XAML; the DataContext is not set here
            // and has to be supplied from outside.
            InitializeComponent();
        }

        //--------------------------------------------------------------------------------
        // インスタンスメソッド
        //--------------------------------------------------------------------------------
        /// <summary>
        ///  作業情報の入力内容変更イベントハンドラです。
        /// </summary>
        private void WorkInfo_TextChanged(object sender, TextChangedEventArgs e)
        {
            // If DataContext is not a WorkInfoInputViewModel, for example while it is still unset,
            // the change is dropped and no event is raised.
            WorkInfoInputViewModel? viewModel = this.DataContext as WorkInfoInputViewModel;
            if( viewModel != null )
            {
                // Neither the sender nor the changed text is passed on, so a subscriber learns
                // only that some work detail changed and must read the fields it needs from the
                // view model.
                WorkInfoTextChanged?.Invoke(this, viewModel);
            }
        }
    }
}
