/*
 * Holds the aiType value that the service reports with its reply.
 */
using Newtonsoft.Json;

namespace LiveView.Logic.ImageAnalysis.Api
{
    public class AnalysisPropertiesResponse
    {
        [JsonProperty("aiType")]
        public string AiType { get; set; }
    }
}
