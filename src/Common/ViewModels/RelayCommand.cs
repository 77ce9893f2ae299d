/*
 * Wraps an execute delegate and an optional predicate as a WPF ICommand so views can bind to
 * methods. Without a predicate the command is always enabled, and enablement is re-queried
 * whenever CommandManager raises RequerySuggested.
 */
using System.Windows.Input;

namespace Talrovel.Common.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object? parameter) => _execute(parameter);

        // RequerySuggested イベントを使って、CanExecute の状態変化をトリガー
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
