/*
 * Keeps the latest camera frame in three forms. The first is the raw GrabbedImage. The second is a
 * BGR Emgu CV image, converted again on every SetGrabResult. The third is a set of 32-bit bitmaps,
 * one per consumer, which pylon's PixelDataConverter fills when Get is called. Initialize must run
 * with the frame size before SetGrabResult, because the conversion writes into buffers that
 * Initialize allocates. Each consumer key has its own bitmap behind its own lock. All bitmaps and
 * Emgu buffers are disposed when the event for closing the app fires.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Basler.Pylon;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Logic.Camera {
    public class LastFrameManager {
        private static readonly Lazy<LastFrameManager> _instance = new Lazy<LastFrameManager>(() => new LastFrameManager());
        public static LastFrameManager Instance => _instance.Value;

        private readonly PixelFormat _pixelFormat;
        private readonly PixelDataConverter _pixelDataConverter;
        private readonly Dictionary<string, ImageHolder> _holders;
        private readonly Point _zeroPoint;
        
        private Size _size;
        private GrabbedImage _grabbedImage;
        private Mat _emguCvMat;
        private Image<Bgr, byte> _emguCvImage;

        public LastFrameManager() {
            _pixelFormat = PixelFormat.Format32bppPArgb;
            _pixelDataConverter = new PixelDataConverter();
            _pixelDataConverter.OutputPixelFormat = PixelType.BGRA8packed;
            _holders = new Dictionary<string, ImageHolder>();
            _zeroPoint = new Point(0, 0);
            EventBus.Instance.AppClosingRequested.Subscribe(OnAppClosingRequested);
        }

        /// <summary>
        /// The old bitmaps are disposed and their keys dropped, so any Bitmap a consumer still
        /// holds from Get becomes unusable. Consumers must call Get again after Initialize.
        /// </summary>
        public void Initialize(Size size) {
            DisposeBitmaps();
            _holders.Clear();
            DisposeEmguCv();
            _emguCvMat = new Mat();
            // This is a single-channel 8-bit buffer of height × width bytes, so a 1920 × 1200
            // frame gets 2,304,000 bytes.
            _emguCvMat.Create(size.Height, size.Width, DepthType.Cv8U, 1);
            _emguCvImage = new Image<Bgr, byte>(size.Width, size.Height);
            _size = size;
        }

        private void DisposeBitmaps() {
            foreach (var keyValue in _holders) {
                keyValue.Value.AccessImage(b => b?.Dispose());
            }
        }

        private void DisposeEmguCv() {
            _emguCvMat?.Dispose();
            _emguCvImage?.Dispose();
        }

        public void SetGrabResult(GrabbedImage grabbedImage) {
            _grabbedImage = grabbedImage;
            UpdateEmguCvImage(grabbedImage);
        }

        private void UpdateEmguCvImage(GrabbedImage grabbedImage) {
            var colorConversion = ColorConversion.BayerBg2Bgr;
            switch (grabbedImage.PixelTypeValue) {
                case PixelType.BayerRG8:
                    colorConversion = ColorConversion.BayerBg2Bgr;
                    break;
                case PixelType.BayerBG8:
                    colorConversion = ColorConversion.BayerRg2Bgr;
                    break;
            }
            
            // SetTo copies the frame's bytes into the Mat that was allocated earlier, so the frame
            // must match the size passed to Initialize.
            _emguCvMat.SetTo((byte[]) grabbedImage.PixelData);
            
            // Every frame is converted into the same _emguCvImage object, so callers of
            // GetEmguCvImage share an image that changes on the next frame.
            CvInvoke.CvtColor(_emguCvMat, _emguCvImage, colorConversion);
        }

        public Size GetSize() {
            return _size;
        }

        public Bitmap Get(string consumerKey) {
            // Before Initialize runs, _size is the default 0 × 0, which counts as empty, so Get
            // returns null.
            if (_size.IsEmpty) {
                return null;
            }
            if (!_holders.TryGetValue(consumerKey, out var holder)) {
                // A bitmap is created the first time each key asks for one. Premultiplied 32-bit
                // ARGB matches the converter's BGRA8packed byte layout.
                holder = new ImageHolder(new Bitmap(_size.Width, _size.Height, _pixelFormat));
                _holders.Add(consumerKey, holder);
            }
            Bitmap bitmap = null;
            holder.AccessImage(b => {
                var data = b.LockBits(new Rectangle(_zeroPoint, _size), ImageLockMode.WriteOnly, b.PixelFormat);
                // The buffer length is stride × height bytes, and the converter writes the latest
                // raw frame straight into the locked bitmap memory.
                _pixelDataConverter.Convert(data.Scan0, (long) data.Stride * b.Height, _grabbedImage);
                b.UnlockBits(data);
                // The caller gets the holder's own bitmap, not a copy, so the next Get with the
                // same key overwrites its pixels.
                bitmap = b;
            });
            return bitmap;
        }

        public GrabbedImage GetRaw() {
            return _grabbedImage;
        }

        public Image<Bgr, byte> GetEmguCvImage() {
            return _emguCvImage;
        }

        private void OnAppClosingRequested(System.Reactive.Unit obj) {
            DisposeBitmaps();
            DisposeEmguCv();
        }

    }
}
