/*
 * Commands over a parameterless action, and over an action taking a typed parameter; each is
 * enabled by an optional predicate.
 */
using System;
using System.Windows.Input;

namespace LiveView.Infrastructure.Mvvm
{
    public class DelegateCommand : ICommand, IRaiseCanExecuteChanged
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        private readonly CanExecuteChangedRaiser _raiser = new CanExecuteChangedRaiser();

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => _execute();

        public void RaiseCanExecuteChanged() => _raiser.Raise(this, CanExecuteChanged);
    }

    /// <summary>
    /// A parameter that is not a T (such as the null WPF passes before a binding resolves) is
    /// handed on as default(T).
    /// </summary>
    public class DelegateCommand<T> : ICommand, IRaiseCanExecuteChanged
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;
        private readonly CanExecuteChangedRaiser _raiser = new CanExecuteChangedRaiser();

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter is T t ? t : default(T)) ?? true;

        public void Execute(object parameter) => _execute(parameter is T t ? t : default(T));

        public void RaiseCanExecuteChanged() => _raiser.Raise(this, CanExecuteChanged);
    }
}
