/*
 * A MahApps Metro window for the white balance step that only loads its XAML layout.
 */
using MahApps.Metro.Controls;

namespace LiveView.Logic.Settings.Calibration.WhiteBalance
{
    public partial class WhiteBalanceCalibrationWindow : MetroWindow
    {
        public WhiteBalanceCalibrationWindow()
        {
            InitializeComponent();
        }
    }
}
