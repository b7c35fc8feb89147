/*
 * Shared base for the measuring tools. It keeps the current micron-per-pixel scale from
 * ScaleChanged events and routes activation through the tool manager behind a one-time warning. It
 * also switches the slide view cursor to a cross. After a measurement completes, it arms a
 * one-shot handler that deactivates the tool on the next click. DrawResult draws the boxed value
 * label that subclasses place.
 */
using System;
using System.Drawing;
using System.Reactive.Linq;
using System.Windows.Forms;
using LiveView.Infrastructure.Controls;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Properties;

namespace LiveView.Logic.Tools
{
    public abstract class MeasureTool : ToolBase
    {
        private readonly IToolManager _toolManager;
        protected bool _isActive;
        protected bool _deactivateAfterMeasuredOnNextClick;
        private IDisposable _deactivateAfterMeasuredOnNextClickSub;
        protected const int TextPadding = 5;

        /// <summary>
        /// This is null until a scale event arrives, and goes back to null when an event carries no
        /// scale.
        /// </summary>
        protected double? CurrentOnePixelLengthMicrons { get; set; }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (value == _isActive) return;
                // Only turning the tool on is gated by the warning. If the user declines it, the
                // tool stays off.
                if (value && !CheckNotForMedicalPurposeAndNeedCalibrationShown()) return;
                // Turning on, the manager deactivates the previously active tool and calls Activate
                // on this one before the flag changes; turning off, it deactivates this one.
                if (value) _toolManager.Activate(this);
                else _toolManager.DeactivateCurrentTool();
                _isActive = value;
                OnPropertyChanged();
            }
        }

        private static bool CheckNotForMedicalPurposeAndNeedCalibrationShown()
        {
            // The warnings appear only while the stored flag is false. Once the first warning is
            // accepted, the flag is saved and the calibration notice follows.
            var shown = AppSettings.Get(instance => instance.MeasurementNotForMedicalPurposeAndNeedCalibrationShown);
            if (!shown)
            {
                var messageShown = MessageWindow.ShowAsNotification(
                    Resources.WarningTitle,
                    Resources.MeasurementNotForMedicalPurposeMessage,
                    true
                );
                // Only an explicit false result cancels activation.
                if (messageShown == false) return false;
                AppSettings.Set(instance => instance.MeasurementNotForMedicalPurposeAndNeedCalibrationShown = true);
                MessageWindow.ShowAsNotification(
                    Resources.WarningTitle,
                    Resources.MeasurementNeedCalibration
                );
            }
            return true;
        }

        protected MeasureTool(IToolManager toolManager, bool trackScaleChanged)
        {
            _toolManager = toolManager;
            // Subclasses that pass false never receive a scale from this handler.
            if (trackScaleChanged)
                EventBus.Instance.ScaleChanged.Subscribe(OnScaleChanged);
        }

        private void OnScaleChanged(ScaleChangedArgs obj)
        {
            CurrentOnePixelLengthMicrons = obj?.OnePixelLengthMicrons;
        }

        public override void Activate()
        {
            EventBus.Instance.SlideViewCursorChangeRequest.OnNext(Cursors.Cross);
        }

        protected void MakeInactive()
        {
            _isActive = false;
            OnPropertyChanged(nameof(IsActive));
        }

        protected virtual void NotifyMeasurementCompleted()
        {
        }

        protected void MeasurementCompleted()
        {
            NotifyMeasurementCompleted();
            if (_deactivateAfterMeasuredOnNextClick)
            {
                // This is armed while the finishing click is still being handled, and the one-shot
                // handler runs Deactivate on a later mouse down.
                _deactivateAfterMeasuredOnNextClickSub = EventBus.Instance.SlideViewMouseDown
                    .Take(1)
                    .Subscribe(_ => Deactivate());
            }
        }

        public override void Deactivate()
        {
            // Drops a still-pending next-click handler so it cannot run Deactivate again after the
            // tool is off.
            DisposeDeactivateAfterMeasuredOnNextClickSub();
            EventBus.Instance.SlideViewCursorChangeRequest.OnNext(null);
            EventBus.Instance.ToolDeactivated.OnNext(this);
        }

        protected void DrawResult(Graphics graphics, string formatted, Point labelPoint)
        {
            using var myFont = new Font("Arial", 12);
            using var textBrush = new SolidBrush(Color.White);
            using var bgBrush = new SolidBrush(ToolManager.MainDrawingColor);
            using var borderPen = new Pen(Color.White, 2);
            var textSize = graphics.MeasureString(formatted, myFont);
            // The box is the text size plus 5 px of padding on each side. A 60x18 text gives a
            // 70x28 box with its top-left corner at labelPoint, and the text starts 5 px inside.
            var size = new Size((int) textSize.Width + TextPadding + TextPadding, (int) textSize.Height + TextPadding + TextPadding);
            var rect = new Rectangle(labelPoint, size);
            graphics.FillRectangle(bgBrush, rect);
            graphics.DrawRectangle(borderPen, rect);
            using var sf = new StringFormat();
            graphics.DrawString(formatted, myFont, textBrush, labelPoint.X + TextPadding, labelPoint.Y + TextPadding, sf);
        }

        protected void DisposeDeactivateAfterMeasuredOnNextClickSub()
        {
            _deactivateAfterMeasuredOnNextClickSub?.Dispose();
        }
    }
}
