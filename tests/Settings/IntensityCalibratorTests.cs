/*
 * Tests of the intensity calibrator on the simulated camera: a run ends in the target band, a
 * reading already in the band changes nothing, and proportional exposure is written as exposure up
 * to its cap, then gain up to its cap.
 */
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
        [InlineData(300d, 150d)]
        [InlineData(5000d, 100d)]
        public async Task CalibrationOnSimulatedCameraEndsInTargetBand(double startExposure, double target)
        {
            await IntensityCalibrator.Instance.SetExposure(startExposure);
            Assert.True(SimulatedCameraFixture.WaitUntil(
                () => OffTarget(BrightnessMonitor.Instance.CurrentBrightness, target), 3000));

            await IntensityCalibrator.Instance.Calibrate(target);

            Assert.InRange(BrightnessMonitor.Instance.CurrentBrightness, target - 10, target + 10);
            Assert.False(IntensityCalibrator.IsRunning);
        }

        [Fact]
        public async Task ReadingAlreadyWithinTenOfTargetChangesNothing()
        {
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
            await IntensityCalibrator.Instance.SetExposure(proportional);

            Assert.Equal(exposure, CameraSettings.Current.Exposure);
            Assert.Equal(gain, CameraSettings.Current.Gain);
        }

        private static bool OffTarget(double brightness, double target) => brightness > 0 && System.Math.Abs(brightness - target) > 10;
    }
}
