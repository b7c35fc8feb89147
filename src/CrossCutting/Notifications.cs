/*
 * Holds the pop-up notices the app shows for camera and license problems. Each method passes a
 * title and a resource text to MessageWindow.ShowAsNotification.
 */
using System;
using System.Windows;
using LiveView.Infrastructure.Controls;
using LiveView.Properties;

namespace LiveView.Logic.CrossCutting
{
    public static class Notifications
    {
        public static void ShowNoCamera()
        {
            MessageWindow.ShowAsNotification(Resources.ErrorTitle, Resources.NoCameraFound);
        }

        public static void ShowCameraUsedByAnotherApp()
        {
            MessageWindow.ShowAsNotification(Resources.ErrorTitle, Resources.CameraUsedByAnotherApp);
        }

        public static void ShowUsb30Required()
        {
            MessageWindow.ShowAsNotification(Resources.ErrorTitle, Resources.Usb30Required);
        }

        public static void ShowConnectionLost()
        {
            MessageWindow.ShowAsNotification(Resources.ErrorTitle, Resources.CameraConnectionLost);
        }

        public static void ShowCameraConfiguringError()
        {
            MessageWindow.ShowAsNotification(Resources.ErrorTitle, Resources.CameraConfiguringError);
        }

        public static void ShowNoValidLicense()
        {
            MessageWindow.ShowAsNotification(Resources.ErrorTitle, Resources.NoValidLicense);
        }

        /// <summary>
        /// The serial number fills the placeholder in the NoValidLicenseForCamera resource text.
        /// </summary>
        public static void ShowNoValidLicenseForCameraFound(string cameraSerialNumber)
        {
            MessageWindow.ShowAsNotification(Resources.ErrorTitle, 
                string.Format(Resources.NoValidLicenseForCamera, cameraSerialNumber));
        }

        public static void ShowSystemTimeDiffersFromServer()
        {
            MessageWindow.ShowAsNotification(Resources.ErrorTitle, Resources.SystemTimeDiffersFromServer);
        }

        public static void ShowInvalidLicenseAdding()
        {
            MessageWindow.ShowAsNotification(Resources.ErrorTitle, Resources.InvalidLicenseAdding);
        }

        public static void ShowLicenseSuccessfullyAdded()
        {
            // This is the only success notice here, so it uses NotificationTitle rather than
            // ErrorTitle.
            MessageWindow.ShowAsNotification(Resources.NotificationTitle, Resources.LicenseSuccessfullyAdded);
        }

        public static void ShowLicenseAlreadyAdded()
        {
            MessageWindow.ShowAsNotification(Resources.ErrorTitle, Resources.LicenseAlreadyAdded);
        }

        /// <summary>
        /// Builds its text in code rather than from resources, and shows it under WarningTitle.
        /// </summary>
        public static void ShowLicenseIsAlmostExpired(int daysLeft)
        {
            // Any value above 1 is shown as a number, so 5 gives "5 days"; 1, 0 and negative
            // values all read "one day".
            var daysLeftMessage = daysLeft > 1 ? $"{daysLeft} days" : "one day";

            var message = $"Your license will expire in {daysLeftMessage}." + Environment.NewLine +
                          "Please contact us at vendor.example to renew your license.";

            MessageWindow.ShowAsNotification(Resources.WarningTitle, message);
        }
    }
}
