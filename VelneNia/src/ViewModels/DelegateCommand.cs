/*
 * An ICommand that runs a parameterless action. Its enabled state comes from a predicate, which
 * WPF re-checks whenever CommandManager suggests a requery.
 */
using System;
using System.Windows.Input;

namespace VelneNia.ViewModels
{
    /// <summary>
    /// 执行委托的命令，可用状态随 CommandManager 重新查询
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            // Handlers go straight to CommandManager.RequerySuggested, so callers refresh the
            // buttons by calling CommandManager.InvalidateRequerySuggested.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// The command parameter is ignored by both members.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute();

        public void Execute(object? parameter) => _execute();
    }
}
