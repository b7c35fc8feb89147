/*
 * A command over an asynchronous action. It reports itself disabled while the action runs, so a
 * bound button cannot start it twice.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LiveView.Infrastructure.Mvvm.Async
{
    public class AwaitableDelegateCommand : IAsyncCommand<object>, ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        private readonly CanExecuteChangedRaiser _raiser = new CanExecuteChangedRaiser();
        /// <summary>
        /// This is true only while ExecuteAsync runs. CanExecute reads it, so the command reports
        /// itself disabled meanwhile.
        /// </summary>
        private bool _isExecuting;

        public event EventHandler CanExecuteChanged;

        public AwaitableDelegateCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public ICommand Command => this;

        public async Task ExecuteAsync(object obj)
        {
            // The flag is set and announced before the action starts, so a bound control is
            // disabled even before the action's first await yields.
            _isExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                await _execute();
            }
            finally
            {
                // This runs in finally, so a throwing action still re-enables the command instead
                // of leaving it disabled for good.
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The caller's predicate is asked only when no run is in progress. Without a predicate,
        /// the command is enabled whenever it is idle.
        /// </summary>
        public bool CanExecute(object obj) => !_isExecuting && (_canExecute?.Invoke() ?? true);

        /// <summary>
        /// Because this is async void, an exception from the action reaches the synchronization
        /// context rather than any caller of Execute.
        /// </summary>
        public async void Execute(object parameter) => await ExecuteAsync(parameter);

        public void RaiseCanExecuteChanged() => _raiser.Raise(this, CanExecuteChanged);
    }
}
