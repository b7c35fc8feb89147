/*
 * Shows a window modally with a given DataContext, owned by the main window unless it already has
 * an owner.
 */
using System.Windows;

namespace LiveView.Infrastructure.Controls
{
    public static class DialogHelper
    {
        public static bool? ShowAsDialog(this Window window, object dataContext = null)
        {
            if (dataContext != null)
                window.DataContext = dataContext;

            var mainWindow = Application.Current?.MainWindow;
            if (window.Owner == null && mainWindow != null && mainWindow != window && mainWindow.IsLoaded)
                window.Owner = mainWindow;

            return window.ShowDialog();
        }
    }
}
