/*
 * A double-buffered control that paints the latest camera frame, overlays the scale bar, then
 * announces the paint.
 */
using System.Drawing;
using System.Windows.Forms;
using LiveView.Logic.Camera;
using LiveView.Infrastructure.Extensions;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Settings.Calibration.Intensity;
using LiveView.Logic.Settings.Calibration.WhiteBalance;

namespace LiveView.Logic.Scale
{
    public class SlideView : Control
    {
        public float Scale { get; set; }
        public ScaleBar ScaleBar { get; }
        
        public SlideView()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            Scale = 1;
            ScaleBar = new ScaleBar();
        }
        protected override void OnPaint(PaintEventArgs pe)
        {
            var frame = LastFrameManager.Instance.Get(nameof(SlideView));
            // Without a frame, nothing is painted, not even the scale bar.
            if (frame == null)
                return;
                        
            var isCalibratingBrightness = IntensityCalibrator.IsRunning ||
                                    WhiteBalanceCalibrator.IsRunning;
            
            frame.DrawOnGraphics(pe.Graphics, Scale, isCalibratingBrightness);
            // The scale bar is drawn after the frame and the base paint, so it lies on top. It is
            // given no zoom, so it uses the unscaled pixel size.
            base.OnPaint(pe);
            
            ScaleBar.Redraw(pe.Graphics, Size);
            
            // Subscribers get the paint's Graphics, clipped as before, and the whole client area
            // as ClipRectangle, so the view's size is known on a partial repaint too.
            EventBus.Instance.SlideViewPainted.OnNext(new PaintEventArgs(pe.Graphics, ClientRectangle));
        }
    }
}
