/*
 * Lets the user outline a freehand polygon on the live camera image and passes the finished
 * outline to the owner's callback. On activation the tool clears old points and subscribes to the
 * event bus. A mouse-down starts a point list, each mouse-move adds a point and asks for a redraw,
 * and mouse-up completes the stream and ends the selection. Points are stored in frame
 * coordinates, clamped inside a padded border, and converted back to view coordinates only when
 * drawn. Draw paints the gray border, then the polygon, which is dashed while the tool is active
 * and solid once a region is chosen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Scale;
using LiveView.Logic.Tools;

namespace LiveView.Logic.ImageAnalysis.Selection
{
    public class SelectRegionTool : ToolBase
    {
        private const int MainDrawingLineThickness = 3;
        private readonly IToolManager _toolManager;
        private readonly Action<bool> _onIsActiveChanged;
        private readonly Action<RegionSelectionResult> _onAreaSelected;
        /// <summary>
        /// Border width in frame pixels that the selection may not enter; points are clamped inside
        /// it, and DrawFrame shades it.
        /// </summary>
        private readonly int _padding;
        /// <summary>
        /// Started on mouse-down and stopped on mouse-up, so its elapsed time separates a quick
        /// click from a held press.
        /// </summary>
        private Stopwatch _doubleClickWatcher;
        private bool _showInstructions;

        private IDisposable _measureSub;
        private IDisposable _mouseDoubleClickSub;
        private List<PointF> _points;

        private bool _isActive;

        private const bool Feature_SelectAllImageOnDoubleClickActive = false;

        public bool IsActive
        {
            get { return _isActive; }

            // Activation goes through the tool manager. Deactivation only asks the manager to
            // deactivate when this tool is the current one, so another active tool is left alone.
            set
            {
                if (value)
                    _toolManager.Activate(this);
                else if (_toolManager.ActiveTool == this)
                    _toolManager.DeactivateCurrentTool();

                _onIsActiveChanged.Invoke(value);

                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }

        public SelectRegionTool(IToolManager toolManager, Action<bool> onIsActiveChanged, Action<RegionSelectionResult> onAreaSelected, int padding)
        {
            _toolManager = toolManager;
            _onIsActiveChanged = onIsActiveChanged;
            _onAreaSelected = onAreaSelected;
            _padding = padding;

            _points = new List<PointF>();
        }

        public override void Activate()
        {
            _points.Clear();

            EventBus.Instance.ImageAnalysisRegionSelectionStarted.OnNext(Unit.Default);
            EventBus.Instance.SlideViewCursorChangeRequest.OnNext(System.Windows.Forms.Cursors.Cross);

            SubscribeToFreehand();
        }

        private void SubscribeToFreehand()
        {
            // Only the first mouse-down is taken. The list starts with the press point twice, and
            // moves are inserted before the last element, so the start point always stays last and
            // the polygon closes on itself.
            IObservable<List<PointF>> mouseDown = EventBus.Instance.SlideViewMouseDown
                .Take(1)
                .Select(arg =>
                {
                    _doubleClickWatcher = Stopwatch.StartNew();

                    GetMouseLocation(arg, out float mouseX, out float mouseY);

                    return new List<PointF>
                    {
                        new PointF(mouseX, mouseY),
                        new PointF(mouseX, mouseY),
                    };
                });

            var mouseMove = EventBus.Instance.SlideViewMouseMove
                .Select(arg =>
                {
                    GetMouseLocation(arg, out float mouseX, out float mouseY);

                    Redrawn.OnNext(Unit.Default);

                    return new { point = new PointF(mouseX, mouseY) };
                });

            IObservable<System.Windows.Forms.MouseEventArgs> mouseUp = EventBus.Instance.SlideViewMouseUp.Take(1);

            // Each mouse-move after the press adds to the same list and emits it again; e.g. a
            // press at (10,10) gives [(10,10),(10,10)], and a move to (20,15) gives
            // [(10,10),(20,15),(10,10)]. TakeUntil ends the stream on the first mouse-up, and that
            // completion calls OnFreehandSelectionFinished.
            IObservable<List<PointF>> movements = mouseDown.SelectMany(points => mouseMove, (points, newPoint) =>
            {
                _showInstructions = false;

                points.Insert(points.Count - 1, newPoint.point);
                return points;
            }).TakeUntil(mouseUp);

            _measureSub = movements.Subscribe(OnMeasure, OnFreehandSelectionFinished);
        }

        /// <summary>
        /// Multiplies the view position by the current scale to get frame coordinates, then clamps
        /// it to the padded frame; e.g. padding 20 and a frame 1000 wide allow x from 20 to 980, so
        /// view x 600 at scale 2 becomes 1200 and is clamped to 980.
        /// </summary>
        private void GetMouseLocation(System.Windows.Forms.MouseEventArgs arg, out float x, out float y)
        {
            var frameSize = Camera.LastFrameManager.Instance.GetSize();
            var allowedArea = new Rectangle(
                _padding,
                _padding,
                frameSize.Width - _padding * 2,
                frameSize.Height - _padding * 2);

            x = arg.Location.X * ScaleMonitor.Instance.CurrentScale;
            x = x < allowedArea.X ? allowedArea.X : (x > allowedArea.X + allowedArea.Width ? allowedArea.X + allowedArea.Width : x);

            y = arg.Location.Y * ScaleMonitor.Instance.CurrentScale;
            y = y < allowedArea.Y ? allowedArea.Y : (y > allowedArea.Y + allowedArea.Height ? allowedArea.Y + allowedArea.Height : y);
        }

        private void OnDoubleClick(System.Windows.Forms.MouseEventArgs args)
        {
            RectangleF allowedArea = GetAllowedArea(scale: 1.0f);

            _points = new List<PointF>
            {
                new PointF(allowedArea.Left, allowedArea.Top),
                new PointF(allowedArea.Right, allowedArea.Top),
                new PointF(allowedArea.Right, allowedArea.Bottom),
                new PointF(allowedArea.Left, allowedArea.Bottom),
            };
        }

        private void OnMeasure(List<PointF> points)
        {
            _points = points;
        }

        private void OnFreehandSelectionFinished()
        {
            _doubleClickWatcher.Stop();

            // A click with no movement leaves fewer than three points. If it was released within
            // the system double-click time, the gesture is dropped and the tool waits for a new
            // press. Otherwise the selection ends with the points already recorded.
            if (_points.Count < 3 && _doubleClickWatcher.Elapsed.TotalMilliseconds <= System.Windows.Forms.SystemInformation.DoubleClickTime)
            {
                _measureSub.Dispose();
                SubscribeToFreehand();

                return;
            }

            OnMeasured(false);
        }

        private void OnWholeImageSelectionFinished()
        {
            OnMeasured(true);
        }

        private void OnMeasured(bool shouldStartAnalysis)
        {
            _showInstructions = false;

            _measureSub?.Dispose();
            _mouseDoubleClickSub?.Dispose();
            Redrawn.OnNext(Unit.Default);
            EventBus.Instance.SlideViewCursorChangeRequest.OnNext(null);

            // The field is set directly rather than through IsActive, so neither the tool manager
            // nor the active-state callback runs; only the property notification is raised before
            // the result is handed over.
            _isActive = false;
            OnPropertyChanged(nameof(IsActive));
            _onAreaSelected.Invoke(new RegionSelectionResult(_points, shouldStartAnalysis));
        }

        public override void Deactivate()
        {
            _points.Clear();

            _measureSub?.Dispose();

            EventBus.Instance.SlideViewCursorChangeRequest.OnNext(null);
            EventBus.Instance.ToolDeactivated.OnNext(this);
        }

        public override void Draw(Graphics g, double? scale = null)
        {
            DrawInstruction(g);
            DrawFrame(g);

            if (!_points.Any())
                return;

            if (!scale.HasValue)
                scale = 1.0;

            // Stored points are divided by the current scale to return to view pixels, then
            // multiplied by the optional scale (1.0 by default); e.g. at current scale 2, a stored
            // (400,300) is drawn at (200,150).
            Point[] points = _points
                .Select(p => new Point(
                    (int)(p.X / ScaleMonitor.Instance.CurrentScale * scale.Value),
                    (int)(p.Y / ScaleMonitor.Instance.CurrentScale * scale.Value)))
                .ToArray();

            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (Pen p = new Pen(Color.FromArgb(255, 9, 94, 1), MainDrawingLineThickness))
            {
                if (_isActive)
                    p.DashStyle = DashStyle.Dash;
                else
                    p.DashStyle = DashStyle.Solid;

                g.DrawPolygon(p, points);
            }
        }

        /// <summary>
        /// Returns the padded frame rectangle divided by scale; e.g. a 1000x800 frame with padding
        /// 20 at scale 2 gives (10, 10, 480, 380).
        /// </summary>
        private RectangleF GetAllowedArea(float scale)
        {
            var frameSize = Camera.LastFrameManager.Instance.GetSize();
            float delta = _padding / scale;

            return new RectangleF(
                delta,
                delta,
                (frameSize.Width - _padding * 2) / scale,
                (frameSize.Height - _padding * 2) / scale);
        }

        private void DrawInstruction(Graphics g)
        {
            if (!_showInstructions)
                return;

            SizeF measure1 = g.MeasureString("Select an area or double-click", MessageFont);
            SizeF measure2 = g.MeasureString("to analyze the whole image", MessageFont);

            float x1 = (g.ClipBounds.Width - measure1.Width) / 2;
            float x2 = (g.ClipBounds.Width - measure2.Width) / 2;

            float y1 = (g.ClipBounds.Height - measure1.Height - measure2.Height) / 2;
            float y2 = y1 + measure1.Height;

            g.DrawString("Select an area or double-click", MessageFont, MessageBrush, new PointF(x1, y1));
            g.DrawString("to analyze the whole image", MessageFont, MessageBrush, new PointF(x2, y2));
        }

        /// <summary>
        /// Shades the padding as four translucent bands in view coordinates, on the top, left,
        /// bottom and right. The right band spans the full height, so the corners are covered too.
        /// </summary>
        private void DrawFrame(Graphics g)
        {
            float delta = _padding / ScaleMonitor.Instance.CurrentScale;
            RectangleF allowedArea = GetAllowedArea(ScaleMonitor.Instance.CurrentScale);

            using (SolidBrush semiTransBrush = new SolidBrush(Color.FromArgb(128, Color.Gray)))
            {
                g.FillRectangle(semiTransBrush, 0, 0, allowedArea.Width + delta, delta);
                g.FillRectangle(semiTransBrush, 0, delta, delta, allowedArea.Height);
                g.FillRectangle(semiTransBrush, 0, allowedArea.Height + delta, allowedArea.Width + delta, delta);
                g.FillRectangle(semiTransBrush, allowedArea.Width + delta, 0, delta, allowedArea.Height + delta + delta);
            }
        }
    }
}
