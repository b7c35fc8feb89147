/*
 * Tests that the program's licence manager keeps the licence check in force: it loads no licence,
 * refuses every licence file and refuses every camera.
 */
using System.IO;
using LiveView.License;
using LiveView.Logic.CrossCutting.Events;
using Xunit;

namespace LiveView.Tests.License
{
    public class LicenseManagerTests
    {
        [Fact]
        public void AddLicense_RefusesALicenceFileAndKeepsNoLicence()
        {
            var manager = new LicenseManager();
            manager.LoadLicenses();
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "{\"customer\":\"Test\",\"serial\":\"12345678\",\"expires\":\"2099-01-01\",\"signature\":\"AAAA\"}");
            try
            {
                Assert.Equal(LicenseAddingResult.LicenseIsNotValid, manager.AddLicense(file));
                Assert.Equal(LicenseAddingResult.LicenseIsNotValid, manager.AddLicense(file));
                Assert.Empty(manager.Licenses);
                Assert.False(manager.HasAnyLicense());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CanUseCamera_RefusesWithoutLicenceData()
        {
            var manager = new LicenseManager();
            manager.LoadLicenses();

            var result = manager.CanUseCamera("12345678");

            Assert.False(result.IsLicenseValid);
            Assert.Equal(LicenseCheckingResultType.LicenseChecked, result.Type);
            Assert.Null(result.Data);
            Assert.Null(manager.LastValidLicense);
        }
    }
}
