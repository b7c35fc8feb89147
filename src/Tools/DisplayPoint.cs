/*
 * Integer copy of a point for measurement results. The PointF constructor truncates toward zero,
 * so (2.9, -1.7) becomes (2, -1).
 */
using System.Drawing;

namespace LiveView.Logic.Tools
{
    public class DisplayPoint
    {
        public int X { get; }

        public int Y { get; }

        public DisplayPoint(Point point)
        {
            X = point.X;
            Y = point.Y;
        }

        public DisplayPoint(PointF point)
        {
            X = (int) point.X;
            Y = (int) point.Y;
        }
    }
}
