/*
 * Opens a camera from the injected factory and refuses it unless the licence manager accepts its
 * serial number. It then fixes the camera's size, colour and pixel-format parameters and starts
 * continuous grabbing that keeps only the newest image. Each grabbed image is stored in
 * LastFrameManager and announced through LastFrameUpdated on the grabber's own thread, after which
 * CameraSettings.Current is written to the camera again so that settings edits reach the hardware
 * frame by frame. Connect must come before any other camera call. Disconnect also runs after a
 * licence failure, a configuration failure or a lost connection; it unsubscribes, stops, closes
 * and drops the camera, so later calls need a new Connect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Basler.Pylon;
using LiveView.Infrastructure.Extensions;
using LiveView.Infrastructure.Logging;
using LiveView.License;
using LiveView.Logic.CrossCutting;
using LiveView.Logic.CrossCutting.Events;
using log4net;
using static Basler.Pylon.PLUsbCamera;
using Application = System.Windows.Application;

namespace LiveView.Logic.Camera
{
    public class FrameSource
    {
        private readonly ILog _log = LogManager.GetLogger("FrameSource");

        /// <summary>
        /// Called once per Connect, so every connection works with a newly created camera object.
        /// </summary>
        private readonly Func<ICamera> _cameraFactory;
        private readonly ILicenseManager _licenseManager;

        /// <summary>
        /// Filled by OnCustomFramesRequested in arrival order.
        /// </summary>
        private readonly Queue<CustomFramesRequestedArg> _customFramesQueue;

        private ICamera _camera;
        /// <summary>
        /// Most recent licence answer; IsLicenseValid reuses it without asking the licence manager
        /// again while it is valid and belongs to the same serial number.
        /// </summary>
        private LicenseCheckingResult _latestLicenseCheckingResult;
        /// <summary>
        /// Limits the expiry warning to one per fresh licence check.
        /// </summary>
        private bool _expiresSoonNotified;

        public FrameSource(ILicenseManager licenseManager, Func<ICamera> cameraFactory)
        {
            if (licenseManager == null
                || cameraFactory == null)
            {
                // Thrown without a parameter name, so the message does not say which argument was
                // null.
                throw new ArgumentNullException();
            }

            _licenseManager = licenseManager;
            _cameraFactory = cameraFactory;
            _customFramesQueue = new Queue<CustomFramesRequestedArg>();

            // Subscribing in the constructor means requests are queued even before a camera is
            // connected.
            EventBus.Instance.CustomFramesRequested.Subscribe(OnCustomFramesRequested);
        }

        public ConnectResult Connect()
        {
            try
            {
                // Any failure while creating or opening the camera becomes a result code rather
                // than being rethrown; InvalidOperationException and SEHException both count as
                // camera not found.
                _camera = _cameraFactory();
                try
                {
                    _camera.Open();
                }
                catch
                {
                    // A camera that failed to open is not kept; it is disposed off this thread, as
                    // Disconnect does, and the error goes on to the result mapping below.
                    var camera = _camera;
                    _camera = null;
                    Task.Run(() => camera.Dispose());
                    throw;
                }
            }
            catch (InvalidOperationException ex)
            {
                _log.Error(ex);
                return ConnectResult.CameraNotFound;
            }
            catch (SEHException ex)
            {
                _log.Error(ex);
                return ConnectResult.CameraNotFound;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // The remaining cases are told apart only by the text of the exception message, so
                // any other wording falls back to CameraNotFound.
                if (ex.Message.Contains("The device requires an USB 3.0 compatible port"))
                {
                    return ConnectResult.Usb30Required;
                }

                if (ex.Message.Contains("Device is exclusively opened by another client"))
                {
                    return ConnectResult.DeviceOpenedByAnotherClient;
                }

                return ConnectResult.CameraNotFound;
            }

            try
            {
                if (!IsLicenseValid())
                {
                    // A failed check has already called Disconnect, which sets _camera to null, so
                    // these null-conditional calls then do nothing instead of throwing.
                    _camera?.StreamGrabber.Stop();
                    _camera?.Close();
                    return ConnectResult.NoValidLicense;
                }

                // Handlers are attached only after the licence passes, so an unlicensed camera
                // delivers no frames here.
                _camera.CameraOpened += Configuration.AcquireContinuous;
                _camera.StreamGrabber.ImageGrabbed += OnImageGrabbed;
                _camera.ConnectionLost += OnCameraConnectionLost;

                // Runs before SetSettings because it sets the frame size, the centring and the
                // minimum balance ratio that the user settings then build on, and it gives
                // LastFrameManager its frame size.
                SetCameraParameters();
                string cameraModel = _camera.Parameters[PLUsbCamera.DeviceModelName].GetValue();
                // Subscribers receive the model name before grabbing starts.
                EventBus.Instance.CameraConnected.OnNext(new CameraConnectedArg(cameraModel));

                SetSettings(CameraSettings.Current);

                // Replaces the SingleFrame mode that SetCameraParameters set earlier.
                _camera.Parameters[PLCamera.AcquisitionMode].SetValue(PLCamera.AcquisitionMode.Continuous);
                // With an output queue of one and the LatestImages strategy, a slow consumer gets
                // the newest frame and older ones are dropped; ProvidedByStreamGrabber runs
                // OnImageGrabbed on the grabber's own thread, not the UI thread.
                _camera.Parameters[PLCameraInstance.OutputQueueSize].SetValue(1);
                
                // Starts the grabbing of images.
                _camera.StreamGrabber.Start(GrabStrategy.LatestImages, GrabLoop.ProvidedByStreamGrabber);

                return ConnectResult.Ok;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to configure camera", ex);
                // Any failure after the camera has opened tears it down, so the caller is not left
                // holding a half-configured camera.
                Disconnect();
                return ConnectResult.ConfigureError;
            }
        }       

        private bool IsLicenseValid()
        {
            // Reading the serial number needs an open camera, so this runs only after Open has
            // succeeded.
            string cameraSerialNumber = _camera.Parameters[PLUsbCamera.DeviceSerialNumber].GetValue();

            // Check existing result
            if (_latestLicenseCheckingResult != null
                && _latestLicenseCheckingResult.IsLicenseValid
                && cameraSerialNumber.Equals(_latestLicenseCheckingResult.Data.CameraSerialNumber))
            {
                // A cached valid result for the same serial number skips both the licence manager
                // and the expiry check.
                return true;
            }

            _latestLicenseCheckingResult = _licenseManager.CanUseCamera(cameraSerialNumber);
            // Every fresh result is published, valid or not, before the error cases are handled.
            EventBus.Instance.LicenseChecked.OnNext(_latestLicenseCheckingResult);

            if (_latestLicenseCheckingResult.Type == LicenseCheckingResultType.InvalidSystemTime)
            {
                // A time-server mismatch gets its own notice; whether it also blocks the camera is
                // decided by IsLicenseValid below.
                Notifications.ShowSystemTimeDiffersFromServer();
            }

            if (!_latestLicenseCheckingResult.IsLicenseValid)
            {
                Notifications.ShowNoValidLicenseForCameraFound(cameraSerialNumber);
                // Closes the camera and clears _camera before Connect returns NoValidLicense.
                Disconnect();

                StructuredLog.LicenseFailed(cameraSerialNumber);

                return false;
            }

            // Resetting the flag lets every fresh check warn again about a near expiry.
            _expiresSoonNotified = false;
            CheckExpiration();

            return true;
        }

        private void CheckExpiration()
        {
            // Days left are rounded up: 13.2 days becomes 14 and warns, while 14.5 becomes 15 and
            // does not; a zero or negative count also passes the test.
            TimeSpan interval = _latestLicenseCheckingResult.Data.ExpirationDate.Subtract(DateTime.UtcNow);
            int diffDays = (int) Math.Ceiling(interval.TotalDays);
            if (diffDays <= 14 && !_expiresSoonNotified)
            {
                Notifications.ShowLicenseIsAlmostExpired(diffDays);
                _expiresSoonNotified = true;
            }
        }

        private void SetCameraParameters()
        {
            // Single-frame mode is temporary; Connect switches to Continuous after all settings
            // are applied.
            _camera.Parameters[PLUsbCamera.AcquisitionMode].SetValue(PLUsbCamera.AcquisitionMode.SingleFrame);

            // Set max supported 'width' to known step
            IIntegerParameter cameraWidth = _camera.Parameters[PLUsbCamera.Width];
            // The width is the maximum rounded down to a multiple of the increment; for example, a
            // maximum of 1000 with increment 16 leaves 1000 % 16 = 8 and requests 992.
            long maxWidth = cameraWidth.GetMaximum();
            long wStep = maxWidth % cameraWidth.GetIncrement();
            long desiredWidth = maxWidth - wStep;
            // TrySetValue reports failure instead of throwing, so a refused size is only logged.
            bool success = _camera.Parameters[Width].TrySetValue(desiredWidth);

            // Set max supported 'height' to known step
            IIntegerParameter cameraHeight = _camera.Parameters[PLUsbCamera.Height];
            long maxHeight = cameraHeight.GetMaximum();
            long hStep = maxHeight % cameraHeight.GetIncrement();
            long desiredHeight = maxHeight - hStep;
            success |= _camera.Parameters[Height].TrySetValue(desiredHeight);

            // The two results are combined with OR, so this logs only when both the width and the
            // height were refused.
            if (!success)
            {
                _log.Error($"Setting camera \'Width\' ({desiredWidth}) or \'Height\' ({desiredHeight}) param failed.");
            }

            // The requested size, not a value read back from the camera, initialises
            // LastFrameManager and the connection log.
            var size = new Size((int)desiredWidth, (int)desiredHeight);
            LastFrameManager.Instance.Initialize(size);

            string cameraModel = _camera.Parameters[PLUsbCamera.DeviceModelName].GetValue();
            string cameraSerialNumber = _camera.Parameters[PLUsbCamera.DeviceSerialNumber].GetValue();
            StructuredLog.CameraConnected(size, cameraModel, cameraSerialNumber);

            // Center the image area
            success = _camera.Parameters[CenterX].TrySetValue(true);
            success |= _camera.Parameters[CenterY].TrySetValue(true);

            if (!success)
            {
                _log.Error("Setting camera 'Center' params to 'true' failed.");
            }

            // Automatic gain and exposure are switched off so the values from CameraSettings stay
            // in effect.
            _camera.Parameters[GainAuto].TrySetValue(GainAuto.Off);
            _camera.Parameters[ExposureAuto].TrySetValue(ExposureAuto.Off);

            // set minimum balance ratio
            _camera.Parameters[BalanceRatio].TrySetToMinimum();
            // Sharpness and noise settings are changed only when the camera accepts BaslerPGI
            // demosaicing; sharpness is raised to 2 if it is lower and is never lowered.
            if (_camera.Parameters[DemosaicingMode].TrySetValue(DemosaicingMode.BaslerPGI))
            {
                if (_camera.Parameters[SharpnessEnhancement].GetValue() < 2)
                {
                    _camera.Parameters[SharpnessEnhancement].TrySetValue(2.0);
                }
                _camera.Parameters[NoiseReduction].TrySetToMinimum();
            }

            // A Bayer RG8 or BG8 format that is already set is kept; otherwise RG8 is tried, then
            // BG8, and only if both are refused is the starting format logged.
            var param = _camera.Parameters[PixelFormat];
            var value = param.GetValue();
            var isBayerRG8 = value == PixelFormat.BayerRG8;
            var isBayerBG8 = value == PixelFormat.BayerBG8;
            if (!isBayerRG8 && !isBayerBG8
                && !param.TrySetValue(PixelFormat.BayerRG8)
                && !param.TrySetValue(PixelFormat.BayerBG8))
            {
                _log.Warn($"Initial PixelFormat is {value}!!!");
                
                StructuredLog.FailedSetPixelFormat(cameraModel, cameraSerialNumber, value);
            }
        }

        /// <summary>
        /// Does nothing before Connect has opened a camera or after Disconnect.
        /// </summary>
        private void SetSettings(CameraSettings cameraSettings)
        {
            if (_camera == null || !_camera.IsOpen)
            {
                return;
            }

            SetExposure(cameraSettings.Exposure);
            SetGain(cameraSettings.Gain);

            SetColor(BalanceRatioSelector.Blue, cameraSettings.Blue);
            SetColor(BalanceRatioSelector.Green, cameraSettings.Green);
            SetColor(BalanceRatioSelector.Red, cameraSettings.Red);

            SetMagenta(cameraSettings.MagentaHue, cameraSettings.MagentaSat);
        }

        private void SetExposure(double exposure)
        {
            SetFloatParam(ExposureTime, exposure);
        }

        private void SetGain(double gain)
        {
            SetFloatParam(PLUsbCamera.Gain, gain);
        }

        /// <summary>
        /// The selector chooses which colour channel BalanceRatio addresses, so it must be set
        /// before the value is written.
        /// </summary>
        private void SetColor(string colorKey, double value)
        {
            _camera.Parameters[BalanceRatioSelector].SetValue(colorKey);
            SetFloatParam(BalanceRatio, value);
        }

        private void SetMagenta(double hue, double sat)
        {
            // Hue and saturation apply to the channel chosen by ColorAdjustmentSelector, here
            // magenta.
            _camera.Parameters[ColorAdjustmentSelector].SetValue(ColorAdjustmentSelector.Magenta);
            SetFloatParam(ColorAdjustmentHue, hue);
            SetFloatParam(ColorAdjustmentSaturation, sat);
        }

        /// <summary>
        /// Out-of-range values are clamped to the limit and logged; in-range values are rounded
        /// down to a multiple of the increment, counted from zero rather than from the minimum. For
        /// example, 10.7 with increment 0.5 leaves 0.2 and sets 10.5.
        /// </summary>
        private void SetFloatParam(FloatName paramName, double value)
        {
            IFloatParameter param = _camera.Parameters[paramName];

            double min = param.GetMinimum();
            if (value < min)
            {
                string message = $"Value {value} for {paramName.Name} is less then min {min}";
                _log.Error(message);
                param.SetValue(min);
                return;
            }

            double max = param.GetMaximum();
            if (value > max)
            {
                string message = $"Value {value} for {paramName.Name} is greater then max {max}";
                _log.Error(message);
                param.SetValue(max);
                return;
            }

            double? increment = param.GetIncrement();
            // Parameters without an increment accept any value in range as it is.
            if (increment == null)
            {
                param.SetValue(value);
                return;
            }

            // Set supported increment value otherwise camera doesn't accept it          
            double step = value % increment.Value;
            double desired = value - step;

            param.SetValue(desired);
        }

        /// <summary>
        /// Needs a connected camera; after Disconnect _camera is null.
        /// </summary>
        public IFloatParameter GetFloatParam(FloatName paramName)
        {
            return _camera.Parameters[paramName];
        }

        public void Disconnect()
        {
            try
            {
                // With no camera held this line throws and the catch only logs it, so no
                // CameraDisconnected event is raised.
                _camera.CameraOpened -= Configuration.AcquireContinuous;
                _camera.StreamGrabber.ImageGrabbed -= OnImageGrabbed;
                _camera.ConnectionLost -= OnCameraConnectionLost;

                _camera.StreamGrabber.Stop();
                _camera.Close();

                // The local copy lets _camera be cleared at once, so later calls see no camera
                // while disposal is still running.
                var camera = _camera;
                _camera = null;

                StructuredLog.CameraDisconnected();

                // disposing Camera object during main thread deadlocks application
                // because camera frees some resources using Application.Current.Dispatcher.Invoke()
                Task.Factory.StartNew(() => camera.Dispose()).Wait(200);
               
                // Wait(200) waits at most 200 ms; if disposal takes longer it carries on in the
                // background and this event is raised anyway.
                EventBus.Instance.CameraDisconnected.OnNext(Unit.Default);
            }
            catch (Exception ex)
            {
                _log.Error("Disconnect failed", ex);
            }
        }

        private void OnImageGrabbed(object sender, ImageGrabbedEventArgs e)
        {
            ProcessGrabResult(e.GrabResult);
        }

        private void OnCameraConnectionLost(object sender, EventArgs e)
        {
            // Invoke blocks until the UI thread has shown the notice; only then are the event
            // raised and Disconnect run.
            Application.Current.Dispatcher.Invoke(new Action(Notifications.ShowConnectionLost));

            EventBus.Instance.CameraConnectionLost.OnNext(Unit.Default);
            Disconnect();
        }

        private void ProcessGrabResult(IGrabResult gr)
        {
            // Runs on the grabber thread once for each frame.
            GrabbedImage image = ToGrabbedImage(gr);
            if (image == null)
            {
                return;
            }

            // The image is stored before LastFrameUpdated fires, so subscribers that read
            // LastFrameManager see this frame.
            LastFrameManager.Instance.SetGrabResult(image);

            EventBus.Instance.LastFrameUpdated.OnNext(Unit.Default);

            // The grab result is disposed only after the image has been stored and announced.
            gr.Dispose();

            // Writing CameraSettings.Current on every frame is how settings changes reach the
            // camera; each pass clamps and rounds the values again.
            SetSettings(CameraSettings.Current);
        }

        private GrabbedImage ToGrabbedImage(IGrabResult gr)
        {
            // Null input yields null; an invalid result is disposed here and yields null, so the
            // caller has nothing to dispose in either case.
            if (gr == null)
            {
                return null;
            }

            if (!gr.IsValid)
            {
                gr.Dispose();
                _log.Warn("GrabResult is invalid.");
                return null;
            }

            return new GrabbedImage(
                gr.Orientation,
                gr.PaddingX,
                gr.Height,
                gr.Width,
                gr.PixelTypeValue,
                gr.PixelData);
        }

        private void OnCustomFramesRequested(CustomFramesRequestedArg args)
        {
            _customFramesQueue.Enqueue(args);
        }
    }
}
