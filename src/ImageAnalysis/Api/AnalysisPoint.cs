/*
 * One integer vertex of the region sent for analysis, serialized as lowercase x and y.
 */
using Newtonsoft.Json;

namespace LiveView.Logic.ImageAnalysis.Api
{
    public class AnalysisPoint
    {
        [JsonProperty("x")]
        public int X { get; set; }
        [JsonProperty("y")]
        public int Y { get; set; }

        public AnalysisPoint(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }
    }
}
