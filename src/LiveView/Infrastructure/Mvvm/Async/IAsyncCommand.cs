/*
 * An awaitable command typed by its parameter that also exposes a plain ICommand for binding.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace LiveView.Infrastructure.Mvvm.Async
{
    public interface IAsyncCommand<in T> : IRaiseCanExecuteChanged
    {
        Task ExecuteAsync(T obj);
        bool CanExecute(object obj);
        ICommand Command { get; }
    }
}
