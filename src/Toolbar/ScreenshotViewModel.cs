/*
 * Copies the latest camera frame to the clipboard or saves it as a JPEG. Copying resets
 * CopiedToClipboard and sets it again only when a frame was obtained, so the bound view sees each
 * success. Saving asks for a file name. The chosen filter decides whether the saved bitmap
 * includes the drawn measurements and scalebar or only the plain frame.
 */
using System;
using System.Drawing.Imaging;
using System.Windows;
using LiveView.Infrastructure.Extensions;
using LiveView.Infrastructure.Logging;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.Camera;
using Microsoft.Win32;
using DelegateCommand = LiveView.Infrastructure.Mvvm.DelegateCommand;

namespace LiveView.Logic.Toolbar
{
    public class ScreenshotViewModel : NotificationObject
    {
        private const string FileFilter = "With measuremets and scalebar (*.jpg;*.jpeg)|*.jpg;*.jpeg|Clear image only (*.jpg;*.jpeg)|*.jpg;*.jpeg";
        
        private readonly SlideViewController _slideViewController;
        private bool _copiedToClipboard;
        public bool CopiedToClipboard
        {
            get => _copiedToClipboard;
            set
            {
                _copiedToClipboard = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand CopyToClipboardCommand { get; }
        public DelegateCommand SaveCommand { get; }

        public ScreenshotViewModel(SlideViewController slideViewController)
        {
            _slideViewController = slideViewController;
            CopyToClipboardCommand = new DelegateCommand(OnCopyToClipboard);
            SaveCommand = new DelegateCommand(OnSave);
        }

        private void OnCopyToClipboard()
        {
            // Resetting first means a repeated copy raises the change again and a failed copy
            // leaves the flag false.
            CopiedToClipboard = false;
            var bitmap = _slideViewController.GetLastFrameCopyAsBitmapSource();
            if (bitmap == null) return;
            Clipboard.SetImage(bitmap);
            CopiedToClipboard = true;
            StructuredLog.FrameCopied();
        }

        public void OnSave()
        {
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = FileFilter;
            // FilterIndex is one-based: index 1 is the entry with measurements and scalebar, and
            // index 2 is the clear image.
            saveFileDialog.FilterIndex = 1;
            // The default name starts with the current year, month, day, hour and minute.
            saveFileDialog.FileName = $"{DateTime.Now:yyyyMMdd-HHmm} LiveViewImage.jpg";
            if (saveFileDialog.ShowDialog() != true) return;
            // This is read after the dialog closes, so the filter the user picked decides the
            // content.
            var withMeasurements = saveFileDialog.FilterIndex == 1;
            using var bitmap = GetBitmapToSave(withMeasurements);
            // When no frame is available, nothing is written.
            if (bitmap == null) return;
            var myEncoderParameters = new EncoderParameters(1);
            // The file is written through the shared JPEG encoder at quality 85.
            var myEncoderParameter = new EncoderParameter(Encoder.Quality, 85L);
            myEncoderParameters.Param[0] = myEncoderParameter;
            bitmap.Save(saveFileDialog.FileName, BitmapExtensions.JpegEncoder, myEncoderParameters);
            StructuredLog.FrameSaved(withMeasurements);
        }

        private System.Drawing.Bitmap GetBitmapToSave(bool withMeasurements)
        {
            if (withMeasurements) return _slideViewController.GetLastFrameWithMeasurements();
            return SlideViewController.GetLastFrame();
        }
    }
}
