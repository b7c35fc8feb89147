/*
 * Keeps a WinForms slide view, hosted in a WPF canvas, sized and placed to show the latest camera
 * frame. It forwards the view's mouse events, cursor requests and redraw requests through the
 * event bus. Frame arrivals and window resizes both lead to SetImage, which asks the positioning
 * strategy given to Connect for the size, offset and scale in physical pixels, applies them on the
 * UI dispatcher and publishes FrameScaled when the scale changes. The last scale is also used when
 * frames are exported with length or area overlays and a scale bar, or as resized JPEG bytes.
 */
using System;
using System.Drawing;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Forms.Integration;
using LiveView.Infrastructure.Extensions;
using LiveView.Logic.Camera.Positioning;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Scale;
using LiveView.Logic.Tools;
using Cursor = System.Windows.Forms.Cursor;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using Size = System.Drawing.Size;

namespace LiveView.Logic.Camera
{
    public class SlideViewController
    {
        private readonly FrameSource _frameSource;
        private readonly SlideView _slideView;
        private readonly WindowsFormsHost _pictureBoxHost;
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Physical pixels per WPF unit; layout is computed in pixels and converted back with this
        /// value.
        /// </summary>
        private readonly double _systemScale;
        private readonly IToolManager _toolManager;

        private bool _isCameraConnected;
        private IFramePositioningStrategy _positioningStrategy;
        /// <summary>
        /// A separate instance for exports, so JPEG sizing keeps its own cache apart from the view
        /// strategy's.
        /// </summary>
        private readonly IFramePositioningStrategy _imageCopyStrategy;
        /// <summary>
        /// Image pixels per view pixel from the last layout; it is zero until the first SetImage,
        /// so the first layout always publishes FrameScaled.
        /// </summary>
        private float _lastScale;

        public SlideViewController(MainWindow mainWindow, FrameSource frameSource, double systemScale,
            IToolManager toolManager)
        {
            _mainWindow = mainWindow;
            _slideView = mainWindow.SlideView;
            _pictureBoxHost = mainWindow.PictureBoxHost;
            _frameSource = frameSource;
            _systemScale = systemScale;
            _toolManager = toolManager;

            _mainWindow.Closed += MainWindowOnClosed;
            _mainWindow.SizeChanged += MainWindowOnSizeChanged;

            _slideView.MouseDown += SlideViewOnMouseDown;
            _slideView.MouseMove += SlideViewOnMouseMove;
            _slideView.MouseUp += SlideViewOnMouseUp;
            _slideView.MouseDoubleClick += SlideViewOnDoubleClick;

            EventBus.Instance.CameraConnectionLost.Subscribe(u => OnConnectionLost());
            // LastFrameUpdated is raised from the camera's grab thread, so OnFrameGrabbed and
            // SetImage run there.
            EventBus.Instance.LastFrameUpdated.Subscribe(OnFrameGrabbed);
            EventBus.Instance.SlideViewCursorChangeRequest.Subscribe(OnCursorChangeRequest);
            EventBus.Instance.SlideViewInvalidateRequested.Subscribe(u => _slideView.Invalidate());

            _imageCopyStrategy = new ProportionalScalingStrategy();
        }

        private void MainWindowOnClosed(object sender, EventArgs e)
        {
            // Only a connected camera is disconnected on close, since FrameSource.Disconnect with
            // no camera just logs an error.
            if (_isCameraConnected)
            {
                Disconnect();
            }
        }

        private void OnConnectionLost()
        {
            // Keep _pictureBoxHost and _slideView 
            _isCameraConnected = false;
        }

        public ConnectResult Connect(IFramePositioningStrategy positioningStrategy)
        {
            // Stored before connecting because grabbing starts inside FrameSource.Connect, and the
            // first frame can reach SetImage before Connect returns.
            _positioningStrategy = positioningStrategy;
            ConnectResult result = _frameSource.Connect();
            // Only Ok counts as connected; any other result leaves window resizes to trigger the
            // layout directly.
            _isCameraConnected = result == ConnectResult.Ok;

            return result;
        }

        internal void UpdateLayout()
        {
            SetImage();
        }

        public void Disconnect()
        {
            _frameSource.Disconnect();
            _isCameraConnected = false;
        }

        private void OnFrameGrabbed(Unit a)
        {
            SetImage();
        }

        private void SetImage()
        {
            Size imageSize = LastFrameManager.Instance.GetSize();
            // Nothing is laid out until LastFrameManager has a frame size, which FrameSource gives
            // it while connecting.
            if (imageSize.Height == 0 || imageSize.Width == 0)
            {
                return;
            }

            // Better to avoid UI calls from bk threads
            bool fullScreen = false;
            _mainWindow.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
            {
                fullScreen = _mainWindow.UseNoneWindowStyle;
            }));

