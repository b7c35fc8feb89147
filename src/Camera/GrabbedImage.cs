/*
 * Holds one camera frame that can't be changed after construction: its geometry, its pixel type
 * and an untyped pixel buffer. It implements pylon's IImage, so pylon's converters accept it
 * directly.
 */
using Basler.Pylon;

namespace LiveView.Logic.Camera {
    public class GrabbedImage : IImage {
        public ImageOrientation Orientation { get; }
        public int PaddingX { get; }
        public int Height { get; }
        public int Width { get; }
        public PixelType PixelTypeValue { get; }
        public object PixelData { get; }
        /// <summary>
        /// It always reports itself valid, whatever data it holds.
        /// </summary>
        public bool IsValid => true;

        public GrabbedImage(ImageOrientation orientation, int paddingX, int height, int width, PixelType pixelTypeValue, object pixelData) {
            Orientation = orientation;
            PaddingX = paddingX;
            Height = height;
            Width = width;
            PixelTypeValue = pixelTypeValue;
            PixelData = pixelData;
        }
    }
}
