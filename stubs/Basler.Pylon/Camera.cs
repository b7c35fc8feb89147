/*
 * Stand-in for pylon .NET's camera: ICamera, IStreamGrabber, Configuration and a Camera that opens
 * one simulated USB colour camera. Its parameters are found by name and have limits; while grabbing,
 * a thread renders the simulated slide as Bayer frames at about 17 frames per second (slower when
 * the exposure is longer than a frame).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Basler.Pylon
{
    public interface ICamera : IDisposable
    {
        event EventHandler<EventArgs> CameraOpened;
        event EventHandler<EventArgs> ConnectionLost;
        bool IsOpen { get; }
        IParameterCollection Parameters { get; }
        IStreamGrabber StreamGrabber { get; }
        ICamera Open();
        void Close();
    }

    public interface IStreamGrabber
    {
        event EventHandler<ImageGrabbedEventArgs> ImageGrabbed;
        void Start(GrabStrategy strategy, GrabLoop grabLoop);
        void Stop();
    }

    public static class Configuration
    {
        /// <summary>
        /// CameraOpened handler that switches the camera to continuous acquisition.
        /// </summary>
        public static void AcquireContinuous(object sender, EventArgs e)
        {
            ((ICamera)sender).Parameters[PLCamera.AcquisitionMode].SetValue(PLCamera.AcquisitionMode.Continuous);
        }
    }

    public class Camera : ICamera
    {
        private const string ModelName = "Simulated acA1300-uc";
        private const string SerialNumber = "SIM00001";

        /// <summary>
        /// There is one simulated device; like a real one it can be open in one Camera at a time.
        /// </summary>
        private static readonly object DeviceLock = new object();
        private static Camera _deviceOwner;

        private readonly ParameterCollection _parameters;
        private readonly StreamGrabber _streamGrabber;
        private readonly IntegerParameter _width, _height;
        private readonly BooleanParameter _centerX, _centerY;
        private readonly FloatParameter _exposureTime, _gain, _balanceRatio;
        private readonly EnumParameter _pixelFormat, _acquisitionMode;
        private readonly Random _random = new Random();
        private bool _disposed;

        public Camera()
        {
            _streamGrabber = new StreamGrabber(this);
            _parameters = new ParameterCollection(() => IsOpen);
            Func<bool> notGrabbing = () => !_streamGrabber.IsGrabbing;
            var p = _parameters;
            _width = p.Add("Width", new IntegerParameter(16, SimulatedSlide.Width, 4, SimulatedSlide.Width, notGrabbing));
            _height = p.Add("Height", new IntegerParameter(16, SimulatedSlide.Height, 2, SimulatedSlide.Height, notGrabbing));
            _centerX = p.Add("CenterX", new BooleanParameter(false));
            _centerY = p.Add("CenterY", new BooleanParameter(false));
            p.Add("OutputQueueSize", new IntegerParameter(1, 1000, 1, 5));
            _exposureTime = p.Add("ExposureTime", new FloatParameter(20, 1e6, 1, 5000));
            _gain = p.Add("Gain", new FloatParameter(0, 24, null, 0));
            var balanceSelector = p.Add("BalanceRatioSelector", new EnumParameter("Red", new[] { "Red", "Green", "Blue" }));
            _balanceRatio = p.Add("BalanceRatio", new FloatParameter(0, 15.98, null, 1, balanceSelector));
            var colorSelector = p.Add("ColorAdjustmentSelector",
                new EnumParameter("Red", new[] { "Red", "Yellow", "Green", "Cyan", "Blue", "Magenta" }));
            // Hue, saturation, SharpnessEnhancement, NoiseReduction, GainAuto, ExposureAuto,
            // DemosaicingMode and OutputQueueSize are only stored, because Capture reads none of
            // them. Unlike a real camera, setting them leaves the frames unchanged, and the auto
            // modes never adjust gain or exposure.
            p.Add("ColorAdjustmentHue", new FloatParameter(-4, 3.97, null, 0, colorSelector));
            p.Add("ColorAdjustmentSaturation", new FloatParameter(0, 1.99, null, 1, colorSelector));
            p.Add("SharpnessEnhancement", new FloatParameter(0, 3.98, null, 0));
            p.Add("NoiseReduction", new FloatParameter(0, 2, null, 0));
            p.Add("DeviceModelName", new StringParameter(ModelName));
            p.Add("DeviceSerialNumber", new StringParameter(SerialNumber));
            _acquisitionMode = p.Add("AcquisitionMode", new EnumParameter("Continuous", new[] { "SingleFrame", "Continuous" }));
            p.Add("GainAuto", new EnumParameter("Off", new[] { "Off", "Once", "Continuous" }));
            p.Add("ExposureAuto", new EnumParameter("Off", new[] { "Off", "Once", "Continuous" }));
            p.Add("DemosaicingMode", new EnumParameter("Simple", new[] { "Simple", "BaslerPGI" }));
            _pixelFormat = p.Add("PixelFormat", new EnumParameter("BayerRG8", new[] { "BayerRG8", "BayerBG8" }, notGrabbing));
        }

        public event EventHandler<EventArgs> CameraOpened;
#pragma warning disable CS0067 // A simulated device is never unplugged.
        public event EventHandler<EventArgs> ConnectionLost;
#pragma warning restore CS0067

        public bool IsOpen { get; private set; }
        public IParameterCollection Parameters => _parameters;
        public IStreamGrabber StreamGrabber => _streamGrabber;

        public ICamera Open()
        {
            lock (DeviceLock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(Camera));
                }

                if (IsOpen)
                {
                    return this;
                }

                if (_deviceOwner != null)
                {
                    throw new IOException($"Device is exclusively opened by another client ({ModelName} {SerialNumber}).");
                }

                _deviceOwner = this;
                IsOpen = true;
            }

            CameraOpened?.Invoke(this, EventArgs.Empty);
            return this;
        }

        public void Close()
        {
            _streamGrabber.Stop();
            lock (DeviceLock)
            {
                if (_deviceOwner == this)
                {
                    _deviceOwner = null;
                }

                IsOpen = false;
            }
        }

        public void Dispose()
        {
            Close();
            _disposed = true;
        }

        internal bool IsSingleFrameMode => _acquisitionMode.GetValue() == "SingleFrame";

        /// <summary>
        /// The frame period: about 17 frames per second, or the exposure time when it is longer.
        /// </summary>
        internal TimeSpan FramePeriod => TimeSpan.FromMilliseconds(Math.Max(60, _exposureTime.GetValue() / 1000));

        internal IGrabResult Capture()
        {
            int width = (int)_width.Value, height = (int)_height.Value;
            // Offsets stay even so the colour phase of the sensor is kept.
            int offsetX = _centerX.Value ? (SimulatedSlide.Width - width) / 2 & ~1 : 0;
            int offsetY = _centerY.Value ? (SimulatedSlide.Height - height) / 2 & ~1 : 0;
            var pixelType = (PixelType)Enum.Parse(typeof(PixelType), _pixelFormat.GetValue());
            double light = _exposureTime.GetValue() * Math.Pow(10, _gain.GetValue() / 20);
            var data = SimulatedSlide.Instance.Render(width, height, offsetX, offsetY, pixelType == PixelType.BayerRG8,
                light * _balanceRatio.ValueFor("Blue"), light * _balanceRatio.ValueFor("Green"),
                light * _balanceRatio.ValueFor("Red"), _random.Next());
            return new GrabResult(width, height, pixelType, data);
        }
    }

    internal sealed class StreamGrabber : IStreamGrabber
    {
        private readonly Camera _camera;
        private readonly object _sync = new object();
        private readonly ManualResetEvent _wake = new ManualResetEvent(false);
        private Thread _thread;
        private volatile bool _stopRequested;

        public StreamGrabber(Camera camera)
        {
            _camera = camera;
        }

        public event EventHandler<ImageGrabbedEventArgs> ImageGrabbed;

        public bool IsGrabbing => _thread != null;

        /// <summary>
        /// Both arguments are ignored: frames always come from this grabber's own thread through
        /// ImageGrabbed, one per FramePeriod, with no output queue. pylon, by contrast, honours the
        /// GrabStrategy and runs no grab thread of its own when given GrabLoop.ProvidedByUser.
        /// </summary>
        public void Start(GrabStrategy strategy, GrabLoop grabLoop)
        {
            lock (_sync)
            {
                if (!_camera.IsOpen)
                {
                    throw new InvalidOperationException("Cannot start grabbing: the camera is not open.");
                }

                if (_thread != null)
                {
                    throw new InvalidOperationException("The stream grabber is already grabbing.");
                }

                _stopRequested = false;
                _wake.Reset();
                _thread = new Thread(GrabLoopBody) { IsBackground = true, Name = "Simulated camera grab loop" };
                _thread.Start();
            }
        }

        /// <summary>
        /// Waits for the grab thread to end, unless called from a handler on that thread.
        /// </summary>
        public void Stop()
        {
            Thread thread;
            lock (_sync)
            {
                thread = _thread;
                _stopRequested = true;
                _wake.Set();
            }

            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        private void GrabLoopBody()
        {
            var clock = Stopwatch.StartNew();
            try
            {
                while (!_stopRequested)
                {
                    var frameStart = clock.Elapsed;
                    var result = _camera.Capture();
                    ImageGrabbed?.Invoke(_camera, new ImageGrabbedEventArgs(result));
                    if (_camera.IsSingleFrameMode)
                    {
                        break;
                    }

                    var wait = frameStart + _camera.FramePeriod - clock.Elapsed;
                    if (wait > TimeSpan.Zero)
                    {
                        _wake.WaitOne(wait);
                    }
                }
            }
            finally
            {
                lock (_sync)
                {
                    _thread = null;
                }
            }
        }
    }
}
