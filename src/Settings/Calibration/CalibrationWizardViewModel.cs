/*
 * Runs the calibration sequence. The user edits the objective list, the list is stored, and white
 * balance runs. Then, for each preset in list order, an intensity dialog is shown and the distance
 * tool is activated. The tool calls OnMeasured, which corrects that preset's pixel size ratio,
 * saves it, and starts the next preset, so the chain continues until the last one or a cancel.
 * _lastCalibrated marks the preset waiting for a measurement, and it is null when none is pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using LiveView.Infrastructure.Controls;
using LiveView.Infrastructure.Logging;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.Camera;
using LiveView.Logic.Settings.Calibration.Distance;
using LiveView.Logic.Settings.Calibration.Intensity;
using LiveView.Logic.Settings.Calibration.Objectives;
using LiveView.Logic.Settings.Calibration.WhiteBalance;
using LiveView.Logic.Settings.Objectives;
using LiveView.Logic.Tools;
using log4net;
using log4net.Core;
using Newtonsoft.Json;

namespace LiveView.Logic.Settings.Calibration
{
    /// <summary>
    /// Control view model for the calibration wizard.
    /// </summary>
    /// <seealso cref="LiveView.Infrastructure.Mvvm.NotificationObject" />
    public class CalibrationWizardViewModel : NotificationObject
    {
        private readonly PresetsStore _store;
        private readonly DistanceCalibrationTool _calibrateTool;
        private readonly ObjectivesViewModel _objectivesVm;

        /// <summary>
        /// A working copy of the stored presets. Its order sets the calibration order, and it is
        /// replaced after the list is edited.
        /// </summary>
        private List<Preset> _presets;
        private Preset _lastCalibrated;


        public IToolManager ToolManager { get; }

        /// <summary>
        /// Gets the start calibration command.
        /// </summary>
        public RelayCommand StartCalibrationCommand { get; }

        public CalibrationWizardViewModel(PresetsStore store, IToolManager toolManager, ObjectivesViewModel objectivesVm)
        {
            _objectivesVm = objectivesVm;
            _store = store;
            // The tool calls OnMeasured with the length it measured, in microns.
            _calibrateTool = new DistanceCalibrationTool(toolManager, OnMeasured);
            _presets = new List<Preset>(store.Presets);
            ToolManager = toolManager;

            StartCalibrationCommand = new RelayCommand(x => OnStartCalibration());
        }

        private void OnStartCalibration()
        {
            if (!EnterObjectivesList())
                return;

            // The edited list is stored before white balance, so list changes are kept even if a
            // later step is cancelled.
            _store.Update(_presets.ToArray());

            if (!CalibrateColor())
                return;

            // An empty list ends the wizard after white balance.
            var first = _presets.FirstOrDefault();
            if (first != null)
                CalibrateNewObjective(first);
        }

        private bool CalibrateColor()
        {
            var window = new WhiteBalanceCalibrationWindow();
            var vm = new WhiteBalanceCalibrationViewModel(() =>
            {
                if (window.IsLoaded)
                {
                    window.DialogResult = true;
                    window.Close();
                }
            });
            var result = window.ShowAsDialog(vm);

            // Any result that is not true, whether false or null, cancels the rest of the wizard.
            if (result != true)
                return false;

            return true;
        }

        private bool EnterObjectivesList()
        {
            var listVm = new PresetListWindowViewModel(_presets);
            var result = new PresetListWindow().ShowAsDialog(listVm);

            if (result != true)
                return false;

            // Rows with an empty title are dropped. A title that matches an existing preset keeps
            // that preset, with its Id and ratio. A new title gets a new Guid and a ratio of 1.
            // Duplicate titles that match an existing preset all resolve to its first match.
            _presets = listVm.Items
                .Where(vm => !String.IsNullOrEmpty(vm.Title))
                .Select(vm =>
                    _presets.FirstOrDefault(p => p.Title == vm.Title) ??
                    new Preset(Guid.NewGuid(), vm.Title, 1d))
                .ToList();

            return true;
        }


        private void CalibrateNewObjective(Preset preset)
        {
            _lastCalibrated = preset;
            _objectivesVm.Select(_lastCalibrated.Id);

            var vm = new IntensityCalibrationViewModel(preset);
            var result = new IntensityCalibrationWindow().ShowAsDialog(vm);
            // Cancelling the intensity dialog stops the chain, and no measurement is pending.
            if (result != true)
            {
                _lastCalibrated = null;
                return;
            }

            // The tool is given the current scale so that it can report lengths in microns under
            // this preset's present ratio.
            _calibrateTool.SetCurrentOnePixelLengthMicrons(preset.PixelSizeRatio);
            ToolManager.Activate(_calibrateTool);
        }

        private void OnMeasured(double lengthMicrons)
        {
            if (_lastCalibrated == null)
                throw new Exception("_lastCalibrated is null");

            var vm = new DistanceCalibrationToolViewModel(lengthMicrons);
            var w = new DistanceCalibrationToolWindow();
            var result = w.ShowAsDialog(vm);

            if (result != true)
            {
                // Retry measures the same preset again and keeps _lastCalibrated. Any other close
                // cancels the chain and turns the tool off.
                if (w.Retry)
                {
                    ToolManager.Activate(_calibrateTool);
                }
                else
                {
                    _lastCalibrated = null;
                    ToolManager.DeactivateCurrentTool();
                }
                return;
            }

            var desiredValueMicrons = vm.GetRealValueMicrons();
            // For example, with a ratio of 1, a measured 200 μm and a real 100 μm, retRatio is 0.5
            // and the ratio becomes 2. The result is then rounded to three decimals.
            double retRatio = desiredValueMicrons / lengthMicrons;
            _lastCalibrated.PixelSizeRatio /= retRatio;
            _lastCalibrated.PixelSizeRatio = Math.Round(_lastCalibrated.PixelSizeRatio, 3);
            CameraSettings.SaveCurrent();
            
            SavePresets();

            ToolManager.DeactivateCurrentTool();

            // The check compares references, and the next preset is the one after this one in
            // _presets.
            if (_lastCalibrated != _presets.Last())
            {
                CalibrateNewObjective(_presets[_presets.IndexOf(_lastCalibrated) + 1]);
            }
            else
            {
                MessageWindow.ShowAsNotification("Calibration", "Calibration has been completed.", false, null, 15);
                StructuredLog.CalibrationCompleted();
            }
        }

        private void SavePresets()
        {
            // Copies of the presets are sent to the store instead of the working instances.
            var presetsRet = _presets.Select(p => new Preset(p.Id, p.Title, p.PixelSizeRatio)).ToArray();
            _store.Update(presetsRet);
        }
    }
}
