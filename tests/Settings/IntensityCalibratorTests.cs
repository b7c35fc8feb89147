/*
 * Tests of the intensity calibrator on the simulated camera: a run ends in the target band (a
 * target above 250 is lowered to 250), a reading already in the band changes nothing, proportional
 * exposure is written as exposure up to its cap, then gain up to its cap, and an exposure write
 * given its own token (as the exposure chart does) is not stopped by a cancelled calibration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LiveView.Logic.Brightness;
using LiveView.Logic.Camera;
using LiveView.Logic.Settings.Calibration.Intensity;
using Xunit;

namespace LiveView.Tests.Settings
{
    [Collection("Camera")]
    public class IntensityCalibratorTests : IClassFixture<SimulatedCameraFixture>
    {
        [Theory]
        [InlineData(300d, 150d, 150d)]
        [InlineData(5000d, 100d, 100d)]
        [InlineData(300d, 600d, 250d)]
        public async Task CalibrationOnSimulatedCameraEndsInTargetBand(double startExposure, double target, double band)
        {
            await IntensityCalibrator.Instance.SetExposure(startExposure, CancellationToken.None);
            SimulatedCameraFixture.Settle();
            Assert.True(Math.Abs(BrightnessMonitor.Instance.CurrentBrightness - band) > 10);

            await IntensityCalibrator.Instance.Calibrate(target);

            Assert.InRange(BrightnessMonitor.Instance.CurrentBrightness, band - 10, band + 10);
            Assert.False(IntensityCalibrator.IsRunning);
        }

        [Fact]
        public async Task ReadingAlreadyWithinTenOfTargetChangesNothing()
        {
            await IntensityCalibrator.Instance.SetExposure(1000, CancellationToken.None);
            SimulatedCameraFixture.Settle();
            var before = (CameraSettings.Current.Exposure, CameraSettings.Current.Gain);

            await IntensityCalibrator.Instance.Calibrate(BrightnessMonitor.Instance.CurrentBrightness + 5);

            Assert.Equal(before, (CameraSettings.Current.Exposure, CameraSettings.Current.Gain));
        }

        /// <summary>
        /// The simulated camera reports exposure up to 1e6 and gain up to 24; the calibrator caps
        /// them at 20000 and 20, and CameraSettings keeps exposure at 100 or above.
        /// </summary>
        [Theory]
        [InlineData(15000d, 15000d, 0d)]
        [InlineData(40000d, 20000d, 6.1)]
        [InlineData(1e7, 20000d, 20d)]
        [InlineData(50d, 100d, 0d)]
        public async Task ProportionalExposureIsSplitIntoExposureThenGainWithinCaps(double proportional, double exposure, double gain)
        {
            await IntensityCalibrator.Instance.SetExposure(proportional, CancellationToken.None);

            Assert.Equal(exposure, CameraSettings.Current.Exposure);
            Assert.Equal(gain, CameraSettings.Current.Gain);
        }

        [Fact]
        public async Task ExposureWriteWithItsOwnTokenIsNotStoppedByACancelledCalibration()
        {
            await IntensityCalibrator.Instance.SetExposure(1000, CancellationToken.None);
            SimulatedCameraFixture.Settle();
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            await IntensityCalibrator.Instance.Calibrate(BrightnessMonitor.Instance.CurrentBrightness + 100, cancelled.Token);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => IntensityCalibrator.Instance.SetExposure(2000));
            await IntensityCalibrator.Instance.SetExposure(3000, new CancellationTokenSource().Token);

            Assert.Equal(3000, CameraSettings.Current.Exposure);
        }
    }
}
