using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LiveView.Developer;
using LiveView.Infrastructure.Controls;
using LiveView.Infrastructure.Extensions;
using LiveView.Infrastructure.Logging;
using LiveView.Logic.SingleInstance;
using MahApps.Metro.Controls;
using SharpRaven;

namespace LiveView.Logic
{
    public class MainWindow : MetroWindow, System.Windows.Markup.IComponentConnector
    {
        private readonly RavenClient _ravenClient;
        private MainViewModel _viewModel;
        internal global::LiveView.Logic.Toolbar.ToolbarView Toolbar;
        internal global::LiveView.Logic.ImageAnalysis.ImageAnalysisView ImageAnalysisView;
        internal System.Windows.Controls.Canvas PictureCanvas;
        internal System.Windows.Forms.Integration.WindowsFormsHost PictureBoxHost;
        internal global::LiveView.Logic.Scale.SlideView SlideView;
        internal global::LiveView.Logic.Settings.Objectives.ObjectivesView ObjectivesBar;
        private bool _contentLoaded;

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

        [DebuggerNonUserCode] [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;
            var resourceLocater =
                new Uri("/LiveView;component/logic/mainwindow.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }
        
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((CommandBinding) target).Executed += OnOpenExpertWindow;
                    break;
                case 2:
                    Toolbar = (global::LiveView.Logic.Toolbar.ToolbarView) target;
                    break;
                case 3:
                    ImageAnalysisView = (global::LiveView.Logic.ImageAnalysis.ImageAnalysisView) target;
                    break;
                case 4:
                    PictureCanvas = (System.Windows.Controls.Canvas) target;
                    break;
                case 5:
                    PictureBoxHost = (System.Windows.Forms.Integration.WindowsFormsHost) target;
                    break;
                case 6:
                    SlideView = (global::LiveView.Logic.Scale.SlideView) target;
                    break;
                case 7:
                    ObjectivesBar = (global::LiveView.Logic.Settings.Objectives.ObjectivesView) target;
                    break;
                default:
                    _contentLoaded = true;
                    break;
            }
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
            Application.Current.Shutdown();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate _CreateDelegate(Type delegateType, string handler)
        {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }
    }
}
