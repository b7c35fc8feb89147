/*
 * Lets the user draw a polygon on the slide view and measures its area in square microns. Activate
 * builds a reactive pipeline from the event bus: the first mouse-down starts the polygon, later
 * clicks add vertices and mouse moves drag a live cursor vertex. The first double-click completes
 * the stream, which stops the pipeline and publishes the result. Draw renders the current points
 * on every repaint, dashed while drawing and solid afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LiveView.Infrastructure.Logging;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Logic.Tools
{
    public class AreaTool : MeasureTool
    {
        /// <summary>
        /// Holds the same list instance the pipeline mutates. Its last element stays the first
        /// clicked location, and the element at Count-2 is the live cursor vertex.
        /// </summary>
        private List<PointF> _points;
        private IDisposable _measureSub;

        public AreaTool(IToolManager toolManager) : base(toolManager, true)
        {
            _deactivateAfterMeasuredOnNextClick = true;
        }

        public override void Activate()
        {
            base.Activate();

            // Seeds the list with two copies of the first click: one becomes the closing vertex
            // and the other the cursor slot.
            var startDrawingStream = EventBus.Instance.SlideViewMouseDown.Take(1).Select(arg =>
                new List<PointF>
                {
                    arg.Location,
                    arg.Location
                });

            var addPointStream = EventBus.Instance.SlideViewMouseDown
                .Select(arg => new { added = true, point = arg.Location });

            var drawingStream = EventBus.Instance.SlideViewMouseMove
                .Select(arg => new { added = false, point = arg.Location });

            var endDrawingStream = EventBus.Instance.SlideViewDoubleClick.Take(1);

            var drawingProcess = Observable.Merge(drawingStream, addPointStream);

            // Each event edits the same list in place and re-emits it. Trace: from [A, A], a move
            // to M inserts after the start point because Count is 2, giving [A, M, A]. A move to N
            // then replaces index 1, giving [A, N, A], and a click at B inserts at index 1, giving
            // [A, B, N, A].
            var stream = startDrawingStream.SelectMany(points =>
            {
                    return drawingProcess;
                }, (points, newPoint) =>
                {
                    if (newPoint.added || points.Count == 2)
                    {
                        points.Insert(newPoint.added ? points.Count - 2 : points.Count - 1, newPoint.point);
                    }
                    else
                    {
                        points[points.Count - 2] = newPoint.point;
                    }
                    return points;
                })
                .TakeUntil(endDrawingStream);

            // When the double-click completes the stream, OnMeasured runs.
            _measureSub = stream.Subscribe(OnMeasure, OnMeasured);

            // Uses an exact type check, so subclasses do not log an area activation.
            if (GetType() == typeof(AreaTool))
            {
                StructuredLog.AreaMeasurementActivated();
            }
        }

        private void OnMeasure(List<PointF> points)
        {
            _points = points;
        }

        private void OnMeasured()
        {
            // Stops the pipeline but keeps _points, so the finished polygon stays drawn in solid
            // style.
            DeactivateInternal();
            MeasurementCompleted();
        }

        protected override void NotifyMeasurementCompleted()
        {
            var areaString = MeasureHelper.FormatMicronsArea(GetAreaMicrons());
            var displayPoints = _points.Select(p => new DisplayPoint(p)).ToArray();
            var measurementEntity = new MeasurementResult(MeasurementType.Area, displayPoints, areaString);
            EventBus.Instance.MeasurementCompleted.OnNext(measurementEntity);
        }

        private void DeactivateInternal()
        {
            _measureSub.Dispose();
            MakeInactive();
        }

        public override void Deactivate()
        {
            base.Deactivate();
            DeactivateInternal();

            // Clearing the points makes Draw return early, and MeasurementCleared tells listeners
            // that the shown result is gone.
            _points = null;

            EventBus.Instance.MeasurementCleared.OnNext(System.Reactive.Unit.Default);
        }

        public override void Draw(Graphics g, double? scale = null)
        {
            if (_points == null)
            {
                return;
            }

            // With a scale, coordinates are multiplied and truncated to whole pixels. Without one,
            // the original fractional points are used.
            var points = _points.Select(p =>
                    scale != null ? new Point((int) (p.X * scale.Value), (int) (p.Y * scale.Value)) : p)
                .ToArray();

            g.SmoothingMode = SmoothingMode.AntiAlias;
            
            using (var solidBrush = new SolidBrush(Color.FromArgb(64, ToolManager.MainDrawingColor)))
            {
                using (var pen = new Pen(ToolManager.MainDrawingColor, ToolManager.MainDrawingLineThickness))
                {
                    if (_isActive)
                    {
                        pen.DashStyle = DashStyle.Dash;
                    }
                    else
                    {
                        pen.DashStyle = DashStyle.Solid;
                    }
                    
                    g.DrawPolygon(pen, points);
                    g.FillPolygon(solidBrush, points);

                    // The list stays below four points until a click adds a vertex beyond the
                    // seed, so no area label is drawn before that.
                    if (points.Length < 4)
                    {
                        return;
                    }

                    var result = MeasureHelper.FormatMicronsArea(GetAreaMicrons());
                    // The third-from-last point is the most recently clicked vertex, just before
                    // the cursor slot; in [M, B, N, A] it is B.
                    var point = points[points.Length - 3];
                    var textPoint = new Point((int) point.X, (int) point.Y);

                    DrawResult(g, result, textPoint);
                }
            }
        }

        private double GetAreaMicrons()
        {
            // Without a known pixel size, the area is reported as zero.
            if (!CurrentOnePixelLengthMicrons.HasValue)
            {
                return 0;
            }

            var area = GeometryHelper.GetArea(_points);

            // Pixel area scales by the square of the pixel length: 4 square pixels at 0.5 microns
            // per pixel give 1 square micron.
            return area * Math.Pow(CurrentOnePixelLengthMicrons.Value, 2);
        }
    }
}
