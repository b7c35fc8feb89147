/*
 * Stand-in for Accord.Imaging.Filters.BayerFilter: demosaics an 8 bpp Bayer image into a new
 * 24 bpp RGB image (bilinear).
 */
using System;
using System.Drawing.Imaging;

namespace Accord.Imaging.Filters
{
    public class BayerFilter
    {
        /// <summary>
        /// Colour at [row % 2, col % 2]: 2 = red, 1 = green, 0 = blue.
        /// </summary>
        public int[,] BayerPattern { get; set; } = { { 1, 2 }, { 0, 1 } };

        public unsafe UnmanagedImage Apply(UnmanagedImage image)
        {
            if (image.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                throw new ArgumentException("The Bayer filter takes 8 bpp images only.", nameof(image));
            }

            var result = UnmanagedImage.Create(image.Width, image.Height, PixelFormat.Format24bppRgb);
            BayerDemosaic.ToBgr((byte*)image.ImageData, image.Stride, image.Width, image.Height, BayerPattern,
                (byte*)result.ImageData, result.Stride, 3);
            return result;
        }
    }
}
