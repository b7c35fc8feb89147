/*
 * Draws a live blue, green and red histogram of the latest camera frame, but only on every eighth
 * frame-updated event. The subscription is made in OnInitialized and released on Unloaded, which
 * also disposes the histogram box and the view model. Each sampled frame is split into its three
 * channels and a 256-bin histogram is built for each one. The three Mats are then handed to the
 * dispatcher at Render priority, which draws them and disposes them.
 */
using System;
using System.Drawing;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using Emgu.CV;
using Emgu.CV.Structure;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Camera;
using Color = System.Drawing.Color;
using Image = Emgu.CV.Image<Emgu.CV.Structure.Bgr, System.Byte>;

namespace LiveView.Logic.Settings.ColorAdjustment
{
    public partial class ColorAdjustmentView : UserControl
    {
        private IDisposable _onFrameGrabbedSub;
        private int _histogramFramesCounter;

        public ColorAdjustmentView()
        {
            InitializeComponent();
            Unloaded += ColorAdjustmentView_Unloaded;
        }

        private void ColorAdjustmentView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching first means this cleanup runs at most once, even if the control is
            // unloaded again.
            Unloaded -= ColorAdjustmentView_Unloaded;

            _onFrameGrabbedSub.Dispose();
            HistogramBox.Dispose();
            ((ColorAdjustmentViewModel)DataContext).Dispose();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            _onFrameGrabbedSub = EventBus.Instance.LastFrameUpdated.Subscribe(OnFrameGrabbed);
        }

        private void OnFrameGrabbed(Unit a)
        {
            _histogramFramesCounter++;
            // Only events 8, 16, 24 and so on go past this point, which keeps the histogram work
            // off most frames.
            if (_histogramFramesCounter % 8 != 0) return;

            // The image is Bgr, so the indexes 0, 1 and 2 below give the blue, green and red
            // planes in that order.
            var image = LastFrameManager.Instance.GetEmguCvImage();
            // The 256 bins cover 0 to 255, one bin per byte intensity, as the upper bound is
            // exclusive. The builder is reused for all three channels and disposed once.
            using (var builder = new DenseHistogram(256, new RangeF(0f, 256f)))
            {
                var hBlue = new Mat();
                var hGreen = new Mat();
                var hRed = new Mat();


                using (Image<Gray, byte> img = image[0])
                {
                    builder.Calculate(new[] { img }, false, null);
                    builder.CopyTo(hBlue);
                }

                using (Image<Gray, byte> img = image[1])
                {
                    builder.Calculate(new[] { img }, false, null);
                    builder.CopyTo(hGreen);
                }

                using (Image<Gray, byte> img = image[2])
                {
                    builder.Calculate(new[] { img }, false, null);
                    builder.CopyTo(hRed);
                }

                // The Mats outlive the builder's using block. They are disposed only inside this
                // queued action, after they are drawn, so disposing them earlier would break the
                // drawing.
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    // The view may have been unloaded, and the box disposed, since this was queued.
                    if (!HistogramBox.IsDisposed)
                    {
                        HistogramBox.ClearHistogram();
                        HistogramBox.AddHistogram(Color.Blue, hBlue, 256, new[] { 0f, 255f });
                        HistogramBox.AddHistogram(Color.Green, hGreen, 256, new[] { 0f, 255f });
                        HistogramBox.AddHistogram(Color.Red, hRed, 256, new[] { 0f, 255f });
                        HistogramBox.Refresh();
                    }
                    hBlue.Dispose();
                    hGreen.Dispose();
                    hRed.Dispose();
                }));
            }
        }
    }
}
