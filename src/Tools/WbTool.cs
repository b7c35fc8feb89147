/*
 * Runs a one-shot white balance pick on the slide view. Activate swaps the cursor for a pipette,
 * shows a centred prompt through Draw and waits for one mouse release. That release is converted
 * from screen to image coordinates, a WhiteBalanceCalibrator calibrates on that point, the camera
 * settings are saved, and the tool deactivates itself, which restores the default cursor and
 * announces ToolDeactivated.
 */
using System;
using System.Drawing;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LiveView.Infrastructure.Controls;
using LiveView.Infrastructure.Logging;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Scale;
using LiveView.Logic.Settings.Calibration.WhiteBalance;
using log4net;

namespace LiveView.Logic.Tools
{
    public class WbTool : ToolBase
    {
        private const string ClickOnWhiteSpotMessage = "Click on a white spot";

        private bool _showMessage;
        private bool _isActive;
        private readonly Cursor _pipetteCursor;
        private IDisposable _wbMouseClickSub;
        private readonly ILog _log = LogManager.GetLogger("WbTool");

        public bool IsActive => _isActive;

        public WbTool()
        {
            _pipetteCursor = Infrastructure.CursorHelper.CreateCursorFromResource("LiveView.Assets.Icons.PipetteEmbed.cur");
        }

        public override void Activate()
        {
            _isActive = true;
            OnPropertyChanged(nameof(IsActive));
            _showMessage = true;
            EventBus.Instance.SlideViewCursorChangeRequest.OnNext(_pipetteCursor);
            // Take(1) makes only the first release count. The handler awaits the calibration
            // before the settings are saved and the tool turns itself off.
            _wbMouseClickSub = EventBus.Instance.SlideViewMouseUp.Take(1).Subscribe(async args => await WaitForWbMouseClick(args));
        }

        public override void Deactivate()
        {
            _wbMouseClickSub.Dispose();
            EventBus.Instance.SlideViewCursorChangeRequest.OnNext(null);
            EventBus.Instance.ToolDeactivated.OnNext(this);
            _isActive = false;
            OnPropertyChanged(nameof(IsActive));
        }

        private async Task WaitForWbMouseClick(MouseEventArgs args)
        {
            // The prompt is hidden as soon as the click arrives, while calibration may still be
            // running.
            _showMessage = false;
            var loc = ScaleMonitor.Instance.TranslateScreenCoordsToImage(args.Location);
            var calibrator = new WhiteBalanceCalibrator();
            try
            {
                await calibrator.CalibrateOnGo(loc);
                CameraSettings.SaveCurrent();
            }
            catch (Exception e)
            {
                // The handler is async void, so a failure, such as the camera dropping during the
                // pick, is logged here rather than rethrown on the UI thread.
                _log.Error(e);
            }
            Deactivate();
        }

        public override void Draw(Graphics graphics, double? scale = null)
        {
            if (!_showMessage) return;
            var size = graphics.MeasureString(ClickOnWhiteSpotMessage, MessageFont);
            // Centres the text in the clip area and lifts it 20 px. With an 800x600 clip and
            // 200x20 text, x is 300 and y is 290, so the text starts at 270.
            var x = (graphics.ClipBounds.Width - size.Width) / 2;
            var y = (graphics.ClipBounds.Height - size.Height) / 2;
            graphics.DrawString(ClickOnWhiteSpotMessage, MessageFont, MessageBrush, new PointF(x, y - 20));
        }
    }
}
