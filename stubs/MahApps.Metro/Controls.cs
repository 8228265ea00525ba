// Stand-in for the MahApps.Metro control library (not served by any registry here): only the
// members SyvaRa uses, working as plain WPF controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>A plain Window under the library's name.</summary>
    public class MetroWindow : Window
    {
    }

    /// <summary>An indeterminate progress bar shown while IsActive is true.</summary>
    public class ProgressRing : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(ProgressRing),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsActiveChanged));

        /// <summary>
        /// The stub draws a thin indeterminate bar 6 units high. MahApps' ProgressRing is instead a
        /// control that animates a ring of dots.
        /// </summary>
        public ProgressRing()
        {
            IsIndeterminate = true;
            Height = 6;
            VerticalAlignment = VerticalAlignment.Center;
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressRing)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>A text box holding a number, kept within Minimum and Maximum.</summary>
    public class NumericUpDown : TextBox
    {
        /// <summary>
        /// This stub is a bare TextBox with no up and down buttons. MahApps' NumericUpDown has spin
        /// buttons beside its text.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((NumericUpDown)d).Text = e.NewValue == null ? "" : e.NewValue.ToString(), CoerceToRange));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue));

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        private static object CoerceToRange(DependencyObject d, object value)
        {
            var control = (NumericUpDown)d;
            if (value == null)
                return null;
            double number = (double)value;
            if (number < control.Minimum) return control.Minimum;
            if (number > control.Maximum) return control.Maximum;
            return number;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            double number;
            if (double.TryParse(Text, out number) && number != Value)
                Value = number;
        }
    }

    /// <summary>An on/off switch: a toggle button.</summary>
    public class ToggleSwitchButton : ToggleButton
    {
    }

    /// <summary>Attached watermark: the hint shows as the box's tooltip and as its text while empty and unfocused.</summary>
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached(
            "Watermark", typeof(string), typeof(TextBoxHelper), new PropertyMetadata(null, OnWatermarkChanged));

        public static string GetWatermark(DependencyObject obj)
        {
            return (string)obj.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject obj, string value)
        {
            obj.SetValue(WatermarkProperty, value);
        }

        private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The stub only sets the ToolTip. MahApps draws the watermark text inside the empty
            // box and sets no tooltip.
            var element = d as FrameworkElement;
            if (element != null)
                element.ToolTip = e.NewValue;
        }
    }

    public static class TreeHelper
    {
        /// <summary>Finds the first descendant of type T, named childName when a name is given.</summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
                return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                var typed = child as T;
                if (typed != null && (string.IsNullOrEmpty(childName) || (child is FrameworkElement && ((FrameworkElement)child).Name == childName)))
                    return typed;
                T found = FindChild<T>(child, childName);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
