using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using LiveView.Infrastructure.Controls;
using MahApps.Metro.Controls;

namespace LiveView.Logic.Updating
{
    public class UpdateCompletedWindow : MetroWindow, IComponentConnector
    {
        internal Run VersionRun;
        private bool _contentLoaded;

        public UpdateCompletedWindow()
        {
            InitializeComponent();

            Loaded += UpdateCompletedWindow_Loaded;
        }

        public static void ShowIfNeeded()
        {
            if (AppSettings.Get(s => s.UpdateNotificationRequired))
            {
                DialogHelper.ShowAsDialog(new UpdateCompletedWindow());
            }
        }

        private void UpdateCompletedWindow_Loaded(object sender, RoutedEventArgs e)
        {
            VersionRun.Text = AppSettings.Get(s => s.Version);

            AppSettings.Set(s => s.UpdateNotificationRequired = false);
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.vendor.example/liveview-whats-new/");
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("/LiveView;component/logic/updating/updatecompletedwindow.xaml", System.UriKind.Relative));
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.VersionRun = (Run)target;
                    break;
                case 2:
                    ((Hyperlink)target).Click += this.Hyperlink_Click;
                    break;
                default:
                    this._contentLoaded = true;
                    break;
            }
        }
    }
}
