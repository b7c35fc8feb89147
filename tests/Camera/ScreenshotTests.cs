/*
 * Tests of saving a screenshot with measurements: the latest frame of the simulated camera, with
 * the active length measurement and the scale bar drawn on it as SlideViewController does, written
 * as JPEG as ScreenshotViewModel does (both hold WPF types, so their steps are followed here).
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using LiveView.Infrastructure.Extensions;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Scale;
using LiveView.Tests.Tools;
using Xunit;

namespace LiveView.Tests.Camera
{
    [Collection("Camera")]
    public class ScreenshotTests
    {
        [Fact]
        public void ScreenshotWithMeasurementsIsSavedAtTheFrameSize()
        {
            var bus = EventBus.Instance;
            var tools = new TestToolManager();
            var scaleBar = new ScaleBar();
            bus.ScaleChanged.OnNext(new ScaleChangedArgs(1));
            var source = FrameSourceTests.NewFrameSource(true);
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            Assert.Equal(ConnectResult.Ok, source.Connect());
            try
            {
                Assert.True(FrameSourceTests.WaitForFrames(1));
                tools.Activate(tools.LengthTool);
                MeasureToolTests.Mouse(bus.SlideViewMouseDown, 50, 50);
                MeasureToolTests.Mouse(bus.SlideViewMouseMove, 250, 50);
                MeasureToolTests.Mouse(bus.SlideViewMouseDown, 250, 50);

                // As GetLastFrameWithMeasurements with the view at half the frame's size, that is
                // two frame pixels a view pixel. SlideViewController itself holds WPF types that
                // Mono can't load, so its frame copy is taken the same way here.
                const float frameScale = 2;
                using (var frame = (Bitmap)LastFrameManager.Instance.Get(nameof(SlideViewController.GetLastFrame)).Clone())
                using (var parameters = new EncoderParameters(1))
                {
                    using (var g = Graphics.FromImage(frame))
                    {
                        tools.ActiveTool.Draw(g, frameScale);
                        scaleBar.Redraw(g, frame.Size, frameScale);
                    }

                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
                    frame.Save(path, BitmapExtensions.JpegEncoder, parameters);
                }

                using (var saved = new Bitmap(path))
                {
                    Assert.Equal(LastFrameManager.Instance.GetSize(), saved.Size);
                    // View point (100, 50) lies on the measured line, drawn in the tools' blue.
                    var onLine = saved.GetPixel(200, 100);
                    Assert.True(onLine.B - onLine.R > 60, $"No measurement line at (200, 100): {onLine}");
                }
            }
            finally
            {
                tools.DeactivateCurrentTool();
                source.Disconnect();
                File.Delete(path);
            }
        }
    }
}
