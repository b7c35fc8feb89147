/*
 * Tests of the white-balance measurement. The calibration cycle itself waits for frames through
 * ObserveOnDispatcher, which Mono does not implement, so the measurement it repeats is tested on a
 * known picture: the white patch leaves its outlying pixels out, and the colour spread is the sum
 * of squared distances of the channel means from their mean.
 */
using System.Drawing;
using System.Reflection;
using Emgu.CV;
using Emgu.CV.Structure;
using LiveView.Logic.Settings.Calibration.WhiteBalance;
using Xunit;

namespace LiveView.Tests.Settings
{
    public class WhiteBalanceTests
    {
        private const BindingFlags PrivateStatic = BindingFlags.NonPublic | BindingFlags.Static;

        [Fact]
        public void WhitePatchMeasurementLeavesOutliersOutAndScoresColourSpread()
        {
            using (var image = new Image<Bgr, byte>(3, 3))
            {
                for (var row = 0; row < 3; row++)
                    for (var col = 0; col < 3; col++)
                    {
                        var outlier = row == 1 && col == 1;
                        image.Data[row, col, 0] = (byte) (outlier ? 0 : 100);
                        image.Data[row, col, 1] = (byte) (outlier ? 0 : 110);
                        image.Data[row, col, 2] = (byte) (outlier ? 250 : 120);
                    }

                var getWhitePoints = typeof(WhiteBalanceCalibrator).GetMethod("GetWhitePoints", PrivateStatic);
                var getMaxBrightness = typeof(WhiteBalanceCalibrator).GetMethod("GetMaxBrightness", PrivateStatic, null,
                    new[] { typeof(Image<Bgr, byte>), typeof(Image<Gray, byte>), typeof(double).MakeByRefType(),
                        typeof(Bgr).MakeByRefType(), typeof(double).MakeByRefType() }, null);

                using (var mask = (Image<Gray, byte>) getWhitePoints.Invoke(null, new object[] { image, new Rectangle(0, 0, 3, 3) }))
                {
                    var args = new object[] { image, mask, null, null, null };
                    getMaxBrightness.Invoke(null, args);

                    Assert.Equal(250d, (double) args[2]);
                    var mean = (Bgr) args[3];
                    Assert.Equal(new[] { 100d, 110d, 120d }, new[] { mean.Blue, mean.Green, mean.Red });
                    Assert.Equal(200d, (double) args[4], 6);
                }
            }
        }
    }
}
