using System.Diagnostics;
using System.Windows;
using LiveView.Infrastructure.Controls;
using MahApps.Metro.Controls;

namespace LiveView.Logic.Updating
{
    public partial class UpdateCompletedWindow : MetroWindow
    {
        public UpdateCompletedWindow()
        {
            InitializeComponent();

            Loaded += UpdateCompletedWindow_Loaded;
        }

        public static void ShowIfNeeded()
        {
            if (AppSettings.Get(s => s.UpdateNotificationRequired))
            {
                DialogHelper.ShowAsDialog(new UpdateCompletedWindow());
            }
        }

        private void UpdateCompletedWindow_Loaded(object sender, RoutedEventArgs e)
        {
            VersionRun.Text = AppSettings.Get(s => s.Version);

            AppSettings.Set(s => s.UpdateNotificationRequired = false);
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.vendor.example/liveview-whats-new/");
        }
    }
}
