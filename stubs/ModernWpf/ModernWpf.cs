// Stand-in for ModernWpfUI, which the NuGet copy served here does not hold. It has only the members
// that App.xaml(.cs) and MainWindow.xaml use. Themes and window styling are not reproduced: the
// theme is recorded, and the controls are plain WPF controls.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf")]
[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf.Controls")]

namespace ModernWpf
{
    public enum ApplicationTheme
    {
        Light,
        Dark
    }

    /// <summary>
    /// Holds the application's theme.
    /// </summary>
    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new();

        public ApplicationTheme? ApplicationTheme { get; set; }
    }

    /// <summary>
    /// The theme's resources (empty here).
    /// </summary>
    public class ThemeResources : ResourceDictionary
    {
    }
}

namespace ModernWpf.Controls
{
    public enum NumberBoxSpinButtonPlacementMode
    {
        Hidden,
        Compact,
        Inline
    }

    /// <summary>
    /// The controls' resources (empty here).
    /// </summary>
    public class XamlControlsResources : ResourceDictionary
    {
    }

    /// <summary>
    /// Attached window settings.
    /// </summary>
    public static class WindowHelper
    {
        public static readonly DependencyProperty UseModernWindowStyleProperty =
            DependencyProperty.RegisterAttached("UseModernWindowStyle", typeof(bool), typeof(WindowHelper));

        public static bool GetUseModernWindowStyle(Window window) => (bool)window.GetValue(UseModernWindowStyleProperty);

        public static void SetUseModernWindowStyle(Window window, bool value) => window.SetValue(UseModernWindowStyleProperty, value);
    }

    /// <summary>
    /// A header above a box that the user types a number into; Value follows the text and is kept
    /// within Minimum..Maximum. Up/Down step by SmallChange, PageUp/PageDown by LargeChange.
    /// </summary>
    public class NumberBox : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double),
            typeof(NumberBox), new PropertyMetadata(0.0, (d, e) => ((NumberBox)d).ShowValue(), CoerceValue));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double),
            typeof(NumberBox), new PropertyMetadata(double.MinValue, (d, e) => d.CoerceValue(ValueProperty)));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double),
            typeof(NumberBox), new PropertyMetadata(double.MaxValue, (d, e) => d.CoerceValue(ValueProperty)));

        private readonly TextBlock _header = new();
        private readonly TextBox _box = new() { Text = "0" };

        public NumberBox()
        {
            Content = new StackPanel { Children = { _header, _box } };
            _box.TextChanged += (s, e) =>
            {
                if (double.TryParse(_box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value))
                    Value = value;
            };
            _box.LostFocus += (s, e) => _box.Text = Value.ToString(CultureInfo.CurrentCulture);
            _box.PreviewKeyDown += (s, e) =>
            {
                var step = e.Key switch
                {
                    Key.Up => SmallChange,
                    Key.Down => -SmallChange,
                    Key.PageUp => LargeChange,
                    Key.PageDown => -LargeChange,
                    _ => 0
                };
                if (step == 0) return;
                Value += step;
                e.Handled = true;
            };
        }

        public string? Header
        {
            get => _header.Text;
            set => _header.Text = value;
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double SmallChange { get; set; } = 1;

        public double LargeChange { get; set; } = 10;

        public NumberBoxSpinButtonPlacementMode SpinButtonPlacementMode { get; set; }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var box = (NumberBox)d;
            return Math.Clamp((double)value, box.Minimum, Math.Max(box.Minimum, box.Maximum));
        }

        private void ShowValue()
        {
            // Text that already reads as Value is left alone, so typing is not disturbed.
            if (!double.TryParse(_box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var shown) || shown != Value)
                _box.Text = Value.ToString(CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// An on/off switch with a header; Toggled is raised each time IsOn changes, also when code sets it.
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
        public event RoutedEventHandler? Toggled;

        public object? Header
        {
            get => Content;
            set => Content = value;
        }

        public bool IsOn
        {
            get => IsChecked == true;
            set => IsChecked = value;
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            Toggled?.Invoke(this, e);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            Toggled?.Invoke(this, e);
        }
    }
}
