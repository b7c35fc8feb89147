/*
 * Tests of the live histogram: the per-channel histograms of a known picture, built as the colour
 * adjustment view builds them, are drawn by CustomHistogramBox with the right counts per channel.
 * CustomHistogramBox is a WinForms control, so this needs a display (Xvfb).
 */
using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using LiveView.Logic.Settings.ColorAdjustment;
using Xunit;
using ZedGraph;

namespace LiveView.Tests.Settings
{
    public class HistogramTests
    {
        [Fact]
        public void HistogramOfKnownPictureHasRightCountsPerChannel()
        {
            // Four pixels, each given as (B, G, R).
            var pixels = new[,] { { 10, 100, 200 }, { 10, 100, 10 }, { 10, 200, 10 }, { 100, 200, 10 } };
            using (var image = new Image<Bgr, byte>(2, 2))
            using (var box = new CustomHistogramBox())
            using (var builder = new DenseHistogram(256, new RangeF(0f, 256f)))
            {
                for (var i = 0; i < 4; i++)
                    for (var c = 0; c < 3; c++)
                        image.Data[i / 2, i % 2, c] = (byte) pixels[i, c];

                var colors = new[] { Color.Blue, Color.Green, Color.Red };
                box.ClearHistogram();
                for (var c = 0; c < 3; c++)
                {
                    var hist = new Mat();
                    using (Image<Gray, byte> channel = image[c])
                    {
                        builder.Calculate(new[] { channel }, false, null);
                        builder.CopyTo(hist);
                    }
                    box.AddHistogram(colors[c], hist, 256, new[] { 0f, 255f });
                    hist.Dispose();
                }
                box.Refresh();

                var curves = ((ZedGraphControl) box.Controls[0]).MasterPane[0].CurveList;
                Assert.Equal(3, curves.Count);
                for (var c = 0; c < 3; c++)
                {
                    var counts = Enumerable.Range(0, curves[c].Points.Count).Select(i => curves[c].Points[i].Y).ToArray();
                    var expected = new double[256];
                    for (var i = 0; i < 4; i++)
                        expected[pixels[i, c]]++;
                    Assert.Equal(expected, counts);
                }
            }
        }
    }
}
