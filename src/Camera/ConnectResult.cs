/*
 * Every way a camera connection attempt can end, from success to license, time or configuration
 * failures.
 */
namespace LiveView.Logic.Camera
{
    public enum ConnectResult
    {
        Ok,
        CameraNotFound,
        DeviceOpenedByAnotherClient,
        Usb30Required,
        NoValidLicense,
        SystemTimeDiffersFromServer,
        ConfigureError
    }
}
