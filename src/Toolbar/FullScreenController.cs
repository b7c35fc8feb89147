/*
 * Switches the main window between its normal layout and a borderless, maximized view that hides
 * the toolbar and objectives bar and covers the taskbar. Camera, tool, broadcasting and
 * image-analysis events from the event bus keep four flags that decide whether the switch is
 * allowed, and every flag change makes the bound command re-query that rule. F11 and the command
 * toggle the mode, Escape leaves it, and a shrinking window cancels it. Activation stores the
 * window state that cancellation later restores, so the two must run in pairs.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using LiveView.Infrastructure.Logging;
using LiveView.Infrastructure.Mvvm;
using LiveView.Infrastructure.Mvvm.Async;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Tools;

namespace LiveView.Logic.Toolbar
{
    public class FullScreenController : NotificationObject
    {
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Window state from just before fullscreen was entered; it is read back on leaving, so a
        /// window that was normal returns to normal instead of staying maximized.
        /// </summary>
        private WindowState _windowState;

        private bool _isFullScreenMode;
        private bool _cameraConnected;
        private bool _toolActivated;
        private bool _broadcastingRunning;
        private bool _imageAnalysisVisible;
        /// <summary>
        /// Set on the first F11 KeyDown and cleared on KeyUp, so key auto-repeat while F11 is held
        /// toggles only once.
        /// </summary>
        private bool _isF11Down;

        public bool IsFullScreenMode
        {
            get { return _isFullScreenMode; }
            private set
            {
                if (_isFullScreenMode == value)
                    return;

                _isFullScreenMode = value;
                OnPropertyChanged("IsFullScreenMode");
            }
        }

        public DelegateCommand ChangeFullScreenModeCommand { get; }

        public FullScreenController(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;

            EventBus.Instance.CameraConnected.ObserveOnDispatcher().Subscribe(OnCameraConnected);
            EventBus.Instance.CameraDisconnected.Subscribe(OnCameraDisconnected);
            // A lost connection is handled the same as an ordinary disconnect; both clear the
            // camera flag.
            EventBus.Instance.CameraConnectionLost.Subscribe(OnCameraDisconnected);
            EventBus.Instance.ToolActivated.Subscribe(OnToolActivated);
            EventBus.Instance.ToolDeactivated.Subscribe(OnToolDeactivated);
            EventBus.Instance.BroadcastingStarted.Subscribe(OnBroadcastingStarted);
            EventBus.Instance.BroadcastingStopped.Subscribe(OnBroadcastingStopped);
            EventBus.Instance.ImageAnalysisVisibilityChanged.Subscribe(OnImageAnalysisVisibilityChanged);

            _mainWindow.KeyDown += MainWindow_KeyDown;
            _mainWindow.KeyUp += MainWindow_KeyUp;
            _mainWindow.SizeChanged += MainWindowOnSizeChanged;

            ChangeFullScreenModeCommand = new DelegateCommand(SwitchFullScreen, CanChangeFullScreenMode);
        }

        /// <summary>
        /// Fullscreen is allowed only while a camera is connected and no tool, broadcast or
        /// image-analysis panel is active; for example, connected but broadcasting gives false.
        /// </summary>
        private bool CanChangeFullScreenMode()
        {
            return !_toolActivated && _cameraConnected && !_broadcastingRunning && !_imageAnalysisVisible;
        }

        private void OnCameraConnected(CameraConnectedArg arg)
        {
            _cameraConnected = true;
            // Each flag handler raises CanExecuteChanged so that buttons bound to the command
            // re-evaluate CanChangeFullScreenMode at once.
            ChangeFullScreenModeCommand.RaiseCanExecuteChanged();
        }

        private void OnCameraDisconnected(Unit u)
        {
            _cameraConnected = false;
            ChangeFullScreenModeCommand.RaiseCanExecuteChanged();
        }

        private void OnToolActivated(ITool tool)
        {
            _toolActivated = true;
            ChangeFullScreenModeCommand.RaiseCanExecuteChanged();
        }

        private void OnToolDeactivated(ITool tool)
        {
            _toolActivated = false;
            ChangeFullScreenModeCommand.RaiseCanExecuteChanged();
        }

        private void OnBroadcastingStarted(Unit a)
        {
            _broadcastingRunning = true;
            ChangeFullScreenModeCommand.RaiseCanExecuteChanged();
        }
        private void OnBroadcastingStopped(Unit a)
        {
            _broadcastingRunning = false;
            ChangeFullScreenModeCommand.RaiseCanExecuteChanged();
        }

        private void OnImageAnalysisVisibilityChanged(bool visible)
        {
            _imageAnalysisVisible = visible;
            ChangeFullScreenModeCommand.RaiseCanExecuteChanged();
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // F11 toggles in both directions, but only while switching is allowed; the held-key
            // flag is set only when a toggle actually happens.
            if (e.Key == Key.F11 && !_isF11Down && CanChangeFullScreenMode())
            {
                _isF11Down = true;
                SwitchFullScreen();
            }

            // Escape only leaves fullscreen and is not gated by CanChangeFullScreenMode, so it
            // still works if a tool was activated meanwhile.
            if (_isFullScreenMode && e.Key == Key.Escape)
            {
                SwitchFullScreen();
            }
        }

        private void MainWindow_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F11)
            {
                _isF11Down = false;
            }
        }

        private void MainWindowOnSizeChanged(object sender, SizeChangedEventArgs args)
        {
            // While fullscreen, an equal or larger size is ignored, which covers the growth caused
            // by maximizing. Any decrease in width or height, for example from 1920x1080 to
            // 1280x720, cancels fullscreen and restores the normal layout.
            if (_isFullScreenMode && args.NewSize.Height >= args.PreviousSize.Height && args.NewSize.Width >= args.PreviousSize.Width)
            {
                return;
            }

            if (_isFullScreenMode)
            {
                CancelFullScreenMode();
            }
        }

        public void SwitchFullScreen()
        {
            if (_isFullScreenMode)
            {
                CancelFullScreenMode();
            }
            else
            {
                ActivateFullScreenMode();
            }
        }

        private void ActivateFullScreenMode()
        {
            // The window changes are applied before the flag is set, so IsFullScreenMode observers
            // see the window already in its fullscreen form.
            _mainWindow.IgnoreTaskbarOnMaximize = true;
            _mainWindow.ResizeMode = ResizeMode.NoResize;

            // Captured before maximizing; reading it afterwards would always give Maximized.
            _windowState = _mainWindow.WindowState;

            _mainWindow.WindowState = WindowState.Maximized;
            _mainWindow.Toolbar.Visibility = Visibility.Collapsed;
            _mainWindow.ObjectivesBar.Visibility = Visibility.Collapsed;
            _mainWindow.UseNoneWindowStyle = true;

            IsFullScreenMode = true;

            StructuredLog.FullscreenActivated();
        }

        private void CancelFullScreenMode()
        {
            _mainWindow.IgnoreTaskbarOnMaximize = false;
            // Unlike activation, this also forces the title bar visible. The saved state is
            // restored before the bars reappear, and the flag is cleared last.
            _mainWindow.ShowTitleBar = true;
            _mainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;

            _mainWindow.WindowState = _windowState;

            _mainWindow.Toolbar.Visibility = Visibility.Visible;
            _mainWindow.ObjectivesBar.Visibility = Visibility.Visible;

            _mainWindow.UseNoneWindowStyle = false;
            IsFullScreenMode = false;
        }
    }
}
