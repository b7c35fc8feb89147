/*
 * Computes a brightness score and a colour-balance deviation for each new camera frame, and
 * publishes them on the event bus when they change enough. A single lazily created instance
 * handles frame-updated events on a new-thread scheduler. Each frame is read from
 * LastFrameManager, and its per-channel histograms are reduced to a brightness value. The spread
 * of the channel averages gives the white-level deviation. Brightness is reported when it moves by
 * at least 1, and the deviation when it changes by more than 5 percent. The frame subscription
 * ends when the app is closing.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Logic.Brightness
{
    public class BrightnessChangedArgs
    {
        public double OldValue { get; set; }
        public double NewValue { get; set; }

        public BrightnessChangedArgs(double oldValue, double newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }

    public class BrightnessMonitor
    {
        private static readonly Lazy<BrightnessMonitor> _instance = new Lazy<BrightnessMonitor>(() => new BrightnessMonitor());

        public static BrightnessMonitor Instance => _instance.Value;
        public double CurrentBrightness => _currentBrightness;
        public double WhiteLevelDeviation => _whiteLevelDeviation;


        private readonly IDisposable _lastFrameUpdatedSub;
        private double _currentBrightness;
        private double _previousBrightness;
        private double _whiteLevelDeviation;

        private BrightnessMonitor()
        {
            //brightnessMonitor won't be garbage collected because it has static Instance property
            _lastFrameUpdatedSub = EventBus.Instance.LastFrameUpdated
                .ObserveOn(NewThreadScheduler.Default)
                .Subscribe(OnFrameGrabbed);
            
            EventBus.Instance.AppClosingRequested.Subscribe(OnAppClosingRequested);
        }

        public static void Initialize()
        { 
            // Touches Instance so the constructor runs and the subscriptions start.
            var _ = Instance;
        }

        private void OnFrameGrabbed(Unit a)
        {
            var img = LastFrameManager.Instance.GetEmguCvImage();
            var newBrightness = GetBrightness(img, out var newWhiteLevelDeviation);

            // Example: 120.3 to 121.5 is reported, but 120.3 to 120.9 is not. In that case the
            // stored value stays 120.3, so slow drift is reported once it totals 1.
            var delta = Math.Abs(newBrightness - _currentBrightness);

            if (delta >= 1)
            {
                _previousBrightness = _currentBrightness;
                _currentBrightness = newBrightness;
                EventBus.Instance.BrightnessChanged.OnNext(
                    new BrightnessChangedArgs(_previousBrightness, _currentBrightness));
            }

            // This is a relative change: 10 to 10.6 is 6 percent and is published. The stored
            // value starts at zero, so the first nonzero deviation gives an infinite ratio and is
            // published.
            if (Math.Abs((newWhiteLevelDeviation / _whiteLevelDeviation) - 1) > 0.05)
            {
                _whiteLevelDeviation = newWhiteLevelDeviation;
                EventBus.Instance.WhiteLevelChanged.OnNext(newWhiteLevelDeviation);
            }
        }

        public double GetBrightness(Image<Bgr, byte> img, out double whiteLevelDeviation)
        {
            var size = img.Size;
            // Pixel count times 256. GetColorBrightness compares it with each channel's sum, e.g.
            // 640x480 gives 78,643,200.
            var imageSize = size.Width * size.Height * 256;
            var sum = img.GetSum();

            byte[,,] imgData = img.Data;
            int height = size.Height;
            int width = size.Width;
            // The code pairs histograms 0, 1 and 2 with the blue, green and red sums.
            var dic = EmguCvImageExtensions.CalcHistograms(imgData, height, width);

            var brightnessBlue = GetColorBrightness(dic[0], imageSize, sum.Blue, out var blueDarkestPixel);
            var brightnessGreen = GetColorBrightness(dic[1], imageSize, sum.Green, out var greenDarkestPixel);
            var brightnessRed = GetColorBrightness(dic[2], imageSize, sum.Red, out var redDarkestPixel);

            double[] a = { brightnessBlue, brightnessGreen, brightnessRed };
            // Sorted ascending, so a[2] is the brightest channel. Example: {100, 150, 200} gives
            // (1600 + 150 + 100) / 10 = 185.
            Array.Sort(a);
            //80% of 2 most "bright" colors + 20% of "darkest" color
            var colorsBrightness = ((a[2] * 8) + a[1] + a[0]) / 10;


            //pixels signal: little changes - 0 .. 2; 
            //medium changes - 10 .. 20 and more;
            //big changes - = 50
            var darkestPixelsX10 = blueDarkestPixel + greenDarkestPixel + redDarkestPixel;  //300 ..  50 .. 30
            // Each darkest value is a bin index of at least 1. Example: three indices summing to
            // 30 give 30 / 512 ≈ 0.059.
            var pixelsSignal = darkestPixelsX10 / 512.0; //0.6  .. 0.1 .. 0.05;


            var brightness = colorsBrightness + pixelsSignal;

            // When all three channels reach 255 and the darkest indices sum above 500, the score
            // is doubled, putting it far above any unsaturated frame.
            if (a.All(x => x >= 255) && darkestPixelsX10 > 250 * 2)
                brightness *= 2;

            img.AvgSdv(out Bgr pixelsAvg, out MCvScalar pixelsSdv);
            var avg = (pixelsAvg.Red + pixelsAvg.Green + pixelsAvg.Blue) / 3;
            // Sum of squared distances of the channel means from their average. Neutral grey gives
            // 0, and means B 100, G 110, R 120 give 100 + 0 + 100 = 200.
            whiteLevelDeviation = Math.Pow(avg - pixelsAvg.Red, 2) + Math.Pow(avg - pixelsAvg.Green, 2) + Math.Pow(avg - pixelsAvg.Blue, 2);

            return brightness;
        }

	    private static double GetColorBrightness(uint[] data, int channelSize, double channelFill, out double darkestPixel)
	    {
		    double brightness = 255;
		    // The fourth-largest bin count, ignoring bin 0, acts as the peak, so up to three
		    // spikes do not set the scale. The histogram needs at least five bins or First throws.
		    uint maxValue = data.Skip(1).OrderByDescending(x => x).Skip(3).First();
		    // The lowest bin from 1 upward whose count exceeds 30% of the peak becomes
		    // darkestPixel. If none does, it stays at the top index.
		    double whitePixelsBorder = maxValue * 0.3;

		    var index = data.Length - 1;
		    darkestPixel = index;
		    for (var i = 1; i <= index; i++)
		    {
			    if (data[i] <= whitePixelsBorder)
				    continue;

			    darkestPixel = i;
			    break;
		    }
		    
		    // Scanning down from the top, the first bin above 5% of the peak sets the brightness.
		    // If no bin passes, the brightness stays at 255.
		    double noisePixelsBorder = maxValue * 0.05;

		    for (var i = index; i >= 0; i--) //255 .. 0
		    {
			    if (data[i] <= noisePixelsBorder)
				    continue;

			    brightness = i;                                     //239.67
			    if (brightness != index) //not overexposed...
				    break;

			    // Only an overexposed top bin gets this extra term. Example: a channel sum at half
			    // of channelSize adds 0.8 * 2 = 1.6, and a fuller channel adds more.
			    brightness += 0.8 * channelSize / (channelSize - channelFill); //240.016384
			    break;
		    }

		    return brightness;
		}

		private void OnAppClosingRequested(Unit obj)
		{
            // Only the frame subscription is released.
            _lastFrameUpdatedSub.Dispose();
        }
    }
}
