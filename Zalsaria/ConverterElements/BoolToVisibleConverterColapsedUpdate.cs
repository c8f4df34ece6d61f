/*
 * Shows an element only when the text of the bound value equals the text of the converter
 * parameter. For example, a value of true with the parameter "True" gives Visible, and anything
 * else gives Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Zalsaria.ConverterElements
{
    public class BoolToVisibleConverterColapsedUpdate : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value.ToString() == parameter.ToString())
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back passes the parameter to the source unchanged.
            return parameter;
        }
    }
}
