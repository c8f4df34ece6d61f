/*
 * Maps a temperature unit code to its symbol for WPF bindings. An int or uint 0 gives an empty
 * string, 1 gives "°C" and 2 gives "°F"; a bool picks "°C" for false and "°F" for true.
 * ConvertBack turns these symbols back into int codes.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using Zalsaria.Model;
using Zalsaria.ModelView;
using Zalsaria;

namespace Zalsaria
{
    public class IntToMeasureUnitConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other int, such as 3, keeps the initial empty string.
            if (value is int)
            {
                string measureUnit = "";

                if ((int)value == 0)
                {
                    measureUnit = "";
                }
                else if ((int)value == 1)
                {
                    measureUnit = "°C";
                }
                else if ((int)value == 2)
                {
                    measureUnit = "°F";
                }
                return measureUnit;
            }
            else if (value is uint)
            {
                string measureUnit = "";

                if ((uint)value == 0)
                {
                    measureUnit = "";
                }
                else if ((uint)value == 1)
                {
                    measureUnit = "°C";
                }
                else if ((uint)value == 2)
                {
                    measureUnit = "°F";
                }
                return measureUnit;
            }
            else if (value is bool)
            {
                string measureUnit = "";

                // For bool, only two symbols are possible; there is no empty result.
                if ((bool)value == false)
                {
                    measureUnit = "°C";
                }
                else if ((bool)value == true)
                {
                    measureUnit = "°F";
                }
                return measureUnit;
            }
            // Values of any other type, including null, pass through unchanged.
            return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                // Starts at 1, so an unrecognised string converts back to the "°C" code. A string
                // always comes back as an int, whatever type was converted forward.
                int convertedValue = 1;

                if ((string)value == "")
                {
                    convertedValue = 0;
                }
                else if ((string)value == "°C")
                {
                    convertedValue = 1;
                }
                else if ((string)value == "°F")
                {
                    convertedValue = 2;
                }
                return convertedValue;
            }
            // Input that is not a string is returned as is.
            return value;
        }
    }
}
