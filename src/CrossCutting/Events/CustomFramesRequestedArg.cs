/*
 * Value type of the CustomFramesRequested subject: a request Guid and the custom camera settings
 * to use, both publicly settable.
 */
using System;

namespace LiveView.Logic.CrossCutting.Events
{
    public class CustomFramesRequestedArg
    {
        public Guid RequestId { get; set; }
        public CustomCameraSetting[] CameraSettings { get; set; }

        public CustomFramesRequestedArg(Guid requestId, CustomCameraSetting[] cameraSettings)
        {
            RequestId = requestId;
            CameraSettings = cameraSettings;
        }
    }
}
