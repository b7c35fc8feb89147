/*
 * Keeps the live image near a target brightness: once a brightness change has settled for a few
 * frames, each frame compares the monitor's reading with the target and runs IntensityCalibrator
 * when they differ by more than 10, then saves the resulting exposure and gain. The lazily built
 * singleton loads the saved target and subscribes to frame, brightness and objective-change events
 * in its constructor. Named scopes can suspend it, and disabling cancels a calibration in
 * progress. A one-slot semaphore keeps calibrations from overlapping.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Linq;
using LiveView.Logic.Brightness;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.ImageTracking;

namespace LiveView.Logic.Settings.Calibration.Intensity
{
    public class IntensityLocker
    {
        private IntensityLocker()
        {
            var lastBrightness = AppSettings.Get(instance => instance.LastBrightness);
            // A saved target above 250 or below 90 is replaced by 250, so a saved 60 starts the
            // locker at 250. Assigning through the property writes the result back to settings.
            if (lastBrightness > IntensityCalibrator.MaxAllowedBrightness || lastBrightness < 90)
            {
                lastBrightness = IntensityCalibrator.MaxAllowedBrightness;
            }
            TargetBrightness = lastBrightness;

            _currentBrightness = BrightnessMonitor.Instance.CurrentBrightness;
            _brightnessChangedSubscription = SubscribeBrightnessChanged();
            _cameraSettingsChangedSubscription = EventBus.Instance.CameraSettingsChanged.Subscribe(_ =>
            {
                _cameraSettingsChangedAt = DateTime.UtcNow;
            });

            // Each objective-change start replaces the held disabler under one fixed scope name,
            // and the matching finish disposes it, so locking stays off for the whole lens change.
            // Repeated starts share that key, so a single finish re-enables locking.
            IDisposable disabler = null;
            EventBus.Instance.ObjectiveChangeStarted.Subscribe(_ =>
            {
                disabler = DisableForScope($"{typeof(EventBus)}.{nameof(EventBus.Instance.ObjectiveChangeStarted)}");
            });
            EventBus.Instance.ObjectiveChangeFinished.Subscribe(_ =>
            {
                disabler?.Dispose();
            });
        }
        
        public static IntensityLocker Instance => _instance.Value;
        
        public static void Initialize()
        {
            _ = Instance;
        }

        public double TargetBrightness
        {
            get => _targetBrightness;
            set
            {
                _targetBrightness = value;
                AppSettings.Set(s => s.LastBrightness = _targetBrightness);
            }
        }
        
        /// <summary>
        /// Disabling cancels the current token so a running Calibrate stops, then installs a fresh
        /// token for later runs. Scopes are keyed, not counted: disabling the same scope twice
        /// keeps one entry, and the first disposer for it removes that entry. A null or empty scope
        /// throws.
        /// </summary>
        public IDisposable DisableForScope(string scope)
        {
            if (string.IsNullOrEmpty(scope))
            {
                throw new ArgumentNullException(nameof(scope));
            }

            if (_enabled)
            {
                _enabled = false;
                _cts.Cancel();
                _cts = new CancellationTokenSource();
            }

            _disabledForScopes.AddOrUpdate(scope, 1, (existingHost, existingValue) => 1);
            return new IntensityLockerDisabler(scope);
        }
        
        private void EnableForScope(string scope)
        {
            // Locking resumes only when this call removed an entry and none remain, so disposing
            // for an unknown scope changes nothing.
            if (_disabledForScopes.TryRemove(scope, out _) && _disabledForScopes.Count == 0)
            {
                _enabled = true;
            }
        }
        
        private async Task AdjustBrightness()
        {
            if (!_enabled)
                return;

            // Returns at once while a calibration holds the semaphore, so frames arriving during a
            // run are dropped, not queued.
            if (_semaphore.CurrentCount == 0)
                return;

            await _semaphore.WaitAsync();
            try
            {
                // With target 200, a reading of 205 is left alone, while 185 starts a calibration.
                if (Math.Abs(TargetBrightness - _currentBrightness) > Precision)
                {
                    _calibrationStartedAt = DateTime.UtcNow;
                    var cts = _cts;
                    await IntensityCalibrator.Instance
                        .Calibrate(TargetBrightness, cts.Token);

                    // The exposure and gain are saved only if this run's token was not canceled.
                    if (!cts.IsCancellationRequested)
                    {
                        CameraSettings.SaveCurrentExposureGain();
                    }
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
        
        private IDisposable SubscribeBrightnessChanged()
        {
            EventBus.Instance.LastFrameUpdated
                .ObserveOnDispatcher()
                .Subscribe(
                    async args =>
                    {
                        // Counts frames down from the last reset: 5 at start and 2 after each
                        // BrightnessChanged. At zero or below, every frame reads brightness and
                        // tries to adjust, so after a change the second frame is the first to act.
                        _framesToWait--;
                        if (_framesToWait <= 0)
                        {
                            if (!_enabled)
                            {
                                // Undoing the decrement holds the count where it was while
                                // disabled, so the first frame after re-enabling adjusts at once.
                                _framesToWait++;
                                return;
                            }

                            _currentBrightness = BrightnessMonitor.Instance.CurrentBrightness;
                            await AdjustBrightness();
                        }
                    });
            
            return EventBus.Instance.BrightnessChanged
                .ObserveOnDispatcher()
                .Subscribe(args =>
                {
                    _framesToWait = 2;
                });
        }

        private const double Precision = 10.0;

        private static readonly Lazy<IntensityLocker> _instance =
            new Lazy<IntensityLocker>(() => new IntensityLocker());
        private readonly IDisposable _brightnessChangedSubscription;
        private readonly IDisposable _cameraSettingsChangedSubscription;
        private ConcurrentDictionary<string, byte> _disabledForScopes = new ConcurrentDictionary<string, byte>();
        private DateTime _calibrationStartedAt;
        private DateTime _cameraSettingsChangedAt;

        private class IntensityLockerDisabler : IDisposable
        {
            public IntensityLockerDisabler(string host)
            {
                _host = host;
            }

            public void Dispose()
            {
                Instance.EnableForScope(_host);
            }

            private string _host;
        }
        
        private bool _enabled = true;
        private double _currentBrightness;
        private double _targetBrightness;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private int _framesToWait = 5;
        private SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
    }
}
