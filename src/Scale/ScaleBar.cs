/*
 * Draws the micron scale bar when ScaleChanged supplies a pixel size, and hides it when
 * ScaleChanged sends null.
 */
using System;
using System.Drawing;
using System.Reactive;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Tools;

namespace LiveView.Logic.Scale
{
    public class ScaleBar
    {
        public ScaleBar()
        {
            _isVisible = false;
            
            EventBus.Instance.ScaleChanged.Subscribe(OnScaleChanged);
        }

        public void Redraw(Graphics graphics, Size containerSize, double? scale = null)
        {
            // An optional zoom divides the microns per pixel: at 0.5 with scale 2, a pixel covers
            // 0.25.
            var onePixelLength = _onePixelLengthMicrons;
            if (scale != null)
                onePixelLength /= scale.Value;

            var scaleBarSize = ScaleBarSizer.GetBestSize(onePixelLength, containerSize.Width);
            // Adds the painter's margins on both sides, so a 200-pixel bar becomes a 210-pixel
            // panel and its line spans exactly 200.
            var canvasWidth = scaleBarSize.Pixels + ScaleBarPainter.LinesMargin + ScaleBarPainter.LinesMargin;

            if (!_isVisible)
                return;
            
            ScaleBarPainter.Draw(graphics, containerSize, canvasWidth, scaleBarSize.Microns);
        }
        
        private void OnScaleChanged(ScaleChangedArgs arg)
        {
            if (arg == null)
            {
                _isVisible = false;
                return;
            }

            _onePixelLengthMicrons = arg.OnePixelLengthMicrons;

            _isVisible = true;
        }
        
        private bool _isVisible;
        private double _onePixelLengthMicrons;
    }
}
