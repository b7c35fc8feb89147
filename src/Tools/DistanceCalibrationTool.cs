/*
 * A length measurement used for calibration. The measured length in microns goes to the
 * constructor's callback instead of being published as a result, and the tool stays active after
 * measuring.
 */
using System;
using LiveView.Logic.Scale;

namespace LiveView.Logic.Tools
{
    public class DistanceCalibrationTool : LengthTool
    {
        private readonly Action<double> _onMeasuredAction;

        public DistanceCalibrationTool(IToolManager toolManager, Action<double> onMeasuredAction) : base(toolManager,
            false)
        {
            _onMeasuredAction = onMeasuredAction;
            _deactivateAfterMeasuredOnNextClick = false;
        }

        protected override void OnMeasured(double lengthMicrons)
        {
            base.OnMeasured(lengthMicrons);
            _onMeasuredAction(lengthMicrons);
        }

        /// <summary>
        /// Sets the microns-per-pixel value used for measuring from ScaleMonitor's conversion of
        /// the given ratio.
        /// </summary>
        public void SetCurrentOnePixelLengthMicrons(double pixelSizeRatio)
        {
            CurrentOnePixelLengthMicrons = ScaleMonitor.Instance.GetOnePixelLength(pixelSizeRatio);
        }
        
        protected override void NotifyMeasurementCompleted()
        {
            ; // Don't publish results.
        }
    }
}