            // Full-screen mode, with no window style, fills the view and may crop the frame; a
            // normal window fits the whole frame.
            var pictureMode = fullScreen ? PictureMode.Fill : PictureMode.Fit;
            // Sizes are in physical pixels; the offsets are divided by the system scale below to
            // become canvas units, so an offset of 150 px at scale 1.5 places the host at 100.
            PositioningData posData = _positioningStrategy.GetPositioningData(imageSize, GetSlideViewSize(), pictureMode);
            _mainWindow.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
            {
                // The WinForms view is sized in pixels and given ScaleInverted, the number of view
                // pixels per image pixel.
                _slideView.Width = posData.ScaledWidth;
                _slideView.Height = posData.ScaledHeight;
                _slideView.Scale = posData.ScaleInverted;
                _slideView.Invalidate();

                Canvas.SetTop(_pictureBoxHost, posData.OffsetY / _systemScale);
                Canvas.SetLeft(_pictureBoxHost, posData.OffsetX / _systemScale);
            }));

            // FrameScaled is published only when the scale differs from the last one, not on every
            // frame.
            if (_lastScale != posData.Scale)
            {
                _lastScale = posData.Scale;
                EventBus.Instance.FrameScaled.OnNext(_lastScale);
            }
        }

        private void MainWindowOnSizeChanged(object sender, SizeChangedEventArgs args)
        {
            // While connected the next frame updates the layout anyway, so resizes are handled
            // here only when no camera is streaming.
            if (_isCameraConnected)
            {
                return;
            }

            SetImage();
        }

        private void SlideViewOnMouseDown(object sender, MouseEventArgs e)
        {
            // Mouse events are passed on unchanged for the tools to handle.
            EventBus.Instance.SlideViewMouseDown.OnNext(e);
        }
        
        private void SlideViewOnMouseMove(object sender, MouseEventArgs e)
        {
            EventBus.Instance.SlideViewMouseMove.OnNext(e);
        }

        private void SlideViewOnMouseUp(object sender, MouseEventArgs e)
        {
            EventBus.Instance.SlideViewMouseUp.OnNext(e);
        }

        private void SlideViewOnDoubleClick(object sender, MouseEventArgs e)
        {
            EventBus.Instance.SlideViewDoubleClick.OnNext(e);
        }

        public static Bitmap GetLastFrame()
        {
            // The method name serves as the consumer key passed to LastFrameManager.Get.
            const string consumerKey = nameof(GetLastFrame);
            // The clone belongs to the caller, who must dispose it, and can be drawn on without
            // altering the stored frame. Null before the first frame.
            return (Bitmap) LastFrameManager.Instance.Get(consumerKey)?.Clone();
        }

        public Bitmap GetLastFrameWithMeasurements()
        {
            Bitmap lastFrame = GetLastFrame();
            if (lastFrame == null) return null;
            using (var g = Graphics.FromImage(lastFrame))
            {
                // Only the length and area tools are drawn onto the export, using the scale from
                // the last layout.
                if (_toolManager.ActiveTool != null)
                {
                    if (_toolManager.ActiveTool == _toolManager.LengthTool
                        || _toolManager.ActiveTool == _toolManager.AreaTool)
                    {
                        _toolManager.ActiveTool.Draw(g, _lastScale);
                    }
                }

                // The Graphics is disposed before the bitmap is returned; the caller owns the
                // bitmap.
                _slideView.ScaleBar.Redraw(g, lastFrame.Size, _lastScale);

                return lastFrame;
            }
        }

        public ImageBytes GetLastFrameAsBytes(int maxWidth, int maxHeight, int jpegQuality, string consumerKey)
        {
            // Returns null when LastFrameManager has no frame for this consumer key.
            Bitmap frame = LastFrameManager.Instance.Get(consumerKey);
            if (frame == null)
            {
                return null;
            }

            var size = new Size(maxWidth, maxHeight);
            // Fits the frame inside maxWidth × maxHeight while keeping its proportions; for
            // example, 2000×1500 into 800×800 gives scale max(2.5, 1.875) = 2.5 and an 800×600
            // result. The strategy caches by target size, so repeated calls with the same limits
            // reuse the first result.
            PositioningData posData = _imageCopyStrategy.GetPositioningData(frame.Size, size, PictureMode.Fit);

            // Only the resized copy is disposed here; the frame from LastFrameManager is left as
            // it is.
            using (Bitmap image = frame.Resize(posData.ScaledWidth, posData.ScaledHeight))
            {
                byte[] bytes = image.ToJpegBytes(jpegQuality);
                return new ImageBytes(posData.ScaledWidth, posData.ScaledHeight, bytes);
            }
        }

        public BitmapSource GetLastFrameCopyAsBitmapSource()
        {
            // The clone is disposed once it has been converted to a BitmapSource.
            using (Bitmap frame = GetLastFrame())
            {
                return frame?.ToBitmapSource();
            }
        }

        public Size GetSlideViewSize()
        {
            // Canvas size in WPF units times the system scale gives physical pixels, so 1280×720
            // at 1.25 becomes 1600×900; the cast drops fractions. Frames and pointers call this on
            // other threads, so the canvas is read on the dispatcher.
            return _mainWindow.Dispatcher.Invoke(() =>
            {
                var width = (int)(_mainWindow.PictureCanvas.ActualWidth * _systemScale);
                var height = (int)(_mainWindow.PictureCanvas.ActualHeight * _systemScale);
                return new Size(width, height);
            });
        }

        private void OnCursorChangeRequest(Cursor cursor)
        {
            // A null cursor restores the default one.
            if (cursor == null)
            {
                _slideView.Cursor = System.Windows.Forms.Cursors.Default;
                return;
            }

            _slideView.Cursor = cursor;
        }
    }
}
