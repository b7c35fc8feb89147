/*
 * Tests of objective presets: what PresetsStore writes comes back from a new store, the stored
 * ratio and count rules, and distance calibration turning a known length into the pixel ratio that
 * later length measurements use.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LiveView.Logic;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Settings;
using LiveView.Logic.Settings.Calibration.Distance;
using LiveView.Logic.Tools;
using Xunit;

namespace LiveView.Tests.Settings
{
    /// <summary>
    /// Each test writes presets, either through PresetsStore.Update or as raw PresetsJson through
    /// AppSettings, then builds a fresh PresetsStore, so the check covers what is read back and not
    /// the writer's own state. The distance test drives a LengthTool with EventBus mouse and scale
    /// events, so the class is in the Camera collection with the other tests that publish them. No
    /// test restores the earlier presets.
    /// </summary>
    [Collection("Camera")]
    public class PresetsTests
    {
        [Fact]
        public void PresetsWrittenThroughStoreComeBackFromNewStore()
        {
            var written = new[] { new Preset(Guid.NewGuid(), "10x", 2.5), new Preset(Guid.NewGuid(), "40x", 10) };
            Preset[] published = null;
            // The subscription is disposed right after Update, so it captures only what that call
            // publishes.
            using (EventBus.Instance.PresetsUpdated.Subscribe(p => published = p))
            {
                new PresetsStore().Update(written);
            }

            var loaded = new PresetsStore().Presets;

            // Same checks that the array passed to Update is itself published, not a copy.
            Assert.Same(written, published);
            Assert.Equal(written.Select(p => (p.Id, p.Title, p.PixelSizeRatio)),
                loaded.Select(p => (p.Id, p.Title, p.PixelSizeRatio)));
        }

        [Theory]
        [InlineData("-0.5")]
        [InlineData("0")]
        [InlineData("NaN")]
        [InlineData(null)]
        public void StoredRatioThatIsNotPositiveOrMissingBecomesOne(string ratio)
        {
            // With a null ratio the PixelSizeRatio property is left out of the JSON; otherwise the
            // text goes in as a raw JSON token.
            var json = ratio == null
                ? "[{\"Id\":\"" + Guid.NewGuid() + "\",\"Title\":\"10x\"}]"
                : "[{\"Id\":\"" + Guid.NewGuid() + "\",\"Title\":\"10x\",\"PixelSizeRatio\":" + ratio + "}]";
            AppSettings.Set(s => s.PresetsJson = json);

            Assert.Equal(1d, new PresetsStore().Presets.Single().PixelSizeRatio);
        }

        [Fact]
        public void StoreKeepsTheFirstSevenPresetsAndWritesThemBack()
        {
            var ten = Enumerable.Range(1, 10).Select(i => new Preset(Guid.NewGuid(), i + "x", i)).ToArray();
            new PresetsStore().Update(ten);

            var loaded = new PresetsStore().Presets;

            // The store keeps the first seven presets, in their input order.
            Assert.Equal(ten.Take(7).Select(p => p.Id), loaded.Select(p => p.Id));
            Assert.Equal(7, new PresetsStore().Presets.Length);
        }

        /// <summary>
        /// The wizard opens windows, so its rule (CalibrationWizardViewModel.OnMeasured) is applied
        /// here on what the distance dialog's view model answers; the scale is the one ScaleMonitor
        /// publishes for a view scale of 1 (one pixel = view scale / ratio microns).
        /// </summary>
        [Theory]
        [InlineData(100d, MeasureUnit.µm, 2d)]
        [InlineData(0.4, MeasureUnit.mm, 0.5)]
        public void DistanceCalibrationFromKnownLengthSetsRatioThatLaterMeasurementsUse(double real, MeasureUnit unit, double expectedRatio)
        {
            var preset = new Preset(Guid.NewGuid(), "10x", 1);
            // With ratio 1 a pixel is 1 µm, and the line from (10,10) to (130,170) spans 120 by
            // 160 pixels, so it measures 200 µm.
            var measured = MeasureLineOf200Pixels(1 / preset.PixelSizeRatio);
            Assert.Equal(200d, measured, 6);

            var dialog = new DistanceCalibrationToolViewModel(measured) { SelectedUnit = unit, RealValue = real };
            // For 100 µm this gives 100 / 200 = 0.5, so the new ratio is 1 / 0.5 = 2; for 0.4 mm
            // it gives 400 / 200 = 2, so the new ratio is 0.5.
            var retRatio = dialog.GetRealValueMicrons() / measured;
            preset.PixelSizeRatio = Math.Round(preset.PixelSizeRatio / retRatio, 3);
            new PresetsStore().Update(new[] { preset });

            var stored = new PresetsStore().Presets.Single();
            Assert.Equal(expectedRatio, stored.PixelSizeRatio);
            // At ratio 2 a pixel is 0.5 µm, so the same 200-pixel line now measures the real 100
            // µm.
            Assert.Equal(dialog.GetRealValueMicrons(), MeasureLineOf200Pixels(1 / stored.PixelSizeRatio), 6);
        }

        /// <summary>
        /// The scale is published before the tool is activated. The first down starts the line, the
        /// move sets its end and the second down completes it. Measured.Value throws if no
        /// measurement was completed.
        /// </summary>
        private static double MeasureLineOf200Pixels(double onePixelMicrons)
        {
            var tool = new CapturingLengthTool();
            EventBus.Instance.ScaleChanged.OnNext(new ScaleChangedArgs(onePixelMicrons));
            tool.Activate();
            var bus = EventBus.Instance;
            bus.SlideViewMouseDown.OnNext(new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            bus.SlideViewMouseMove.OnNext(new MouseEventArgs(MouseButtons.None, 0, 130, 170, 0));
            bus.SlideViewMouseDown.OnNext(new MouseEventArgs(MouseButtons.Left, 1, 130, 170, 0));
            tool.Deactivate();
            return tool.Measured.Value;
        }

        private class CapturingLengthTool : LengthTool
        {
            public double? Measured;

            public CapturingLengthTool() : base(null)
            {
            }

            /// <summary>
            /// The value is captured before the base class handles it.
            /// </summary>
            protected override void OnMeasured(double lengthMicrons)
            {
                Measured = lengthMicrons;
                base.OnMeasured(lengthMicrons);
            }
        }
    }
}
