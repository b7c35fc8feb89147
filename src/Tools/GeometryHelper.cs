/*
 * Static geometry helpers for the measuring tools: distances, interpolation, rotation, polygon
 * area, bounding box and point-in-polygon tests. Integer results are truncated toward zero when
 * converted from double.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LiveView.Logic.Tools
{
    public static class GeometryHelper
    {
        /// <summary>
        /// Returns distance between the specified points.
        /// </summary>
        public static double GetDistance(Point p1, Point p2)
        {
            return Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y));
        }
        
        /// <summary>
        /// Returns X axis distance between the specified points.
        /// </summary>
        public static double GetDistanceX(Point p1, Point p2)
        {
            // Taking the square root of a square gives the absolute X difference.
            return Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X));
        }
        
        /// <summary>
        /// Returns Y axis distance between the specified points.
        /// </summary>
        public static double GetDistanceY(Point p1, Point p2)
        {
            return Math.Sqrt((p1.Y - p2.Y) * (p1.Y - p2.Y));
        }

        /// <summary>
        /// Returns the point that is on the specified percentage (0f to 1f) 
        /// distance between the specified points.
        /// </summary>
        public static Point GetBetweenByPercentage(Point p1, Point p2, double percentage)
        {
            return new Point((int) (p1.X + percentage * (p2.X - p1.X)), (int) ((p1.Y + percentage * (p2.Y - p1.Y))));
        }

        /// <summary>
        /// Returns every point between the two specified points
        /// with the specified step.
        /// </summary>
        public static IReadOnlyCollection<Point> GetAllBetween(Point p1, Point p2, int step)
        {
            // Counts the whole steps that fit between the points; for example, (0,0) to (10,0)
            // with step 2 gives 5.
            var distance = (int) (GetDistance(p1, p2) / step);
            var angle = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X); // angle of the intersecting line
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);

            var result = new List<Point>(distance + 1);

            // Starting at 1 and stopping before the count excludes both endpoints, so that example
            // yields (2,0), (4,0), (6,0) and (8,0).
            for (var i = 1; i < distance; i++)
            {
                result.Add(new Point((int) (p1.X + i * step * cos), (int) (p1.Y + i * step * sin)));
            }
            
            return result;
        }

        /// <summary>
        /// Rotates the specified point around a center point used as the axis for the rotation.
        /// </summary>
        public static Point RotatePoint(Point pointToRotate, Point centerPoint, double angleInRadians)
        {
            // Applies the standard rotation matrix. Because Y points down on screen, a positive
            // angle turns clockwise as seen. For example, (1,0) rotated about (0,0) by pi/2 gives
            // (0,1).
            var cosTheta = Math.Cos(angleInRadians);
            var sinTheta = Math.Sin(angleInRadians);
            var x = pointToRotate.X - centerPoint.X;
            var y = pointToRotate.Y - centerPoint.Y;

            return new Point
            {
                X = (int)(cosTheta * x - sinTheta * y + centerPoint.X),
                Y = (int)(sinTheta * x + cosTheta * y + centerPoint.Y)
            };
        }

        /// <summary>
        /// Calculates the area of the polygon defined by the given points.
        /// </summary>
        public static double GetArea(IList<PointF> points)
        {
            // Expects a closed ring whose last point repeats the first, so fewer than four points
            // cannot enclose any area.
            if (points.Count < 4)
            {
                return 0;
            }

            // Shoelace sum over each point and its successor, with no wraparound term. For the
            // square (0,0),(2,0),(2,2),(0,2),(0,0), the terms are 0, 4, 4 and 0, which sum to 8
            // and give an area of 4.
            return Math.Abs(points.Take(points.Count - 1).Select((p, i) => p.X * points[i + 1].Y - p.Y * points[i + 1].X).Sum()) / 2;
        }

        /// <summary>
        /// Returns the extent of the specified points
        /// </summary>
        public static RectangleF GetExtent(this IReadOnlyCollection<PointF> points)
        {
            // An empty collection makes Min throw InvalidOperationException.
            var minX = points.Min(p => p.X);
            var minY = points.Min(p => p.Y);
            var maxX = points.Max(p => p.X);
            var maxY = points.Max(p => p.Y);

            return new RectangleF(new PointF(minX, minY), new SizeF(maxX - minX, maxY - minY));
        }

        public static bool IsPointInPolygon(PointF[] polygon, PointF point)
        {
            var result = false;
            // j trails i and starts at the last vertex, so every edge is tested, including the
            // closing one.
            var j = polygon.Length - 1;
            for (var i = 0; i < polygon.Length; i++)
            {
                // Even-odd ray cast: the result toggles for each edge crossing the horizontal line
                // to the left of the point. The half-open test counts a vertex on that line once
                // and skips horizontal edges, so the division below never divides by zero.
                if (polygon[i].Y < point.Y && polygon[j].Y >= point.Y ||
                    polygon[j].Y < point.Y && polygon[i].Y >= point.Y)
                {
                    if (polygon[i].X + (point.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) *
                        (polygon[j].X - polygon[i].X) < point.X)
                    {
                        result = !result;
                    }
                }

                j = i;
            }

            return result;
        }
    }
}
