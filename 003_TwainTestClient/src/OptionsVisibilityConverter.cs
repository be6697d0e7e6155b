/*
 * Turns a bool binding value into a Visibility for the options panel: true gives Visible, anything
 * else, null included, gives Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TwainTestClient
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class OptionsVisibilityConverter:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isVisible = false;
            if (value is bool)
            {
                isVisible = (bool)value;
            }
            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back throws, so only one-way bindings work.
            throw new NotImplementedException();
        }
    }
}
