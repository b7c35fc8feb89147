/*
 * Places an image of one size into a target size by fitting or filling; Fit is the default.
 */
using System.Drawing;

namespace LiveView.Logic.Camera.Positioning
{
    public interface IFramePositioningStrategy
    {
        PositioningData GetPositioningData(Size imageSize, Size desiredSize, PictureMode pictureMode = PictureMode.Fit);
    }

    public enum PictureMode
    {
        Fit,
        Fill,
    }
}
