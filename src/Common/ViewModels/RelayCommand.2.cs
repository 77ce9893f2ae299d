using System;
using System.Windows.Input;

namespace Talrovel.Common.ViewModels
{
    /// <summary>
    /// Commandを使ってButtonクリック時に処理を実行するようにする
    /// </summary>
    public class RelayCommand : ICommand
    {
        /// <summary>
        /// 実行する処理（「フィールド」）
        /// </summary>
        private readonly Action<object> _execute;

        /// <summary>
        /// ボタンを押せるか判定する関数へのデリゲート
        /// </summary>
        private readonly Predicate<object>? _canExecute;

        /// <summary>
        /// イベントハンドラの削除と追加
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            // Forwarding to RequerySuggested lets WPF re-query CanExecute on its own input events;
            // handlers are not stored in this class.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Relayコマンドのコンストラクタ
        /// </summary>
        /// <param name="execute">実行する関数</param>
        /// <param name="canExecute">実行可能かどうか（nullの場合は、常に実行可能）</param>
        public RelayCommand(Action<object> execute, Predicate<object>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// ボタンを押せるか判定する
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter!);

        /// <summary>
        /// 登録した処理を実行する
        /// </summary>
        /// <param name="parameter"></param>
        public void Execute(object? parameter) => _execute(parameter!);
    }
}
