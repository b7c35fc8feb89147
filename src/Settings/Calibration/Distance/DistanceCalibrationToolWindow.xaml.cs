/*
 * Dialog for entering the known distance. It focuses the number field on activation, closes with
 * true on Accept, and closes with false plus a Retry flag on Retry.
 */
using System;
using System.Windows;
using MahApps.Metro.Controls;

namespace LiveView.Logic.Settings.Calibration.Distance
{
    public partial class DistanceCalibrationToolWindow : MetroWindow
    {
        public bool Retry { get; set; }

        public DistanceCalibrationToolWindow()
        {
            InitializeComponent();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Runs on every activation, so returning to the window puts focus back on the number
            // field.
            NumericUpDown.Focus();
        }

        private void Retry_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            // Retry and a plain close both give a false result; this flag lets the caller tell
            // them apart.
            Retry = true;
            Close();
        }

        private void Accept_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
