/*
 * Tests of HostPointerController: a drag with the button held becomes a host-coloured pointer set
 * with long gaps filled, while plain moves, tiny moves and moves with a tool active draw nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LiveView.Logic.Broadcast.Streaming;
using LiveView.Logic.CrossCutting.Events;
using Xunit;

namespace LiveView.Tests.Broadcast
{
    /// <summary>
    /// Shares the broadcast collection with the other tests that use the singleton EventBus, so
    /// xUnit runs them one after another and no other test publishes on it while these gestures
    /// run.
    /// </summary>
    [Collection(BroadcastEventBusCollection.Name)]
    public class HostPointerControllerTests
    {
        /// <summary>
        /// Every set published on BroadcastingHostPointDrawn during Run, in order. xUnit builds a
        /// new instance for each test, so both lists start empty.
        /// </summary>
        private readonly List<ClientPointerSet> _drawn = new List<ClientPointerSet>();
        private readonly List<Point> _moved = new List<Point>();

        [Fact]
        public void HeldButtonDrag_PublishesHostPointerSetWithGapsFilled()
        {
            Run(() =>
            {
                // The press at the origin starts a drag; the press point itself never appears in a
                // published set.
                Mouse(EventBus.Instance.SlideViewMouseDown, 0, 0);
                Mouse(EventBus.Instance.SlideViewMouseMove, 100, 0);
                Mouse(EventBus.Instance.SlideViewMouseMove, 110, 0);
            });

            Assert.Equal(2, _drawn.Count);
            Assert.Equal(Color.FromArgb(255, 240, 100, 30), _drawn[0].Color);
            // The move from 0 to 100 is filled with points every 12 px up to 84, then the move's
            // own point 100 ends the set.
            Assert.Equal(new[] { 12, 24, 36, 48, 60, 72, 84, 100 }, _drawn[0].Points.Select(p => p.Value.X));
            Assert.All(_drawn[0].Points, p => Assert.Equal(0, p.Value.Y));
            // The 10 px move from 100 to 110 needs no filling, so its set holds only the end
            // point.
            Assert.Equal(new[] { new Point(110, 0) }, _drawn[1].Points.Select(p => p.Value));
            // Each move during the drag also moves the pointer, but the press does not.
            Assert.Equal(new[] { new Point(100, 0), new Point(110, 0) }, _moved);
        }

        [Fact]
        public void MovesWithoutDrawing_OnlyMoveThePointer()
        {
            Run(() =>
            {
                // Button released.
                Mouse(EventBus.Instance.SlideViewMouseDown, 0, 0);
                // Releasing ends the drag, so later moves only move the pointer.
                Mouse(EventBus.Instance.SlideViewMouseUp, 0, 0);
                Mouse(EventBus.Instance.SlideViewMouseMove, 50, 0);
                // Under 4 px from the last accepted move.
                Mouse(EventBus.Instance.SlideViewMouseMove, 53, 0);
                // A tool takes the button.
                EventBus.Instance.ToolActivated.OnNext(null);
                // With a tool active, this press does not start a drag.
                Mouse(EventBus.Instance.SlideViewMouseDown, 53, 0);
                Mouse(EventBus.Instance.SlideViewMouseMove, 80, 0);
                EventBus.Instance.ToolDeactivated.OnNext(null);
            });

            Assert.Empty(_drawn);
            // 53 is missing because it lies 3 px from 50; 80 is present, so moves still reach the
            // pointer while a tool is active.
            Assert.Equal(new[] { new Point(50, 0), new Point(80, 0) }, _moved);
        }

        /// <summary>
        /// Subscribes before Attach and disposes only after Detach, so every publication the
        /// controller makes during the gestures is caught; Detach sits in finally so a throwing
        /// gesture does not leave the controller attached to the shared bus.
        /// </summary>
        private void Run(Action gestures)
        {
            var controller = new HostPointerController();
            using (EventBus.Instance.BroadcastingHostPointDrawn.Subscribe(_drawn.Add))
            using (EventBus.Instance.BroadcastingHostPointerMoved.Subscribe(_moved.Add))
            {
                controller.Attach();
                try
                {
                    gestures();
                }
                finally
                {
                    controller.Detach();
                }
            }
        }

        /// <summary>
        /// Pushes straight into the bus channel, as the slide view would, always with the left
        /// button, one click and no wheel delta.
        /// </summary>
        private static void Mouse(IObserver<MouseEventArgs> channel, int x, int y)
        {
            channel.OnNext(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }
    }
}
