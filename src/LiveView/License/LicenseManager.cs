/*
 * The licence store of the program. Neither the licence file format nor the key that would prove a
 * licence genuine is part of this program, so no licence file can be verified: none is loaded, every
 * added file is refused and no camera passes the check.
 */
using System.Collections.Generic;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.License
{
    public class LicenseManager : ILicenseManager
    {
        private readonly List<LicenseData> _licenses = new List<LicenseData>();

        public IReadOnlyCollection<LicenseData> Licenses => _licenses;

        /// <summary>
        /// Stays null, because no check ever succeeds.
        /// </summary>
        public LicenseData LastValidLicense => null;

        /// <summary>
        /// No stored file can be verified, so none is loaded.
        /// </summary>
        public void LoadLicenses() => _licenses.Clear();

        public bool HasAnyLicense() => _licenses.Count > 0;

        public LicenseCheckingResult CanUseCamera(string cameraSerial) => LicenseCheckingResult.InvalidLicense(null);

        /// <summary>
        /// A file that cannot be verified is not a valid licence, so AlreadyAdded and Succeed are
        /// never answered.
        /// </summary>
        public LicenseAddingResult AddLicense(string newLicenseFile) => LicenseAddingResult.LicenseIsNotValid;
    }
}
