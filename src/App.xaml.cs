/*
 * The program start: configures log4net with a rolling file under AppDataLocation, builds the Sentry
 * client from the SentryDsn setting, reports every unhandled exception to it and shows the main
 * window. The main window ends the program explicitly when it closes.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using SharpRaven;
using SharpRaven.Data;

namespace LiveView.Logic
{
    public partial class App : Application
    {
        /// <summary>
        /// Used only by Report, so every exception that reaches the handlers below goes to the
        /// rolling log file before it is sent to Sentry.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));
        private RavenClient _ravenClient;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Logging is configured before the handlers are attached, so that Report never writes
            // to an unconfigured log4net.
            base.OnStartup(e);
            ConfigureLogging();

            _ravenClient = new RavenClient(ConfigurationManager.AppSettings["SentryDsn"]);
            DispatcherUnhandledException += (sender, args) => Report(args.Exception);
            // ExceptionObject may be an object that is not an Exception; the cast then yields
            // null, and Report ignores null.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => Report(args.ExceptionObject as Exception);
            // Faulted tasks whose exceptions were never observed arrive here, raised from the
            // finalizer thread.
            TaskScheduler.UnobservedTaskException += (sender, args) => Report(args.Exception);

            var mainWindow = new MainWindow(_ravenClient);
            MainWindow = mainWindow;
            mainWindow.Show();
        }

        /// <summary>
        /// Shared by all three handlers: it writes the exception to the log, then captures it as a
        /// Sentry event, and returns at once on null.
        /// </summary>
        private void Report(Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            Log.Error(exception);
            _ravenClient.Capture(new SentryEvent(exception));
        }

        private static void ConfigureLogging()
        {
            // When AppDataLocation is absent, the folder is empty, and Path.Combine gives the
            // relative path Logs\LiveView.log.
            var dataFolder = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["AppDataLocation"] ?? "");
            // The file rolls by size, so at 5 MB LiveView.log is renamed to a numbered backup and
            // a new one starts; at most five backups are kept, which bounds the logs to about 30
            // MB.
            var appender = new RollingFileAppender
            {
                File = Path.Combine(dataFolder, "Logs", "LiveView.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = "5MB",
                MaxSizeRollBackups = 5,
                StaticLogFileName = true,
                Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline")
            };
            // log4net applies the properties set above only when ActivateOptions runs, so it must
            // come before the appender is handed to the root logger.
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
        }
    }
}
