/*
 * The "Camera" test collection: tests that use the simulated camera, the camera pipeline
 * singletons, CameraSettings.Current or the EventBus mouse and scale events. It runs on its own,
 * not beside other collections, because those write the same settings and singletons.
 */
using Xunit;

namespace LiveView.Tests.Support
{
    [CollectionDefinition("Camera", DisableParallelization = true)]
    public class CameraCollection
    {
    }
}
