/*
 * Carries the model name of a camera that has connected, the value type of the CameraConnected
 * event.
 */
namespace LiveView.Logic.CrossCutting.Events
{
    public class CameraConnectedArg
    {
        public string ModelName { get; }

        public CameraConnectedArg(string modelName)
        {
            ModelName = modelName;
        }
    }
}
