/*
 * Marker result for any non-transport failure while analysing an area.
 */
namespace LiveView.Logic.ImageAnalysis
{
    public class ServerError
    {
    }
}
