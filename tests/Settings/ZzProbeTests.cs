using System;
using System.Threading;
using System.Threading.Tasks;
using LiveView.Logic.Brightness;
using LiveView.Logic.Camera;
using LiveView.Logic.Settings.Calibration.Intensity;
using Xunit;
using Xunit.Abstractions;
namespace LiveView.Tests.Settings
{
    [Collection("Camera")]
    public class ZzProbeTests : IClassFixture<SimulatedCameraFixture>
    {
        private readonly ITestOutputHelper _o;
        public ZzProbeTests(ITestOutputHelper o) { _o = o; }
        [Fact]
        public async Task Probe()
        {
            foreach (var e in new[] { 300d, 1000, 3000, 5000, 10000, 20000, 60000, 195000 })
            {
                await IntensityCalibrator.Instance.SetExposure(e);
                var s = "";
                for (int i = 0; i < 8; i++) { Thread.Sleep(150); s += BrightnessMonitor.Instance.CurrentBrightness.ToString("F1") + " "; }
                _o.WriteLine(e + ": " + s);
            }
            throw new Exception("probe");
        }
    }
}
