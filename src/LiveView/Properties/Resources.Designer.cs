/*
 * Strongly typed access to the user-visible strings in Resources.resx, looked up for the current UI
 * culture.
 */
using System.Resources;

namespace LiveView.Properties
{
    public static class Resources
    {
        private static readonly ResourceManager _resourceManager =
            new ResourceManager("LiveView.Properties.Resources", typeof(Resources).Assembly);

        public static string Broadcast_RefreshChannelIdMessage => _resourceManager.GetString(nameof(Broadcast_RefreshChannelIdMessage));

        public static string CameraConfiguringError => _resourceManager.GetString(nameof(CameraConfiguringError));

        public static string CameraConnectionLost => _resourceManager.GetString(nameof(CameraConnectionLost));

        public static string CameraUsedByAnotherApp => _resourceManager.GetString(nameof(CameraUsedByAnotherApp));

        public static string CopyToClipboardFailedText => _resourceManager.GetString(nameof(CopyToClipboardFailedText));

        public static string ErrorTitle => _resourceManager.GetString(nameof(ErrorTitle));

        public static string ImageAnalysisAreaIsTooCloseToBorders => _resourceManager.GetString(nameof(ImageAnalysisAreaIsTooCloseToBorders));

        public static string ImageAnalysisIsNotForMedicalUseText => _resourceManager.GetString(nameof(ImageAnalysisIsNotForMedicalUseText));

        public static string ImageAnalysisTitle => _resourceManager.GetString(nameof(ImageAnalysisTitle));

        public static string ImageAnalysis_Trial_AnalysesLeft => _resourceManager.GetString(nameof(ImageAnalysis_Trial_AnalysesLeft));

        public static string ImageAnalysis_Trial_FurtherSteps => _resourceManager.GetString(nameof(ImageAnalysis_Trial_FurtherSteps));

        public static string ImageAnalysis_Trial_LimitReached => _resourceManager.GetString(nameof(ImageAnalysis_Trial_LimitReached));

        public static string InvalidLicenseAdding => _resourceManager.GetString(nameof(InvalidLicenseAdding));

        public static string LicenseAlreadyAdded => _resourceManager.GetString(nameof(LicenseAlreadyAdded));

        public static string LicenseSuccessfullyAdded => _resourceManager.GetString(nameof(LicenseSuccessfullyAdded));

        public static string MeasurementNeedCalibration => _resourceManager.GetString(nameof(MeasurementNeedCalibration));

        public static string MeasurementNotForMedicalPurposeMessage => _resourceManager.GetString(nameof(MeasurementNotForMedicalPurposeMessage));

        public static string NoCameraFound => _resourceManager.GetString(nameof(NoCameraFound));

        public static string NoValidLicense => _resourceManager.GetString(nameof(NoValidLicense));

        public static string NoValidLicenseForCamera => _resourceManager.GetString(nameof(NoValidLicenseForCamera));

        public static string NotificationTitle => _resourceManager.GetString(nameof(NotificationTitle));

        public static string ScaleCalibrationInstructions => _resourceManager.GetString(nameof(ScaleCalibrationInstructions));

        public static string ShareViaEmailFailedText => _resourceManager.GetString(nameof(ShareViaEmailFailedText));

        public static string SystemTimeDiffersFromServer => _resourceManager.GetString(nameof(SystemTimeDiffersFromServer));

        public static string UnknownErrorTitle => _resourceManager.GetString(nameof(UnknownErrorTitle));

        public static string Usb30Required => _resourceManager.GetString(nameof(Usb30Required));

        public static string WarningTitle => _resourceManager.GetString(nameof(WarningTitle));
    }
}
