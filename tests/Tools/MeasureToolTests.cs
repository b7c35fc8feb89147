/*
 * Tests of the length and area tools driven by slide-view mouse events on the event bus: each
 * publishes its measurement in microns at the scale last announced through ScaleChanged.
 */
using System;
using System.Reactive.Subjects;
using System.Windows.Forms;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Tools;
using Xunit;

namespace LiveView.Tests.Tools
{
    /// <summary>
    /// Shares the collection of the other tests that publish scale and mouse events.
    /// </summary>
    [Collection("Camera")]
    public class MeasureToolTests
    {
        private static readonly EventBus Bus = EventBus.Instance;

        [Fact]
        public void LengthBetweenTwoClicksIsMeasuredInMicrons()
        {
            var tools = new TestToolManager();
            Bus.ScaleChanged.OnNext(new ScaleChangedArgs(0.5));

            var result = Measure(tools, tools.LengthTool, () =>
            {
                Mouse(Bus.SlideViewMouseDown, 100, 100);
                Mouse(Bus.SlideViewMouseMove, 250, 300);
                Mouse(Bus.SlideViewMouseMove, 400, 500);
                Mouse(Bus.SlideViewMouseDown, 400, 500);
            });

            // 500 px at 0.5 µm a pixel.
            Assert.Equal("Length", result.Type);
            Assert.Equal("250 \u03bcm", result.Label);
        }

        [Fact]
        public void SquareOfHundredPixelsEndedByDoubleClickMeasuresTenThousandSquareMicrons()
        {
            var tools = new TestToolManager();
            Bus.ScaleChanged.OnNext(new ScaleChangedArgs(1));

            var result = Measure(tools, tools.AreaTool, () =>
            {
                Mouse(Bus.SlideViewMouseDown, 100, 100);
                Mouse(Bus.SlideViewMouseMove, 150, 100);
                Mouse(Bus.SlideViewMouseMove, 200, 100);
                Mouse(Bus.SlideViewMouseDown, 200, 100);
                Mouse(Bus.SlideViewMouseMove, 200, 200);
                Mouse(Bus.SlideViewMouseDown, 200, 200);
                Mouse(Bus.SlideViewMouseMove, 100, 200);
                // A double click arrives as two downs followed by the double-click event.
                Mouse(Bus.SlideViewMouseDown, 100, 200);
                Mouse(Bus.SlideViewMouseDown, 100, 200);
                Mouse(Bus.SlideViewDoubleClick, 100, 200);
            });

            Assert.Equal("Area", result.Type);
            Assert.Equal("10000 \u03bcm\u00b2", result.Label);
        }

        internal static void Mouse(ISubject<MouseEventArgs> subject, int x, int y)
        {
            subject.OnNext(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        private static MeasurementResult Measure(IToolManager tools, ITool tool, Action draw)
        {
            MeasurementResult result = null;
            using (Bus.MeasurementCompleted.Subscribe(r => result = r))
            {
                tools.Activate(tool);
                draw();
            }

            tools.DeactivateCurrentTool();
            Assert.NotNull(result);
            return result;
        }
    }
}
