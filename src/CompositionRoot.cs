/*
 * Builds the program's objects once the main window has loaded and joins them: the licence manager,
 * the camera and slide view, the tools, the view models, broadcasting and the updater. It runs on
 * the UI thread, so the parts that observe on the dispatcher bind to it, and it starts the monitors
 * that nothing else creates.
 */
using System.Configuration;
using System.Windows;
using LiveView.Infrastructure.IdGeneration;
using LiveView.License;
using LiveView.Logic.Brightness;
using LiveView.Logic.Broadcast;
using LiveView.Logic.Broadcast.Streaming;
using LiveView.Logic.Camera;
using LiveView.Logic.ImageAnalysis;
using LiveView.Logic.ImageTracking;
using LiveView.Logic.Scale;
using LiveView.Logic.Settings;
using LiveView.Logic.Settings.Calibration;
using LiveView.Logic.Settings.Calibration.Intensity;
using LiveView.Logic.Settings.Objectives;
using LiveView.Logic.Toolbar;
using LiveView.Logic.Tools;
using LiveView.Logic.Updating;
using log4net;
using SharpRaven;

namespace LiveView.Logic
{
    public static class CompositionRoot
    {
        /// <summary>
        /// The detector only listens to the event bus; this reference keeps it for the program's life.
        /// </summary>
        private static ObjectiveChangeDetector _objectiveChangeDetector;

        public static MainViewModel Build(MainWindow window, RavenClient ravenClient)
        {
            // The first load publishes CameraSettingsChanged several times; touching it before any
            // view model subscribes keeps a subscriber from reading it back inside that load.
            _ = CameraSettings.Current;

            var licenseManager = new LicenseManager();
            licenseManager.LoadLicenses();

            var frameSource = new FrameSource(licenseManager, () => new Basler.Pylon.Camera());
            var toolManager = new ToolManager();
            var systemScale = PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice.M11;
            var slideViewController = new SlideViewController(window, frameSource, systemScale, toolManager);

            BrightnessMonitor.Initialize();
            ScaleMonitor.Initialize();
            IntensityLocker.Initialize();
            IntensityCalibrator.Initialize(frameSource);
            _objectiveChangeDetector = new ObjectiveChangeDetector();

            var presetsStore = new PresetsStore();
            var objectivesViewModel = new ObjectivesViewModel(presetsStore, toolManager);
            var calibrationWizardViewModel = new CalibrationWizardViewModel(presetsStore, toolManager, objectivesViewModel);
            var screenshotViewModel = new ScreenshotViewModel(slideViewController);
            var analyzerClient = new AnalyzerClient(ConfigurationManager.AppSettings["AnalyzerApiUrl"],
                LogManager.GetLogger(typeof(AnalyzerClient)));
            var imageAnalysisViewModel = new ImageAnalysisViewModel(toolManager, licenseManager, analyzerClient);
            var fullScreenController = new FullScreenController(window);
            var toolbarViewModel = new ToolbarViewModel(slideViewController, toolManager, screenshotViewModel,
                imageAnalysisViewModel, fullScreenController, calibrationWizardViewModel);

            var broadcastStream = new BroadcastStream(slideViewController, AppSettings.Get(s => s.BroadcastingHubConnection));
            var broadcastViewModel = new BroadcastViewModel(broadcastStream, new ShortIdGenerator(),
                AppSettings.Get(s => s.BroadcastingViewerUrl));

            var updater = new Updater(ConfigurationManager.AppSettings["UpdateUrl"], window.Dispatcher, ravenClient);

            return new MainViewModel(updater, licenseManager, toolbarViewModel, objectivesViewModel,
                imageAnalysisViewModel, broadcastViewModel);
        }
    }
}
