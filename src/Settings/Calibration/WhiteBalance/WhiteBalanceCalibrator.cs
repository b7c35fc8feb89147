/*
 * Balances the camera's blue, green and red gains so that a reference region looks neutral grey.
 * The region is either the whole latest frame or a small patch around a pixel the user marks as
 * white. Both public entry points set starting gains and then call RunCalibrationCycle. The cycle
 * measures the latest frame with GetMaxBrightness, scales each gain by the ratio of the brightest
 * channel value to that channel's average, rescales the gains into their allowed ranges and writes
 * them back. Between adjustments it waits, through a shared ManualResetEvent and frame counter,
 * for five new frames or a timeout. It then publishes a camera-settings change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Emgu.CV;
using Emgu.CV.Structure;
using log4net;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Settings.Calibration.Intensity;

namespace LiveView.Logic.Settings.Calibration.WhiteBalance
{
    public class WhiteBalanceCalibrator
    {
        /// <summary>
        /// Target brightness passed to IntensityCalibrator before the whole-frame cycle.
        /// </summary>
        private const int CalibrationBrightness = 150;
        /// <summary>
        /// Target brightness set on IntensityLocker while a marked-pixel calibration runs; the
        /// previous target is put back afterwards.
        /// </summary>
        private const int OnGoCalibrationBrightness = 220;

        /// <summary>
        /// Upper limit on the channel spread computed in GetMaxBrightness; the cycle stops once the
        /// spread is at or below this value.
        /// </summary>
        private const int Precision = 10;
        /// <summary>
        /// At most eight gain adjustments per cycle.
        /// </summary>
        private const int IterationsLimit = 8;
        /// <summary>
        /// Milliseconds to wait for five new frames before measuring anyway.
        /// </summary>
        private const int IterationTimeout = 800;

        /// <summary>
        /// Allowed gain range for each channel, in B, G, R order. Index must equal the array
        /// position, because it picks values from arrays built in that same order.
        /// </summary>
        private readonly ColorParameters[] _colorParameters=new[]
        {
            new ColorParameters
            {
                Index = 0,
                MinValue = 2.4,
                MaxValue = 3,
                Get = () => CameraSettings.Current.Blue,
                Set = value => CameraSettings.Current.Blue = value
            },
            new ColorParameters
            {
                Index = 1,
                MinValue = 0.8,
                MaxValue = 1.6,
                Get = () => CameraSettings.Current.Green,
                Set = value => CameraSettings.Current.Green = value
            },
            new ColorParameters
            {
                Index = 2,
                MinValue = 0.8,
                MaxValue = 3,
                Get = () => CameraSettings.Current.Red,
                Set = value => CameraSettings.Current.Red = value
            }
        };

        /// <summary>
        /// Set by the frame subscription once five frames have arrived since the last reset.
        /// Callers reset it together with the counter before each wait.
        /// </summary>
        private readonly ManualResetEvent _settingsAppliedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Written by the async calibration flow and incremented in the dispatcher frame callback.
        /// </summary>
        private volatile int _framesAfterSettingsChange;

        /// <summary>
        /// Static, so it reflects a calibration on any instance. It is cleared when a calibration
        /// reaches its end, and when a pick with CalibrateOnGo fails.
        /// </summary>
        public static bool IsRunning { get; private set; }


        public async Task Calibrate()
        {
            // IntensityLocker stays disabled for the whole using block; the settings-changed event
            // is published only after the block is left.
            using (IntensityLocker.Instance.DisableForScope(typeof(WhiteBalanceCalibrator) + ".Calibrate"))
            {
                IsRunning = true;
                CameraSettings.Current.MagentaHue = -0.92;
                CameraSettings.Current.MagentaSat = 0.65;
                // Every gain starts at the top of its range.
                CameraSettings.Current.Blue = _colorParameters[0].MaxValue;
                CameraSettings.Current.Green = _colorParameters[1].MaxValue;
                CameraSettings.Current.Red = _colorParameters[2].MaxValue;

                _framesAfterSettingsChange = 0;
                _settingsAppliedEvent.Reset();
                // No frame subscription exists yet at this point, so nothing sets the event, and
                // this wait lasts its full 800 ms timeout.
                await WaitOneAsync(_settingsAppliedEvent, IterationTimeout, CancellationToken.None);
                await IntensityCalibrator.Instance.Calibrate(CalibrationBrightness);
                // Runs the whole-frame cycle only after the awaited intensity calibration with
                // target 150.
                await RunCalibrationCycle(IterationTimeout);
                IsRunning = false;
            }

            EventBus.Instance.CameraSettingsChanged.OnNext(Unit.Default);
        }

        public async Task CalibrateOnGo(Point knownWhitePixel)
        {
            IsRunning = true;
            var initialBrightness = IntensityLocker.Instance.TargetBrightness;
            IntensityLocker.Instance.TargetBrightness = OnGoCalibrationBrightness;
            try
            {
                var outOfRange = false;
                // Gains outside their allowed range are clamped first, so the scaling starts from
                // valid values; a blue gain of 3.5, for example, becomes 3.
                foreach (var colorParameter in _colorParameters)
                {
                    var value = colorParameter.Get();
                    if (value > colorParameter.MaxValue)
                    {
                        colorParameter.Set(colorParameter.MaxValue);
                        outOfRange = true;
                    }
                    else if (value < colorParameter.MinValue)
                    {
                        colorParameter.Set(colorParameter.MinValue);
                        outOfRange = true;
                    }
                }

                // Only a clamp triggers this pause. As in Calibrate, no frame subscription is
                // active yet, so the wait ends on its timeout.
                if (outOfRange)
                {
                    _framesAfterSettingsChange = 0;
                    _settingsAppliedEvent.Reset();
                    await WaitOneAsync(_settingsAppliedEvent, IterationTimeout, CancellationToken.None);
                }

                var lastFrameSize = LastFrameManager.Instance.GetSize();
                var imageWidth = lastFrameSize.Width;
                var imageHeight = lastFrameSize.Height;

                // A 3×3 patch around the marked pixel, shifted or shrunk at the image edges. Pixel
                // (100, 50) gives a 3×3 rectangle at (99, 49); pixel (0, 0) gives one starting at
                // (0, 0), and a pixel in the last column gives one 2 wide that ends with it.
                var knownWhiteArea = new Rectangle(
                    knownWhitePixel.X >= 1 ? knownWhitePixel.X - 1 : 0, knownWhitePixel.Y >= 1 ? knownWhitePixel.Y - 1 : 0,
                    knownWhitePixel.X + 2 > imageWidth ? imageWidth - knownWhitePixel.X + 1 : 3,
                    knownWhitePixel.Y + 2 > imageHeight ? imageHeight - knownWhitePixel.Y + 1 : 3);

                await RunCalibrationCycle(IterationTimeout, knownWhiteArea);
            }
            finally
            {
                // The previous target brightness is restored after the cycle, even when it
                // fails, so the saved target is not left at the pick's brightness.
                IntensityLocker.Instance.TargetBrightness = initialBrightness;
                IsRunning = false;
            }

            EventBus.Instance.CameraSettingsChanged.OnNext(Unit.Default);
        }

        private async Task RunCalibrationCycle(int iterationTimeout, Rectangle? knownWhiteArea = null)
        {
            // The frame subscription exists only for the length of the cycle, so frames are
            // counted only for the waits inside this loop.
            using (SubscribeOnLastFrameUpdated())
            {
                double maxBrightness;
                Bgr colorBrightness;
                double colorConstancy;

                GetMaxBrightness(knownWhiteArea, out maxBrightness, out colorBrightness, out colorConstancy);

                // Example: channel averages of 100, 110 and 120 have a mean of 110 and a spread of
                // 100 + 0 + 100 = 200. That is above 10, so another adjustment follows.
                for (int i = 0; i < IterationsLimit && colorConstancy > Precision; i++)
                {
                    var values = new[] { colorBrightness.Blue, colorBrightness.Green, colorBrightness.Red };
                    // maxBrightness is the brightest channel value anywhere in the frame, so each
                    // ratio is at least 1 and the gains only grow before normalisation. A zero
                    // channel average makes the ratio infinite, or NaN when the maximum is zero
                    // too.
                    var gain = values.Select(channelBrightness => maxBrightness / channelBrightness).ToArray();

                    // Multiplies each current gain by its ratio. Products that are infinite or NaN
                    // fall back to that channel's maximum gain.
                    var newColorParameters = _colorParameters.Select(p => p.Get())
                        .Select((value, index) => value * gain[index])
                        .Select(
                            (newValue, index) =>
                                double.IsNaN(newValue) || double.IsInfinity(newValue)
                                    ? _colorParameters[index].MaxValue
                                    : newValue)
                        .ToArray();
                    newColorParameters.Max();



                    //Normalize
                    for (int j = 0; j < newColorParameters.Length; j++)
                    {
                        // Normalisation is one pass in B, G, R order: when a gain is outside its
                        // range, all three gains are scaled by the same factor, which keeps their
                        // ratios. Example: gains 3, 1.6, 3 with maxBrightness 200 and averages
                        // 100, 160, 200 become 6, 2, 3. Blue exceeds 3, so the factor 0.5 gives 3,
                        // 1, 1.5, all within range.
                        var normCoef = 1D;
                        var newValue = newColorParameters[j];
                        var maxValue = _colorParameters[j].MaxValue;
                        if (newValue > maxValue)
                        {
                            normCoef = maxValue/newValue;
                        }
                        else
                        {
                            var minValue = _colorParameters[j].MinValue;
                            if (newValue < minValue)
                                normCoef = minValue/newValue;
                        }
                        if (normCoef != 1D)
                        {
                            for (int k = 0; k < newColorParameters.Length; k++)
                            {
                                newColorParameters[k] *= normCoef;
                            }
                        }
                    }

                    foreach (var colorParameter in _colorParameters)
                    {
                        // Index picks the value computed for the same channel, since both arrays
                        // follow B, G, R order. A later rescaling can push an earlier gain out of
                        // its range again, so each is clamped to its range when written.
                        colorParameter.Set(Math.Min(colorParameter.MaxValue,
                            Math.Max(colorParameter.MinValue, newColorParameters[colorParameter.Index])));
                    }

                    // After the last allowed adjustment the gains are written but not measured
                    // again, so the final wait is skipped.
                    if (i == IterationsLimit - 1)
                        break;

                    // The counter and event are reset together, so the five-frame count starts
                    // from this gain change.
                    _framesAfterSettingsChange = 0;
                    _settingsAppliedEvent.Reset();
                    await WaitOneAsync(_settingsAppliedEvent, iterationTimeout, CancellationToken.None);
                    GetMaxBrightness(knownWhiteArea, out maxBrightness, out colorBrightness, out colorConstancy);
                }
            }
        }

        /// <summary>
        /// Measures the latest frame. With a marked area, the average covers only the mask chosen
        /// by GetWhitePoints; otherwise whitePoints is null.
        /// </summary>
        private static void GetMaxBrightness(Rectangle? knownWhiteArea, out double maxBrightness,
            out Bgr colorBrightness, out double colorConstancy)
        {

            var img = LastFrameManager.Instance.GetEmguCvImage();


            if (knownWhiteArea.HasValue)
            {
                // The mask image is disposed once the measurement is done.
                using (var whitePoints = GetWhitePoints(img, knownWhiteArea.Value))
                {
                    GetMaxBrightness(img, whitePoints, out maxBrightness, out colorBrightness, out colorConstancy);
                }
            }
            else
            {
                GetMaxBrightness(img, null, out maxBrightness, out colorBrightness, out colorConstancy);
            }
        }

        /// <summary>
        /// Builds a full-size mask that is black except for half of the area's pixels: those whose
        /// colour is closest to the area's average, by summed absolute channel difference. For a
        /// 3×3 area, 9 pixels are read and (int)(9 × 0.5) = 4 are marked 255, so outlying pixels
        /// are left out of the average.
        /// </summary>
        private static Image<Gray, byte> GetWhitePoints(Image<Bgr, byte> img, Rectangle knownWhiteArea)
        {
            var res = new Image<Gray, byte>(img.Width, img.Height, new Gray(0));

            var imageSection = new List<KeyValuePair<Point, Bgr>>();
            double sumB = 0, sumG = 0, sumR = 0;
            for (int x = 0; x < knownWhiteArea.Width; x++)
            {
                for (int y = 0; y < knownWhiteArea.Height; y++)
                {
                    // Emgu CV indexes rows first, so y comes before x.
                    var pixel = img[y + knownWhiteArea.Y, x + knownWhiteArea.X];
                    sumB += pixel.Blue;
                    sumG += pixel.Green;
                    sumR += pixel.Red;
                    imageSection.Add(new KeyValuePair<Point, Bgr>(
                        new Point(x + knownWhiteArea.X, y + knownWhiteArea.Y), pixel));
                }
            }

            var len = knownWhiteArea.Width * knownWhiteArea.Height;
            var avgB = sumB / len;
            var avgG = sumG / len;
            var avgR = sumR / len;
            var count = (int)(len * 0.5);
            var whitePoints = imageSection
                .OrderBy(
                    p => Math.Abs(p.Value.Blue - avgB) + Math.Abs(p.Value.Green - avgG) + Math.Abs(p.Value.Red - avgR))
                .Take(count);

            var white = new Gray(255);
            foreach (var whitePoint in whitePoints)
            {
                res[whitePoint.Key.Y, whitePoint.Key.X] = white;
            }

            return res;
        }

        /// <summary>
        /// maxBrightness is the largest per-channel maximum of the whole image, whatever the mask.
        /// colorBrightness is the mean colour under the mask. colorConstancy is the sum of squared
        /// differences between each channel average and the mean of the three, and is zero for a
        /// perfectly grey average.
        /// </summary>
        private static void GetMaxBrightness(Image<Bgr, byte> img, Image<Gray, byte> whitePoints, out double maxBrightness,
            out Bgr colorBrightness, out double colorConstancy)
        {
            double[] minVal, maxVal;
            Point[] minLoc, maxLoc;
            img.MinMax(out minVal, out maxVal, out minLoc, out maxLoc);

            maxBrightness = maxVal.Max();

            var avgColor = img.GetAverage(whitePoints);

            colorBrightness = avgColor;

            var sumBrightness = (avgColor.Red + avgColor.Green + avgColor.Blue)/3;
            colorConstancy = Math.Pow(sumBrightness - avgColor.Red, 2)
                             + Math.Pow(sumBrightness - avgColor.Green, 2)
                             + Math.Pow(sumBrightness - avgColor.Blue, 2);
        }

        /// <summary>
        /// Counts frames on the dispatcher after each reset. Once the event is set, further frames
        /// are ignored until the next reset.
        /// </summary>
        private IDisposable SubscribeOnLastFrameUpdated()
        {
            return EventBus.Instance.LastFrameUpdated.ObserveOnDispatcher()
                .Subscribe(unit =>
                {
                    if (_settingsAppliedEvent.WaitOne(0))
                    {
                        return;
                    }

                    _framesAfterSettingsChange++;
                    // Five frames after a reset are treated as enough for the new gains to show in
                    // the frame.
                    if (_framesAfterSettingsChange >= 5)
                    {
                        _framesAfterSettingsChange = 0;
                        _settingsAppliedEvent.Set();
                    }
                });
        }

        /// <summary>
        /// Awaits a wait handle without blocking a thread. A thread-pool wait completes the task
        /// with true when the handle is signalled and false on timeout; cancellation completes it
        /// as cancelled. Callers here pass CancellationToken.None and ignore the result, so a
        /// timeout simply lets the next step go ahead.
        /// </summary>
        private async Task<bool> WaitOneAsync(WaitHandle handle, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            RegisteredWaitHandle registeredHandle = null;
            CancellationTokenRegistration tokenRegistration = default(CancellationTokenRegistration);
            try
            {
                var tcs = new TaskCompletionSource<bool>();
                registeredHandle = ThreadPool.RegisterWaitForSingleObject(
                    handle,
                    (state, timedOut) => ((TaskCompletionSource<bool>) state).TrySetResult(!timedOut),
                    tcs,
                    millisecondsTimeout,
                    true);
                tokenRegistration = cancellationToken.Register(
                    state => ((TaskCompletionSource<bool>) state).TrySetCanceled(),
                    tcs);
                return await tcs.Task;
            }
            finally
            {
                // The thread-pool wait is unregistered whichever way the task ended.
                if (registeredHandle != null)
                    registeredHandle.Unregister(null);
                tokenRegistration.Dispose();
            }
        }

        /// <summary>
        /// One channel's gain bounds, plus accessors to the live camera setting.
        /// </summary>
        private class ColorParameters
        {
            public int Index { get; set; }
            public double MinValue { get; set; }
            public double MaxValue { get; set; }
            public Func<double> Get { get; set; }
            public Action<double> Set { get; set; }
        }
    }
}
