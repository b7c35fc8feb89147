/*
 * Code-behind for the objectives panel. It is disabled while no camera is connected and listens to
 * its window's key presses: Up and Down move the brightness slider by one tick, and F1 to F5
 * select presets.
 */
using System;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LiveView.Logic.CrossCutting.Events;

namespace LiveView.Logic.Settings.Objectives
{
  public partial class ObjectivesView : UserControl
  {
    public ObjectivesView()
    {
      InitializeComponent();
      this.Loaded += ObjectivesView_Loaded;
      
      EventBus.Instance.CameraDisconnected.Subscribe(OnCameraDisconnected);
      EventBus.Instance.CameraConnected.Subscribe(OnCameraConnected);
    }

    private void OnCameraDisconnected(Unit a)
    {
      // Dispatcher.Invoke runs the change on the control's own thread, whatever thread publishes
      // the event.
      Dispatcher.Invoke(() => IsEnabled = false);
    }

    private void OnCameraConnected(CameraConnectedArg a)
    {
      Dispatcher.Invoke(() => IsEnabled = true);
    }

    private void ObjectivesView_Loaded(object sender, RoutedEventArgs e)
    {
      // Subscribed on Loaded because Window.GetWindow finds the window only once the control is in
      // its visual tree; keys are then handled window-wide.
      Window.GetWindow(this).KeyDown += Window_KeyDown;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Key.Up:
          brightnessSlider.Value += brightnessSlider.TickFrequency;
          break;

        case Key.Down:
          brightnessSlider.Value -= brightnessSlider.TickFrequency;
          break;

        default: //Function key access to presets
          if (e.Key >= Key.F1 && e.Key <= Key.F5)
          {
            var objectivesVm = DataContext as ObjectivesViewModel;
            if (objectivesVm == null)
              return;

            // Maps F1 to index 0 through F5 to index 4, so F3 gives 2; a key beyond the number of
            // presets is ignored.
            var presetIndex = e.Key - Key.F1;
            if (objectivesVm.Presets.Length > presetIndex)
              objectivesVm.Select(objectivesVm.Presets[presetIndex].Preset.Id);
          }
          break;
      }
    }
  }
}
