/*
 * Code-behind for a MahApps Metro window that shows its DataContext, the QR code DrawingImage, in
 * a grid named StartBroadcastLayout; the constructor just loads that markup with
 * InitializeComponent, which must run before any named element is used.
 */
using System.Net.Sockets;
using LiveView.Infrastructure;
using LiveView.Infrastructure.Extensions;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting;
using LiveView.Logic.CrossCutting.Events;
using log4net;
using MahApps.Metro.Controls;
using Binding = System.Windows.Data.Binding;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Control = System.Windows.Controls.Control;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using RowDefinition = System.Windows.Controls.RowDefinition;

namespace LiveView.Logic.Broadcast
{
    public partial class QrCodeWindow : MetroWindow
    {
        public QrCodeWindow()
        {
            InitializeComponent();
        }
    }
}
