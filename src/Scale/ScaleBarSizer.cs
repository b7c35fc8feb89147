/*
 * Picks the 25–1000 micron step nearest a quarter of the view width and converts it to a whole
 * pixel length.
 */
using System;
using System.Linq;
using LiveView.Logic.Scale;

namespace LiveView.Logic.Scale
{
    public class ScaleBarSize
    {
        public int Pixels { get; }
        public int Microns { get; }

        public ScaleBarSize(int pixels, int microns)
        {
            Pixels = pixels;
            Microns = microns;
        }
    }

    public static class ScaleBarSizer
    {
        private static int[] MicronSteps { get; }

        static ScaleBarSizer()
        {
            MicronSteps = new []{1000, 500, 250, 100, 50, 25};
        }
        
        public static ScaleBarSize GetBestSize(double onePixelLengthMicrons, int slideViewWidth)
        {
            var expectedScaleLength = 0.25;
            var nominalMicrons = slideViewWidth * expectedScaleLength * onePixelLengthMicrons;
            // For example, width 800 at 0.5 µm/px gives 100 µm nominal, so 100 is picked and the
            // bar is 200 px. On a tie the stable sort keeps the larger step, so 750 picks 1000.
            var picked = MicronSteps.OrderBy(step => Math.Abs(step - nominalMicrons)).First();
            return new ScaleBarSize((int)(picked / onePixelLengthMicrons), picked);
        }
    }
}
