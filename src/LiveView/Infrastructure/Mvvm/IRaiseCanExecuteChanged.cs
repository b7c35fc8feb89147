/*
 * Lets callers ask a command to raise CanExecuteChanged so that bound controls query it again.
 */
namespace LiveView.Infrastructure.Mvvm
{
    public interface IRaiseCanExecuteChanged
    {
        void RaiseCanExecuteChanged();
    }
}
