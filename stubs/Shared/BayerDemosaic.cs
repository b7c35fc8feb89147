/*
 * Bilinear Bayer demosaic shared by the Basler.Pylon, Emgu.CV and Accord stand-ins (each compiles
 * this file into its own assembly, in its own namespace). It turns one byte per pixel into B, G, R
 * bytes (plus alpha 255 for four-byte pixels); rows and columns past the edge are mirrored so the
 * colour phase is kept.
 */
#if PYLON
namespace Basler.Pylon
#elif EMGU
namespace Emgu.CV
#else
namespace Accord.Imaging.Filters
#endif
{
    internal static unsafe class BayerDemosaic
    {
        public static readonly int[,] RedFirst = { { 2, 1 }, { 1, 0 } };
        public static readonly int[,] BlueFirst = { { 0, 1 }, { 1, 2 } };

        /// <summary>
        /// pattern[row % 2, col % 2] names the colour at that site: 0 = blue, 1 = green, 2 = red.
        /// </summary>
        public static void ToBgr(byte* src, long srcStride, int width, int height, int[,] pattern,
            byte* dst, long dstStride, int dstPixelBytes)
        {
            int* c = stackalloc int[3];
            for (int y = 0; y < height; y++)
            {
                byte* up = src + Mirror(y - 1, height) * srcStride;
                byte* row = src + y * srcStride;
                byte* down = src + Mirror(y + 1, height) * srcStride;
                byte* d = dst + y * dstStride;
                for (int x = 0; x < width; x++, d += dstPixelBytes)
                {
                    int l = Mirror(x - 1, width), r = Mirror(x + 1, width);
                    int own = pattern[y & 1, x & 1];
                    c[own] = row[x];
                    if (own == 1)
                    {
                        // Green site: the row neighbours give one colour, the column neighbours the other.
                        int rowColour = pattern[y & 1, (x + 1) & 1];
                        c[rowColour] = (row[l] + row[r] + 1) >> 1;
                        c[2 - rowColour] = (up[x] + down[x] + 1) >> 1;
                    }
                    else
                    {
                        c[1] = (row[l] + row[r] + up[x] + down[x] + 2) >> 2;
                        c[2 - own] = (up[l] + up[r] + down[l] + down[r] + 2) >> 2;
                    }
                    d[0] = (byte)c[0];
                    d[1] = (byte)c[1];
                    d[2] = (byte)c[2];
                    if (dstPixelBytes == 4)
                    {
                        d[3] = 255;
                    }
                }
            }
        }

        private static int Mirror(int i, int n)
        {
            int m = i < 0 ? -i : i >= n ? 2 * n - 2 - i : i;
            return m < 0 || m >= n ? 0 : m;
        }
    }
}
