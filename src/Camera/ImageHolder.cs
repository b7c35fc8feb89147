/*
 * Keeps a single bitmap behind a private lock, so callbacks from different threads reach it one at
 * a time.
 */
using System.Drawing;

namespace LiveView.Logic.Camera {
    public class ImageHolder {
        private readonly Bitmap _bitmap;
        private readonly object _sync = new object();

        public ImageHolder(Bitmap bitmap) {
            _bitmap = bitmap;
        }

        public void AccessImage(System.Action<Bitmap> writer) {
            lock (_sync) {
                writer(_bitmap);
            }
        }
    }
}
