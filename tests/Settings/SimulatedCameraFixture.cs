/*
 * Connects the simulated camera through FrameSource with a licence manager that accepts it, starts
 * the brightness monitor and the intensity calibrator over it, and waits for a settled brightness
 * reading; disconnects on dispose.
 */
using System;
using System.Diagnostics;
using System.Threading;
using LiveView.Logic.Brightness;
using LiveView.Logic.Camera;
using LiveView.Logic.Settings.Calibration.Intensity;
using LiveView.Tests.Support;

namespace LiveView.Tests.Settings
{
    public class SimulatedCameraFixture : IDisposable
    {
        public FrameSource FrameSource { get; }

        public SimulatedCameraFixture()
        {
            _ = CameraSettings.Current;
            FrameSource = new FrameSource(new TestLicenseManager(valid: true), () => new Basler.Pylon.Camera());
            var result = FrameSource.Connect();
            if (result != ConnectResult.Ok)
                throw new InvalidOperationException("Simulated camera did not connect: " + result);
            BrightnessMonitor.Initialize();
            IntensityCalibrator.Initialize(FrameSource);
            Settle();
        }

        /// <summary>
        /// Waits until the brightness reading is above 0 and has not changed for 300 ms, so it
        /// belongs to the camera's present settings.
        /// </summary>
        public static void Settle()
        {
            var last = double.NaN;
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(300);
                var now = BrightnessMonitor.Instance.CurrentBrightness;
                if (now > 0 && now == last)
                    return;
                last = now;
            }
        }

        public void Dispose()
        {
            FrameSource.Disconnect();
        }
    }
}
