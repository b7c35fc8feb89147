/*
 * Marker result for network or stream failures reaching the analysis service.
 */
namespace LiveView.Logic.ImageAnalysis
{
    public class ConnectionError
    {
    }
}
