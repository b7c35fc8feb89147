/*
 * Stand-in for MahApps.Metro's NumericUpDown: a number box whose template is a text box bound to
 * the nullable Value. Up and Down keys step the value by one; an empty box means no value.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace MahApps.Metro.Controls
{
    public class NumericUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public NumericUpDown()
        {
            var textBox = new FrameworkElementFactory(typeof(TextBox), "PART_TextBox");
            textBox.SetBinding(TextBox.TextProperty, new Binding(nameof(Value))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay,
                TargetNullValue = string.Empty,
                ConverterCulture = CultureInfo.CurrentCulture
            });
            Template = new ControlTemplate(typeof(NumericUpDown)) { VisualTree = textBox };
            Focusable = true;
        }

        public double? Value
        {
            get => (double?) GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // Focus() on the control lands in its text box, where the number is typed.
            if (e.NewFocus == this && GetTemplateChild("PART_TextBox") is TextBox textBox)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                (GetTemplateChild("PART_TextBox") as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                Value = (Value ?? 0) + (e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
        }
    }
}
