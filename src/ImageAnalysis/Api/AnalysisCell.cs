/*
 * One detected cell as the service reports it, with its integer position, a measured intensity and
 * a cell type.
 */
using Newtonsoft.Json;

namespace LiveView.Logic.ImageAnalysis.Api
{
    public class AnalysisCell
    {
        [JsonProperty("x")]
        public int X { get; set; }
        [JsonProperty("y")]
        public int Y { get; set; }
        [JsonProperty("intensity")]
        public double Intensity { get; set; }
        [JsonProperty("type")]
        public AnalysisCellType Type { get; set; }
    }
}
