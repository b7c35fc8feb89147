/*
 * A two-way cell class used by the analysis API: tumor or not tumor.
 */
namespace LiveView.Logic.ImageAnalysis.Api
{
    public enum AnalysisCellType
    {
        Tumor,
        NotTumor,
    }
}
