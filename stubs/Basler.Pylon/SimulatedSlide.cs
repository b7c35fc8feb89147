/*
 * The picture the simulated camera sees: a fixed, lightly vignetted slide background with stained
 * round cells. Each frame is rendered as a Bayer mosaic whose level per colour is proportional to
 * the light it gets (exposure time x gain factor x balance ratio), clipped at 255, plus +-1 noise.
 */
using System;

namespace Basler.Pylon
{
    internal sealed class SimulatedSlide
    {
        public const int Width = 1024;
        public const int Height = 768;

        /// <summary>
        /// Output level for a fully transmitting site per unit of light (µs x gain x balance ratio),
        /// chosen so the program's default settings (1000 µs, gain 0, green balance 1.5) give a
        /// mid-grey background of about 130.
        /// </summary>
        private const double LevelPerLight = 0.093;

        /// <summary>
        /// Sensor response per colour (blue, green, red): green is the most sensitive, as on real
        /// colour sensors, so white balance needs higher blue and red ratios.
        /// </summary>
        private static readonly double[] Response = { 0.54, 1.0, 0.52 };

        public static SimulatedSlide Instance { get; } = new SimulatedSlide();

        /// <summary>
        /// Transmission of the slide per colour plane (blue, green, red), 0..255.
        /// </summary>
        private readonly byte[][] _planes = { new byte[Width * Height], new byte[Width * Height], new byte[Width * Height] };

        /// <summary>
        /// Noise steps 0..3 meaning -1, 0, 0, +1; each frame reads them from a random start.
        /// </summary>
        private readonly byte[] _noise = new byte[65536];

        private SimulatedSlide()
        {
            var random = new Random(20261218);
            var transmission = new double[3][];
            double[] background = { 0.90, 0.93, 0.95 };
            for (int c = 0; c < 3; c++)
            {
                transmission[c] = new double[Width * Height];
            }

            double cx = Width / 2.0, cy = Height / 2.0, corner = cx * cx + cy * cy;
            for (int y = 0, i = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++, i++)
                {
                    double vignette = 1 - 0.12 * ((x - cx) * (x - cx) + (y - cy) * (y - cy)) / corner;
                    double grain = 1 + (random.NextDouble() - 0.5) * 0.03;
                    for (int c = 0; c < 3; c++)
                    {
                        transmission[c][i] = background[c] * vignette * grain;
                    }
                }
            }

            for (int n = 0; n < 40; n++)
            {
                double x0 = random.Next(Width), y0 = random.Next(Height), r = 14 + random.Next(21);
                Stain(transmission, x0, y0, r, new[] { 0.80, 0.58, 0.86 });
                Stain(transmission, x0 + (random.NextDouble() - 0.5) * 0.3 * r,
                    y0 + (random.NextDouble() - 0.5) * 0.3 * r, r * 0.5, new[] { 0.62, 0.30, 0.48 });
            }

            for (int c = 0; c < 3; c++)
            {
                for (int i = 0; i < Width * Height; i++)
                {
                    _planes[c][i] = (byte)Math.Round(Math.Min(1, transmission[c][i]) * 255);
                }
            }

            for (int i = 0; i < _noise.Length; i++)
            {
                _noise[i] = (byte)random.Next(4);
            }
        }

        /// <summary>
        /// Darkens a disc by the stain's transmission per colour, with a soft edge two pixels wide.
        /// </summary>
        private static void Stain(double[][] transmission, double x0, double y0, double radius, double[] stain)
        {
            int left = Math.Max(0, (int)(x0 - radius)), right = Math.Min(Width - 1, (int)(x0 + radius));
            int top = Math.Max(0, (int)(y0 - radius)), bottom = Math.Min(Height - 1, (int)(y0 + radius));
            for (int y = top; y <= bottom; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    double distance = Math.Sqrt((x - x0) * (x - x0) + (y - y0) * (y - y0));
                    double cover = Math.Min(1, (radius - distance) / 2);
                    if (cover <= 0)
                    {
                        continue;
                    }

                    for (int c = 0; c < 3; c++)
                    {
                        transmission[c][y * Width + x] *= 1 - cover * (1 - stain[c]);
                    }
                }
            }
        }

        /// <summary>
        /// Renders a width x height window at the offset as BayerRG8 (red at the top-left site) or
        /// BayerBG8. light* is exposure time x gain factor x balance ratio for that colour.
        /// </summary>
        public byte[] Render(int width, int height, int offsetX, int offsetY, bool redFirst,
            double lightBlue, double lightGreen, double lightRed, int seed)
        {
            double[] light = { lightBlue, lightGreen, lightRed };
            var lut = new byte[3 * 4 * 256];
            for (int c = 0; c < 3; c++)
            {
                for (int step = 0; step < 4; step++)
                {
                    int noise = step == 0 ? -1 : step == 3 ? 1 : 0;
                    for (int v = 0; v < 256; v++)
                    {
                        double level = v / 255.0 * Response[c] * light[c] * LevelPerLight + noise;
                        lut[((c * 4 + step) << 8) + v] = (byte)Math.Max(0, Math.Min(255, Math.Round(level)));
                    }
                }
            }

            var data = new byte[width * height];
            int n = seed;
            for (int y = 0, o = 0; y < height; y++)
            {
                bool evenRow = (y & 1) == 0;
                int evenColour = evenRow ? (redFirst ? 2 : 0) : 1;
                int oddColour = evenRow ? 1 : (redFirst ? 0 : 2);
                int rowStart = (y + offsetY) * Width + offsetX;
                for (int x = 0; x < width; x++, o++)
                {
                    int c = (x & 1) == 0 ? evenColour : oddColour;
                    data[o] = lut[((c * 4 + _noise[n++ & 0xFFFF]) << 8) + _planes[c][rowStart + x]];
                }
            }

            return data;
        }
    }
}
