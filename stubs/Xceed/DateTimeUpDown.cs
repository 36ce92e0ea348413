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
    /// A date and time field: its template is a TextBox whose text is Value in the culture's long
    /// time format, parsed back on edit.
    /// </summary>
    public class DateTimeUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(DateTime?), typeof(DateTimeUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public DateTime? Value
        {
            get => (DateTime?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public DateTimeUpDown()
        {
            var textBox = new FrameworkElementFactory(typeof(TextBox));
            textBox.SetBinding(TextBox.TextProperty, new Binding(nameof(Value))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay,
                Converter = new DateTimeTextConverter(),
            });
            Template = new ControlTemplate(typeof(DateTimeUpDown)) { VisualTree = textBox };
        }

        private sealed class DateTimeTextConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value is DateTime dateTime ? dateTime.ToString("T", culture) : string.Empty;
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
