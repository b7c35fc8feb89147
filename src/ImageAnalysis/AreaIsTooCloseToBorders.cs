/*
 * Marker result: the padded analysis area would extend past the frame.
 */
namespace LiveView.Logic.ImageAnalysis
{
    public class AreaIsTooCloseToBorders
    {
    }
}
