/*
 * Tests of ClientPointerDrawer's overlay: pointer sets are painted as dots on every slide view paint,
 * scaled with the view, also on a partial repaint, and points older than 7 s are no longer drawn,
 * nor kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reactive;
using System.Reflection;
using System.Windows.Forms;
using LiveView.Logic.Broadcast.Streaming;
using LiveView.Logic.CrossCutting.Events;
using Xunit;

namespace LiveView.Tests.Broadcast
{
    [Collection(BroadcastEventBusCollection.Name)]
    public class ClientPointerDrawerTests
    {
        private static readonly Color Red = Color.FromArgb(255, 255, 0, 0);

        [Fact]
        public void Paint_DrawsPointsScaledWithTheView_AndExpiredPointsNot()
        {
            // The slide view controller is only needed for viewers' points (TranslateAndDraw).
            var drawer = new ClientPointerDrawer(null);
            drawer.Attach();
            try
            {
                EventBus.Instance.BroadcastingHostPointDrawn.OnNext(new ClientPointerSet(Red, new List<Timestamped<Point>>
                {
                    Timestamped.Create(new Point(20, 20), DateTimeOffset.Now),
                    Timestamped.Create(new Point(60, 60), DateTimeOffset.Now.AddSeconds(-8))
                }));

                using (var first = Paint(100))
                using (var wider = Paint(200))
                {
                    Assert.Equal(Red.ToArgb(), first.GetPixel(20, 20).ToArgb());
                    Assert.NotEqual(Red.ToArgb(), first.GetPixel(60, 60).ToArgb());
                    // The first paint set the reference width, so twice the width draws at twice the place.
                    Assert.Equal(Red.ToArgb(), wider.GetPixel(40, 40).ToArgb());
                    Assert.NotEqual(Red.ToArgb(), wider.GetPixel(20, 20).ToArgb());
                }
            }
            finally
            {
                drawer.Detach();
            }
        }

        [Fact]
        public void PartialRepaint_KeepsTheViewScale_AndSetsOfExpiredPointsAreDropped()
        {
            var drawer = new ClientPointerDrawer(null);
            drawer.Attach();
            try
            {
                EventBus.Instance.BroadcastingHostPointDrawn.OnNext(new ClientPointerSet(Red, new List<Timestamped<Point>>
                {
                    Timestamped.Create(new Point(20, 20), DateTimeOffset.Now)
                }));
                EventBus.Instance.BroadcastingHostPointDrawn.OnNext(new ClientPointerSet(Red, new List<Timestamped<Point>>
                {
                    Timestamped.Create(new Point(60, 60), DateTimeOffset.Now.AddSeconds(-8))
                }));

                using (Paint(100))
                using (var partly = Paint(200, new Rectangle(0, 0, 50, 50)))
                {
                    Assert.Equal(Red.ToArgb(), partly.GetPixel(40, 40).ToArgb());
                }

                var sets = (List<ClientPointerSet>)typeof(ClientPointerDrawer)
                    .GetField("_clientPointers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(drawer);
                Assert.Single(sets);
            }
            finally
            {
                drawer.Detach();
            }
        }

        private static Bitmap Paint(int size, Rectangle? clip = null)
        {
            var bitmap = new Bitmap(size, size);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // A bitmap's Graphics has an unbounded clip; the view's paint clips to the repainted
                // area and passes its whole size as ClipRectangle.
                var bounds = new Rectangle(0, 0, size, size);
                graphics.SetClip(clip ?? bounds);
                EventBus.Instance.SlideViewPainted.OnNext(new PaintEventArgs(graphics, bounds));
                // The handlers that paint after the drawer draw unscaled.
                Assert.True(graphics.Transform.IsIdentity);
            }
            return bitmap;
        }
    }
}
