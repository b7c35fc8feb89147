/*
 * Measures a straight length on the slide view in two clicks. The first mouse down fixes the start
 * point, each later mouse move updates the end point, and the second mouse down completes the
 * stream. Completion stores the length, stops tracking and publishes a MeasurementResult on the
 * event bus. The line and its label stay drawn until the next mouse down deactivates the tool,
 * which clears the points and publishes MeasurementCleared. The length is the pixel distance times
 * the micron-per-pixel scale that MeasureTool tracks.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Forms;
using LiveView.Infrastructure.Logging;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Logic.Tools
{
    public class LengthTool: MeasureTool
    {
        private Point? _startPoint;
        private Point? _endPoint;
        private IDisposable _measureSub;

        public LengthTool(IToolManager toolManager) : base(toolManager, true)
        {
            // A finished measurement arms a one-shot handler in MeasureTool that deactivates the
            // tool on the following click.
            _deactivateAfterMeasuredOnNextClick = true;
        }

        protected LengthTool(IToolManager toolManager, bool trackScaleChanged) : base(toolManager, trackScaleChanged)
        {
            _deactivateAfterMeasuredOnNextClick = true;
        }

        public override void Activate()
        {
            base.Activate();
            var metMouseObs = EventBus.Instance.SlideViewMouseDown.Take(1);
            // This is a separate subscription to the same mouse-down stream. Skipping one event
            // makes it fire on the second click, which ends the measurement.
            var metMouseDblObs = EventBus.Instance.SlideViewMouseDown.Skip(1).Take(1);
            var metMoveObs = EventBus.Instance.SlideViewMouseMove;
            // Each move after the first click is paired with that click's location. TakeUntil
            // completes the sequence on the second click, and completion runs OnMeasured.
            var lineObs = metMouseObs.SelectMany(_ => metMoveObs, (first, move) => Tuple.Create(first.Location, move.Location)).TakeUntil(metMouseDblObs);
            _measureSub = lineObs.Subscribe(OnMeasure, OnMeasured);
            // The exact type check stops subclasses that reuse this activation from logging a
            // length measurement.
            if (GetType() == typeof(LengthTool))
            {
                StructuredLog.LengthMeasurementActivated();
            }
        }

        private void OnMeasure(Tuple<Point, Point> x)
        {
            _startPoint = x.Item1;
            _endPoint = x.Item2;
        }
        
        public override void Draw(Graphics graphics, double? scale = null)
        {
            // Nothing is drawn until the first mouse move has set both points.
            if (_startPoint == null || _endPoint == null) return;
            var lengthMicrons = GetLengthMicrons();
            var start = _startPoint.Value;
            var end = _endPoint.Value;
            if (scale != null)
            {
                // A scale maps the stored view points onto another surface, so (100, 50) at scale
                // 0.5 becomes (50, 25). The label still shows the unscaled length.
                start = new Point((int)(start.X * scale), (int)(start.Y * scale));
                end = new Point((int)(end.X * scale), (int)(end.Y * scale));
            }
            DrawLine(start, end, graphics);
            if(lengthMicrons > 0D) DrawValue(start, end, lengthMicrons, graphics);
        }

        private double GetLengthMicrons()
        {
            // A scale must be known: when CurrentOnePixelLengthMicrons has no value, the product
            // is null and the cast to double throws. A 200 px line at 0.5 μm per pixel gives 100
            // μm.
            var pixelsDistance = GeometryHelper.GetDistance(_startPoint.Value, _endPoint.Value);
            return (double)(CurrentOnePixelLengthMicrons * pixelsDistance);
        }

        private void DrawLine(Point start, Point end, Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var linePen = new Pen(ToolManager.MainDrawingColor, ToolManager.MainDrawingLineThickness);
            if(_isActive)
                linePen.DashStyle = DashStyle.Dash;
            else
                linePen.DashStyle = DashStyle.Solid;
            g.DrawLine(linePen, start, end);
            // The end marks are always solid, even while the line itself is dashed during an
            // active measurement.
            linePen.DashStyle = DashStyle.Solid;
            // Calulates the angel of line with X axis.
            var dx = GeometryHelper.GetDistanceX(start, end);
            var dy = GeometryHelper.GetDistanceY(start, end);
            var phi = Math.Atan2(dy, dx);
            if (!LeftToRightTopToBottom(start, end))
            {
                phi = -phi;
            }

            // Each end mark is a 12 px segment through its endpoint, rotated by phi so it turns
            // with the line.
            var clamp1 = GeometryHelper.RotatePoint(new Point(start.X, start.Y + 6), start, phi);
            var clamp2 = GeometryHelper.RotatePoint(new Point(start.X, start.Y - 6), start, phi);
            g.DrawLine(linePen, clamp1, clamp2);
            var clamp3 = GeometryHelper.RotatePoint(new Point(end.X, end.Y + 6), end, phi);
            var clamp4 = GeometryHelper.RotatePoint(new Point(end.X, end.Y - 6), end, phi);
            g.DrawLine(linePen, clamp3, clamp4);
        }

        private void DrawValue(Point startPoint, Point endPoint, double lengthMicrons, Graphics graphics)
        {
            var formatted = MeasureHelper.FormatMicronsLength(lengthMicrons);
            var labelPoint = GeometryHelper.GetBetweenByPercentage(startPoint, endPoint, 0.5);
            if(LeftToRightTopToBottom(startPoint, endPoint))
            {
                // When X and Y grow or shrink together, the label is raised 30 px above the
                // midpoint. Horizontal, vertical and opposite diagonal lines keep it at the
                // midpoint.
                labelPoint = new Point(labelPoint.X, labelPoint.Y - 30);
            }
            DrawResult(graphics, formatted, labelPoint);
        }

        private static bool LeftToRightTopToBottom(Point startPoint, Point endPoint)
        {
            return (startPoint.X > endPoint.X && startPoint.Y > endPoint.Y)
                   || (startPoint.X < endPoint.X && startPoint.Y < endPoint.Y);
        }

        private void OnMeasured()
        {
            // If the stream completes without any mouse move, the points stay unset and nothing is
            // reported.
            if (_startPoint == null || _endPoint == null) return;
            var lenghtMicrons = GetLengthMicrons();
            OnMeasured(lenghtMicrons);
            MeasurementCompleted();
        }

        protected override void NotifyMeasurementCompleted()
        {
            var formatted = MeasureHelper.FormatMicronsLength(GetLengthMicrons());
            // The null-forgiving operators rely on OnMeasured having checked both points before
            // MeasurementCompleted calls this method.
            var points = new[]
            {
                new DisplayPoint(_startPoint!.Value),
                new DisplayPoint(_endPoint!.Value)
            };
            var measurement = new MeasurementResult(MeasurementType.Length, points, formatted);
            EventBus.Instance.MeasurementCompleted.OnNext(measurement);
        }

        /// <summary>
        /// Receives the micron length computed by OnMeasured(). The base behaviour only stops
        /// tracking and marks the tool inactive.
        /// </summary>
        protected virtual void OnMeasured(double lengthMicrons)
        {
            DeactivateInternal();
        }

        private void DeactivateInternal()
        {
            _measureSub?.Dispose();
            MakeInactive();
        }

        public override void Deactivate()
        {
            // Base deactivation drops the pending next-click handler, resets the cursor and
            // announces ToolDeactivated before the points are cleared.
            base.Deactivate();
            DeactivateInternal();
            _startPoint = null;
            _endPoint = null;
            EventBus.Instance.MeasurementCleared.OnNext(Unit.Default);
        }
    }
}
