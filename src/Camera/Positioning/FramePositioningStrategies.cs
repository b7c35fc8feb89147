/*
 * Computes how large a frame is drawn in a view and where: one scale keeps the image's
 * proportions, and the scaled image is centred. Fit takes the larger of the width and height
 * ratios, so the whole image shows with bars beside it. Fill takes the smaller ratio, so the view
 * is covered and the overflow falls outside at negative offsets. Each strategy instance caches its
 * result by view size, image size and picture mode.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace LiveView.Logic.Camera.Positioning
{
    public class PositioningData
    {
        public Size ViewSize { get; }
        public int OffsetX { get; }
        public int OffsetY { get; }
        public int ScaledWidth { get;}
        public int ScaledHeight { get; }
        /// <summary>
        /// Image pixels per view pixel; ScaleInverted is its reciprocal.
        /// </summary>
        public float Scale { get; }
        public float ScaleInverted { get; }

        public PositioningData(Size viewSize, int offsetX, int offsetY, int scaledWidth, int scaledHeight, float scale)
        {
            ViewSize = viewSize;
            OffsetX = offsetX;
            OffsetY = offsetY;
            ScaledWidth = scaledWidth;
            ScaledHeight = scaledHeight;
            Scale = scale;
            ScaleInverted = 1f / scale;
        }
    }

    public class ProportionalScalingStrategy : FramePositioningStrategy
    {
        private PositioningData _scalingData;
        private Size _imageSize;
        private PictureMode _pictureMode;

        public override PositioningData GetPositioningData(Size imageSize, Size desiredSize, PictureMode pictureMode = PictureMode.Fit)
        {
            // A cached result is returned whenever the view size, image size and picture mode
            // equal the previous ones.
            if (_scalingData != null 
                && _scalingData.ViewSize == desiredSize
                && _imageSize == imageSize
                && _pictureMode == pictureMode)
            {
                return _scalingData;
            }

            // For an image of 2000×1000 in a view of 1000×800, Fit takes max(2, 1.25) = 2, giving
            // 1000×500 at offset (0, 150); Fill takes 1.25, giving 1600×800 at offset (-300, 0).
            float proportionalScale = pictureMode == PictureMode.Fit
                ? Math.Max((float) imageSize.Width / desiredSize.Width, (float) imageSize.Height / desiredSize.Height)
                : Math.Min((float) imageSize.Width / desiredSize.Width, (float) imageSize.Height / desiredSize.Height);
            
            int scaledWidth = (int) Math.Round(imageSize.Width / proportionalScale);
            int scaledHeight = (int) Math.Round(imageSize.Height / proportionalScale);

            int offsetX = (desiredSize.Width - scaledWidth) / 2;
            int offsetY = (desiredSize.Height - scaledHeight) / 2;

            _imageSize = imageSize;
            _pictureMode = pictureMode;
            _scalingData = new PositioningData(desiredSize, offsetX, offsetY, scaledWidth, scaledHeight, proportionalScale);
            return _scalingData;
        }
    }

    public abstract class FramePositioningStrategy : IFramePositioningStrategy
    {
        public abstract PositioningData GetPositioningData(Size imageSize, Size desiredSize, PictureMode pictureMode = PictureMode.Fit);
    }
}
