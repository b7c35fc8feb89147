/*
 * Connects the simulated camera through FrameSource with a licence manager that accepts it, starts
 * the brightness monitor and the intensity calibrator over it, and waits for the first measured
 * frame; disconnects on dispose.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Basler.Pylon;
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
            WaitUntil(() => BrightnessMonitor.Instance.CurrentBrightness > 0, 5000);
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < timeoutMs)
                Thread.Sleep(20);
            return condition();
        }

        public void Dispose()
        {
            FrameSource.Disconnect();
        }
    }
}
