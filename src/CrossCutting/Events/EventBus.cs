/*
 * Single process-wide hub for app events. Each get-only ISubject property is one channel:
 * publishers push values with OnNext and listeners subscribe to it. The instance is created lazily
 * and reached through Instance, and the private constructor fills every channel by reflection, so
 * adding a channel only needs a new get-only ISubject<T> property. Channels are plain Rx Subjects,
 * so a subscriber gets only values pushed after it subscribed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using LiveView.Logic.Broadcast.Streaming;
using LiveView.Logic.Brightness;
using LiveView.Logic.ImageTracking;
using LiveView.Logic.Settings;
using LiveView.Logic.Tools;

namespace LiveView.Logic.CrossCutting.Events
{
    public class EventBus
    {
        /// <summary>
        /// With its default mode, Lazy&lt;T&gt; builds the instance once, even when several threads
        /// ask for Instance first.
        /// </summary>
        private static readonly Lazy<EventBus> _instance = new Lazy<EventBus>(() => new EventBus());

        public static EventBus Instance => _instance.Value;

        public ISubject<CameraConnectedArg> CameraConnected { get; }

        public ISubject<Unit> CameraConnectionLost { get; }

        public ISubject<Unit> CameraDisconnected { get; }

        public ISubject<Unit> LastFrameUpdated { get; }

        public ISubject<float> FrameScaled { get; }

        public ISubject<CustomFramesRequestedArg> CustomFramesRequested { get; }

        public ISubject<Unit> CameraSettingsChanged { get; }

        public ISubject<System.Windows.Forms.MouseEventArgs> SlideViewMouseDown { get; }

        public ISubject<System.Windows.Forms.MouseEventArgs> SlideViewMouseMove { get; }

        public ISubject<System.Windows.Forms.MouseEventArgs> SlideViewMouseUp { get; }

        public ISubject<System.Windows.Forms.MouseEventArgs> SlideViewDoubleClick { get; }

        public ISubject<System.Windows.Forms.PaintEventArgs> SlideViewPainted { get; }

        public ISubject<Unit> SlideViewInvalidateRequested { get; }

        public ISubject<System.Windows.Forms.Cursor> SlideViewCursorChangeRequest { get; }

        public ISubject<Unit> LicenseDialogRequested { get; }

        public ISubject<LicenseCheckingResult> LicenseChecked { get; }

        public ISubject<Preset[]> PresetsUpdated { get; }

        public ISubject<Tuple<Preset, Preset>> PresetChanged { get; }

        public ISubject<ScaleChangedArgs> ScaleChanged { get; }

        /// <summary>
        /// Indicates that changing objective has been detected and started.
        /// </summary>
        public ISubject<ObjectiveChangeDetectedArgs> ObjectiveChangeStarted { get; }

        /// <summary>
        /// Indicates that changing objective has been finished.
        /// </summary>
        public ISubject<ObjectiveChangeDetectedArgs> ObjectiveChangeFinished { get; }

        public ISubject<BrightnessChangedArgs> BrightnessChanged { get; }

        public ISubject<double> WhiteLevelChanged { get; }

        public ISubject<ITool> ToolActivated { get; }

        public ISubject<ITool> ToolDeactivated { get; }

        public ISubject<MeasurementResult> MeasurementCompleted { get; }

        public ISubject<Unit> MeasurementCleared { get; }

        public ISubject<Unit> BroadcastingStarted { get; }

        public ISubject<Unit> BroadcastingStopped { get; }

        public ISubject<ClientPointerSet> BroadcastingHostPointDrawn { get; }

        public ISubject<System.Drawing.Point> BroadcastingHostPointerMoved { get; }

        public ISubject<bool> ImageAnalysisVisibilityChanged { get; }

        public ISubject<Unit> ImageAnalysisRegionSelectionStarted { get; }

        public ISubject<int> BroadcastIntervalChanged { get; }

        public ISubject<Unit> AppClosingRequested { get; }

        private EventBus()
        {
            InitEventProperties();
        }

        /// <summary>
        /// Scans private instance fields whose type is exactly ISubject&lt;T&gt;, which includes
        /// the fields that store the get-only auto-properties above. Each one gets a new
        /// Subject&lt;T&gt; of the same T. A property declared as Subject&lt;T&gt; or any other
        /// type is skipped and stays null.
        /// </summary>
        private void InitEventProperties()
        {
            var properties = GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Where(p => p.FieldType.IsGenericType && p.FieldType.GetGenericTypeDefinition() == typeof(ISubject<>));

            foreach (var property in properties)
            {
                var genericType = property.FieldType.GetGenericArguments()[0];
                // For example, an ISubject<float> field gets a new Subject<float>.
                var value = Activator.CreateInstance(typeof(Subject<>).MakeGenericType(genericType));

                // Writing the readonly field through reflection is what gives the get-only
                // property its value.
                property.SetValue(this, value);
            }
        }
    }
}
