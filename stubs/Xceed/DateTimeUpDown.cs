// Replacement for Xceed's WPF toolkit (not served by the package registry): the DateTimeUpDown
// control as ImageLoader.xaml uses it, a Value shown in a TextBox of its template.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A date and time field: its template is a TextBox whose text is Value in the Format given
    /// (the current culture's long time by default), parsed back on edit.
    /// </summary>
    public class DateTimeUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(DateTime?), typeof(DateTimeUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            nameof(FormatString), typeof(string), typeof(DateTimeUpDown), new PropertyMetadata("T"));

        public DateTime? Value
        {
            get => (DateTime?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public string FormatString
        {
            get => (string)GetValue(FormatStringProperty);
            set => SetValue(FormatStringProperty, value);
        }

        public DateTimeUpDown()
        {
            var textBox = new FrameworkElementFactory(typeof(TextBox));
            textBox.SetBinding(TextBox.TextProperty, new Binding(nameof(Value))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay,
                Converter = new DateTimeTextConverter(this),
            });
            Template = new ControlTemplate(typeof(DateTimeUpDown)) { VisualTree = textBox };
        }

        private sealed class DateTimeTextConverter : IValueConverter
        {
            private readonly DateTimeUpDown _owner;

            public DateTimeTextConverter(DateTimeUpDown owner)
            {
                _owner = owner;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value is DateTime dateTime ? dateTime.ToString(_owner.FormatString, culture) : string.Empty;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (DateTime.TryParse(value as string, culture, DateTimeStyles.None, out DateTime parsed))
                    return parsed;
                return string.IsNullOrWhiteSpace(value as string) ? null : DependencyProperty.UnsetValue;
            }
        }
    }
}
