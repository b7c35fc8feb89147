/*
 * Tests of colour adjustment: slider values written through ColorAdjustmentViewModel are saved and
 * read back through CameraSettings, exposure is set in square-root units, and changes made
 * elsewhere reach the bindings.
 */
using System.Collections.Generic;
using LiveView.Logic.Camera;
using LiveView.Logic.Settings.ColorAdjustment;
using Xunit;

namespace LiveView.Tests.Settings
{
    /// <summary>
    /// Both tests work on CameraSettings.Current through the view model, so the class is in the
    /// Camera collection, which runs alone. The first test saves a set of slider values, changes
    /// two of them without saving, then reloads with UseAppSettings and expects every saved value
    /// back.
    /// </summary>
    [Collection("Camera")]
    public class ColorAdjustmentTests
    {
        [Fact]
        public void ValuesSavedThroughCameraSettingsAreReadBack()
        {
            var vm = new ColorAdjustmentViewModel();
            try
            {
                vm.Blue = 2.55;
                vm.Green = 1.25;
                vm.Red = 1.75;
                vm.MagentaHue = -0.5;
                vm.MagentaSat = 0.8;
                vm.ExposureSquare = 30;
                vm.Gain = 3.5;
                CameraSettings.SaveCurrent();

                // These two changes are not saved, so the reload must replace them with 2.55 and
                // 30.
                vm.Blue = 2.9;
                vm.ExposureSquare = 12;
                CameraSettings.Current.UseAppSettings();

                // Exposure is the square of ExposureSquare, so the saved 30 reads back as 900.
                Assert.Equal(new[] { 2.55, 1.25, 1.75, -0.5, 0.8, 900, 3.5 },
                    new[] { vm.Blue, vm.Green, vm.Red, vm.MagentaHue, vm.MagentaSat, vm.Exposure, vm.Gain });
                Assert.Equal(30, vm.ExposureSquare, 9);
            }
            finally
            {
                vm.Dispose();
            }
        }

        [Fact]
        public void ChangesMadeElsewhereAreRaisedForEveryBoundValue()
        {
            var vm = new ColorAdjustmentViewModel();
            var raised = new List<string>();
            vm.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            try
            {
                CameraSettings.Current.Red = 2.2;

                // Only Red changed, yet every bound property must be raised; Superset also allows
                // other names to be raised.
                Assert.Superset(new HashSet<string>
                {
                    nameof(vm.ExposureSquare), nameof(vm.Exposure), nameof(vm.Gain), nameof(vm.Blue),
                    nameof(vm.Green), nameof(vm.Red), nameof(vm.MagentaHue), nameof(vm.MagentaSat)
                }, new HashSet<string>(raised));
                Assert.Equal(2.2, vm.Red);
            }
            finally
            {
                vm.Dispose();
            }
        }
    }
}
