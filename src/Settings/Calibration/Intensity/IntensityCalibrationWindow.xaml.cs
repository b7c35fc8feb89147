/*
 * Closes the calibration window with a positive result when the user asks to calibrate distance.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace LiveView.Logic.Settings.Calibration.Intensity
{
    public partial class IntensityCalibrationWindow : MetroWindow
    {
        public IntensityCalibrationWindow()
        {
            InitializeComponent();
        }

        private void CalibrateDistance_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
