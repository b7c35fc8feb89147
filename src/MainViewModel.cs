/*
 * The main window's view model: it exposes the view models the window's views bind, shows the
 * update-completed notice and then runs the update check, opens the licence window whenever one is
 * requested, and holds the About, help, what's-new and licence commands of the toolbar.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows;
using LiveView.About;
using LiveView.Infrastructure.Controls;
using LiveView.Infrastructure.Mvvm;
using LiveView.License;
using LiveView.Logic.Broadcast;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.ImageAnalysis;
using LiveView.Logic.Settings.Objectives;
using LiveView.Logic.Toolbar;
using LiveView.Logic.Updating;

namespace LiveView.Logic
{
    public class MainViewModel : NotificationObject
    {
        private readonly Updater _updater;

        public ToolbarViewModel ToolbarViewModel { get; }
        public ObjectivesViewModel ObjectivesViewModel { get; }
        public ImageAnalysisViewModel ImageAnalysisViewModel { get; }
        public BroadcastViewModel BroadcastViewModel { get; }

        public DelegateCommand AboutCommand { get; }
        public DelegateCommand HelpCommand { get; }
        public DelegateCommand WhatsNewCommand { get; }
        public DelegateCommand LicenseCommand { get; }

        public MainViewModel(Updater updater, ILicenseManager licenseManager, ToolbarViewModel toolbarViewModel,
            ObjectivesViewModel objectivesViewModel, ImageAnalysisViewModel imageAnalysisViewModel,
            BroadcastViewModel broadcastViewModel)
        {
            _updater = updater;
            ToolbarViewModel = toolbarViewModel;
            ObjectivesViewModel = objectivesViewModel;
            ImageAnalysisViewModel = imageAnalysisViewModel;
            BroadcastViewModel = broadcastViewModel;

            AboutCommand = new DelegateCommand(() => new AboutWindow().ShowAsDialog());
            HelpCommand = new DelegateCommand(() => Process.Start(QuanotoUrls.Help));
            WhatsNewCommand = new DelegateCommand(() => Process.Start(QuanotoUrls.WhatIsNew));
            LicenseCommand = new DelegateCommand(() => EventBus.Instance.LicenseDialogRequested.OnNext(Unit.Default));

            // Requests come from the toolbar and image analysis, on whatever thread they run; the
            // window is opened later on the UI thread, outside the publisher's call.
            var uiDispatcher = Application.Current.Dispatcher;
            EventBus.Instance.LicenseDialogRequested.Subscribe(_ => uiDispatcher.BeginInvoke(new Action(() =>
                new LicenseWindow().ShowAsDialog(new LicenseViewModel(licenseManager)))));
        }

        public bool UpdateInProgress() => _updater.UpdateInProgress;

        public void WaitForUpdater(Action<int> progress, Action completed) => _updater.WaitIfApplying(progress, completed);

        public async Task Initialize()
        {
            UpdateCompletedWindow.ShowIfNeeded();
            await _updater.TryUpdate();
        }
    }
}
