/*
 * A developer diagnostics window. Once loaded, it shows the current brightness, proportional
 * exposure, exposure, gain, white level deviation and broadcast interval, then keeps them current
 * from EventBus streams delivered on the UI thread, and counts frames to show FPS. Its buttons
 * open the data folder, or swap the colour adjustment view for the exposure/brightness chart.
 * Closing cancels chart drawing, disposes every subscription and saves the camera settings, so the
 * subscriptions made in OnLoaded must exist by then.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using LiveView.Logic.Brightness;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Settings.Calibration.Intensity;
using LiveView.Logic.Settings.ColorAdjustment;
using MahApps.Metro.Controls;

namespace LiveView.Developer
{
    public partial class DeveloperWindow : MetroWindow
    {
        private IDisposable _broadcastIntervalChangedSub;
        private IDisposable _brightnessChangedSub;
        private IDisposable _wbChangedSub;
        private IDisposable _frameSub;
        /// <summary>
        /// Frame count and start time of the current FPS window. Both reset whenever a reading is
        /// shown, and the first window starts at construction rather than at the first frame.
        /// </summary>
        private int _framesCount;
        private DateTime _framesCounterStartedAt = DateTime.UtcNow;
        /// <summary>
        /// Passed to chart drawing and cancelled on closing, so that drawing stops with the window.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        public DeveloperWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;

        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // ObserveOnDispatcher captures the dispatcher that is current at subscription time.
            // That is the UI thread here, because Loaded runs on it, so the handlers can set the
            // text blocks directly.
            _broadcastIntervalChangedSub = EventBus.Instance.BroadcastIntervalChanged
                .ObserveOnDispatcher()
                .Subscribe(OnBroadcastIntervalChanged);

            // The fields are filled now because the event streams only report later changes.
            brightnessTextBlock.Text = BrightnessMonitor.Instance.CurrentBrightness.ToString("0.####");
            proportionalExposureTextBlock.Text = IntensityCalibrator.GetProportionalExposure(CameraSettings.Current.Exposure,
                CameraSettings.Current.Gain).ToString("0.##");
            exposureTextBlock.Text = CameraSettings.Current.Exposure.ToString();
            gainTextBlock.Text = CameraSettings.Current.Gain.ToString();
            wbTextBlock.Text = BrightnessMonitor.Instance.WhiteLevelDeviation.ToString("0.####");

            _brightnessChangedSub = EventBus.Instance.BrightnessChanged
                .ObserveOnDispatcher()
                .Subscribe(UpdateBrightness);
            _wbChangedSub = EventBus.Instance.WhiteLevelChanged
                .ObserveOnDispatcher()
                .Subscribe(UpdateWhiteBalance);

            _frameSub = EventBus.Instance.LastFrameUpdated
                .ObserveOnDispatcher()
                .Subscribe(CountFps);

            var colorAdjustmentViewModel = new ColorAdjustmentViewModel();
            ColorAdjustmentView.DataContext = colorAdjustmentViewModel;
        }

        private void UpdateBrightness(BrightnessChangedArgs arg)
        {
            brightnessTextBlock.Text = arg.NewValue.ToString("0.####");
            // Exposure and gain are read again from CameraSettings on every brightness change
            // rather than taken from the event.
            proportionalExposureTextBlock.Text = IntensityCalibrator.GetProportionalExposure(CameraSettings.Current.Exposure, CameraSettings.Current.Gain).ToString("0.##");
            exposureTextBlock.Text = CameraSettings.Current.Exposure.ToString();
            gainTextBlock.Text = CameraSettings.Current.Gain.ToString();
        }

        private void UpdateWhiteBalance(double whiteLevelDeviation)
        {
            wbTextBlock.Text = whiteLevelDeviation.ToString("0.####");
        }

        private void CountFps(System.Reactive.Unit _)
        {
            _framesCount++;

            // Example: 16 frames counted 520 ms after the window started give 16 * 1000 / 520 ≈
            // 30.8, which is shown as 30.8. The fps value is computed on every frame but displayed
            // only once more than 500 ms have passed, so the elapsed time is never zero for a
            // shown value.
            var elapsedMilliseconds = DateTime.UtcNow.Subtract(_framesCounterStartedAt).TotalMilliseconds;
            var fps = _framesCount * 1000 / elapsedMilliseconds;

            if (elapsedMilliseconds > 500)
            {
                _framesCount = 0;
                _framesCounterStartedAt = DateTime.UtcNow;
                fpsTextBlock.Text = fps.ToString("0.0");
            }
        }

        private void OnBroadcastIntervalChanged(int interval)
        {
            BroadcastIntervalTextBlock.Text = interval.ToString();
        }

        private void OpenDataFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Expands environment variables in the AppDataLocation app setting and hands the
            // resulting path to the shell to open.
            Process.Start(Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["AppDataLocation"]));
        }

        private void DrawExposureBrightnessChart_OnClick(object sender, RoutedEventArgs e)
        {
            ColorAdjustmentView.Visibility = Visibility.Collapsed;
            ExposureBrightnessChartView.Visibility = Visibility.Visible;
            ExposureBrightnessChartView.DrawChart(_cts.Token);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancellation comes first so that chart drawing stops before the subscriptions are
            // torn down.
            _cts.Cancel();
            _broadcastIntervalChangedSub.Dispose();
            _brightnessChangedSub.Dispose();
            _wbChangedSub.Dispose();
            _frameSub.Dispose();
            CameraSettings.SaveCurrent();

            base.OnClosing(e);
        }
    }
}
