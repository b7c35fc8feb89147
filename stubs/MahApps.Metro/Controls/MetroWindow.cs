/*
 * Stand-in for MahApps.Metro's MetroWindow: a plain WPF window with the chrome switches the program
 * sets. UseNoneWindowStyle drops the window frame, and IgnoreTaskbarOnMaximize lets a maximized
 * frameless window cover the whole monitor by maximizing again after the frame changed.
 */
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty IsCloseButtonEnabledProperty = DependencyProperty.Register(
            nameof(IsCloseButtonEnabled), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowTitleBarProperty = DependencyProperty.Register(
            nameof(ShowTitleBar), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty UseNoneWindowStyleProperty = DependencyProperty.Register(
            nameof(UseNoneWindowStyle), typeof(bool), typeof(MetroWindow),
            new PropertyMetadata(false, OnUseNoneWindowStyleChanged));

        public static readonly DependencyProperty IgnoreTaskbarOnMaximizeProperty = DependencyProperty.Register(
            nameof(IgnoreTaskbarOnMaximize), typeof(bool), typeof(MetroWindow),
            new PropertyMetadata(false, (d, e) => ((MetroWindow) d).ReapplyMaximize()));

        private WindowStyle _styleBeforeNone = WindowStyle.SingleBorderWindow;

        /// <summary>
        /// The stand-in draws the system frame, which has no separate close button to disable; this
        /// and ShowTitleBar only hold the value.
        /// </summary>
        public bool IsCloseButtonEnabled
        {
            get => (bool) GetValue(IsCloseButtonEnabledProperty);
            set => SetValue(IsCloseButtonEnabledProperty, value);
        }

        public bool ShowTitleBar
        {
            get => (bool) GetValue(ShowTitleBarProperty);
            set => SetValue(ShowTitleBarProperty, value);
        }

        public bool UseNoneWindowStyle
        {
            get => (bool) GetValue(UseNoneWindowStyleProperty);
            set => SetValue(UseNoneWindowStyleProperty, value);
        }

        public bool IgnoreTaskbarOnMaximize
        {
            get => (bool) GetValue(IgnoreTaskbarOnMaximizeProperty);
            set => SetValue(IgnoreTaskbarOnMaximizeProperty, value);
        }

        private static void OnUseNoneWindowStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = (MetroWindow) d;
            if ((bool) e.NewValue)
            {
                window._styleBeforeNone = window.WindowStyle;
                window.WindowStyle = WindowStyle.None;
                window.ShowTitleBar = false;
            }
            else
            {
                window.WindowStyle = window._styleBeforeNone;
            }

            window.ReapplyMaximize();
        }

        /// <summary>
        /// Windows sizes a maximized window when it is maximized, so after the frame or the
        /// taskbar rule changed the window is maximized once more to take the new size.
        /// </summary>
        private void ReapplyMaximize()
        {
            if (WindowState != WindowState.Maximized)
            {
                return;
            }

            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
    }
}
