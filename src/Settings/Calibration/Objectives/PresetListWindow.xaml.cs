/*
 * Closes the preset list window with a positive dialog result when Next is clicked.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace LiveView.Logic.Settings.Calibration.Objectives
{
    public partial class PresetListWindow
    {
        public PresetListWindow()
        {
            InitializeComponent();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
