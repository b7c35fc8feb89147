/*
 * Paints the scale bar in the container's bottom-left corner: a translucent dark-gray panel, a
 * white bracket line and the formatted micron label.
 */
using System.Drawing;
using LiveView.Logic.Tools;

namespace LiveView.Logic.Scale
{
    public static class ScaleBarPainter
    {
        public static void Draw(Graphics graphics, Size containerSize, int sizePixels, int sizeMicrons)
        {
            // Nothing is drawn unless the container is wider than the panel and taller than its
            // 35-pixel height.
            if (containerSize.Width <= sizePixels || containerSize.Height <= DefaultHeight)
                return;
            
            var left = ScaleBarMargin;
            var top = containerSize.Height - DefaultHeight - ScaleBarMargin;

            DrawFilledRectangle();
            
            var labelText = MeasureHelper.FormatMicronsLength(sizeMicrons);
            DrawLines();
            DrawText();
            
            void DrawFilledRectangle()
            {
                // Alpha 55 out of 255 keeps the slide image visible through the panel.
                using (var brush = new SolidBrush(Color.FromArgb(55, Color.DarkGray)))
                {
                    var rect = new Rectangle(left, top, sizePixels, DefaultHeight);
                    graphics.FillRectangle(brush, rect);
                }
            }

            void DrawLines()
            {
                using (var pen = new Pen(Color.White, 1))
                {
                    // The ticks run from 5 to 30 pixels below the panel top, and the bar sits 30
                    // down. Horizontally it spans left+5 to left+sizePixels−5, so with left 5 and
                    // sizePixels 210 it covers x 10 to 210.
                    var scaleWidth = sizePixels - ScaleBarMargin;
                    var scaleHeight = LabelMarginX;
                    
                    graphics.DrawLine(pen, 
                        left + ScaleBarMargin, top + ScaleBarMargin, 
                        left + ScaleBarMargin, top + scaleHeight);
                    graphics.DrawLine(pen,
                        left + ScaleBarMargin, top + scaleHeight,
                        left + scaleWidth, top + scaleHeight);
                    graphics.DrawLine(pen,
                        left + scaleWidth, top + ScaleBarMargin,
                        left + scaleWidth, top + scaleHeight);
                }
            }

            void DrawText()
            {
                using (var font = new Font("Arial", 8))
                using (var brush = new SolidBrush(Color.White))
                {
                    using var stringFormat = new StringFormat();
                    
                    // The label starts 30 right and 10 down from the panel corner, above the
                    // horizontal line.
                    graphics.DrawString(labelText, font, brush, left + LabelMarginX, top + LabelMarginY, stringFormat);
                }
            }
        }

        private const int DefaultHeight = 35;
        private const int ScaleBarMargin = 5;
        private const int LabelMarginX = 30;
        private const int LabelMarginY = 10;
        public const int LinesMargin = 5;
    }
}
