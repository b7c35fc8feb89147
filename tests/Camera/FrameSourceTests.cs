/*
 * Tests of connecting the simulated camera through FrameSource, as the composition root builds it:
 * frames reach LastFrameManager and the brightness monitor, a refused licence connects nothing,
 * open errors map to connect results and camera settings are clamped to the parameters' ranges.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using Basler.Pylon;
using LiveView.Logic.Brightness;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Tests.Support;
using Xunit;

namespace LiveView.Tests.Camera
{
    [Collection("Camera")]
    public class FrameSourceTests : IDisposable
    {
        private readonly double[] _savedSettings;

        public FrameSourceTests()
        {
            var s = CameraSettings.Current;
            _savedSettings = new[] { s.Blue, s.Green, s.Red, s.Exposure, s.Gain };
        }

        public void Dispose()
        {
            var s = CameraSettings.Current;
            (s.Blue, s.Green, s.Red, s.Exposure, s.Gain) =
                (_savedSettings[0], _savedSettings[1], _savedSettings[2], _savedSettings[3], _savedSettings[4]);
        }

        internal static FrameSource NewFrameSource(bool licenceValid) =>
            new FrameSource(new TestLicenseManager(licenceValid), () => new Basler.Pylon.Camera());

        [Fact]
        public void ConnectedCameraDeliversFramesOfItsSizeWhoseBrightnessRisesWithExposure()
        {
            var s = CameraSettings.Current;
            (s.Blue, s.Green, s.Red, s.Gain) = (1.5, 1.5, 1.5, 0);
            BrightnessMonitor.Initialize();
            var sensorSize = SensorSize();
            var source = NewFrameSource(true);

            Assert.Equal(ConnectResult.Ok, source.Connect());
            try
            {
                Assert.True(WaitForFrames(2));
                Assert.Equal(sensorSize, LastFrameManager.Instance.Get(nameof(FrameSourceTests)).Size);

                var dim = BrightnessAt(400);
                var bright = BrightnessAt(800);
                Assert.InRange(dim, 1, bright - 20);

                // The monitor keeps its last reading; leave one taken at the restored settings for
                // the tests that follow.
                Dispose();
                BrightnessAt(CameraSettings.Current.Exposure);
            }
            finally
            {
                source.Disconnect();
            }
        }

        [Fact]
        public void RefusedLicenceConnectsNothingAndDeliversNoFrames()
        {
            LicenseCheckingResult checkedLicence = null;
            var frames = 0;
            using (EventBus.Instance.LicenseChecked.Subscribe(r => checkedLicence = r))
            using (EventBus.Instance.LastFrameUpdated.Subscribe(_ => Interlocked.Increment(ref frames)))
            {
                var result = NewFrameSource(false).Connect();
                Thread.Sleep(300);

                // The refusal notice is a WPF window. Where WPF can't load (Mono), showing it
                // throws and Connect ends in its configuration-failure branch, which also tears the
                // camera down; under WPF the result is NoValidLicense.
                Assert.Contains(result, new[] { ConnectResult.NoValidLicense, ConnectResult.ConfigureError });
                Assert.False(checkedLicence.IsLicenseValid);
                Assert.Equal(0, frames);
            }
        }

        [Theory]
        [InlineData(typeof(InvalidOperationException), "No device found.", ConnectResult.CameraNotFound)]
        [InlineData(typeof(SEHException), "External component has thrown an exception.", ConnectResult.CameraNotFound)]
        [InlineData(typeof(Exception), "Open failed. The device requires an USB 3.0 compatible port.", ConnectResult.Usb30Required)]
        [InlineData(typeof(Exception), "Device is exclusively opened by another client.", ConnectResult.DeviceOpenedByAnotherClient)]
        [InlineData(typeof(Exception), "Timeout.", ConnectResult.CameraNotFound)]
        public void OpenErrorsMapToConnectResults(Type errorType, string message, ConnectResult expected)
        {
            var error = (Exception)Activator.CreateInstance(errorType, message);
            var source = new FrameSource(new TestLicenseManager(true), () => new CameraFailingToOpen(error));

            Assert.Equal(expected, source.Connect());
        }

        /// <summary>
        /// The simulated camera's gain runs from 0 to 24 with no increment and its exposure time
        /// from 20 µs in steps of 1 µs.
        /// </summary>
        [Theory]
        [InlineData(true, 30d, 24d)]
        [InlineData(true, -5d, 0d)]
        [InlineData(false, 1234.7, 1234d)]
        public void SettingsAreWrittenClampedToTheParameterRange(bool gain, double value, double written)
        {
            if (gain)
            {
                CameraSettings.Current.Gain = value;
            }
            else
            {
                CameraSettings.Current.Exposure = value;
            }

            var source = NewFrameSource(true);
            Assert.Equal(ConnectResult.Ok, source.Connect());
            try
            {
                Assert.Equal(written, source.GetFloatParam(gain ? PLUsbCamera.Gain : PLUsbCamera.ExposureTime).GetValue());
            }
            finally
            {
                source.Disconnect();
            }
        }

        internal static bool WaitForFrames(int count)
        {
            using (var frames = new SemaphoreSlim(0))
            {
                using (EventBus.Instance.LastFrameUpdated.Subscribe(_ => frames.Release()))
                {
                    for (var i = 0; i < count; i++)
                    {
                        if (!frames.Wait(5000))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A new exposure reaches the camera after the next frame; the monitor measures the frames
        /// after that on a thread of its own.
        /// </summary>
        private static double BrightnessAt(double exposure)
        {
            CameraSettings.Current.Exposure = exposure;
            Assert.True(WaitForFrames(4));
            Thread.Sleep(300);
            return BrightnessMonitor.Instance.CurrentBrightness;
        }

        private static Size SensorSize()
        {
            using (var camera = new Basler.Pylon.Camera())
            {
                camera.Open();
                return new Size((int)camera.Parameters[PLUsbCamera.Width].GetMaximum(),
                    (int)camera.Parameters[PLUsbCamera.Height].GetMaximum());
            }
        }

        private sealed class CameraFailingToOpen : ICamera
        {
            private readonly Exception _error;

            public CameraFailingToOpen(Exception error)
            {
                _error = error;
            }

            public event EventHandler<EventArgs> CameraOpened { add { } remove { } }
            public event EventHandler<EventArgs> ConnectionLost { add { } remove { } }
            public bool IsOpen => false;
            public IParameterCollection Parameters => throw new InvalidOperationException();
            public IStreamGrabber StreamGrabber => throw new InvalidOperationException();
            public ICamera Open() => throw _error;
            public void Close() { }
            public void Dispose() { }
        }
    }
}
