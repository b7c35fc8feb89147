/*
 * Stand-in for Accord.Vision.Motion.CustomFrameDifferenceDetector: compares the grey level of each
 * frame with a background frame. A pixel differing by more than 15 counts as changed (with noise
 * suppression, only if its whole 3 x 3 neighbourhood changed); MotionLevel is the changed share.
 */
using System;
using System.Drawing.Imaging;

namespace Accord.Vision.Motion
{
    public class CustomFrameDifferenceDetector
    {
        private const int DifferenceThreshold = 15;

        private readonly bool _suppressNoise;
        private byte[] _background;
        private int _width, _height;

        public CustomFrameDifferenceDetector(bool suppressNoise)
        {
            _suppressNoise = suppressNoise;
        }

        public float MotionLevel { get; private set; }

        /// <summary>
        /// Without a background the frame becomes it (level 0); a frame of another size counts as
        /// wholly changed.
        /// </summary>
        public void ProcessFrame(Imaging.UnmanagedImage videoFrame)
        {
            var frame = ToGray(videoFrame);
            if (_background == null)
            {
                SetBackground(frame, videoFrame);
                MotionLevel = 0;
                return;
            }

            if (videoFrame.Width != _width || videoFrame.Height != _height)
            {
                MotionLevel = 1;
                return;
            }

            var changed = new bool[frame.Length];
            for (int i = 0; i < frame.Length; i++)
            {
                changed[i] = System.Math.Abs(frame[i] - _background[i]) > DifferenceThreshold;
            }

            int count = 0;
            for (int y = 0, i = 0; y < _height; y++)
            {
                for (int x = 0; x < _width; x++, i++)
                {
                    if (changed[i] && (!_suppressNoise || NeighbourhoodChanged(changed, x, y)))
                    {
                        count++;
                    }
                }
            }

            MotionLevel = frame.Length == 0 ? 0 : (float)count / frame.Length;
        }

        public void SetBackgroundFrame(Imaging.UnmanagedImage image)
        {
            SetBackground(ToGray(image), image);
        }

        private void SetBackground(byte[] grey, Imaging.UnmanagedImage image)
        {
            _background = grey;
            _width = image.Width;
            _height = image.Height;
        }

        /// <summary>
        /// True when every neighbour inside the image changed too (a 3 x 3 erosion).
        /// </summary>
        private bool NeighbourhoodChanged(bool[] changed, int x, int y)
        {
            for (int ny = System.Math.Max(0, y - 1); ny <= System.Math.Min(_height - 1, y + 1); ny++)
            {
                for (int nx = System.Math.Max(0, x - 1); nx <= System.Math.Min(_width - 1, x + 1); nx++)
                {
                    if (!changed[ny * _width + nx])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Grey levels (BT.709 weights for 24 bpp, the value itself for 8 bpp), rows packed.
        /// </summary>
        private static unsafe byte[] ToGray(Imaging.UnmanagedImage image)
        {
            int pixelBytes = image.PixelFormat == PixelFormat.Format24bppRgb ? 3
                : image.PixelFormat == PixelFormat.Format8bppIndexed ? 1
                : throw new ArgumentException("Only 8 bpp and 24 bpp images are supported.", nameof(image));
            var grey = new byte[image.Width * image.Height];
            for (int y = 0, i = 0; y < image.Height; y++)
            {
                byte* p = (byte*)image.ImageData + (long)y * image.Stride;
                for (int x = 0; x < image.Width; x++, i++, p += pixelBytes)
                {
                    grey[i] = pixelBytes == 1 ? p[0] : (byte)(0.2125 * p[2] + 0.7154 * p[1] + 0.0721 * p[0]);
                }
            }

            return grey;
        }
    }
}
