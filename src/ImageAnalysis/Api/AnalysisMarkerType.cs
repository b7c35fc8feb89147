/*
 * Marker types passed to analysis, with explicit values 1, 2 and 3 written in binary.
 */
namespace LiveView.Logic.ImageAnalysis.Api
{
    public enum AnalysisMarkerType
    {
        Ki67=0b1,
        ER=0b10,
        PR=0b11
    }
}
