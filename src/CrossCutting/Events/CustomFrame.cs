/*
 * Pairs a grabbed camera frame with the custom setting it belongs to; both properties are
 * read-only after construction.
 */
using LiveView.Logic.Camera;

namespace LiveView.Logic.CrossCutting.Events
{
    public class CustomFrame
    {
        public CustomCameraSetting Setting { get; }
        public GrabbedImage Frame { get; }

        public CustomFrame(CustomCameraSetting setting, GrabbedImage frame)
        {
            Setting = setting;
            Frame = frame;
        }
    }
}
