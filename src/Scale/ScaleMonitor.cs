/*
 * Publishes ScaleChanged with microns per pixel whenever connection, preset or view scale changes
 * and all three are usable: camera connected, a preset selected, scale above 0. Otherwise it
 * publishes null, which hides the scale bar.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Reactive.Linq;
using LiveView.Logic.Settings;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Logic.Scale
{
    public class ScaleMonitor
    {
        public static ScaleMonitor Instance => _instance.Value;
        public static void Initialize()
        {
            // Creates the singleton and publishes its starting state. Since no camera is connected
            // yet, that state is null.
            Instance.UpdateScaleAvailability();
        }
        
        public float CurrentScale => _imageViewScale;

        private ScaleMonitor()
        {
            EventBus.Instance.CameraConnected.ObserveOnDispatcher().Subscribe(OnCameraConnected);

            EventBus.Instance.CameraConnectionLost.Subscribe(u => { OnConnectionLost();  });

            EventBus.Instance.PresetChanged.Subscribe(OnPresetChanged);

            EventBus.Instance.PresetsUpdated.Subscribe(OnPresetsUpdated);

            EventBus.Instance.FrameScaled.Subscribe(OnFrameScaled);
        }

        private void OnCameraConnected(CameraConnectedArg arg)
        {
            _isCameraConnected = true;
            UpdateScaleAvailability();
        }

        private void OnConnectionLost()
        {
            _isCameraConnected = false;
            UpdateScaleAvailability();
        }

        private void OnPresetsUpdated(Preset[] data)
        {
            if (_preset == null)
                return;

            // Refreshes the selected preset from the new list by Id. If the preset is gone,
            // _preset becomes null and the bar is hidden. Updates are ignored while no preset is
            // selected.
            _preset = data.FirstOrDefault(p => p.Id == _preset.Id);
            UpdateScaleAvailability();
        }

        private void OnPresetChanged(Tuple<Preset, Preset> data)
        {
            _preset = data.Item1;
            UpdateScaleAvailability();
        }

        private void OnFrameScaled(float scale)
        {
            _imageViewScale = scale;
            UpdateScaleAvailability();
        }

        private void UpdateScaleAvailability()
        {
            if (_isCameraConnected && _preset != null && _imageViewScale > 0)
            {
                EventBus.Instance.ScaleChanged.OnNext(new ScaleChangedArgs(GetOnePixelLength()));
            }
            else
            {
                EventBus.Instance.ScaleChanged.OnNext(null);
            }
        }

        private double GetOnePixelLength()
        {
            var pixelSizeRatio = _preset.PixelSizeRatio;
            return GetOnePixelLength(pixelSizeRatio);
        }
        
        public double GetOnePixelLength(double pixelSizeRatio)
        {
            if (pixelSizeRatio <= 0)
                throw new ArgumentOutOfRangeException(nameof(pixelSizeRatio));

            // For example, view scale 2 and ratio 4 give 0.5. A ratio of 0 or below throws.
            return 1 * _imageViewScale / pixelSizeRatio;
        }


        public Point TranslateScreenCoordsToImage(Point screenCoords)
        {
            // Coordinates are multiplied by the view scale and truncated toward zero.
            return new Point((int)(screenCoords.X * _imageViewScale), (int)(screenCoords.Y * _imageViewScale));
        }

        private bool _isCameraConnected;
        private Preset _preset;
        private float _imageViewScale;
        private static readonly Lazy<ScaleMonitor> _instance =
            new Lazy<ScaleMonitor>(() => new ScaleMonitor());
    }
}
