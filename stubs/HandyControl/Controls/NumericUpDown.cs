// Stand-in for HandyControl's NumericUpDown: a text box with up and down buttons whose Value stays
// within Minimum..Maximum and raises ValueChanged when it changes.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using HandyControl.Data;

namespace HandyControl.Controls
{
    /// <summary>
    /// Built in code on a UserControl; HandyControl's NumericUpDown is a templated control.
    /// </summary>
    public class NumericUpDown : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumericUpDown),
            new PropertyMetadata(0d, OnValueChanged, CoerceValue));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown),
            new PropertyMetadata(double.MinValue, OnRangeChanged));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown),
            new PropertyMetadata(double.MaxValue, OnRangeChanged));

        private readonly System.Windows.Controls.TextBox textBox = new System.Windows.Controls.TextBox { Text = "0", VerticalContentAlignment = VerticalAlignment.Center };

        /// <summary>
        /// A plain event here, where HandyControl's ValueChanged is a routed event.
        /// </summary>
        public event EventHandler<FunctionEventArgs<double>> ValueChanged;

        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

        public NumericUpDown()
        {
            var up = new RepeatButton { Content = "▲", FontSize = 7, Padding = new Thickness(4, 0, 4, 0) };
            var down = new RepeatButton { Content = "▼", FontSize = 7, Padding = new Thickness(4, 0, 4, 0) };
            // The step is fixed at 1, while HandyControl's control takes it from its Increment
            // property.
            up.Click += (_, _) => Value += 1;
            down.Click += (_, _) => Value -= 1;
            var buttons = new UniformGrid { Rows = 2, Children = { up, down } };
            DockPanel.SetDock(buttons, Dock.Right);
            textBox.LostFocus += (_, _) => Commit();
            textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            Content = new DockPanel { Children = { buttons, textBox } };
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) Commit();
            else if (e.Key == Key.Up) Value += 1;
            else if (e.Key == Key.Down) Value -= 1;
        }

        private void Commit()
        {
            if (double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
            {
                Value = value;
            }
            textBox.Text = Value.ToString(CultureInfo.CurrentCulture);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (NumericUpDown)d;
            control.textBox.Text = ((double)e.NewValue).ToString(CultureInfo.CurrentCulture);
            control.ValueChanged?.Invoke(control, new FunctionEventArgs<double>((double)e.NewValue));
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var control = (NumericUpDown)d;
            return Math.Max(control.Minimum, Math.Min(control.Maximum, (double)value));
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }
    }
}
