/*
 * Checks an update feed through Squirrel's UpdateManager, downloads and applies any newer release,
 * and reports progress and completion on the UI thread. TryUpdate tries three strategies in order
 * (delta packages, full packages, then a full install) and falls back to the next whenever one
 * throws, logging each failure locally and to Sentry. Update sets UpdateInProgress only while
 * releases are being applied. The callbacks stored by WaitIfApplying are read at each progress
 * report and at the end, so a caller can attach them while an apply is already running.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;
using LiveView.Infrastructure.Controls;
using LiveView.Infrastructure.Logging;
using log4net;
using SharpRaven;
using SharpRaven.Data;
using Squirrel;

namespace LiveView.Logic.Updating
{
    public class Updater
    {
        /// <summary>
        /// True only from the start of applying releases until the finally block in Update.
        /// Checking and downloading do not set it.
        /// </summary>
        public bool UpdateInProgress { get; private set; }

        private enum UpdateType
        {
            Delta,
            Full,
            FullInstall
        }

        private readonly ILog _logger = LogManager.GetLogger(typeof(Updater));

        private readonly string _updateUrl;
        private readonly Dispatcher _uiDispatcher;
        private readonly RavenClient _ravenClient;
        /// <summary>
        /// Both callbacks stay null until WaitIfApplying is called. They are invoked with ?. and
        /// always through the UI dispatcher.
        /// </summary>
        private Action<int> _updateProgress;
        private Action _updateCompletedCallback;

        public Updater(string updateUrl, Dispatcher uiDispatcher, RavenClient ravenClient)
        {
            if (string.IsNullOrEmpty(updateUrl))
            {
                throw new ArgumentException("message", nameof(updateUrl));
            }

            _updateUrl = updateUrl;
            _uiDispatcher = uiDispatcher;
            _ravenClient = ravenClient;
        }

        /// <summary>
        /// Only stores the callbacks, replacing any earlier pair; nothing is started or awaited
        /// here. The progress callback receives the percentage values Squirrel reports.
        /// </summary>
        public void WaitIfApplying(Action<int> progress, Action completed)
        {
            _updateProgress = progress;
            _updateCompletedCallback = completed;
        }

        public async Task TryUpdate()
        {
            try
            {
                // One UpdateManager is shared by all three attempts and disposed once they finish
                // or the last one throws.
                using (var updateManager = new UpdateManager(_updateUrl))
                {
                    _logger.Debug("Trying to update with delta updates...");

                    try
                    {
                        await Update(updateManager, UpdateType.Delta);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                        _ravenClient.Capture(new SentryEvent(ex));

                        _logger.Debug("Trying to update without delta updates...");

                        try
                        {
                            await Update(updateManager, UpdateType.Full);
                        }
                        catch (Exception ex2)
                        {
                            _logger.Error(ex2);
                            _ravenClient.Capture(new SentryEvent(ex2));

                            _logger.Debug("Trying to do full install...");

                            // A failure here has no further fallback and is caught by the outer
                            // handler.
                            await Update(updateManager, UpdateType.FullInstall);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches failures from constructing UpdateManager, so TryUpdate never throws
                // and the app keeps running without updating.
                _logger.Error(ex);
                _ravenClient.Capture(new SentryEvent(ex));
            }
        }

        private async Task Update(UpdateManager updateManager, UpdateType updateType)
        {
            _logger.Info($"Checking for updates (update type: {updateType})...");

            // Only the first attempt accepts delta packages. Full and FullInstall ask for full
            // packages, so a failing delta chain is bypassed.
            var ignoreDeltaUpdates = updateType != UpdateType.Delta;
            var updateInfo = await updateManager.CheckForUpdate(ignoreDeltaUpdates);

            // Updating happens only when the installed version is known and strictly lower than
            // the newest release. An equal version, or no known installed version, falls through
            // to the "No updates" branch.
            if (updateInfo.CurrentlyInstalledVersion != null
                && (updateInfo.CurrentlyInstalledVersion.Version < updateInfo.FutureReleaseEntry.Version))
            {
                var currentVersionString = updateInfo.CurrentlyInstalledVersion.Version.ToString();
                var updateVersionString = updateInfo.FutureReleaseEntry.Version.ToString();

                _logger.Info($"Currently installed version: {currentVersionString}");
                _logger.Info($"Latest version: {updateVersionString}");

                // FullInstall skips this explicit download step and leaves fetching to Squirrel's
                // FullInstall.
                if (updateType != UpdateType.FullInstall)
                {
                    _logger.Info(
                        $"Downloading {updateInfo.ReleasesToApply.Count} release(s):");

                    // Sum of the package sizes listed in the release entries, used only for the
                    // structured download log.
                    long updateSize = 0;
                    foreach (var release in updateInfo.ReleasesToApply)
                    {
                        updateSize += release.Filesize;
                        _logger.Info(
                            $"{release.Filename} (IsDelta: {release.IsDelta}, Filesize: {release.Filesize})");
                    }

                    var downloadTimer = Stopwatch.StartNew();

                    await updateManager.DownloadReleases(updateInfo.ReleasesToApply);
                    
                    downloadTimer.Stop();

                    _logger.Info($"Downloaded {updateInfo.ReleasesToApply.Count} release(s) in {downloadTimer.Elapsed}");

                    StructuredLog.AppUpdateDownloaded(downloadTimer.Elapsed, updateSize);
                }

                try
                {
                    // Set before any install step runs, so a close request during apply sees it;
                    // the finally block clears it even when apply throws.
                    UpdateInProgress = true;

                    if (updateType == UpdateType.FullInstall)
                    {
                        _logger.Info("Doing full install...");

                        await updateManager.FullInstall(true, p =>
                        {
                            // Invoke blocks the reporting thread until the callback has run on the
                            // UI thread, so the callback may touch UI controls.
                            _uiDispatcher.Invoke(() =>
                            {
                                _updateProgress?.Invoke(p);
                            });
                        });

                        _logger.Info("Full install is done");
                    }
                    else
                    {
                        _logger.Info("Applying the downloaded release(s)...");

                        var applyTimer = Stopwatch.StartNew();

                        await updateManager.ApplyReleases(updateInfo, p =>
                        {
                            _uiDispatcher.Invoke(() =>
                            {
                                _updateProgress?.Invoke(p);
                            });
                        });
                        
                        applyTimer.Stop();
                        
                        _logger.Info($"The downloaded release(s) applied in {applyTimer.Elapsed}");
                    }

                    StructuredLog.AppUpdated(currentVersionString, updateVersionString, updateType.ToString());
                    AppSettings.Set(s => { s.Version = updateVersionString; s.UpdateNotificationRequired = true; });
                }
                finally
                {
                    UpdateInProgress = false;
                    // Runs even on failure, so a waiting dialog closes before TryUpdate moves on
                    // to the next strategy. The exception still propagates after this block.
                    _uiDispatcher.Invoke(() =>
                    {
                        _updateCompletedCallback?.Invoke();
                    });
                }

                // Reached only when apply succeeded; the new version takes effect after a restart.
                var message =
                    $"LiveView has been updated to {updateInfo.FutureReleaseEntry.Version} version. Restart the application to apply the changes.";
                _logger.Info(message);

                MessageWindow.ShowAsNotification("Update", message, false, _uiDispatcher);
            }
            else
            {
                _logger.Info("No updates");
            }
        }
    }
}
