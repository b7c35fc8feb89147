/*
 * An About box that shows the entry assembly's version once the window has loaded.
 */
using System.Windows;
using MahApps.Metro.Controls;
namespace LiveView.About
{
    public partial class AboutWindow : MetroWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The version is read from the entry assembly, which is the started executable, and
            // not necessarily from the assembly holding this class.
            var version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            VersionRun.Text = $"Version {version}";
        }
    }
}
