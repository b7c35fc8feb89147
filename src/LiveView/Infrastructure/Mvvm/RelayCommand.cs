/*
 * A command that passes its parameter to an action, enabled by an optional predicate.
 */
using System;
using System.Windows.Input;

namespace LiveView.Infrastructure.Mvvm
{
    /// <summary>
    /// Unlike DelegateCommand&lt;T&gt;, the parameter is passed on as an untyped object, null
    /// included, to both the predicate and the action.
    /// </summary>
    public class RelayCommand : ICommand, IRaiseCanExecuteChanged
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;
        private readonly CanExecuteChangedRaiser _raiser = new CanExecuteChangedRaiser();

        public event EventHandler CanExecuteChanged;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Without a predicate the command is always enabled. A predicate sees the raw parameter
        /// unchanged.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// When called off the creating thread, the raiser posts the event to that thread's
        /// captured context.
        /// </summary>
        public void RaiseCanExecuteChanged() => _raiser.Raise(this, CanExecuteChanged);
    }
}
