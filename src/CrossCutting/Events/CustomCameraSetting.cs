/*
 * Pairs a preset Guid with its camera settings; both properties are read-only after construction.
 */
using System;
using LiveView.Logic.Camera;

namespace LiveView.Logic.CrossCutting.Events
{
    public class CustomCameraSetting
    {
        public Guid PresetId { get; }
        public CameraSettings Value { get; }

        public CustomCameraSetting(Guid presetId, CameraSettings value)
        {
            PresetId = presetId;
            Value = value;
        }
    }
}
