using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LiveView.Developer;
using LiveView.Infrastructure.Controls;
using LiveView.Infrastructure.Extensions;
using LiveView.Infrastructure.Logging;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.SingleInstance;
using MahApps.Metro.Controls;
using SharpRaven;

namespace LiveView.Logic
{
    public partial class MainWindow : MetroWindow
    {
        private readonly RavenClient _ravenClient;
        private MainViewModel _viewModel;

        public MainWindow(RavenClient ravenClient)
        {
            _ravenClient = ravenClient;

            InitializeComponent();
            Loaded += OnLoaded;
            ContentRendered += async (sender, e) => await OnContentRendered();
            Activated += WindowActivated;
            Deactivated += WindowDeactivated;
            Closing += WindowClosing;

            OpenExpertWindowCommand.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control | ModifierKeys.Shift));
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (_viewModel.UpdateInProgress())
            {
                var window = new MessageWindow
                {
                    Title = "Software update is in progress...",
                    IsCloseButtonEnabled = false
                };
                window.TextBlock.Text = "The application is being updated. Please wait.";
                window.OkBtn.Visibility = Visibility.Collapsed;
                _viewModel.WaitForUpdater(p =>
                {
                    window.TextBlock.Text = $"The application is being updated. Please wait.{Environment.NewLine}{Environment.NewLine}Completed {p}%...";
                }, () =>
                {
                    window.Close();
                });

                window.ShowDialog();

                e.Cancel = true;
            }
        }

        private void WindowActivated(object sender, EventArgs e)
        {
            var floatingWindow = (Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(p => p != this && p.Owner == this));
            if (floatingWindow != null)
            {
                floatingWindow.Topmost = true;
            }
        }

        private void WindowDeactivated(object sender, EventArgs e)
        {
            var floatingWindow = (Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(p => p != this && p.Owner == this));
            if (floatingWindow != null)
            {
                floatingWindow.Topmost = false;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            SingleInstanceController.CheckOneInstance();

            _viewModel = CompositionRoot.Build(this, _ravenClient);
            DataContext = _viewModel;
        }

        private async Task OnContentRendered()
        {
            if (_viewModel == null)
            {
                return;
            }

            await _viewModel.Initialize();
        }

        public static RoutedCommand OpenExpertWindowCommand = new RoutedCommand();

        private void OnOpenExpertWindow(object sender, ExecutedRoutedEventArgs e)
        {
            var expertWindow = new DeveloperWindow
            {
                Owner = this
            };
            expertWindow.Show();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            EventBus.Instance.AppClosingRequested.OnNext(Unit.Default);
            Application.Current.Shutdown();
        }
    }
}
