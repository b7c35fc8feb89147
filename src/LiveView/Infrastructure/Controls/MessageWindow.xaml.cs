/*
 * A modal message dialog with an OK button and an optional second button. The static helpers build
 * the dialog on a given dispatcher or on the application's dispatcher, so any thread can call
 * them. They return the result of ShowAsDialog.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using MahApps.Metro.Controls;

namespace LiveView.Infrastructure.Controls
{
    public partial class MessageWindow : MetroWindow
    {
        public MessageWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// OK and the second button each set DialogResult before closing. A caller therefore sees
        /// true for OK or Yes and false for No or Cancel.
        /// </summary>
        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public static bool? ShowAsNotification(string title, string message, bool showCancel = false, Dispatcher dispatcher = null, int? fontSize = null)
        {
            if (dispatcher == null) dispatcher = Application.Current?.Dispatcher;

            // When there is no dispatcher, such as when no WPF application is running, no dialog
            // is shown and false is returned, the same result as a declined dialog.
            if (dispatcher == null) return false;

            var msg = new MessageViewModel(title, message);

            // Invoke blocks the calling thread until the dialog closes and then passes the
            // dialog's result back.
            return dispatcher.Invoke(() =>
            {
                var dialog = new MessageWindow();
                if (showCancel)
                {
                    dialog.NoBtn.Visibility = Visibility.Visible;
                    dialog.NoBtn.Content = "Cancel";
                }

                if (fontSize != null)
                {
                    dialog.FontSize = (double)fontSize;
                }

                return dialog.ShowAsDialog(msg);
            });
        }
        public static bool? ShowAsYesNo(string title, string message, Dispatcher dispatcher = null)
        {
            if(dispatcher == null) dispatcher = Application.Current.Dispatcher;

            if (dispatcher == null) throw new Exception("Application.Current.Dispatcher is null");

            var msg = new MessageViewModel(title, message);

            return dispatcher.Invoke(() =>
            {
                // The nested initializers change the existing named buttons after
                // InitializeComponent: NoBtn becomes visible and OkBtn reads Yes.
                var dialog = new MessageWindow() { NoBtn = {Visibility = Visibility.Visible}, OkBtn = {Content="Yes" }};
                
                return dialog.ShowAsDialog(msg);
            });

        }

    }
}
