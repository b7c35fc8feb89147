/*
 * Holds the result of a license check. The private constructor leaves only three factories, which
 * fix the allowed mix of type, validity and data.
 */
namespace LiveView.Logic.CrossCutting.Events
{
    public class LicenseCheckingResult
    {
        public LicenseCheckingResultType Type { get; }

        public bool IsLicenseValid { get; }

        public License.LicenseData Data { get; }

        private LicenseCheckingResult(LicenseCheckingResultType type, bool isLicenseValid, License.LicenseData data)
        {
            Type = type;
            IsLicenseValid = isLicenseValid;
            Data = data;
        }

        /// <summary>
        /// A system time failure carries no license data and is always invalid.
        /// </summary>
        public static LicenseCheckingResult InvalidSystemTime() => new LicenseCheckingResult(LicenseCheckingResultType.InvalidSystemTime, false, null);

        /// <summary>
        /// Data may be null here, while ValidLicense always sets IsLicenseValid to true.
        /// </summary>
        public static LicenseCheckingResult InvalidLicense(License.LicenseData license = null) => new LicenseCheckingResult(LicenseCheckingResultType.LicenseChecked, false, license);

        public static LicenseCheckingResult ValidLicense(License.LicenseData license) => new LicenseCheckingResult(LicenseCheckingResultType.LicenseChecked, true, license);
    }
}
