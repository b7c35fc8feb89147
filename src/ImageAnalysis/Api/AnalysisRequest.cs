/*
 * Carries everything sent to the analysis service: the image bytes, the outlined area as integer
 * points, the marker type, and the license and user details. The JsonProperty names set the field
 * names on the wire, so renaming a C# property leaves the payload unchanged.
 */
using System;
using Newtonsoft.Json;

namespace LiveView.Logic.ImageAnalysis.Api
{
    public class AnalysisRequest
    {
        [JsonProperty("imageBytes")]
        public byte[] ImageBytes { get; set; }
        [JsonProperty("areaToAnalyze")]
        public AnalysisPoint[] AreaToAnalyze { get; set; }
        [JsonProperty("markerType")]
        public AnalysisMarkerType MarkerType { get; set; }
        [JsonProperty("licenseId")]
        public Guid LicenseId { get; set; }
        [JsonProperty("fullName")]
        public string FullName { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("cameraSerial")]
        public string CameraSerial { get; set; }

        public AnalysisRequest(
            byte[] imageBytes,
            AnalysisPoint[] areaToAnalyze,
            AnalysisMarkerType markerType,
            Guid licenseId,
            string fullName,
            string email,
            string cameraSerial)
        {
            ImageBytes = imageBytes;
            AreaToAnalyze = areaToAnalyze;
            MarkerType = markerType;
            LicenseId = licenseId;
            FullName = fullName;
            Email = email;
            CameraSerial = cameraSerial;
        }
    }
}
