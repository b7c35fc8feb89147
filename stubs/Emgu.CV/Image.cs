/*
 * Stand-in for Emgu CV's Image<TColor, TDepth>: pixels in a managed Data[row, col, channel] array
 * (Bgr: 0 = blue, 1 = green, 2 = red) with the statistics the program uses: sums, means, standard
 * deviations, masked means and per-channel minima and maxima. Statistics need byte depth. The
 * data is managed, so it stays readable after Dispose.
 */
using System;
using System.Drawing;
using Emgu.CV.Structure;
using Emgu.Util;

namespace Emgu.CV
{
    public interface IColor
    {
        int Dimension { get; }
        MCvScalar MCvScalar { get; set; }
    }

    public unsafe class Image<TColor, TDepth> : DisposableObject, IOutputArray
        where TColor : struct, IColor
        where TDepth : new()
    {
        public Image(int width, int height)
        {
            Data = new TDepth[height, width, new TColor().Dimension];
        }

        public Image(int width, int height, TColor value) : this(width, height)
        {
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    this[r, c] = value;
                }
            }
        }

        public TDepth[,,] Data { get; internal set; }
        public int Width => Data.GetLength(1);
        public int Height => Data.GetLength(0);
        public Size Size => new Size(Width, Height);

        internal int NumberOfChannels => Data.GetLength(2);

        internal byte[,,] Bytes =>
            Data as byte[,,] ?? throw new NotSupportedException("This stand-in computes on byte images only.");

        public TColor this[int row, int col]
        {
            get
            {
                var values = new double[4];
                for (int ch = 0; ch < NumberOfChannels; ch++)
                {
                    values[ch] = Bytes[row, col, ch];
                }

                return ToColor(values);
            }
            set
            {
                var scalar = value.MCvScalar;
                for (int ch = 0; ch < NumberOfChannels; ch++)
                {
                    Bytes[row, col, ch] = (byte)Math.Max(0, Math.Min(255, Math.Round(scalar[ch])));
                }
            }
        }

        /// <summary>
        /// A new one-channel image holding a copy of the given channel.
        /// </summary>
        public Image<Gray, TDepth> this[int channel]
        {
            get
            {
                var result = new Image<Gray, TDepth>(Width, Height);
                for (int r = 0; r < Height; r++)
                {
                    for (int c = 0; c < Width; c++)
                    {
                        result.Data[r, c, 0] = Data[r, c, channel];
                    }
                }

                return result;
            }
        }

        public TColor GetSum()
        {
            var sums = new double[4];
            Accumulate(null, sums, null);
            return ToColor(sums);
        }

        /// <summary>
        /// Mean and (population) standard deviation per channel.
        /// </summary>
        public void AvgSdv(out TColor average, out MCvScalar sdv)
        {
            var sums = new double[4];
            var squares = new double[4];
            long count = Accumulate(null, sums, squares);
            var deviations = new double[4];
            for (int ch = 0; ch < NumberOfChannels && count > 0; ch++)
            {
                sums[ch] /= count;
                deviations[ch] = Math.Sqrt(Math.Max(0, squares[ch] / count - sums[ch] * sums[ch]));
            }

            average = ToColor(sums);
            sdv = new MCvScalar(deviations[0], deviations[1], deviations[2], deviations[3]);
        }

        /// <summary>
        /// Mean per channel over the pixels where mask is nonzero (all pixels without a mask);
        /// zero when the mask selects none.
        /// </summary>
        public TColor GetAverage(Image<Gray, byte> mask)
        {
            var sums = new double[4];
            long count = Accumulate(mask, sums, null);
            for (int ch = 0; ch < NumberOfChannels && count > 0; ch++)
            {
                sums[ch] /= count;
            }

            return ToColor(sums);
        }

        /// <summary>
        /// Per channel, the smallest and largest value and where each first occurs (x = column,
        /// y = row).
        /// </summary>
        public void MinMax(out double[] minValues, out double[] maxValues, out Point[] minLocations, out Point[] maxLocations)
        {
            int channels = NumberOfChannels;
            minValues = new double[channels];
            maxValues = new double[channels];
            minLocations = new Point[channels];
            maxLocations = new Point[channels];
            var pixels = Bytes;
            for (int ch = 0; ch < channels; ch++)
            {
                int min = 256, max = -1;
                for (int r = 0; r < Height; r++)
                {
                    for (int c = 0; c < Width; c++)
                    {
                        int v = pixels[r, c, ch];
                        if (v < min)
                        {
                            min = v;
                            minLocations[ch] = new Point(c, r);
                        }

                        if (v > max)
                        {
                            max = v;
                            maxLocations[ch] = new Point(c, r);
                        }
                    }
                }

                minValues[ch] = max < 0 ? 0 : min;
                maxValues[ch] = max < 0 ? 0 : max;
            }
        }

        /// <summary>
        /// Adds each channel's values (and squares, when asked) of the pixels the mask selects;
        /// returns how many pixels were counted.
        /// </summary>
        private long Accumulate(Image<Gray, byte> mask, double[] sums, double[] squares)
        {
            int channels = NumberOfChannels, pixelCount = Width * Height;
            long count = 0;
            if (mask != null && mask.Size != Size)
            {
                throw new ArgumentException("The mask must have the image's size.", nameof(mask));
            }

            if (pixelCount == 0)
            {
                return 0;
            }

            fixed (byte* start = Bytes)
            fixed (byte* maskStart = mask?.Bytes)
            {
                byte* p = start;
                for (int i = 0; i < pixelCount; i++, p += channels)
                {
                    if (maskStart != null && maskStart[i] == 0)
                    {
                        continue;
                    }

                    count++;
                    for (int ch = 0; ch < channels; ch++)
                    {
                        sums[ch] += p[ch];
                        if (squares != null)
                        {
                            squares[ch] += p[ch] * p[ch];
                        }
                    }
                }
            }

            return count;
        }

        private static TColor ToColor(double[] values)
        {
            var color = new TColor();
            color.MCvScalar = new MCvScalar(values[0], values[1], values[2], values[3]);
            return color;
        }
    }
}
