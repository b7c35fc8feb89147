/*
 * Keeps the objective preset list, the selected preset, the target brightness and the
 * white-balance toggle in step with the camera. Each Brightness set cancels the previous pending
 * calibration and starts a new one after a 50 ms delay. Only a calibration that is not superseded
 * writes the target back to IntensityLocker, saves exposure and gain, and logs. Preset selection
 * is tracked by id in _lastSelected, so it survives the Presets array being rebuilt when EventBus
 * reports store updates.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LiveView.Infrastructure.Logging;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Settings.Calibration.Intensity;
using LiveView.Logic.Settings.Expert;
using LiveView.Logic.Tools;
using log4net;

namespace LiveView.Logic.Settings.Objectives
{
    public class ObjectivesViewModel : NotificationObject
    {
        private int _brightness;
        private readonly object _brightnessLock = new object();
        private readonly object _ctsLock = new object();
        /// <summary>
        /// False from the start of a brightness change until a calibration finishes without being
        /// cancelled.
        /// </summary>
        private volatile bool _brightnessChangeFinished = true;
        private readonly PresetsStore _store;
        /// <summary>
        /// Id of the currently selected preset, or null before the first Select; it is kept even if
        /// that preset later disappears from the store.
        /// </summary>
        private Guid? _lastSelected;
        /// <summary>
        /// Replaced on every brightness change, so only the newest request holds an uncancelled
        /// token.
        /// </summary>
        private CancellationTokenSource _brightnessCts = new CancellationTokenSource();
        private readonly ILog _log = LogManager.GetLogger("ObjectivesViewModel");

        public RelayCommand AdjustWhiteBalance { get; }

        public int BrightnessStep => 5;

        public PresetViewModel[] Presets { get; private set; }

        public int Brightness
        {
            get { return _brightness; }
            // Setting the value always starts a recalibration, even when it equals the current
            // one.
            set
            {
                _brightness = value;
                CalibrateBrightness(value);
            }
        }

        public WbTool WbTool { get; }

        public IToolManager ToolManager { get; }

        public RelayCommand ShowExpertSettingsCommand { get; }

        public RelayCommand SetPresetCommand { get; }

        public ObjectivesViewModel
        (
            PresetsStore store,
            IToolManager toolManager)
        {
            _store = store;
            ToolManager = toolManager;
            UpdatePresets();
            SetPresetCommand = new RelayCommand(vm => OnSetPreset((PresetViewModel)vm));
            ShowExpertSettingsCommand = new RelayCommand(x => OnShowExpertSettings());
            EventBus.Instance.PresetsUpdated.Subscribe(OnPresetsUpdated);
            // Writes the field rather than the property so that construction does not trigger a
            // calibration.
            _brightness = (int) Calibration.Intensity.IntensityLocker.Instance.TargetBrightness;
            OnPropertyChanged("Brightness");
            WbTool = new WbTool();
            AdjustWhiteBalance = new RelayCommand(x => OnAdjustWhiteBalance());
        }

        private void OnAdjustWhiteBalance()
        {
            if (!WbTool.IsActive)
                ToolManager.Activate(WbTool);
            else
                ToolManager.DeactivateCurrentTool();
        }

        private void CalibrateBrightness(int value)
        {
            // Taken before the debounce delay and disposed where calibration completes or fails.
            // Every request uses the same scope name, so a superseded request leaves it to the
            // newer one.
            var intensityLockerDisabler = IntensityLocker.Instance.DisableForScope(typeof(ObjectivesViewModel) + ".CalibrateBrightness");
            CancellationToken cancellationToken;
            // Cancelling the old source first makes any earlier request still in its delay or
            // calibration stop. For example, setting 40 and then 45 within 20 ms cancels the 40
            // request, and only 45 is calibrated.
            lock (_ctsLock)
            {
                _brightnessCts.Cancel();
                _brightnessCts = new CancellationTokenSource();
                cancellationToken = _brightnessCts.Token;
            }
            lock (_brightnessLock)
            {
                _brightnessChangeFinished = false;
                if (cancellationToken.IsCancellationRequested) return;
                new RelayCommand(async input =>
                    {
                        var args = (Tuple<double, CancellationToken>) input;
                        var targetBrightness = args.Item1;
                        var ct = args.Item2;
                        try
                        {
                            // Debounce window: a newer Brightness set arriving within 50 ms
                            // cancels this delay, and the resulting TaskCanceledException is
                            // swallowed so the check below handles it.
                            await Task.Delay(50, ct);
                        }
                        catch (TaskCanceledException) {}
                        if (ct.IsCancellationRequested)
                        {
                            _brightnessChangeFinished = false;
                            return;
                        }

                        try
                        {
                            await IntensityCalibrator.Instance.Calibrate(targetBrightness, ct);
                        }
                        catch (Exception e)
                        {
                            // A failed calibration ends the request; unless a newer request has
                            // taken over the scope, locking resumes.
                            _log.Error(e);
                            if (!ct.IsCancellationRequested)
                                intensityLockerDisabler.Dispose();
                            return;
                        }
                        // Is true only if no newer request cancelled the token during calibration.
                        _brightnessChangeFinished = !ct.IsCancellationRequested;
                        if (_brightnessChangeFinished)
                        {
                            // Persists _brightness, the latest value set, rather than the lambda's
                            // targetBrightness.
                            Calibration.Intensity.IntensityLocker.Instance.TargetBrightness = _brightness;
                            intensityLockerDisabler.Dispose();
                            CameraSettings.SaveCurrentExposureGain();
                            StructuredLog.BrightnessChanged();
                        }
                    })
                    .Execute(new Tuple<double, CancellationToken>(value, cancellationToken));
            }
        }

        public void Select(Guid id)
        {
            // Re-selecting the current preset does nothing, so no event or log entry is produced.
            if (_lastSelected != null && _lastSelected.Value == id) return;
            PresetViewModel previousPreset = null;
            if (_lastSelected != null)
            {
                previousPreset = Presets.FirstOrDefault(x => x.Preset.Id == _lastSelected.Value);
                if (previousPreset != null) previousPreset.IsSelected = false;
                StructuredLog.PresetChanged();
            }

            // First throws if the id is not in Presets, so the caller must pass an id of a titled
            // preset.
            var preset = Presets.First(p => p.Preset.Id == id);
            preset.IsSelected = true;
            _lastSelected = preset.Preset.Id;
            // Publishes the new preset and the previous one; the previous one is null on the first
            // selection or if it is no longer listed.
            EventBus.Instance.PresetChanged.OnNext(new Tuple<Preset, Preset>(preset.Preset, previousPreset?.Preset));
        }

        private void OnSetPreset(PresetViewModel selectedPreset)
        {
            Select(selectedPreset.Preset.Id);
        }

        /// <summary>
        /// Rebuilt view models are new objects, so the selection flag is reapplied to the one
        /// matching _lastSelected.
        /// </summary>
        private void OnPresetsUpdated(Preset[] updated)
        {
            UpdatePresets();
            if (_lastSelected != null)
            {
                var p = Presets.FirstOrDefault(x => x.Preset.Id == _lastSelected.Value);
                if (p != null) p.IsSelected = true;
            }
        }

        private void UpdatePresets()
        {
            // Presets with a null or empty Title are left out of the list.
            Presets = _store.Presets.Where(p => !string.IsNullOrEmpty(p.Title)).Select(p => new PresetViewModel(p)).ToArray();
            OnPropertyChanged("Presets");
        }

        private void OnShowExpertSettings()
        {
            // Only one expert window is allowed: an open one is brought forward instead of
            // creating another.
            var opened = Application.Current.Windows.OfType<ExpertSettingsWindow>().FirstOrDefault();
            if (opened != null)
                opened.Activate();
            else
            {
                var view = new ExpertSettingsWindow {Owner = Application.Current.MainWindow};
                view.Show();
                StructuredLog.ExpertSettingsOpened();
            }
        }
    }
}
