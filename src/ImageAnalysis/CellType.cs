/*
 * Cell classes that combine tumor or non-tumor with active or inactive.
 */
namespace LiveView.Logic.ImageAnalysis
{
    public enum CellType
    {
        ActiveTumor,
        InactiveTumor,
        ActiveNonTumor,
        InactiveNonTumor,
    }
}
