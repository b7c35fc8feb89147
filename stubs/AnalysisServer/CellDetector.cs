/*
 * Stands in for the maker's cell analysis: finds stained nuclei inside the polygon by a plain
 * darkness threshold and 4-connected regions. Brown (DAB) staining makes a cell's intensity, round
 * regions are tumour nuclei and spindle-shaped ones are not; threshold and score come from the cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace AnalysisServer
{
    public class DetectedCell
    {
        public int X { get; set; }
        public int Y { get; set; }
        /// <summary>Brown-stain darkness averaged over the region, 0..1.</summary>
        public double Intensity { get; set; }
        public bool IsTumor { get; set; }
        /// <summary>Mean darkness of all the region's pixels, whatever their colour.</summary>
        public double Darkness { get; set; }
    }

    public class DetectionResult
    {
        public List<DetectedCell> Cells { get; set; }
        public double ActivityThreshold { get; set; }
        public int? IntensityScore { get; set; }
    }

    public static class CellDetector
    {
        /// <summary>A pixel darker than this (1 - luminance/255) belongs to a stained nucleus.</summary>
        private const double StainedDarkness = 0.3;
        /// <summary>Smaller regions are JPEG noise or debris, not nuclei.</summary>
        private const int MinCellArea = 16;
        /// <summary>Regions whose long axis exceeds this multiple of the short axis are spindle (stromal) nuclei.</summary>
        private const double MaxTumorElongation = 2.5;

        public static DetectionResult Detect(Bitmap image, Point[] polygon)
        {
            int width = image.Width, height = image.Height;
            var pixels = ReadArgb(image);
            var inside = PolygonMask(polygon, width, height);

            var darkness = new double[width * height];
            var stained = new bool[width * height];
            for (var i = 0; i < pixels.Length; i++)
            {
                int r = (pixels[i] >> 16) & 0xFF, g = (pixels[i] >> 8) & 0xFF, b = pixels[i] & 0xFF;
                darkness[i] = 1 - (0.299 * r + 0.587 * g + 0.114 * b) / 255;
                stained[i] = inside[i] && darkness[i] >= StainedDarkness;
            }

            var cells = new List<DetectedCell>();
            var visited = new bool[width * height];
            var stack = new Stack<int>();
            for (var start = 0; start < stained.Length; start++)
            {
                if (!stained[start] || visited[start])
                {
                    continue;
                }

                // Flood fill one region, gathering the sums its centre, shape and stain need.
                double n = 0, sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0, dark = 0, brown = 0;
                visited[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    var i = stack.Pop();
                    int x = i % width, y = i / width;
                    n++; sx += x; sy += y; sxx += (double)x * x; syy += (double)y * y; sxy += (double)x * y;
                    dark += darkness[i];
                    // Brown (DAB) has more red than blue; haematoxylin blue has more blue than red.
                    if (((pixels[i] >> 16) & 0xFF) > (pixels[i] & 0xFF))
                    {
                        brown += darkness[i];
                    }

                    if (x > 0) Visit(i - 1);
                    if (x < width - 1) Visit(i + 1);
                    if (y > 0) Visit(i - width);
                    if (y < height - 1) Visit(i + width);
                }

                if (n >= MinCellArea)
                {
                    double mx = sx / n, my = sy / n;
                    cells.Add(new DetectedCell
                    {
                        X = (int)Math.Round(mx),
                        Y = (int)Math.Round(my),
                        Intensity = brown / n,
                        Darkness = dark / n,
                        IsTumor = Elongation(sxx / n - mx * mx, syy / n - my * my, sxy / n - mx * my) <= MaxTumorElongation,
                    });
                }
            }

            // A cell is active when about half its area carries brown stain of the cells' typical
            // darkness; with no cells there is no threshold (NaN, the client starts at its minimum).
            var threshold = cells.Count > 0 ? cells.Average(c => c.Darkness) / 2 : double.NaN;
            var positive = cells.Where(c => c.IsTumor && c.Intensity > threshold).ToList();
            return new DetectionResult
            {
                Cells = cells,
                ActivityThreshold = threshold,
                IntensityScore = cells.Count == 0 ? (int?)null : IntensityScore(positive),
            };

            void Visit(int j)
            {
                if (stained[j] && !visited[j])
                {
                    visited[j] = true;
                    stack.Push(j);
                }
            }
        }

        /// <summary>
        /// 0 = no positive tumour cell, then 1 weak, 2 moderate, 3 strong by the mean stain of the positive ones.
        /// </summary>
        private static int IntensityScore(List<DetectedCell> positive)
        {
            if (positive.Count == 0)
            {
                return 0;
            }

            var mean = positive.Average(c => c.Intensity);
            return mean < 0.45 ? 1 : mean < 0.65 ? 2 : 3;
        }

        /// <summary>
        /// Ratio of the long to the short axis from the region's second central moments.
        /// </summary>
        private static double Elongation(double varX, double varY, double covXY)
        {
            var mean = (varX + varY) / 2;
            var spread = Math.Sqrt((varX - varY) * (varX - varY) / 4 + covXY * covXY);
            var minor = mean - spread;
            return minor <= 1e-9 ? double.PositiveInfinity : Math.Sqrt((mean + spread) / minor);
        }

        private static int[] ReadArgb(Bitmap image)
        {
            using (var argb = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(argb))
                {
                    g.DrawImage(image, 0, 0, image.Width, image.Height);
                }

                var data = argb.LockBits(new Rectangle(0, 0, argb.Width, argb.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var pixels = new int[argb.Width * argb.Height];
                    for (var y = 0; y < argb.Height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * argb.Width, argb.Width);
                    }

                    return pixels;
                }
                finally
                {
                    argb.UnlockBits(data);
                }
            }
        }

        /// <summary>
        /// Even-odd scanline fill of the polygon (closed or not) at each pixel centre.
        /// </summary>
        private static bool[] PolygonMask(Point[] polygon, int width, int height)
        {
            var mask = new bool[width * height];
            var crossings = new List<double>();
            for (var y = 0; y < height; y++)
            {
                var cy = y + 0.5;
                crossings.Clear();
                for (var k = 0; k < polygon.Length; k++)
                {
                    Point a = polygon[k], b = polygon[(k + 1) % polygon.Length];
                    if ((a.Y <= cy) != (b.Y <= cy))
                    {
                        crossings.Add(a.X + (cy - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                    }
                }

                crossings.Sort();
                for (var k = 0; k + 1 < crossings.Count; k += 2)
                {
                    var from = Math.Max(0, (int)Math.Ceiling(crossings[k] - 0.5));
                    var to = Math.Min(width - 1, (int)Math.Floor(crossings[k + 1] - 0.5));
                    for (var x = from; x <= to; x++)
                    {
                        mask[y * width + x] = true;
                    }
                }
            }

            return mask;
        }
    }
}
