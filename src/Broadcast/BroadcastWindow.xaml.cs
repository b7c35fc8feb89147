/*
 * Code-behind for the broadcast dialog: the Start button runs the callback supplied by
 * BroadcastViewModel and then closes the dialog if broadcasting is not active, while the channel
 * link opens in the system's default handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using System.Threading.Tasks;

namespace LiveView.Logic.Broadcast
{
    public partial class BroadcastWindow : MetroWindow
    {
        private readonly Func<Task> _onStartClick;

        public BroadcastWindow(Func<Task> onStartClick)
        {
            InitializeComponent();
            _onStartClick = onStartClick;
        }

        private async void Start_OnClick(object sender, RoutedEventArgs e)
        {
            // The button is disabled while the callback runs so a second click cannot start or
            // stop twice; finally re-enables it even if the callback throws.
            StartButton.IsEnabled = false;
            try
            {
                await _onStartClick?.Invoke();
                // Closing only when not broadcasting keeps the dialog open after a successful
                // start; DataContext must be a BroadcastViewModel here.
                if (!((BroadcastViewModel) DataContext).IsBroadcasting)
                {
                    Close();
                }
            }
            finally
            {
                StartButton.IsEnabled = true;
            }
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link with the shell's default handler; marking the event handled stops
            // WPF's own navigation.
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
