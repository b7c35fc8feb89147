/*
 * Helpers on System.Drawing bitmaps: scaling, cropping, JPEG encoding, a frozen WPF copy, and
 * drawing a frame scaled onto a Graphics.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace LiveView.Infrastructure.Extensions
{
    public static class BitmapExtensions
    {
        public static ImageCodecInfo JpegEncoder { get; } =
            ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        /// <summary>
        /// Returns a new bitmap of the given size; the caller disposes it.
        /// </summary>
        public static Bitmap Resize(this Bitmap bitmap, int width, int height)
        {
            var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(bitmap, 0, 0, width, height);
            }
            return result;
        }

        /// <summary>
        /// Returns a new bitmap holding the given part of the bitmap; the caller disposes it.
        /// </summary>
        public static Bitmap Crop(this Bitmap bitmap, Rectangle area)
        {
            return bitmap.Clone(area, bitmap.PixelFormat);
        }

        public static byte[] ToJpegBytes(this Bitmap bitmap, int quality)
        {
            using (var parameters = new EncoderParameters(1))
            using (var stream = new MemoryStream())
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                bitmap.Save(stream, JpegEncoder, parameters);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Copies the pixels into a frozen BitmapSource, which any thread may read.
        /// </summary>
        public static BitmapSource ToBitmapSource(this Bitmap bitmap)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                    null, data.Scan0, data.Stride * bitmap.Height, data.Stride);
                source.Freeze();
                return source;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Draws the frame at the origin, scaled. During a brightness calibration frames are drawn
        /// often and the view is not judged for detail, so the cheapest interpolation is used.
        /// </summary>
        public static void DrawOnGraphics(this Bitmap bitmap, Graphics g, float scale, bool isCalibratingBrightness)
        {
            g.InterpolationMode = isCalibratingBrightness ? InterpolationMode.NearestNeighbor : InterpolationMode.Bilinear;
            g.DrawImage(bitmap, 0, 0, bitmap.Width * scale, bitmap.Height * scale);
        }
    }
}
