/*
 * A license store contract. It loads licenses, checks whether any exists or whether one permits a
 * camera serial, and adds a license from a file, reporting the outcome of the add as an enum.
 */
using System.Collections.Generic;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.License
{
    public interface ILicenseManager
    {
        IReadOnlyCollection<LicenseData> Licenses { get; }

        LicenseData LastValidLicense { get; }
        void LoadLicenses();

        bool HasAnyLicense();

        LicenseCheckingResult CanUseCamera(string cameraSerial);

        LicenseAddingResult AddLicense(string newLicenseFile);
    }

    public enum LicenseAddingResult
    {
        Succeed,
        LicenseIsNotValid,
        AlreadyAdded,
    }
}
