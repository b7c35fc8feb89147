/*
 * Config.Net binds these interfaces to a settings store: each property reads and writes one stored
 * value, and an Option DefaultValue is returned while the store holds none. IAppSettings holds
 * viewer state such as presets, broadcasting, update notices, camera colour and exposure values,
 * and one-time warning flags. IPacsSettings groups the DICOM worklist, store and query endpoints.
 */
using Config.Net;

namespace LiveView.Logic
{
    public interface IAppSettings
    {
        [Option(DefaultValue = 1.0)]
        double FpsRatio { get; set; }

        /// <summary>
        /// These flags record whether a warning has been shown, so the warning can be shown only
        /// once. They stay false until set.
        /// </summary>
        [Option(DefaultValue = false)]
        bool MeasurementNotForMedicalPurposeAndNeedCalibrationShown { get; set; }

        [Option(DefaultValue = false)]
        bool ImageAnalysisNotForMedicalPurposeShown { get; set; }

        [Option(DefaultValue = "")]
        string PresetsJson { get; set; }

        /// <summary>
        /// These properties have no Option attribute, so they have no declared default.
        /// </summary>
        string BroadcastingHubConnection { get; set; }
        string BroadcastingViewerUrl { get; set; }

        [Option(DefaultValue = "")]
        string BroadcastId { get; set; }

        [Option(DefaultValue = "")]
        string Version { get; set; }

        [Option(DefaultValue = false)]
        bool UpdateNotificationRequired { get; set; }

        [Option(DefaultValue = 2.7)]
        double CameraSettings_Blue { get; set; }

        [Option(DefaultValue = 1.5)]
        double CameraSettings_Green { get; set; }

        [Option(DefaultValue = 3.0)]
        double CameraSettings_Red { get; set; }

        [Option(DefaultValue = -0.92)]
        double CameraSettings_MagentaHue { get; set; }

        [Option(DefaultValue = 0.65)]
        double CameraSettings_MagentaSat { get; set; }

        /// <summary>
        /// The exposure and gain last used; they start at 1000 and 0 before any value is saved.
        /// </summary>
        [Option(DefaultValue = 1000.0)]
        double CameraSettings_LastExposure { get; set; }

        [Option(DefaultValue = 0.0)]
        double CameraSettings_LastGain { get; set; }

        double LastBrightness { get; set; }

        [Option(DefaultValue = false)]
        bool CalibrationBeforeUsageIsRequired { get; set; }

        [Option(DefaultValue = 0)]
        int ImageAnalysisTrialRunsCount { get; set; }
    }

    /// <summary>
    /// Each DICOM service has its own local and remote application entity titles, host, port and
    /// TLS switch.
    /// </summary>
    public interface IPacsSettings
    {
        string LocalWorklistAE { get; set; }
        string RemoteWorklistAE { get; set; }
        string RemoteWorklistHost { get; set; }
        int RemoteWorklistPort { get; set; }
        bool WorklistUseTls { get; set; }

        string LocalStoreAE { get; set; }
        string RemoteStoreAE { get; set; }
        string RemoteStoreHost { get; set; }
        int RemoteStorePort { get; set; }
        bool StoreUseTls { get; set; }

        string LocalQueryAE { get; set; }
        string RemoteQueryAE { get; set; }
        string RemoteQueryHost { get; set; }
        int RemoteQueryPort { get; set; }
        bool QueryUseTls { get; set; }

        string InstitutionName { get; set; }
        
    }
}
