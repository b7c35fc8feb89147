/*
 * Pairs a raw byte buffer with the width and height needed to read it as an image.
 */
namespace LiveView.Logic.Camera {
    public class ImageBytes {
        public int Width { get; }
        public int Height { get; }
        public byte[] Value { get; }

        public ImageBytes(int width, int height, byte[] value) {
            Width = width;
            Height = height;
            Value = value;
        }
    }
}
