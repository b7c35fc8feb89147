/*
 * A licence manager for tests: it accepts every camera when created valid and refuses every camera
 * otherwise. It lives among the tests only and never touches the program's licence store.
 */
using System;
using System.Collections.Generic;
using LiveView.License;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Tests.Support
{
    public class TestLicenseManager : ILicenseManager
    {
        private readonly LicenseData _license;

        public TestLicenseManager(bool valid)
        {
            if (valid)
            {
                _license = new LicenseData(Guid.NewGuid(), "Test User", "test@example.com", "any",
                    LicenseFeatures.Empty().AddImageAnalysis(), DateTime.Now.AddYears(1), false);
            }
        }

        public IReadOnlyCollection<LicenseData> Licenses =>
            _license == null ? new LicenseData[0] : new[] { _license };

        public LicenseData LastValidLicense => _license;

        public void LoadLicenses()
        {
        }

        public bool HasAnyLicense() => _license != null;

        public LicenseCheckingResult CanUseCamera(string cameraSerial) =>
            _license != null ? LicenseCheckingResult.ValidLicense(_license) : LicenseCheckingResult.InvalidLicense(null);

        public LicenseAddingResult AddLicense(string newLicenseFile) => LicenseAddingResult.LicenseIsNotValid;
    }
}
