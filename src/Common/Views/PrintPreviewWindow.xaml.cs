/*
 * Previews a fixed document in a document viewer and prints it to a printer chosen from the local
 * print server's queues. The toolbar print button and the viewer's own Print command are both
 * blocked in the trial edition. Otherwise the button writes the document in portrait orientation,
 * waits for a completion notice to fade out, and then closes the window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Printing;

namespace Talrovel.Common.Views
{
    /// <summary>
    /// 汎用印刷プレビューウィンドウ
    /// </summary>
    public partial class PrintPreviewWindow : Window
    {
        private readonly FixedDocument _document;
        // The listed queues are used for printing later, so the server stays open until the
        // window closes.
        private readonly LocalPrintServer _localPrintServer = new LocalPrintServer();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PrintPreviewWindow(FixedDocument document)
        {
            InitializeComponent();
            _document = document;
            DocumentPreview.Document = _document;

            // コマンドハンドラを手動で追加
            DocumentPreview.CommandBindings.Add(new CommandBinding(
                ApplicationCommands.Print,
                OnPrintCommandExecuted,
                OnPrintCommandCanExecute));

            // プリンタ一覧を読み込む
            LoadPrinters();
            Closed += (sender, e) => _localPrintServer.Dispose();
        }

        /// <summary>
        /// 印刷ボタンの Click イベントから Async 処理を呼び出す
        /// </summary>
        private async void OnClickPrintButton(object sender, RoutedEventArgs e)
        {
            // 評価版では機能を停止
            if (App.Edition == Enums.Edition.Trial)
            {
                // This is the same trial-edition block as in the Print command handler, applied
                // here to the toolbar button.
                CustomMessageBox.ShowMessage((string)FindResource("LR_Err001"),
                    (string)FindResource("LR_ErrCat000"),
                    Talrovel.Enums.CustomMessageBoxIcon.Error,
                    Talrovel.Enums.CustomMessageBoxButton.OK);
                return;
            }

            // プリンタ取得（UIスレッド）
            PrintQueue? printQueue = PrinterComboBox.SelectedItem as PrintQueue;

            // No printer is selected when the server lists no queues, and printing is then skipped
            // without a message.
            if (printQueue is null)
            {
                return;
            }

            // プリントチケットを作成
            PrintTicket printTicket = printQueue.DefaultPrintTicket;
            // Orientation is set on the queue's default ticket, which is passed to Write along
            // with the paginator. Write runs synchronously on the UI thread.
            printTicket.PageOrientation = PageOrientation.Portrait;

            // 印刷処理を実行
            var xpsDocumentWriter = PrintQueue.CreateXpsDocumentWriter(printQueue);
            xpsDocumentWriter.Write(_document.DocumentPaginator, printTicket);

            // The window stays open until the notice ends, about 2.5 seconds with the default 200,
            // 2000 and 300 ms timings.
            await MessagePopup.ShowAsync((string)FindResource("LR_Print_Completed"));

            Close();
        }

        /// <summary>
        /// コマンドの実行可否
        /// </summary>
        private void OnPrintCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // 評価版では機能を停止
            if (App.Edition == Enums.Edition.Trial)
            {
                // Disables the viewer's Print command in the trial edition. In other editions this
                // handler leaves CanExecute untouched.
                e.CanExecute = false;
                e.Handled = true;
            }
        }

        private void OnPrintCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // 評価版かどうかを判定する
            if (App.Edition == Enums.Edition.Trial)
            {
                CustomMessageBox.ShowMessage((string)FindResource("LR_Err001"),
                    (string)FindResource("LR_ErrCat000"),
                    Talrovel.Enums.CustomMessageBoxIcon.Error,
                    Talrovel.Enums.CustomMessageBoxButton.OK);
                // Marks the command handled after the error. Outside the trial edition this
                // handler does nothing and leaves Handled unset.
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// 閉じるボタンのイベントハンドラ
        /// </summary>
        private void OnClickCloseButton(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 使用可能なプリンタを読み込む
        /// </summary>
        private void LoadPrinters()
        {
            // Queues are sorted by full name. The default is matched by FullName because the list
            // holds separate PrintQueue objects. With no match the first queue is chosen, and with
            // no queues the selection stays null.
            PrintQueue defaultPrintQueue = _localPrintServer.DefaultPrintQueue;
            var printQueues = _localPrintServer.GetPrintQueues()
                .OrderBy(queue => queue.FullName)
                .ToList();

            PrinterComboBox.ItemsSource = printQueues;
            PrinterComboBox.SelectedItem = printQueues
                .FirstOrDefault(queue => queue.FullName == defaultPrintQueue.FullName)
                ?? printQueues.FirstOrDefault();
        }
    }
}
