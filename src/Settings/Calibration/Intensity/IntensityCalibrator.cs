/*
 * Drives camera exposure and gain until BrightnessMonitor reports a requested brightness. Exposure
 * and gain are folded into one proportional exposure, exposure times e^(gain·0.114034), and split
 * back on writing: exposure first up to its cap, then gain. Each write resets an event that a
 * LastFrameUpdated handler sets five frames later, and SetExposure waits up to 700 ms for it. Each
 * step therefore reads brightness only after that settle wait. Calibrate runs the logarithmic
 * feedback loop, and the other searches reuse the same write-and-wait step. Initialize must run
 * before Instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Linq;
using Accord.Math.Optimization;
using Basler.Pylon;
using LiveView.Logic.Brightness;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Logic.Settings.Calibration.Intensity
{
    public class IntensityCalibrator
    {
        /// <summary>
        /// The camera's reported maxima are capped at 20000 exposure and 20 gain. With both caps in
        /// effect, the top proportional exposure is 20000·e^2.28068 ≈ 195,700, and this value
        /// bounds every search.
        /// </summary>
        private IntensityCalibrator(FrameSource frameSource)
        {
            var exposureParam = frameSource.GetFloatParam(PLUsbCamera.ExposureTime);
            var gainParam = frameSource.GetFloatParam(PLUsbCamera.Gain);

            _maxExposure = exposureParam.GetMaximum();
            if (_maxExposure > 20000)
            {
                _maxExposure = 20000;
            }

            _maxGain = gainParam.GetMaximum();
            if (_maxGain > 20)
            {
                _maxGain = 20;
            }

            _maxAllowedProportionalExposure = GetProportionalExposure(_maxExposure, _maxGain);
        }
        
        public static IntensityCalibrator Instance => _instance.Value;

        /// <summary>
        /// True for the whole of a Calibrate call, early return included. SlideView reads it while
        /// painting.
        /// </summary>
        public static bool IsRunning { get; private set; }

        /// <summary>
        /// Reading Instance before this call fails because _instance is still null. The camera
        /// limits are read only on first use of Instance.
        /// </summary>
        public static void Initialize(FrameSource frameSource)
        {
            _instance = new Lazy<IntensityCalibrator>(() =>
                new IntensityCalibrator(frameSource));
        }
        
        /// <summary>
        /// Targets above 250 are lowered to 250. If the reading is already within 10, nothing else
        /// happens. Otherwise frames are counted only during the search, and CameraSettingsChanged
        /// is raised afterwards. It is raised even after cancellation, because the search swallows
        /// TaskCanceledException.
        /// </summary>
        public async Task Calibrate(double targetBrightness, CancellationToken? cancellationToken = null)
        {
            IsRunning = true;
            try
            {
                if (targetBrightness > MaxAllowedBrightness)
                {
                    targetBrightness = MaxAllowedBrightness;
                }

                _currentBrightness = BrightnessMonitor.Instance.CurrentBrightness;
                if (Math.Abs(targetBrightness - _currentBrightness) <= Precision)
                    return;

                using (SubscribeOnLastFrameUpdated())
                {
                    // Kept on the instance so SetExposure and the search loops watch the same
                    // token. A null argument means no cancellation.
                    _cancellationToken = cancellationToken ?? CancellationToken.None;
                    await AdjustByNewFormula(targetBrightness);
                }

                EventBus.Instance.CameraSettingsChanged.OnNext(Unit.Default);
            }
            finally
            {
                IsRunning = false;
            }
        }
        
        private const double Precision = 10.0;

        /// <summary>
        /// At most 8 exposure writes per search pass. Each write waits at most 700 ms for the
        /// settle event, and after a timeout the search continues with whatever brightness is
        /// available.
        /// </summary>
        private const int IterationsLimit = 8;
        private const int IterationTimeoutMs = 700;

        private const double ExposureProportionality = 0.114034;

        public const double MaxAllowedBrightness = 250.0;
        public const int MinAllowedExposure = 100;

        private static Lazy<IntensityCalibrator> _instance;
        
        private volatile int _framesAfterSettingsChange;
        
        private CancellationToken _cancellationToken;

        private double _currentBrightness;
        private readonly double _maxExposure, _maxGain;
        private readonly double _maxAllowedProportionalExposure;
        private readonly ManualResetEvent _settingsAppliedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Awaits a wait handle without blocking a thread. The pool registration completes the task
        /// with true when the handle is signaled and false on timeout. The token cancels the task,
        /// which makes the await throw TaskCanceledException. Both registrations are removed
        /// whichever happens first.
        /// </summary>
        private static async Task<bool> WaitOneAsync(WaitHandle handle, int millisecondsTimeout,
            CancellationToken cancellationToken)
            {
                RegisteredWaitHandle registeredHandle = null;
                CancellationTokenRegistration tokenRegistration = default;
                try
                {
                    var tcs = new TaskCompletionSource<bool>();
                    registeredHandle = ThreadPool.RegisterWaitForSingleObject(
                        handle,
                        (state, timedOut) => ((TaskCompletionSource<bool>)state).TrySetResult(!timedOut),
                        tcs,
                        millisecondsTimeout, true);
                    tokenRegistration = cancellationToken.Register(
                        state => ((TaskCompletionSource<bool>)state).TrySetCanceled(),
                        tcs);
                    return await tcs.Task;
                }
                finally
                {
                    registeredHandle?.Unregister(null);
                    tokenRegistration.Dispose();
                }
            }

        /// <summary>
        /// Gain 0 leaves exposure unchanged. For example, exposure 10000 at gain 10 gives
        /// 10000·e^1.14034 ≈ 31,280.
        /// </summary>
        public static double GetProportionalExposure(double exposure, double gain)
        {
            return exposure * Math.Pow(Math.E, gain * ExposureProportionality);
        }

        /// <summary>
        /// Inverts GetProportionalExposure. Up to the exposure cap, the value becomes exposure with
        /// gain 0. Above it, exposure is pinned at the cap and gain supplies the ratio, limited to
        /// the gain maximum. With a 20000 cap, 40000 gives gain ln 2 / 0.114034 ≈ 6.08, written as
        /// 6.1. The settle wait watches the given token, or without one the token of the last
        /// Calibrate.
        /// </summary>
        public async Task SetExposure(double proportionalExposure, CancellationToken? cancellationToken = null)
        {
            double gain = 0;
            
            var exposure = proportionalExposure;
            if (exposure > _maxExposure)
            {
                gain = Math.Log(exposure / _maxExposure) / ExposureProportionality;
                if (gain > _maxGain)
                {
                    gain = _maxGain;
                }

                exposure = _maxExposure;
            }

            exposure = Math.Round(exposure);
            gain = Math.Round(gain, 1);
            
            CameraSettings.Current.Exposure = exposure;
            CameraSettings.Current.Gain = gain;
            // The counter is zeroed before the event is reset, so the handler's five-frame count
            // starts from this write. The wait's result is ignored: a timeout lets the caller go
            // on, while cancellation throws.
            _framesAfterSettingsChange = 0;
            
            _settingsAppliedEvent.Reset();
            await WaitOneAsync(_settingsAppliedEvent, IterationTimeoutMs, cancellationToken ?? _cancellationToken);
        }

        /// <summary>
        /// Tries a single jump to EstimateExposure's value, and only for readings from 80 to 255.
        /// If the result is still more than 10 off, it writes the previous exposure back and
        /// returns false. Cancellation ends it with true.
        /// </summary>
        private async Task<bool> AdjustByFormula(double targetBrightness)
        {
            if (_currentBrightness < 80 || _currentBrightness > 255)
            {
                return false;
            }
            
            try
            {
                var currentExposure = GetProportionalExposure(
                    CameraSettings.Current.Exposure,
                    CameraSettings.Current.Gain);
                var newExposure = EstimateExposure(targetBrightness);
                await SetExposure(newExposure);
                if (Math.Abs(targetBrightness - _currentBrightness) > Precision)
                {
                    await SetExposure(currentExposure);
                    return false;
                }
            }
            catch (TaskCanceledException)
            {
            }

            return true;
        }
        
        /// <summary>
        /// Each pass scales the proportional exposure by 1 + log_b(target) − log_b(current), using
        /// base 4, or base 8 above 350. Going from 100 toward 200 at 10000, the factor is 1 + log4
        /// 2 = 1.5, giving 15000. The loop stops within 10 of target, after 8 writes, or on
        /// cancellation, and always returns true.
        /// </summary>
        private async Task<bool> AdjustByNewFormula(double targetBrightness)
        {
            try
            {
                var currentBrightness = BrightnessMonitor.Instance.CurrentBrightness;

                var iteration = 0;
                while (Math.Abs(targetBrightness - currentBrightness) > Precision && iteration < IterationsLimit && !_cancellationToken.IsCancellationRequested)
                {
                    var targetBrightnessDenormalized = targetBrightness;

                    var currentExposure = GetProportionalExposure(
                        CameraSettings.Current.Exposure,
                        CameraSettings.Current.Gain);

                    // A reading of 0 makes the factor infinite, so the maximum is used. A reading
                    // above four times the target makes the factor negative; for example, 250
                    // against 60 gives about −0.03, and the clamp raises the result to 100.
                    var newExposure = currentBrightness > 350
                        ? currentExposure * (1 + Math.Log(targetBrightnessDenormalized, 8) - Math.Log(currentBrightness, 8))
                        : currentExposure * (1 + Math.Log(targetBrightnessDenormalized, 4) - Math.Log(currentBrightness, 4));

                    if (newExposure > _maxAllowedProportionalExposure)
                    {
                        newExposure = _maxAllowedProportionalExposure;
                    }
                    else if (newExposure < MinAllowedExposure) 
                    {
                        newExposure = MinAllowedExposure;
                    }
                    
                    await SetExposure(newExposure);
                    currentBrightness = BrightnessMonitor.Instance.CurrentBrightness;
                    iteration++;
                }
            }
            catch (TaskCanceledException)
            {
            }

            return true;
        }

        /// <summary>
        /// Interpolates a multiplier linearly in the table, with the reading clamped to 35–240, and
        /// scales the current proportional exposure by it. That value seeds a cubic in the target.
        /// A reading of 100 lies halfway between the 90 and 110 rows, so the multiplier is the mean
        /// of their values.
        /// </summary>
        private double EstimateExposure(double targetBrightness)
        {
            var currentBrightness = _currentBrightness;
            var currentExposure = GetProportionalExposure(
                CameraSettings.Current.Exposure,
                CameraSettings.Current.Gain);

            var calibrationData = new List<KeyValuePair<double, double>>
            {
                new KeyValuePair<double, double>(35, 0.00050041),
                new KeyValuePair<double, double>(40, 0.000434269),
                new KeyValuePair<double, double>(50, 0.00030196),
                new KeyValuePair<double, double>(70, 0.00016213),
                new KeyValuePair<double, double>(90, 0.000101286),
                new KeyValuePair<double, double>(110, 0.0000667184),
                new KeyValuePair<double, double>(150, 0.0000344351),
                new KeyValuePair<double, double>(180, 0.0000234153),
                new KeyValuePair<double, double>(220, 0.0000140551),
                new KeyValuePair<double, double>(240, 0.0000123813)
            };

            var clampedBrightness = currentBrightness > 240
                ? 240
                : currentBrightness < 35
                    ? 35
                    : currentBrightness;
            
            var multiplier = 0.000345256 * Math.Pow(Math.E, -0.0155813 * currentBrightness);
            for (var i = 1; i < calibrationData.Count; i++)
            {
                var a = calibrationData[i-1];
                var b = calibrationData[i];
                if (clampedBrightness >= a.Key && clampedBrightness <= b.Key)
                {
                    multiplier = (clampedBrightness - a.Key) / (b.Key - a.Key) * (b.Value - a.Value) + a.Value;
                    break;
                }
            }
            
            var proportionalExposure = multiplier * currentExposure;
            
            var a1 = 0.00168899 * proportionalExposure - 0.000000456457;
            var b1 = 0;
            var c1 = 615.363 * proportionalExposure + 0.131553;

            return a1 * Math.Pow(targetBrightness, 3) + 
                   proportionalExposure * Math.Pow(targetBrightness, 2) + 
                   b1 * targetBrightness + 
                   c1;
        }

        /// <summary>
        /// Runs Accord's BrentSearch on the thread pool. The bracket runs from the current exposure
        /// to the maximum when the image must brighten, or from 100 to the current exposure when it
        /// must dim. The tolerance is 5, with at most 8 iterations. Each evaluation writes the
        /// exposure, blocks through the settle wait and returns the captured brightness.
        /// </summary>
        private async Task CalibrateByBrentSearch(double targetBrightness)
        {
            try
            {
                await Task.Run(() =>
                {
                    try
                    {
                        double min, max;
                        if (targetBrightness > _currentBrightness)
                        {
                            min = GetProportionalExposure(CameraSettings.Current.Exposure, CameraSettings.Current.Gain);
                            max = _maxAllowedProportionalExposure;
                        }
                        else
                        {
                            max = GetProportionalExposure(CameraSettings.Current.Exposure, CameraSettings.Current.Gain);
                            min = MinAllowedExposure;
                        }

                        var brentSearch = new BrentSearch(exposure =>
                        {
                            SetExposure(exposure).Wait(_cancellationToken);
                            return _currentBrightness;
                        }, min, max, 5, IterationsLimit);

                        
                        brentSearch.Find(targetBrightness);
                    }
                    catch (OperationCanceledException)
                    {
                        // ignored, this is expected
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }, _cancellationToken);
            }
            catch (TaskCanceledException)
            {
            }
        }
        
        /// <summary>
        /// minBest and maxBest bracket the answer: exposures found too dark raise minBest, and
        /// those found too bright lower maxBest. Steps come from GetFirstStep, then from a secant
        /// over the last slope divided by 1.618. Without a slope, a direction change halves and
        /// reverses the step. NaN, a step under 1, a crossed bracket or the iteration limit each
        /// trigger a restart, allowing at most 8 passes.
        /// </summary>
        private async Task CalibrateByBinarySearch(double targetBrightness, double precision)
        {
            try
            {
                await Task.Run(async () =>
                {
                    const int restartsLimit = 8;
                    var restartsCount = 0;
                    var restart = true;
                    while (restart && restartsCount < restartsLimit)
                    {
                        restart = false;

                        restartsCount++;

                        _settingsAppliedEvent.Reset();
                        await WaitOneAsync(_settingsAppliedEvent, IterationTimeoutMs, _cancellationToken);
                        var brightness = _currentBrightness;

                        var exposure = GetProportionalExposure(
                            CameraSettings.Current.Exposure,
                            CameraSettings.Current.Gain);
                        
                        var minBest = targetBrightness > brightness ?
                            exposure :
                            MinAllowedExposure;
                        var maxBest = targetBrightness < brightness ? 
                            exposure : 
                            _maxAllowedProportionalExposure;
                        // Here break leaves the restart loop itself, so a bracket crossed before
                        // any step ends the search.
                        if (minBest > maxBest)
                        {
                            restart = true;
                            break;
                        }
                        
                        var error = Math.Abs(brightness - targetBrightness);
                        var step = GetFirstStep(targetBrightness, brightness, exposure);

                        var derivative = 0.0;

                        var iteration = 0;
                        while (error > precision && iteration < IterationsLimit && !_cancellationToken.IsCancellationRequested)
                        {
                            exposure = GetProportionalExposure(CameraSettings.Current.Exposure, CameraSettings.Current.Gain);
                            
                            var prevSign = Math.Sign(step);
                            var nextSign = Math.Sign(targetBrightness - brightness);

                            if (derivative != 0)
                            {
                                // A gap of 50 with a slope of 0.01 per unit gives 50 / 0.01 /
                                // 1.618 ≈ 3090.
                                step = (targetBrightness - brightness) / derivative / 1.618;
                            }
                            else if (prevSign != nextSign)
                            {
                                step /= -2;
                            }
                            
                            if (double.IsNaN(step) || double.IsNaN(derivative))
                            {
                                restart = true;
                                break;
                            }

                            if (Math.Abs(step) < 1)
                            {
                                restart = true;
                                break;
                            }

                            if (exposure + step > maxBest ||
                                exposure + step < minBest)
                            {
                                if (targetBrightness > brightness)
                                {
                                    step = (maxBest - exposure) / 1.618;
                                }
                                else
                                {
                                    step = -(exposure - minBest) / 1.618;
                                }
                            }

                            var newExposure = exposure + step;
                            var prevBrightness = _currentBrightness;
                            await SetExposure(newExposure);
                            brightness = _currentBrightness;

                            if (targetBrightness > brightness)
                            {
                                minBest = newExposure;
                            }

                            if (targetBrightness < brightness)
                            {
                                maxBest = newExposure;
                            }

                            if (minBest > maxBest)
                            {
                                restart = true;
                                break;
                            }

                            error = Math.Abs(brightness - targetBrightness);
                            // The slope stays 0 when brightness did not move, which sends the next
                            // step back to the sign rule.
                            derivative = (brightness - prevBrightness) / step;
                            iteration++;
                        }

                        if (iteration == IterationsLimit)
                        {
                            restart = true;
                        }
                    }
                }, _cancellationToken);
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// If the estimate points the wrong way for the needed change, the step is reversed and
        /// doubled, so −100 when brightening becomes +200. A zero gap stays zero, and the search
        /// then restarts because the step is under 1.
        /// </summary>
        private double GetFirstStep(double targetBrightness, double currentBrightness, double currentProportionalExposure)
        {
            var step = EstimateExposure(targetBrightness) - currentProportionalExposure;
            if (Math.Sign(step) != Math.Sign(targetBrightness - currentBrightness))
            {
                step *= -2;
            }

            return step;
        }

        /// <summary>
        /// Counts frames only while the settle event is unset. The fifth frame after a write stores
        /// the monitor's brightness and sets the event, releasing SetExposure's wait.
        /// </summary>
        private IDisposable SubscribeOnLastFrameUpdated()
        {
            return EventBus.Instance.LastFrameUpdated
                .Subscribe(unit =>
                {
                    // Somebody else might have called Set in the meantime
                    if (!_settingsAppliedEvent.WaitOne(0))
                    {
                        _framesAfterSettingsChange++;
                        if (_framesAfterSettingsChange >= 5)
                        {
                            _currentBrightness = BrightnessMonitor.Instance.CurrentBrightness;

                            _settingsAppliedEvent.Set();
                        }    
                    }
                });
        }
    }
}
