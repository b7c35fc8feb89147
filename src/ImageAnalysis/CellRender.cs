/*
 * Draws analysed cells as plus-shaped markers sized from the screen DPI, choosing a pen by cell
 * type, either onto a caller's Graphics or onto a decoded copy of an encoded image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows;
using LiveView.Logic.ImageAnalysis.Api;

namespace LiveView.Logic.ImageAnalysis
{
    public class CellRender
    {
        private readonly float _cellRadiusMm = 0.8f; // Cell radius in mm.
        private readonly Color _positiveTumorCellColor = Color.FromArgb(254, 0, 0);
        private readonly Color _negativeTumorCellColor = Color.FromArgb(19, 255, 0);
        private readonly Color _nonTumorCellColor = Color.FromArgb(0, 0, 254);

        public void RenderCells(
            Graphics graphics,
            IEnumerable<Cell> cells,
            int offsetX,
            int offsetY,
            double scale)
        {
            // The screen DPI is read by reflection from the non-public static Dpi property of
            // SystemParameters.
            var dpi = typeof(SystemParameters).GetProperty("Dpi", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .GetValue(null, null);
            // Converts the millimetre radius to pixels by dividing dpi by 2.54 (per cm) and by 10
            // (per mm). At 96 DPI: 96 / 2.54 / 10 * 0.8 ≈ 3.02, so the radius is 3 and the width 3
            // / 4 = 0, which is raised to 1 below.
            var radius = (int)Math.Round((int)dpi / 2.54 / 10 * _cellRadiusMm);
            var width = radius / 4;
            if (width < 1)
            {
                width = 1;
            }

            using var positivePen = new Pen(_positiveTumorCellColor, width);
            using var negativePen = new Pen(_negativeTumorCellColor, width);
            using var nonTumorPen = new Pen(_nonTumorCellColor, width);

            foreach (Cell cell in cells)
            {
                Pen pen;
                switch (cell.Type)
                {
                    case CellType.ActiveTumor:
                        pen = positivePen;
                        break;
                    case CellType.InactiveTumor:
                        pen = negativePen;
                        break;
                    case CellType.ActiveNonTumor:
                    case CellType.InactiveNonTumor:
                        pen = nonTumorPen;

                        break;
                    default:
                        throw new NotImplementedException($"Unknown cell type '{cell.Type}'.");
                }

                // The offset is added before dividing by scale: X 100 with offset 50 and scale 2
                // gives 75.
                var x = (int)Math.Round((cell.X + offsetX) / scale);
                var y = (int)Math.Round((cell.Y + offsetY) / scale);

                // Two lines, each 2 * radius long, cross at the cell centre.
                graphics.DrawLine(pen, x - radius, y, x + radius, y);
                graphics.DrawLine(pen, x, y - radius, x, y + radius);
            }
        }

        public Image RenderImage(byte[] source, Cell[] cells)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var bitmap = new Bitmap(new MemoryStream(source));   
            // Without cells, the decoded image is returned unmarked.
            if (cells == null || !cells.Any())
            {
                // No cells, we can exit early
                return bitmap;
            }
            
            using var graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Cell coordinates are used directly as image pixels, so the offset is zero and the
            // scale is 1.
            RenderCells(graphics, cells, 0, 0, 1);
            return bitmap;
        }
    }
}
