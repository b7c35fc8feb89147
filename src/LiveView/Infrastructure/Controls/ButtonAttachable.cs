/*
 * Declares an attached CornerRadius property of type double that XAML can set on any element, such
 * as a button, through the static Set and Get accessors; it defaults to 0 and has no change
 * callback.
 */
using System.Windows;

namespace LiveView.Infrastructure.Controls
{
    public class ButtonAttachable
    {
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached("CornerRadius", typeof(double), typeof(ButtonAttachable), new PropertyMetadata(0d));

        public static void SetCornerRadius(DependencyObject obj, double cornerRadius)
        {
            obj.SetValue(CornerRadiusProperty, cornerRadius);
        }

        public static double GetCornerRadius(DependencyObject obj)
        {
            return (double)obj.GetValue(CornerRadiusProperty);
        }
    }
}
