/*
 * Overlays pointer marks on the slide view. Points from remote viewers (TranslateAndDraw) and from
 * the host's own drawing (BroadcastingHostPointDrawn) are stored as timestamped, coloured sets.
 * Every SlideViewPainted event paints them as dots and drops those older than the timeout. Points
 * are stored in the coordinates of the first painted width, and each paint scales them to the
 * current width. A reader-writer lock guards the set list between the threads that add sets and
 * the paint handler; Attach creates the lock and Detach disposes it, so points can be added only
 * between those calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Threading;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Logic.Broadcast.Streaming
{
    public class ClientPointerDrawer
    {
        // Pointer remove timeout in milliseconds
        const int DrawingTimeout = 7000;

        private readonly SlideViewController _slideViewController;
        private readonly List<ClientPointerSet> _clientPointers;
        private readonly TimeSpan _timeout;
        /// <summary>
        /// Created in Attach and set to null in Detach; TranslateAndDraw and the event handlers use
        /// it without a null check.
        /// </summary>
        private ReaderWriterLockSlim _clientPointersLock;
        private IDisposable _slideViewPaintedSub;
        private IDisposable _broadcastingHostDrewSub;

        /// <summary>
        /// Width of the view at the first paint; zero means no paint has happened yet.
        /// </summary>
        private float _graphicsReferenceWidth;
        /// <summary>
        /// Current width divided by the reference width; for example, a reference of 800 and a
        /// current width of 1200 give 1.5. It stays 1 until the first paint.
        /// </summary>
        private float _graphicsScale = 1;

        public ClientPointerDrawer(SlideViewController slideViewController)
        {
            _slideViewController = slideViewController;
            _clientPointers = new List<ClientPointerSet>();
            _timeout = TimeSpan.FromMilliseconds(DrawingTimeout);
        }

        public void Attach()
        {
            _slideViewPaintedSub = EventBus.Instance.SlideViewPainted
                .Subscribe(OnSlideViewPainted);

            _broadcastingHostDrewSub = EventBus.Instance.BroadcastingHostPointDrawn
                .Subscribe(OnBroadcastingHostDrew);

            _clientPointersLock = new ReaderWriterLockSlim();
        }

        private void OnSlideViewPainted(System.Windows.Forms.PaintEventArgs pe)
        {
            // The first paint fixes the reference, so the scale is 1 for that paint. SlideView
            // passes its whole client area as ClipRectangle, so a partial repaint keeps the scale.
            if (_graphicsReferenceWidth == 0)
            {
                _graphicsReferenceWidth = pe.ClipRectangle.Width;
            }
            _graphicsScale = pe.ClipRectangle.Width / _graphicsReferenceWidth;
            // The transform multiplies every stored coordinate by the scale, so stored points must
            // be in reference coordinates. It is undone after the dots, so the handlers that paint
            // after this one draw unscaled.
            var graphicsState = pe.Graphics.Save();
            pe.Graphics.ScaleTransform(_graphicsScale, _graphicsScale);

            _clientPointersLock.EnterReadLock();
            // Copying the list under the read lock keeps the lock short; sets added afterwards are
            // painted on the next paint.
            var sets = _clientPointers.ToArray();
            _clientPointersLock.ExitReadLock();

            foreach (var set in sets)
            {
                using (var brush = new SolidBrush(set.Color))
                {
                    // Walking backwards lets RemoveAt delete expired points without skipping the
                    // point that moves into the freed index.
                    for (var i = set.Points.Count - 1; i >= 0; i--)
                    {
                        var timestampedPoint = set.Points[i];
                        // A point expires 7 seconds after its timestamp; points that Draw
                        // timestamps in the future stay visible longer.
                        if (DateTimeOffset.Now - timestampedPoint.Timestamp > _timeout)
                        {
                            set.Points.RemoveAt(i);
                        }
                        else
                        {
                            // Draws an 8 by 8 dot centred on the point.
                            pe.Graphics.FillEllipse(brush, timestampedPoint.Value.X - 4, timestampedPoint.Value.Y - 4, 8, 8);
                        }
                    }
                }
            }
            pe.Graphics.Restore(graphicsState);

            // Sets whose points have all expired are dropped, so the list does not keep growing.
            _clientPointersLock.EnterWriteLock();
            _clientPointers.RemoveAll(set => set.Points.Count == 0);
            _clientPointersLock.ExitWriteLock();
        }

        private void OnBroadcastingHostDrew(ClientPointerSet pointerSet)
        {
            var scaledPoints = new List<Timestamped<Point>>(pointerSet.Points.Count);

            foreach (var timestamped in pointerSet.Points)
            {
                // Host points arrive in current view pixels, and dividing by the scale converts
                // them to reference coordinates. For example, (300, 150) at scale 1.5 becomes
                // (200, 100), which the paint transform draws back at (300, 150).
                var scaledX = (int)(timestamped.Value.X / _graphicsScale);
                var scaledY = (int)(timestamped.Value.Y / _graphicsScale);
                var clientTimestamped = new Timestamped<Point>(new Point(scaledX, scaledY), timestamped.Timestamp);
                scaledPoints.Add(clientTimestamped);
            }

            // The original timestamps are kept, so expiry counts from when the host drew each
            // point.
            var scaledClientPointerSet = new ClientPointerSet(pointerSet.Color, scaledPoints);

            _clientPointersLock.EnterWriteLock();
            _clientPointers.Add(scaledClientPointerSet);
            _clientPointersLock.ExitWriteLock();
        }

        /// <summary>
        /// Translate the point from the unscaled Broadcast stream into the actual LiveView and draw it.
        /// </summary>
        /// <remarks>
        /// Drawing is two steps:
        /// 1. First map the incoming point, which refers to the Broadcast stream dimensions, to the actual view dimensions
        /// 2. Scale the result by the current graphics scale of the view.
        /// </remarks>
        /// <param name="x">The x value of the point to draw</param>
        /// <param name="y">the y value of the point to draw</param>
        /// <param name="interval">The interval in milliseconds.</param>
        /// <param name="color">The color the draw the points with</param>
        public void TranslateAndDraw(int x, int y, int interval, Color color)
        {
            var viewSize = _slideViewController.GetSlideViewSize();
            // ratio is the factor that fits the stream into the view without distortion. For
            // example, a 1280 by 720 stream in a 1920 by 1200 view gives 1.5 and 1.67, so 1.5;
            // stream x 100 then maps to 150 view pixels, which is divided by the graphics scale to
            // get reference coordinates.
            var widthRatio = viewSize.Width / (1.0 * BroadcastStream.Width);
            var heightRatio = viewSize.Height / (1.0 * BroadcastStream.Height);
            var ratio = Math.Min(widthRatio, heightRatio);

            var translatedX = (int)(x * ratio / _graphicsScale);
            var translatedY = (int)(y * ratio / _graphicsScale);

            Draw(translatedX, translatedY, interval, color);
        }

        /// <summary>
        /// Add the point to the draw list
        /// </summary>
        private void Draw(int xScaled, int yScaled, int interval, Color color)
        {
            // The timestamp is moved forward by interval, so the point stays visible for 7 seconds
            // plus interval; for example, an interval of 2000 keeps it for 9 seconds.
            var timestampedPoint = Timestamped.Create(new Point(xScaled, yScaled), DateTimeOffset.Now.AddMilliseconds(interval));

            // Each incoming point becomes its own single-point set.
            var clientPointerSet = new ClientPointerSet(color, new List<Timestamped<Point>>{timestampedPoint});

            _clientPointersLock.EnterWriteLock();
            _clientPointers.Add(clientPointerSet);
            _clientPointersLock.ExitWriteLock();
        }

        public void Detach()
        {
            // Unsubscribing first means no handler adds points after the list is cleared.
            _slideViewPaintedSub?.Dispose();
            _broadcastingHostDrewSub?.Dispose();

            if (_clientPointersLock != null)
            {
                _clientPointersLock.EnterWriteLock();
                _clientPointers.Clear();
                _clientPointersLock.ExitWriteLock();
                _clientPointersLock.Dispose();
                _clientPointersLock = null;
            }
        }
    }

    /// <summary>
    /// A colour and its points; painting removes expired points from Points in place, so this list
    /// is shared and mutated.
    /// </summary>
    public class ClientPointerSet
    {
        public ClientPointerSet(Color color, List<Timestamped<Point>> points)
        {
            Color = color;
            Points = points;
        }

        public Color Color { get; }
        public List<Timestamped<Point>> Points { get; }
    }
}
