/*
 * Adapts delegates to WPF's ICommand. Execute calls the given action. CanExecute calls the
 * optional predicate, or returns true when there is none. CanExecuteChanged is forwarded to
 * CommandManager.RequerySuggested, so WPF re-queries whenever its command manager suggests it.
 */
using System;
using System.Windows.Input;

namespace ValbeVio.Common.ViewModels
{
    /// <summary>
    /// ICommandを実装するクラス
    /// </summary>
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

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
