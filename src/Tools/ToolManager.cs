/*
 * Keeps at most one active drawing tool and connects it to the slide view. Activate deactivates
 * the previous tool, activates the new one and relays its Redrawn events as invalidate requests.
 * The next paint event then calls the active tool's Draw. ToolsAvailable is derived from camera
 * connection and scale events, so it is true only while a camera is connected and a scale is
 * known.
 */
using System;
using System.Drawing;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Forms;
using LiveView.Infrastructure.Mvvm;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Logic.Tools
{
    public class ToolManager : NotificationObject, IToolManager
    {
        public const int MainDrawingLineThickness = 2;
        /// <summary>
        /// Shared colour that the tools read for lines and label backgrounds.
        /// </summary>
        public static Color MainDrawingColor = Color.FromArgb(255, 048, 163, 241);
        
        private bool _scaleSet;
        private ITool _activeTool;
        private IDisposable _activeToolRedrawnSub;
        public ITool ActiveTool => _activeTool;
        public LengthTool LengthTool { get; }
        public AreaTool AreaTool { get; }
        public bool ToolsAvailable { get; private set; }
        public bool CameraConnected { get; private set; }
        
        public ToolManager()
        {
            LengthTool = new LengthTool(this);
            AreaTool = new AreaTool(this);
            EventBus.Instance.SlideViewPainted.Subscribe(OnSlideViewPainted);
            // Connect events are moved onto the dispatcher before the bound properties change.
            EventBus.Instance.CameraConnected.ObserveOnDispatcher().Subscribe(OnCameraConnected);
            EventBus.Instance.CameraDisconnected.Subscribe(OnCameraDisconnected);
            EventBus.Instance.CameraConnectionLost.Subscribe(OnCameraDisconnected);
            EventBus.Instance.ScaleChanged.Subscribe(OnScaleChanged);
        }

        private void OnScaleChanged(ScaleChangedArgs obj)
        {
            // A null event means there is no scale, which makes the tools unavailable.
            _scaleSet = obj != null;
            UpdateToolsAvailability();
        }

        private void OnCameraConnected(CameraConnectedArg arg)
        {
            CameraConnected = true;
            OnPropertyChanged(nameof(CameraConnected));
            UpdateToolsAvailability();
        }

        private void OnCameraDisconnected(System.Reactive.Unit u)
        {
            CameraConnected = false;
            OnPropertyChanged(nameof(CameraConnected));
            UpdateToolsAvailability();
        }

        private void UpdateToolsAvailability()
        {
            ToolsAvailable = CameraConnected && _scaleSet;
            OnPropertyChanged(nameof(ToolsAvailable));
        }

        public void Activate(ITool tool)
        {
            if (tool == null) throw new ArgumentNullException(nameof(tool));
            // Deactivating first keeps a single active tool and a single Redrawn subscription.
            DeactivateCurrentTool();
            _activeTool = tool;
            _activeTool.Activate();
            EventBus.Instance.ToolActivated.OnNext(_activeTool);
            _activeToolRedrawnSub = _activeTool.Redrawn.Subscribe(OnActiveToolRedrawn);
        }

        private void OnActiveToolRedrawn(System.Reactive.Unit a)
        {
            EventBus.Instance.SlideViewInvalidateRequested.OnNext(System.Reactive.Unit.Default);
        }

        public void DeactivateCurrentTool()
        {
            if (_activeTool == null) return;
            _activeTool.Deactivate();
            _activeTool = null;
            // Deactivate runs before this dispose, so any redraw the tool raises while
            // deactivating still reaches the view.
            _activeToolRedrawnSub.Dispose();
            UpdateToolsAvailability();
        }

        private void OnSlideViewPainted(PaintEventArgs pe)
        {
            // Draw receives no scale here, so tools draw in view coordinates.
            _activeTool?.Draw(pe.Graphics);
        }
    }
}
