/*
 * Builds an exposure-to-brightness curve by stepping the camera through a fixed list of exposures
 * and reading BrightnessMonitor after each step. The sweep runs on a background task, hands the
 * finished arrays to ChartBox and asks the dispatcher to repaint it. The camera is returned to its
 * starting exposure whatever happens. The hosted chart control is disposed once, when this view is
 * unloaded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LiveView.Logic.Brightness;
using LiveView.Logic.Camera;
using LiveView.Logic.Settings.Calibration.Intensity;

namespace LiveView.Logic.Settings.ExposureBrightnessChart
{
    /// <summary>
    /// Interaction logic for ExposureBrightnessChartView.xaml
    /// </summary>
    public partial class ExposureBrightnessChartView : UserControl
    {
        public ExposureBrightnessChartView()
        {
            InitializeComponent();
            Unloaded += ExposureBrightnessChartView_Unloaded;
        }

        private void ExposureBrightnessChartView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first, so a second Unloaded cannot dispose ChartBox again.
            Unloaded -= ExposureBrightnessChartView_Unloaded;
            ChartBox.Dispose();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        public void DrawChart(System.Threading.CancellationToken cancellationToken)
        {
            // Captured before any exposure changes so the finally block can restore it.
            var initialExposure = IntensityCalibrator.GetProportionalExposure(CameraSettings.Current.Exposure,
                CameraSettings.Current.Gain);
            // Held for the whole sweep and released only in the finally block below.
            var intensityLockerDisabler = IntensityLocker.Instance.DisableForScope(typeof(ExposureBrightnessChartView) + ".DrawChart");
            // Ascending values from 2000 to 150000, the same range as the chart's fixed X axis.
            double[] exposureValues = new[]
            {
                2000.00d, 2500.00d, 3000.00d, 3500.00d, 4000.00d, 4500.00d, 5000.00d, 5500.00d, 6000.00d, 6500.00d,
                7000.00d, 7500.00d,
                8000.00d, 8500.00d,
                8600.00d, 8700.00d, 8800.00d, 8900.00d,
                9000.00d, 9100.00d, 9200.00d, 9300.00d,
                9400.00d, 9500.00d, 9600.00d, 9700.00d,
                9800.00d, 9900.00d,
                10000.00d, 10100.00d, 10200.00d, 10300.00d, 10400.00d, 10500.00d, 10600.00d, 10700.00d, 10800.00d,
                10900.00d,
                11000.00d, 11100.00d,11200.00d,11300.00d,11400.00d,11500.00d,11600.00d,11700.00d,11800.00d,11900.00d,
                12000.00d, 12100.00d,12200.00d,12300.00d,12400.00d,12500.00d,12600.00d,12700.00d,12800.00d,12900.00d,
                13000.00d, 13100.00d,13200.00d,13300.00d,13400.00d,13500.00d,13600.00d,13700.00d,13800.00d,13900.00d,
                14000.00d, 14100.00d,14200.00d,14300.00d,14400.00d,14500.00d,14600.00d,14700.00d,14800.00d,14900.00d,
                15000.00d, 15100.00d,15200.00d,15300.00d,15400.00d,15500.00d,15600.00d,15700.00d,15800.00d,15900.00d,
                16000.00d, 16200.00d, 16400.00d, 16600.00d, 16800.00d, 17000.00d,
                18000.00d, 19000.00d, 20000.00d,
                21000.00d, 22000.00d, 23000.00d, 24000.00d, 25000.00d, 26000.00d, 27000.00d, 28000.00d, 29000.00d,
                30000.00d,
                40000.00d,
                45000.00d, 46000.00d, 47000.00d, 48000.00d, 49000.00d, 50000.00d, 51000.00d, 52000.00d, 53000.00d, 54000.00d, 55000.00d, 56000.00d, 57000.00d, 58000.00d, 59000.00d,
                60000.00d,
                70000.00d, 72000.00d, 74000.00d, 76000.00d, 78000.00d, 80000.00d,
                100000.00d,
                150000.00d
            };
            var brightnessValues = new List<double>();

            // The async lambda makes StartNew return a Task of Task, so DrawChart returns at once
            // while the sweep continues. The task always starts, so an already cancelled token
            // still reaches the finally block.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    foreach (var exposure in exposureValues)
                    {
                        // Checked before each step; returning here skips drawing but still runs
                        // the finally block.
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        await IntensityCalibrator.Instance.SetExposure(exposure, cancellationToken);
                        // Each reading is taken after the awaited exposure change, so
                        // brightnessValues[i] pairs with exposureValues[i].
                        brightnessValues.Add(BrightnessMonitor.Instance.CurrentBrightness);
                    }
                    // Reached only after the full sweep, so both arrays have the same length. The
                    // chart is changed and repainted on the UI dispatcher because this code runs
                    // on a pool thread.
                    await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                    {
                        ChartBox.DrawChart(exposureValues, brightnessValues.ToArray());
                        ChartBox.Refresh();
                    }));
                }
                finally
                {
                    // Restores the exposure even after cancellation or an exception; this wait
                    // cannot be cancelled, and the locker is re-enabled even if restoring fails.
                    try
                    {
                        await IntensityCalibrator.Instance.SetExposure(initialExposure, System.Threading.CancellationToken.None);
                    }
                    finally
                    {
                        intensityLockerDisabler.Dispose();
                    }
                }
            });
        }
    }
}
