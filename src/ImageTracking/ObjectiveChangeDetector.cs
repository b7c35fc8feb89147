/*
 * Estimates when the objective lens is being switched by watching how fast the brightness of live
 * frames changes. Each frame notification from the event bus runs OnFrameGrabbed on a new-thread
 * scheduler, and Rx ObserveOn delivers these one at a time. Each call measures the luma of the
 * frame centre and keeps the last few values. It turns them into a percentage rate of change
 * stored with a timestamp. Once old rates age out of the time window, the whole window sets the
 * mode: any high rate means Changing, all low rates mean Ready, and transitions raise
 * ObjectiveChangeStarted and ObjectiveChangeFinished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using LiveView.Logic.Brightness;
using LiveView.Logic.Camera;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Logic.ImageTracking
{
    /// <summary>
    /// Event payload carrying the monitored brightness that was recorded before the detected change
    /// began.
    /// </summary>
    public class ObjectiveChangeDetectedArgs
    {
        public double PreviousBrightness { get; set; }

        public ObjectiveChangeDetectedArgs(double previousBrightness)
        {
            PreviousBrightness = previousBrightness;
        }
    }

    public class ObjectiveChangeDetector
    {
        /// <summary>
        /// More than this many samples are trimmed before each add, so the list holds at most three
        /// values.
        /// </summary>
        private const int BrightnessSamplesLength = 2;
        private const int RateOfChangeSamplesLengthMs = 300;
        private const long RateOfChangeSamplesLengthTicks = RateOfChangeSamplesLengthMs * TimeSpan.TicksPerMillisecond;

        /// <summary>
        /// Rate of change, in percent per frame step, at or above which the window counts as
        /// changing.
        /// </summary>
        private const double RotLowerLimitPercent = 30;
        /// <summary>
        /// Monitored brightness must exceed this before a finished change is reported.
        /// </summary>
        private const double ObjectiveSelectionCompletedBrightnessLimit = 5;

        private enum ObjectiveMode
        {
            Ready,
            Changing
        }

        /// <summary>
        /// _prevMode defaults to Ready. The Changing set on the first frame suppresses a Started
        /// event, and Finished can follow only after an evaluation that found a high rate.
        /// </summary>
        private ObjectiveMode _prevMode;
        private ObjectiveMode _currentMode;

        private readonly List<double> _brightnessSamples = new List<double>();
        private readonly List<KeyValuePair<long, double>> _rateOfChangeSamples = new List<KeyValuePair<long, double>>();

        private bool _firstRun = true;
        private double _prevBrightness;

        public ObjectiveChangeDetector()
        {
            EventBus.Instance.LastFrameUpdated.ObserveOn(NewThreadScheduler.Default).Subscribe(OnFrameGrabbed);
        }

        private void OnFrameGrabbed(System.Reactive.Unit a)
        {
            // The first frame only records the starting brightness and assumes a change is in
            // progress; no sample is taken.
            if (_firstRun)
            {
                _currentMode = ObjectiveMode.Changing;
                _prevBrightness = BrightnessMonitor.Instance.CurrentBrightness;
                _firstRun = false;
                return;
            }

            var newBrightness = GetBrightness(LastFrameManager.Instance.GetRaw());

            while (_brightnessSamples.Count > BrightnessSamplesLength)
            {
                _brightnessSamples.RemoveAt(0);
            }

            _brightnessSamples.Add(newBrightness);

            var maxIndex = _brightnessSamples.Count - 1;

            if (maxIndex > 0)
            {
                var now = Stopwatch.GetTimestamp();

                // Average change per step relative to the oldest sample, as a percentage; e.g.
                // samples 100, 110, 140 give |(140-100)/2|/100*100 = 20.
                var tmpRateOfChange = Math.Abs(((_brightnessSamples[maxIndex] - _brightnessSamples[0]) / maxIndex) / _brightnessSamples[0] * 100);

                var removedRateOfChange = false;

                // Drops rates older than the window measured back from now; whether anything was
                // dropped decides if the mode is re-evaluated.
                while (_rateOfChangeSamples.Count > 0 && _rateOfChangeSamples.First().Key < now - RateOfChangeSamplesLengthTicks)
                {
                    removedRateOfChange = true;
                    _rateOfChangeSamples.RemoveAt(0);
                }

                _rateOfChangeSamples.Add(new KeyValuePair<long, double>(now, tmpRateOfChange));

                // Modes are only re-evaluated once the oldest entry has aged out, so a decision
                // never rests on a partly filled window.
                if (removedRateOfChange)
                {
                    if (_rateOfChangeSamples.All(r => r.Value < RotLowerLimitPercent))
                    {
                        _currentMode = ObjectiveMode.Ready;
                    }
                    else
                    {
                        // Started is raised only on the transition into Changing, not on every
                        // high-rate frame.
                        if (_currentMode != ObjectiveMode.Changing)
                        {
                            _currentMode = ObjectiveMode.Changing;

                            EventBus.Instance.ObjectiveChangeStarted.OnNext(new ObjectiveChangeDetectedArgs(_prevBrightness));
                        }
                    }

                    // Finished needs a Ready decision right after a Changing one. The stored
                    // brightness is then replaced, so the next change reports the level reached
                    // after this one.
                    if (_currentMode == ObjectiveMode.Ready && _prevMode == ObjectiveMode.Changing && BrightnessMonitor.Instance.CurrentBrightness > ObjectiveSelectionCompletedBrightnessLimit)
                    {
                        EventBus.Instance.ObjectiveChangeFinished.OnNext(new ObjectiveChangeDetectedArgs(_prevBrightness));
                        _prevBrightness = BrightnessMonitor.Instance.CurrentBrightness;
                    }

                    _prevMode = _currentMode;
                }
            }
        }

        /// <summary>
        /// Measures the centred half-width, half-height region, e.g. a 1920x1080 frame gives a
        /// 960x540 rectangle at (480,270). It combines the region's mean channels with the Rec. 601
        /// luma weights.
        /// </summary>
        private static double GetBrightness(GrabbedImage grabbed)
        {
            var newWidth = grabbed.Width / 2;
            var newHeight = grabbed.Height / 2;

            var newRect = new System.Drawing.Rectangle((grabbed.Width - newWidth) / 2, (grabbed.Height - newHeight) / 2, newWidth, newHeight);

            using (var image = grabbed.ToEmguCvImage(newRect))
            {
                image.AvgSdv(out var avg, out _);

                return 0.299 * avg.Red + 0.587 * avg.Green + 0.114 * avg.Blue;
            }
        }
    }
}
