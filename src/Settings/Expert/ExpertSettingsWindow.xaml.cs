/*
 * Hosts the colour adjustment view in a dialog whose DataContext is a fresh
 * ColorAdjustmentViewModel, created on the first Loaded event. OK saves the current camera
 * settings, and Cancel calls UseAppSettings on the current settings; both then close the window.
 */
using System.Windows;
using LiveView.Logic.Camera;
using LiveView.Logic.Settings.ColorAdjustment;

namespace LiveView.Logic.Settings.Expert
{
    /// <summary>
    /// Interaction logic for ExpertSettingsWindow.xaml
    /// </summary>
    public partial class ExpertSettingsWindow
    {
        public ExpertSettingsWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewModel = new ColorAdjustmentViewModel();
            ColorAdjustmentView.DataContext = viewModel;
            // Detaching the handler means later Loaded events do not replace the view model.
            Loaded -= OnLoaded;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            CameraSettings.SaveCurrent();
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            CameraSettings.Current.UseAppSettings();
            Close();
        }
    }
}
