/*
 * Cells found by the service and their scoring values; PositiveThreshold is read from the JSON
 * field activityThreshold, and IntensityScore may be absent.
 */
using Newtonsoft.Json;

namespace LiveView.Logic.ImageAnalysis.Api
{
    public class AnalysisResult
    {
        [JsonProperty("cells")]
        public AnalysisCell[] Cells { get; set; }
        [JsonProperty("activityThreshold")]
        public double PositiveThreshold { get; set; }
        [JsonProperty("intensityScore")]
        public int? IntensityScore { get; set; }
    }
}
