/*
 * Groups a bitmap with its scale and, if needed, an X and Y offset. The two-argument constructor
 * leaves both offsets at zero.
 */
using System.Drawing;

namespace LiveView.Logic.Camera {
    public class FramePositioningResult {
        public int OffsetX { get; }
        public int OffsetY { get; }
        public Bitmap Bitmap { get; }
        public double Scale { get; }

        public FramePositioningResult(Bitmap bitmap, double scale) {
            Bitmap = bitmap;
            Scale = scale;
        }

        public FramePositioningResult(int offsetX, int offsetY, Bitmap bitmap, double scale) {
            OffsetX = offsetX;
            OffsetY = offsetY;
            Bitmap = bitmap;
            Scale = scale;
        }
    }
}
