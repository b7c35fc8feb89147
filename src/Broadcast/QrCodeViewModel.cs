/*
 * Turns the broadcasting URL into a QR code image for the dialog. On request, it swaps the
 * broadcast dialog for a separate QR code window and shows the broadcast dialog again once that
 * window is closed.
 */
using System.Threading.Tasks;
using System.Windows.Media;
using LiveView.Infrastructure.Logging;
using LiveView.Infrastructure.Mvvm;
using QRCoder;

namespace LiveView.Logic.Broadcast
{
    public class QrCodeViewModel : NotificationObject
    {
        public QrCodeViewModel()
        {
            ShowCommand = new DelegateCommand<BroadcastWindow>(OnShow);
        }

        public DrawingImage ImageSource { get; private set; }

        public DelegateCommand<BroadcastWindow> ShowCommand { get; }

        public void UpdateQrCode(string broadcastingUrl)
        {
            var qrGenerator = new QRCodeGenerator();
            // Error-correction level Q lets the code still be read with roughly a quarter of it
            // damaged.
            var qrCodeData = qrGenerator.CreateQrCode(broadcastingUrl, QRCodeGenerator.ECCLevel.Q);
            var qrCode = new XamlQRCode(qrCodeData);
            // 8 is the size in pixels of each QR module in the resulting DrawingImage.
            ImageSource = qrCode.GetGraphic(8);
            OnPropertyChanged(nameof(ImageSource));
        }

        private void OnShow(BroadcastWindow broadcastWindow)
        {
            StructuredLog.QrCodeShown();

            // The work is queued on the current synchronization context, so the windows are
            // handled on the UI thread after this command handler has returned.
            Task.Factory.StartNew(() =>
            {
                broadcastWindow.Hide();
                // The QR window gets the DrawingImage itself as its DataContext and shares the
                // broadcast dialog's owner.
                var qrCodeWindow = new QrCodeWindow
                {
                    DataContext = ImageSource,
                    Owner = broadcastWindow.Owner
                };
                // Both calls block in turn, so the broadcast dialog reappears only after the QR
                // window is closed.
                qrCodeWindow.ShowDialog();
                broadcastWindow.ShowDialog();
            }, Task.Factory.CancellationToken, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
