/*
 * Attached behaviour of the DICOM dialogs: the window closes with its view model's DialogResult as
 * soon as the view model sets one, and the view model's commands re-check CanExecute whenever it
 * raises any other property change.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Logic.Dicom
{
    public static class DialogCloser
    {
        /// <summary>
        /// Defaults to false, and only a change to true attaches anything.
        /// </summary>
        public static readonly DependencyProperty FollowViewModelProperty = DependencyProperty.RegisterAttached(
            "FollowViewModel", typeof(bool), typeof(DialogCloser), new PropertyMetadata(false, OnFollowViewModelChanged));

        public static bool GetFollowViewModel(Window window) => (bool)window.GetValue(FollowViewModelProperty);

        public static void SetFollowViewModel(Window window, bool value) => window.SetValue(FollowViewModelProperty, value);

        private static void OnFollowViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Ignores anything that is not a Window, and ignores a change back to false; that
            // change does not detach handlers attached earlier.
            if (!(d is Window window) || !(bool)e.NewValue)
                return;

            // BeginInvoke queues Follow on the window's dispatcher, so a view model may raise
            // PropertyChanged from any thread.
            PropertyChangedEventHandler handler = (sender, args) => window.Dispatcher.BeginInvoke(new Action(() => Follow(window, sender, args.PropertyName)));
            // Moves the subscription along when the DataContext is replaced, so only the current
            // view model is followed.
            window.DataContextChanged += (sender, args) =>
            {
                if (args.OldValue is INotifyPropertyChanged old)
                    old.PropertyChanged -= handler;
                if (args.NewValue is INotifyPropertyChanged current)
                    current.PropertyChanged += handler;
            };
            // Covers a DataContext that was set before the attached property.
            if (window.DataContext is INotifyPropertyChanged viewModel)
                viewModel.PropertyChanged += handler;
        }

        private static void Follow(Window window, object viewModel, string propertyName)
        {
            if (propertyName == "DialogResult")
            {
                // The property is read by reflection; a missing property gives null, and a
                // property that is not bool or bool? throws on the cast.
                var result = (bool?)viewModel.GetType().GetProperty(propertyName)?.GetValue(viewModel);
                // A null result leaves the window open, and nothing is set once the window is
                // hidden.
                if (result.HasValue && window.IsVisible)
                    window.DialogResult = result;
                return;
            }

            // Any other name, null included, re-raises CanExecuteChanged on every property whose
            // declared type implements IRaiseCanExecuteChanged; properties holding null are
            // dropped by OfType.
            var commands = viewModel.GetType().GetProperties().Where(p => typeof(IRaiseCanExecuteChanged).IsAssignableFrom(p.PropertyType));
            foreach (var command in commands.Select(p => p.GetValue(viewModel)).OfType<IRaiseCanExecuteChanged>())
                command.RaiseCanExecuteChanged();
        }
    }
}
