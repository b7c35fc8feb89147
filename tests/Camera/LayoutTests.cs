/*
 * Tests of the live-view layout maths: fitting or filling the view with the frame, centred, and
 * the scale bar's step for a view width.
 */
using System.Drawing;
using LiveView.Logic.Camera.Positioning;
using LiveView.Logic.Scale;
using Xunit;

namespace LiveView.Tests.Camera
{
    public class LayoutTests
    {
        /// <summary>
        /// A 2000x1000 frame in a 1000x800 view: Fit shows all of it with bars above and below,
        /// Fill covers the view and lets the sides fall outside.
        /// </summary>
        [Theory]
        [InlineData(PictureMode.Fit, 2f, 1000, 500, 0, 150)]
        [InlineData(PictureMode.Fill, 1.25f, 1600, 800, -300, 0)]
        public void FrameIsScaledProportionallyAndCentred(PictureMode mode, float scale, int width, int height,
            int offsetX, int offsetY)
        {
            var data = new ProportionalScalingStrategy().GetPositioningData(new Size(2000, 1000), new Size(1000, 800), mode);

            Assert.Equal(scale, data.Scale);
            Assert.Equal(new Size(width, height), new Size(data.ScaledWidth, data.ScaledHeight));
            Assert.Equal(new Point(offsetX, offsetY), new Point(data.OffsetX, data.OffsetY));
        }

        [Fact]
        public void ChangedFrameSizeOrPictureMode_IsNotAnsweredFromTheCache()
        {
            var strategy = new ProportionalScalingStrategy();
            strategy.GetPositioningData(new Size(2000, 1000), new Size(1000, 800), PictureMode.Fit);

            Assert.Equal(1.25f, strategy.GetPositioningData(new Size(2000, 1000), new Size(1000, 800), PictureMode.Fill).Scale);
            Assert.Equal(2.5f, strategy.GetPositioningData(new Size(4000, 2000), new Size(1000, 800), PictureMode.Fill).Scale);
        }

        /// <summary>
        /// A quarter of 800 px at 0.5 µm is 100 µm, a step; a quarter of 3000 px at 1 µm is 750 µm,
        /// as near 500 as 1000, and the tie goes to the larger step.
        /// </summary>
        [Theory]
        [InlineData(0.5, 800, 100, 200)]
        [InlineData(1.0, 3000, 1000, 1000)]
        public void ScaleBarTakesTheStepNearestAQuarterOfTheViewWidth(double micronsPerPixel, int viewWidth,
            int microns, int pixels)
        {
            var size = ScaleBarSizer.GetBestSize(micronsPerPixel, viewWidth);

            Assert.Equal(microns, size.Microns);
            Assert.Equal(pixels, size.Pixels);
        }
    }
}
