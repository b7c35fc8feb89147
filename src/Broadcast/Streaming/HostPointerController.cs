/*
 * Turns the host's mouse movements over the slide view into pointer events. Every noticeable move
 * is published as BroadcastingHostPointerMoved. While a button is held and no tool is active, the
 * move is also published as a host-coloured ClientPointerSet on BroadcastingHostPointDrawn. Long
 * moves are filled with intermediate points so that fast strokes arrive as a continuous trail.
 * Attach subscribes to the tool and mouse events, and Detach releases them.
 */
using System.Drawing;
using System.Windows.Forms;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Tools;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reactive;

namespace LiveView.Logic.Broadcast.Streaming
{
    public class HostPointerController
    {
        private IDisposable _toolActivatedSub;
        private IDisposable _toolDeactivatedSub;
        private IDisposable _mouseDownSub;
        private IDisposable _mouseMoveSub;
        private IDisposable _mouseUpSub;

        private bool _toolActivated;
        /// <summary>
        /// True between a mouse down with no active tool and the next mouse up or tool activation.
        /// </summary>
        private bool _drawingMode;
        /// <summary>
        /// Holds the last move that passed the distance filter, not the last raw mouse position;
        /// Attach resets it to (0, 0).
        /// </summary>
        private Point _lastMouseMoveLocation;

        private readonly Color _hostColor;

        public HostPointerController()
        {
            var hostAlpha = 1;
            var hostColorRed = 240;
            var hostColorGreen = 100;
            var hostColorBlue = 30;
            // hostAlpha 1 gives 255, so the host colour is fully opaque.
            _hostColor = Color.FromArgb(hostAlpha * 255, hostColorRed, hostColorGreen, hostColorBlue);
        }

        public void Attach()
        {
            _toolActivatedSub = EventBus.Instance.ToolActivated
                .Subscribe(OnToolActivated);
            _toolDeactivatedSub = EventBus.Instance.ToolDeactivated
                .Subscribe(OnToolDeactivated);
            _mouseDownSub = EventBus.Instance.SlideViewMouseDown
                .Subscribe(OnDown);
            _mouseMoveSub = EventBus.Instance.SlideViewMouseMove
                .Subscribe(OnMove);
            _mouseUpSub = EventBus.Instance.SlideViewMouseUp
                .Subscribe(OnUp);

            _lastMouseMoveLocation = new Point(0, 0);
        }

        private void OnToolActivated(ITool tool)
        {
            _toolActivated = true;
            // Activating a tool ends any stroke in progress, so a held button stops drawing.
            _drawingMode = false;
        }

        private void OnToolDeactivated(ITool tool)
        {
            _toolActivated = false;
        }

        private void OnDown(MouseEventArgs args)
        {
            if (_toolActivated)
            {
                return;
            }
            _drawingMode = true;
        }

        private void OnMove(MouseEventArgs newEvent)
        {
            // The distance is measured from the last accepted move, so small moves add up until
            // together they reach 4 pixels.
            var distance = (int)GeometryHelper.GetDistance(_lastMouseMoveLocation, newEvent.Location);

            if (distance < 4) // Length of a tiny cross marker
            {
                // Moves under 4 pixels publish nothing and leave the last location unchanged.
                return;
            }

            if (_drawingMode)
            {
                var newPoints = new List<Timestamped<Point>>();
                // Gaps of 24 pixels or more are filled using GeometryHelper.GetAllBetween with 12
                // before the end point is appended; shorter moves send only the end point.
                if (distance >= 24) // 3 tiny cross marker
                {
                    newPoints = GeometryHelper.GetAllBetween(_lastMouseMoveLocation, newEvent.Location, 12)
                        .Select(p => Timestamped.Create(new Point(p.X, p.Y), (DateTimeOffset)DateTime.Now))
                        .ToList();
                }
                newPoints.Add(Timestamped.Create(new Point(newEvent.Location.X, newEvent.Location.Y), (DateTimeOffset)DateTime.Now));

                var clientPointerSet = new ClientPointerSet(_hostColor, newPoints);

                // ClientPointerDrawer and HostPointerSender both subscribe to this event.
                EventBus.Instance.BroadcastingHostPointDrawn.OnNext(clientPointerSet);
            }

            // Published whether or not the host is drawing, so viewers see the host pointer even
            // when nothing is drawn.
            EventBus.Instance.BroadcastingHostPointerMoved.OnNext(newEvent.Location);
            _lastMouseMoveLocation = newEvent.Location;
        }

        private void OnUp(MouseEventArgs args)
        {
            _drawingMode = false;
        }

        public void Detach()
        {
            _toolActivatedSub?.Dispose();
            _toolDeactivatedSub?.Dispose();
            _mouseDownSub?.Dispose();
            _mouseMoveSub?.Dispose();
            _mouseUpSub?.Dispose();
        }
    }
}
