/*
 * Base class for view models: raises PropertyChanged, sets backing fields only on a real change, and
 * forwards a property change of another object as a change of one of its own properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LiveView.Infrastructure.Mvvm
{
    public class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref field, value, null, propertyName);
        }

        /// <summary>
        /// Stores the value and, only when it differs from the old one, runs onChanged and then
        /// raises PropertyChanged.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, Action onChanged, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// When source raises sourceProperty, this object raises targetProperty. If the target
        /// property holds a command, its CanExecuteChanged is raised too, because a binding that
        /// gets the same command instance back does not query CanExecute again.
        /// </summary>
        protected void ForwardPropertyChangedEvent(INotifyPropertyChanged source, string sourceProperty, string targetProperty)
        {
            var target = GetType().GetProperty(targetProperty, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            source.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != sourceProperty)
                    return;

                OnPropertyChanged(targetProperty);
                (target?.GetValue(this) as IRaiseCanExecuteChanged)?.RaiseCanExecuteChanged();
            };
        }
    }
}
