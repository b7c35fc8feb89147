/*
 * Top level of the service's JSON reply, holding the reported properties and the analysis results.
 */
using Newtonsoft.Json;

namespace LiveView.Logic.ImageAnalysis.Api
{
    public class AnalysisResponse
    {
        [JsonProperty("properties")]
        public AnalysisPropertiesResponse Properties { get; set; }
        [JsonProperty("results")]
        public AnalysisResult Results { get; set; }
    }
}
