/*
 * Carries a finished region selection: its polygon points and whether analysis should start right
 * away.
 */
using System.Collections.Generic;
using System.Drawing;

namespace LiveView.Logic.ImageAnalysis.Selection
{
    public class RegionSelectionResult
    {
        public List<PointF> Points { get; set; }

        public bool ShouldStartAnalysis { get; set; }

        public RegionSelectionResult(List<PointF> points, bool shouldStartAnalysis)
        {
            Points = points;
            ShouldStartAnalysis = shouldStartAnalysis;
        }
    }
}
